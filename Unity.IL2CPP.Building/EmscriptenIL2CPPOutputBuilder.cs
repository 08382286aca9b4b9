/*
 * Supplies the JavaScript pieces of an IL2CPP output build, shaped after the Clang builder: the
 * Emscripten SDK's emcc and em++, found in the folder that the EMSCRIPTEN setting names, compile
 * each source and em++ links the objects into the output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NiceIO;
using Unity.IL2CPP.Common;

namespace Unity.IL2CPP.Building
{
    public class EmscriptenIL2CPPOutputBuilder : IL2CPPOutputBuilder
    {
        public EmscriptenIL2CPPOutputBuilder() : this(new EmscriptenJavaScript())
        {
        }

        public EmscriptenIL2CPPOutputBuilder(IArchitecture architecture) : base(architecture)
        {
        }

        static NPath EmscriptenTool(string name)
        {
            return new NPath(Environment.GetEnvironmentVariable("EMSCRIPTEN") ?? ".").Combine(name);
        }

        protected override Shell.ExecuteArgs MakeLinkerExecuteArgs(IEnumerable<NPath> objectFiles)
        {
            var args = new List<string> { "-o", _outFile.InQuotes() };
            args.AddRange(objectFiles.InQuotes());
            args.AddRange(StaticLibraries());
            return new Shell.ExecuteArgs { Executable = EmscriptenTool("em++").ToString(), Arguments = args.SeparateWithSpaces() };
        }

        protected override string ObjectExtension()
        {
            return ".o";
        }

        public override bool CanRunInCurrentEnvironment()
        {
            return EmscriptenTool("emcc").FileExists();
        }

        protected override IEnumerable<string> OutputArgumentFor(NPath objectFile)
        {
            return new[] { "-o", objectFile.InQuotes() };
        }

        protected override NPath CompilerExecutableFor(NPath sourceFile)
        {
            return EmscriptenTool(sourceFile.HasExtension(".c") ? "emcc" : "em++");
        }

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
            yield break;
        }

        /// <summary>
        /// JavaScript output is built on any host, so the host's Intel architectures are accepted
        /// beside EmscriptenJavaScript.
        /// </summary>
        protected override IEnumerable<Type> SupportedArchitectures()
        {
            yield return typeof(EmscriptenJavaScript);
            foreach (var architecture in base.SupportedArchitectures())
                yield return architecture;
        }

        protected override IEnumerable<string> CompileFlagsFor(NPath sourceFile)
        {
            foreach (var includeDir in _includeDirs)
                yield return "-I" + includeDir.InQuotes(SlashMode.Native);

            foreach (var define in Defines(sourceFile))
                yield return "-D" + define;

            if (sourceFile.HasExtension(".cpp"))
                yield return "-std=c++11";
        }
    }
}
