/*
 * Supplies the Linux pieces of an IL2CPP output build, shaped after the Clang builder: gcc compiles
 * C files and g++ C++ files, each with the project and system include dirs and its defines, and g++
 * links the objects with the thread library.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using NiceIO;
using Unity.IL2CPP.Common;

namespace Unity.IL2CPP.Building
{
    public class GccIL2CPPOutputBuilder : IL2CPPOutputBuilder
    {
        public GccIL2CPPOutputBuilder() : this(GetCurrentArchitecture())
        {
        }

        public GccIL2CPPOutputBuilder(IArchitecture architecture) : base(architecture)
        {
        }

        // Only an Intel host's gcc takes the width flag; gcc on Arm64 rejects -m32 and -m64.
        static bool HostTakesWidthFlag => RuntimeInformation.OSArchitecture == Architecture.X86 || RuntimeInformation.OSArchitecture == Architecture.X64;

        protected override Shell.ExecuteArgs MakeLinkerExecuteArgs(IEnumerable<NPath> objectFiles)
        {
            var args = new List<string> { "-o", _outFile.InQuotes() };
            if (HostTakesWidthFlag)
                args.Insert(0, _architecture.Bits == 32 ? "-m32" : "-m64");
            args.AddRange(objectFiles.InQuotes());
            // Libraries follow the objects, so the objects' undefined symbols resolve against them.
            args.AddRange(StaticLibraries());
            args.Add("-lpthread");
            return new Shell.ExecuteArgs { Executable = "g++", Arguments = args.SeparateWithSpaces() };
        }

        protected override string ObjectExtension()
        {
            return ".o";
        }

        public override bool CanRunInCurrentEnvironment()
        {
            return PlatformUtils.IsLinux();
        }

        protected override IEnumerable<string> OutputArgumentFor(NPath objectFile)
        {
            return new[] { "-o", objectFile.InQuotes() };
        }

        protected override NPath CompilerExecutableFor(NPath sourceFile)
        {
            return new NPath(sourceFile.HasExtension(".c") ? "/usr/bin/gcc" : "/usr/bin/g++");
        }

        protected override string GetInterestingOutputFromCompilationShellResult(Shell.ExecuteResult shellResult)
        {
            return shellResult.StdErr;
        }

        protected override string GetInterestingOutputFromLinkerShellResult(Shell.ExecuteResult shellResult)
        {
            return shellResult.StdErr;
        }

        /// <summary>
        /// None: gcc finds its own system headers, and naming /usr/include would break the
        /// include_next chain of the C++ library.
        /// </summary>
        protected override IEnumerable<NPath> SystemIncludePathsForBaseDir(NPath baseDir)
        {
            yield break;
        }

        protected override IEnumerable<string> CompileFlagsFor(NPath sourceFile)
        {
            if (HostTakesWidthFlag)
                yield return _architecture.Bits == 32 ? "-m32" : "-m64";

            foreach (var includeDir in _includeDirs)
                yield return "-I" + includeDir.InQuotes(SlashMode.Native);

            foreach (var includeDir in IncludesForIL2CppOutputProject())
                yield return "-isystem" + includeDir.InQuotes(SlashMode.Native);

            foreach (var define in Defines(sourceFile))
                yield return "-D" + define;

            if (sourceFile.HasExtension(".cpp"))
                yield return "-std=c++11";

            if (Debugger.IsAttached || Environment.GetEnvironmentVariable("IL2CPP_DEBUG_SYMBOLS") == "1")
                yield return "-g";
        }
    }
}
