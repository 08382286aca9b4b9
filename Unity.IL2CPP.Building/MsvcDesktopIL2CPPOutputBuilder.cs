/*
 * MSVC desktop builder that fixes the Visual Studio version at 10.0, picks library folders by
 * architecture and adds fixed system include paths from Visual Studio and the Windows v7.0A SDK.
 */
using System;
using System.Collections.Generic;
using NiceIO;

namespace Unity.IL2CPP.Building
{
    public class MsvcDesktopIL2CPPOutputBuilder : MsvcIL2CPPOutputBuilder
    {
        protected override Version VisualStudioVersion
        {
            get { return new Version(10, 0); }
        }

        public MsvcDesktopIL2CPPOutputBuilder() : this(GetCurrentArchitecture())
        {
        }

        public MsvcDesktopIL2CPPOutputBuilder(IArchitecture architecture) : base(architecture)
        {
        }

        protected override IEnumerable<string> LibraryPaths()
        {
            // x86 uses the plain lib folders; every other architecture gets the amd64 and x64
            // folders.
            if (_architecture is IntelX86)
            {
                return new[]
                {
                        _visualStudioDirectory + @"\VC\lib",
                        @"C:\Program Files (x86)\Microsoft SDKs\Windows\v7.0A\Lib"
                };
            }
            return new[]
                {
                        _visualStudioDirectory + @"\VC\lib\amd64",
                        @"C:\Program Files (x86)\Microsoft SDKs\Windows\v7.0A\Lib\x64"
                };

        }

        /// <summary>
        /// Adds nothing to the base class's libraries.
        /// </summary>
        protected override IEnumerable<string> StaticLibraries()
        {
            foreach (var library in base.StaticLibraries())
                yield return library;
        }

        /// <summary>
        /// Returns the same two paths for every base directory; the argument is not used.
        /// </summary>
        protected override IEnumerable<NPath> SystemIncludePathsForBaseDir(NPath baseDir)
        {
            yield return _visualStudioDirectory.Combine("VC/include");
            yield return new NPath(@"C:\Program Files (x86)\Microsoft SDKs\Windows\v7.0A\Include");
        }
    }
}
