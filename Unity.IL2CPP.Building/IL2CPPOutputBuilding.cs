/*
 * Supplies the macOS pieces of an IL2CPP output build: which clang tool compiles each source file,
 * the compile flags, the system linker command line and the error text to report. Compilation and
 * linking both come from tools found by MacDevPath. Builds support only 32- or 64-bit Intel, and
 * the result classes carry each step's outcome and timing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using NiceIO;
using Unity.IL2CPP.Common;

namespace Unity.IL2CPP.Building
{
    public class ClangIL2CPPOutputBuilder : IL2CPPOutputBuilder
    {
        public ClangIL2CPPOutputBuilder() : this(GetCurrentArchitecture())
        {
        }

        public ClangIL2CPPOutputBuilder(IArchitecture architecture) : base(architecture)
        {
        }

        protected override Shell.ExecuteArgs MakeLinkerExecuteArgs(IEnumerable<NPath> objectFiles)
        {
            // Bits of 32 selects i386 and any other value selects x86_64; the map file sits beside
            // the output, so "/out/Game" gives "/out/Game.map".
            var args = new List<string>
            {
                "-arch",
                _architecture.Bits == 32 ? "i386" : "x86_64",
                "-macosx_version_min",
                "10.8",
                "-lSystem",
                "-lc++",
                "-lpthread",
                "-map",
                new NPath(_outFile).ChangeExtension("map").ToString().InQuotes(),
                "-o",
                _outFile.InQuotes()
            };
            // Static libraries are listed before the object files on the linker command line.
            args.AddRange(StaticLibraries());
            args.AddRange(objectFiles.InQuotes());
            // Arguments are joined into one space-separated string, which is why every path is
            // quoted first.
            return new Shell.ExecuteArgs {Executable = MacDevPath("usr/bin/ld").ToString(), Arguments = args.SeparateWithSpaces()};
        }

        protected override string ObjectExtension()
        {
            return ".o";
        }

        public override bool CanRunInCurrentEnvironment()
        {
            return PlatformUtils.IsOSX();
        }

        protected override IEnumerable<string> OutputArgumentFor(NPath objectFile)
        {
            return new[] {"-o", objectFile.InQuotes()};
        }

        protected override NPath CompilerExecutableFor(NPath sourceFile)
        {
            // Only a ".c" extension picks clang; "b.cpp" or any other file goes to clang++.
            return MacDevPath(sourceFile.HasExtension(".c") ? "usr/bin/clang" : "usr/bin/clang++");
        }

        static NPath MacDevPath(string path)
        {
            // When the Unity source tree is available, tools resolve under its
            // External/MacBuildEnvironment/builds directory.
            if (UnitySourceCode.Available)
                return UnitySourceCode.Paths.UnityRoot.Combine("External/MacBuildEnvironment/builds", path);

            return new NPath("/Applications/Xcode.app/Contents/Developer/Toolchains/XcodeDefault.xctoolchain").Combine(path);
        }

        /// <summary>
        /// Compiler diagnostics come from stderr only; stdout is dropped.
        /// </summary>
        protected override string GetInterestingOutputFromCompilationShellResult(Shell.ExecuteResult shellResult)
        {
            return shellResult.StdErr;
        }

        protected override string GetInterestingOutputFromLinkerShellResult(Shell.ExecuteResult shellResult)
        {
            return shellResult.StdErr;
        }
        
        protected override IEnumerable<NPath> SystemIncludePathsForBaseDir(NPath baseDir)
        {
            yield return new NPath("/usr/include");
        }

        protected override IEnumerable<Type> SupportedArchitectures()
        {
            yield return typeof(IntelX86);
            yield return typeof(IntelX64);
        }

        protected override IEnumerable<string> CompileFlagsFor(NPath sourceFile)
        {
            // Flags come in a fixed order: project include dirs with -I, then -isystem dirs, then
            // language, symbol and warning flags.
            foreach (var includeDir in _includeDirs)
            {
                yield return "-I" + includeDir.InQuotes(SlashMode.Native);
            }

            //System includes
            foreach (var includeDir in IncludesForIL2CppOutputProject())
            {
                yield return "-isystem" + includeDir.InQuotes(SlashMode.Native);
            }

            // ".c" files get no language-standard flag.
            if (sourceFile.HasExtension(".cpp"))
                yield return "-std=c++11";

            // The variable must equal "1" exactly; otherwise, and when no debugger is attached, -s
            // is emitted instead.
            if (Debugger.IsAttached || Environment.GetEnvironmentVariable("IL2CPP_DEBUG_SYMBOLS") == "1")
            {
                yield return "-g";
            }
            else
            {
                // strip debug symbols by default
                yield return "-s";
            }

            // Unset or any value other than "1" leaves symbols unexported.
            if (Environment.GetEnvironmentVariable("IL2CPP_DEBUG_EXPORTS") == "1")
            {
                // export all symbols
                yield return "-rdynamic";
            }

            // Appended for every source file, after all other flags.
            yield return "-Wno-null-conversion";
        }
    }

    [Serializable]
    public class BuilderFailedException : Exception
    {
        public BuilderFailedException(string failureReason) : base(failureReason)
        {
        }

        /// <summary>
        /// This constructor lets the [Serializable] exception be rebuilt from serialized data.
        /// </summary>
        protected BuilderFailedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }

    public class LinkerResult
    {
        public string InterestingOutput;
        public bool Success;
        public TimeSpan Duration;
    }

    public class CompilationResult : ProvideObjectResult
    {
        public string InterestingOutput;
        public bool Success;
        public TimeSpan Duration;
        /// <summary>
        /// Records the invocation that produced this compilation result.
        /// </summary>
        public CompilationInvocation Invocation;
    }
}
