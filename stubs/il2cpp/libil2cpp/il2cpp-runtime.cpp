// Stand-in for the runtime's libil2cpp sources, which are not part of this project: an empty
// translation unit so that a build compiles and links the runtime folder as the real one would.
