/* Stand-in for the Boehm collector's single-file build, which is not part of this project: empty. */
