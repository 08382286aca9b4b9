/*
 * Turns a directory of generated sources into a native binary by compiling its C/C++ files
 * together with libil2cpp and the Boehm collector's gc.c, then linking the results. Build runs
 * fixed stages in order: subclass setup, file discovery, header hashing, compilation,
 * post-processing (linking by default) and finalization, each timed by TinyProfiler. Each source
 * goes through ProvideObjectFile, which names its object file in a temp cache by hashing the
 * compiler invocation together with a header hash for the source's base directory, so a file with
 * an unchanged hash is reused instead of recompiled. Subclasses supply the compiler, flags, object
 * extension, system include paths and linker command.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.TinyProfiling;

namespace Unity.IL2CPP.Building
{
    public abstract class IL2CPPOutputBuilder
    {
        private static NiceIO.NPath BoehmDir { get { return CommonPaths.Il2CppRoot.Combine("external/boehmgc"); } }
        private static NiceIO.NPath LibIL2CPPDir { get { return CommonPaths.Il2CppRoot.Combine("libil2cpp"); } }

        /// <summary>
        /// Flags for compiling one source; they are part of the cache hash, so changing them yields
        /// a new object path and a recompile.
        /// </summary>
        protected abstract IEnumerable<string> CompileFlagsFor(NiceIO.NPath sourceFile);

        /// <summary>
        /// Arguments that send the compiler's output to the given object path; they are appended
        /// only after hashing, so they never affect the hash.
        /// </summary>
        protected abstract IEnumerable<string> OutputArgumentFor(NiceIO.NPath objectFile);

        protected IArchitecture _architecture;

        /// <summary>
        /// Generated sources, Boehm root and libil2cpp; set by Build and read by BaseDirOf, so
        /// nothing that resolves a base directory works before Build has started.
        /// </summary>
        private NiceIO.NPath[] _sourceDirs;

        protected string _outFile;
        protected NiceIO.NPath _generatedSourcesDir;
        protected NiceIO.NPath[] _sourceFiles;

        /// <summary>
        /// Set by Build: the include paths of all source roots, and those together with the
        /// subclass's system include paths.
        /// </summary>
        protected NiceIO.NPath[] _includeDirs;
        protected NiceIO.NPath[] _includePaths;

        protected bool _debugMode;
        protected static readonly string[] _defaultLibsWin = { "kernel32.lib", "user32.lib", "advapi32.lib", "ole32.lib", "oleaut32.lib", "shell32.lib", "ws2_32.lib" };

        protected abstract NiceIO.NPath CompilerExecutableFor(NiceIO.NPath sourceFile);

        protected abstract string ObjectExtension();

        protected abstract IEnumerable<NiceIO.NPath> SystemIncludePathsForBaseDir(NiceIO.NPath baseDir);

        public abstract bool CanRunInCurrentEnvironment();

        /// <summary>
        /// Lives in the system temp directory under a fixed name, so it is shared by every builder
        /// instance and persists between runs.
        /// </summary>
        private readonly NiceIO.NPath _cacheDir;

        protected IL2CPPOutputBuilder(IArchitecture architecture)
        {
            // A listed type passes when it is the architecture's runtime type or derives from it;
            // with the default list an IntelX64 is accepted while an EmscriptenJavaScript makes
            // the constructor throw.
            if (!SupportedArchitectures().Any(s => architecture.GetType().IsAssignableFrom(s)))
                throw new NotSupportedException("This builder does not support architecture: " + architecture);

            _architecture = architecture;

            _cacheDir = NiceIO.NPath.SystemTemp.Combine("il2cpp_cache").EnsureDirectoryExists();
            _headerHashProvider = new HeaderHashProvider(this);
        }

        private readonly HeaderHashProvider _headerHashProvider;

        /// <summary>
        /// When true, ProvideObjectFile compiles even if an object with the same hash is already
        /// cached, writing to that same cache path.
        /// </summary>
        bool _ignoreOldObjectFiles;

        /// <summary>
        /// Apart from the two keywords, a name X becomes the type name
        /// Unity.IL2CPP.Building.XIL2CPPOutputBuilder, looked up case-insensitively in this
        /// assembly; Activator.CreateInstance needs a public parameterless constructor on it.
        /// "none" returns null rather than a builder.
        /// </summary>
        public static IL2CPPOutputBuilder BuilderFor(string builderName)
        {
            if (builderName == "native")
                return ForCurrentPlatform();

            if (builderName == "none")
                return null;

            var typeName = string.Format("Unity.IL2CPP.Building.{0}IL2CPPOutputBuilder", builderName);
            var actualType = typeof(IL2CPPOutputBuilder).Assembly.GetType(typeName, false, true);

            if (actualType == null)
                throw new ArgumentException("Cannot find buildertype: " + typeName);

            var builder = Activator.CreateInstance(actualType) as IL2CPPOutputBuilder;

            if (builder == null)
                throw new ArgumentException("Builders need to derive from IL2CPPOutputBuilder");

            return builder;
        }

        protected virtual IEnumerable<Type> SupportedArchitectures()
        {
            yield return typeof(IntelX86);
            yield return typeof(IntelX64);
        }

        public void Build(string outFile, NiceIO.NPath generatedSourcesDir, bool ignoreOldObjectFiles = false)
        {
            _ignoreOldObjectFiles = ignoreOldObjectFiles;
            using (TinyProfiler.Section("BuildBinary"))
            {
                _generatedSourcesDir = generatedSourcesDir;

                _outFile = outFile;

                // BaseDirOf maps each source file to one of these three roots, which then decides
                // its include paths and header hash.
                _sourceDirs = new[] { generatedSourcesDir, BoehmDir, LibIL2CPPDir };
                _includeDirs = _sourceDirs.SelectMany(IncludePathsForBaseDir).Distinct().ToArray();
                _includePaths = _includeDirs.Concat(IncludesForIL2CppOutputProject()).ToArray();

                using (TinyProfiler.Section("InitializeBuilder"))
                {
                    InitializeBuilder();
                }

                using (TinyProfiler.Section("FindFilesToCompile"))
                {
                    _sourceFiles = FilesToCompile().ToArray();
                }

                using (TinyProfiler.Section("Calculate header hashes"))
                {
                    // Must run before compiling, because every ProvideObjectFile call asks the
                    // provider for the hash of its source's base directory.
                    _headerHashProvider.Initialize(_sourceDirs);
                }

                IEnumerable<NiceIO.NPath> objectFiles;

                using (TinyProfiler.Section("BuildAllCppFiles"))
                {
                    objectFiles = BuildAllCppFiles();
                }

                using (TinyProfiler.Section("Postprocess Object Files"))
                {
                    // By default this is the link step; a failed link throws
                    // BuilderFailedException.
                    PostprocessObjectFiles(objectFiles);
                }

                using (TinyProfiler.Section("Finalize Build"))
                {
                    FinalizeBuild();
                }
            }
        }

        protected virtual void InitializeBuilder()
        {
        }

        IEnumerable<NiceIO.NPath> FilesToCompile()
        {
            // The Boehm root is left out of the scan; its only compiled source is extra/gc.c,
            // appended below.
            var sourceDirs = new[] { _generatedSourcesDir, LibIL2CPPDir };

            // The glob also matches names such as .cc or .config, so the extension filter keeps
            // only .c and .cpp files; the search is recursive.
            return sourceDirs.SelectMany(d => d.Files("*.c*", true))
                .Where(f => f.HasExtension("c", "cpp"))
                .Append(BoehmDir.Combine("extra/gc.c"));
        }

        protected virtual IEnumerable<string> BoehmDefines()
        {
            yield return "ALL_INTERIOR_POINTERS=1";
            yield return "GC_GCJ_SUPPORT=1";
            yield return "JAVA_FINALIZATION=1";
            yield return "NO_EXECUTE_PERMISSION=1";
            yield return "GC_NO_THREADS_DISCOVERY=1";
            yield return "IGNORE_DYNAMIC_LOADING=1";
            yield return "GC_DONT_REGISTER_MAIN_STATIC_DATA=1";
            yield return "GC_VERSION_MAJOR=7";
            yield return "GC_VERSION_MINOR=4";
            yield return "GC_VERSION_MICRO=0";
            yield return "GC_THREADS=1";
            yield return "USE_MMAP=1";
            yield return "USE_MUNMAP=1";
        }

        /// <summary>
        /// Empty by default; subclasses yield libraries to link.
        /// </summary>
        protected virtual IEnumerable<string> StaticLibraries()
        {
            yield break;
        }   

        public static IArchitecture GetCurrentArchitecture()
        {
            // Any answer other than x86 yields IntelX64.
            if (IntelArchitectureHelper.NativeCompilerArchitecture == IntelArchitectureHelper.Architecture.x86)
                return new IntelX86();

            return new IntelX64();
        }

        public static IL2CPPOutputBuilder ForCurrentPlatform()
        {
            IArchitecture architecture = GetCurrentArchitecture();

            // Windows gets MSVC, Linux GCC, and every other host Clang.
            if (PlatformUtils.IsWindows())
                return new MsvcDesktopIL2CPPOutputBuilder(architecture);
            if (PlatformUtils.IsLinux())
                return new GccIL2CPPOutputBuilder(architecture);
            return new ClangIL2CPPOutputBuilder(architecture);
        }

        public static IL2CPPOutputBuilder ForPlatform(Il2CppRuntimePlatform platform)
        {
            // Only these four platforms map to a builder; any other value throws
            // ArgumentException.
            switch (platform)
            {
                case Il2CppRuntimePlatform.iOS: return new ClangIL2CPPOutputBuilder(GetCurrentArchitecture());
                case Il2CppRuntimePlatform.JavaScript: return new EmscriptenIL2CPPOutputBuilder(GetCurrentArchitecture());
                case Il2CppRuntimePlatform.MacOSX: return new MsvcDesktopIL2CPPOutputBuilder(GetCurrentArchitecture());
                case Il2CppRuntimePlatform.WinRT: return new MsvcWinRtIL2CPPOutputBuilder(GetCurrentArchitecture());
                default: throw new ArgumentException(string.Format("Unknown il2cpp runtime platform: {0}", platform));
            }
        }

        IEnumerable<NiceIO.NPath> BuildAllCppFiles()
        {
            using (TinyProfiler.Section("Compile"))
            {
                // Largest files are handed to ParallelFor first, so the longest compilations start
                // early instead of trailing at the end.
                var sourceFiles = _sourceFiles.OrderByDescending(f => new System.IO.FileInfo(f.ToString()).Length).ToArray();

                var results = ParallelFor.RunWithResult(sourceFiles, ProvideObjectFile);

                // Cache hits come back as plain ProvideObjectResult, so only files compiled in
                // this run are CompilationResults; of these, only the first failure is reported.
                var compilationResults = results.OfType<CompilationResult>();
                var failedCompilation = compilationResults.FirstOrDefault(cr => !cr.Success);

                if (failedCompilation != null)
                    throw new BuilderFailedException(failedCompilation.InterestingOutput + "\n\nInvocation was: " + failedCompilation.Invocation.Summary());

                // Logs totals and the ten slowest compiles, for example 500 object files of which
                // 12 were compiled.
                Console.WriteLine("ObjectFiles: " + results.Count() + " of which compiled: " + compilationResults.Count());
                foreach (var result in compilationResults.OrderByDescending(cr => cr.Duration).Take(10))
                    Console.WriteLine("\tTime Compile: {0} milliseconds {1}", result.Duration.TotalMilliseconds, result.Invocation.SourceFile);

                // Cached and freshly compiled objects alike; this list drives both the cache
                // cleanup and the linker.
                var objectFiles = results.Select(c => c.ObjectFile).ToArray();

                using (TinyProfiler.Section("Clean IL2CPP Cache"))
                {
                    CleanIL2CPPCache(objectFiles);
                }

                return objectFiles;
            }
        }

        /// <summary>
        /// Deletes every file directly in the cache directory that is not one of this build's
        /// object files, so objects whose hashes this build did not produce are removed;
        /// subdirectories are not scanned.
        /// </summary>
        private void CleanIL2CPPCache(IEnumerable<NiceIO.NPath> objectFiles)
        {
            //clean out obsolete/unused files in the il2cpp cache dir
            _cacheDir.Files(false).Where(f => !objectFiles.Contains(f)).Delete();
        }

        ProvideObjectResult ProvideObjectFile(NiceIO.NPath file)
        {
            var invocation = new CompilationInvocation
            {
                CompilerExecutable = CompilerExecutableFor(file),
                SourceFile = file,
                Arguments = CompileFlagsFor(file),
                EnvVars = EnvVars()
            };

            string hash;
            using (TinyProfiler.Section("HashCompilerInvocation", file.FileName))
            {
                // The invocation hash is combined with the provider's hash for the source's base
                // directory, so all sources under one base directory share that header component.
                hash = invocation.Hash(_headerHashProvider.HashForAllHeaderFilesReachableByFilesIn(BaseDirOf(invocation.SourceFile)));
            }

            // The object path is the hash plus the subclass's object extension, directly inside
            // the cache directory.
            var destFile = _cacheDir.Combine(hash).ChangeExtension(ObjectExtension());

            // A cached object is returned without running the compiler, as a plain
            // ProvideObjectResult carrying no invocation or timing.
            if (destFile.FileExists() && !_ignoreOldObjectFiles)
            {
                return new ProvideObjectResult { ObjectFile = destFile };
            }

            // Appended after hashing, so the output path, itself derived from the hash, does not
            // feed back into it.
            invocation.Arguments = invocation.Arguments.Concat(OutputArgumentFor(destFile));

            Shell.ExecuteResult shellResult;
            using (TinyProfiler.Section("Compile", file.FileName))
            {
                shellResult = invocation.Execute();
            }

            var result = ShellResultToCompilationResult(shellResult);
            result.Invocation = invocation;
            result.ObjectFile = destFile;
            return result;
        }

        /// <summary>
        /// Exit code 0 counts as success; the text kept for error reports comes from
        /// GetInterestingOutputFromCompilationShellResult, which subclasses can override when the
        /// compiler writes diagnostics elsewhere.
        /// </summary>
        protected virtual CompilationResult ShellResultToCompilationResult(Shell.ExecuteResult shellResult)
        {
            return new CompilationResult
            {
                Duration = shellResult.Duration,
                Success = shellResult.ExitCode == 0,
                InterestingOutput = GetInterestingOutputFromCompilationShellResult(shellResult)
            };
        }       

        /// <summary>
        /// Standard output only by default.
        /// </summary>
        protected virtual string GetInterestingOutputFromCompilationShellResult(Shell.ExecuteResult shellResult)
        {
            return shellResult.StdOut;
        }

        

        protected virtual LinkerResult ShellResultToLinkerResult(Shell.ExecuteResult shellResult)
        {
            return new LinkerResult
            {
                Duration = shellResult.Duration,
                Success = shellResult.ExitCode == 0,
                InterestingOutput = GetInterestingOutputFromLinkerShellResult(shellResult)
            };
        }

        protected virtual string GetInterestingOutputFromLinkerShellResult(Shell.ExecuteResult shellResult)
        {
            return shellResult.StdOut;
        }

        /// <summary>
        /// Runs the command from MakeLinkerExecuteArgs once over all objects; builders that produce
        /// output another way override this method instead.
        /// </summary>
        protected virtual void PostprocessObjectFiles(IEnumerable<NiceIO.NPath> objectFiles)
        {
            using (TinyProfiler.Section("link"))
            {
                var executeArgs = MakeLinkerExecuteArgs(objectFiles);
                var shellResult = Shell.Execute(executeArgs);
                var linkerResult = ShellResultToLinkerResult(shellResult);

                if (!linkerResult.Success)
                    throw BuilderFailedExceptionForFailedLinkerExecution(linkerResult, executeArgs);
            }

        }

        /// <summary>
        /// The message is the linker arguments, a blank line, then the linker's output.
        /// </summary>
        private BuilderFailedException BuilderFailedExceptionForFailedLinkerExecution(LinkerResult result, Shell.ExecuteArgs executableInvocation)
        {
            return new BuilderFailedException(
                string.Format("{0}{1}{1}{2}",
                executableInvocation.Arguments,
                Environment.NewLine,
                result.InterestingOutput));
        }

        /// <summary>
        /// Throws by default, so a subclass must override this or PostprocessObjectFiles.
        /// </summary>
        protected virtual Shell.ExecuteArgs MakeLinkerExecuteArgs(IEnumerable<NiceIO.NPath> objectFiles)
        {
            throw new InvalidProgramException("Either override PostprocessObjectFiles or override MakeLinkerExecuteArgs");
        }

        /// <summary>
        /// Only Boehm sources get defines here; all others get an empty array.
        /// </summary>
        protected virtual IEnumerable<string> Defines(NiceIO.NPath sourceFile)
        {
            if (IsBoehmFile(sourceFile))
                return BoehmDefines();

            return new string[0];
        }

        /// <summary>
        /// Null by default; passed unchanged into every compiler invocation.
        /// </summary>
        protected virtual Dictionary<string, string> EnvVars()
        {
            return null;
        }


        /// <summary>
        /// True for any file under the Boehm root, including extra/gc.c.
        /// </summary>
        protected static bool IsBoehmFile(NiceIO.NPath sourceFile)
        {
            return sourceFile.IsChildOf(BoehmDir);
        }

        /// <summary>
        /// Builder-wide include paths come before the subclass's system include paths.
        /// </summary>
        protected IEnumerable<NiceIO.NPath> IncludePathsFor(NiceIO.NPath sourceFile)
        {
            var baseDir = BaseDirOf(sourceFile);

            return IncludePathsForBaseDir(baseDir).Concat(SystemIncludePathsForBaseDir(baseDir));
        }

        protected IEnumerable<NiceIO.NPath> IncludesForIL2CppOutputProject()
        {
            return _sourceDirs.SelectMany(SystemIncludePathsForBaseDir).Distinct();
        }

        /// <summary>
        /// Generated code sees libil2cpp and itself, libil2cpp sees itself and Boehm's include
        /// directory, and Boehm sees its include directory and libatomic_ops/src; any other
        /// directory throws.
        /// </summary>
        internal IEnumerable<NiceIO.NPath> IncludePathsForBaseDir(NiceIO.NPath basedir)
        {
            if (basedir == _generatedSourcesDir)
                return new[] { LibIL2CPPDir, _generatedSourcesDir };

            if (basedir == LibIL2CPPDir)
                return new[] { LibIL2CPPDir, BoehmDir.Combine("include") };

            if (basedir == BoehmDir)
                return new[] { BoehmDir.Combine("include"), BoehmDir.Combine("libatomic_ops/src") };

            throw new InvalidOperationException("Unknown basedir: " + basedir);
        }

        /// <summary>
        /// SingleOrDefault throws InvalidOperationException if the file lies under more than one
        /// source root; a file under none gives null and then ArgumentException.
        /// </summary>
        private NiceIO.NPath BaseDirOf(NiceIO.NPath sourceFile)
        {
            var basedir = _sourceDirs.SingleOrDefault(sourceFile.IsChildOf);

            if (basedir == null)
                throw new ArgumentException("Cannot find basedir for sourcefile: " + sourceFile);

            return basedir;
        }

        /// <summary>
        /// Empty hook, run last in Build.
        /// </summary>
        protected virtual void FinalizeBuild()
        {
        }
    }
}
