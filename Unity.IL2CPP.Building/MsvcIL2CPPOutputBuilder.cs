/*
 * Builds the command lines for Visual C++'s cl.exe and link.exe, plus a Windows Store subclass
 * that finds the Windows 10 SDK in the registry and adds its headers and libraries. The abstract
 * class fixes where the tools sit under the Visual Studio directory and builds compile and link
 * flags from fields of its base builder. Subclasses supply the Visual Studio version and the
 * library search paths. The Store builder copies an activation header into the generated sources
 * when the build starts, and writes an architecture-specific manifest beside an .exe output when
 * it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NiceIO;
using Unity.IL2CPP.Common;

namespace Unity.IL2CPP.Building
{
    public abstract class MsvcIL2CPPOutputBuilder : IL2CPPOutputBuilder
    {
        protected readonly NPath _visualStudioDirectory;
        private string _argumentResponseFile;

        public MsvcIL2CPPOutputBuilder(IArchitecture architecture)
            : base(architecture)
        {
            // VisualStudioVersion is read here, before any subclass constructor has run, so an
            // override must not depend on its own instance fields. For version 14.0, ToString(2)
            // gives "14.0", so the folder is "Microsoft Visual Studio 14.0" under Program Files
            // (x86).
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            _visualStudioDirectory = new NPath(Path.Combine(programFilesX86, "Microsoft Visual Studio " + VisualStudioVersion.ToString(2)));
        }

        protected abstract Version VisualStudioVersion { get; }

        /// <summary>
        /// An IntelX86 target uses the tools directly in VC/bin, and every other architecture uses
        /// the amd64 subfolder, so for x64 cl.exe resolves to VC/bin/amd64/cl.exe.
        /// </summary>
        NPath MSVCTool(string toolName)
        {
            var toolDir = _visualStudioDirectory.Combine("VC/bin");

            if (_architecture is IntelX86)
                return toolDir.Combine(toolName);
            return toolDir.Combine("amd64", toolName);
        }

        protected abstract IEnumerable<string> LibraryPaths();

        protected override Dictionary<string, string> EnvVars()
        {
            var envVars = new Dictionary<string, string>();
            // PATH is the only entry, set to the IDE folder under Common7 of the Visual Studio
            // install.
            envVars.Add("PATH", _visualStudioDirectory + "\\Common7\\IDE");
            return envVars;
        }

        public override bool CanRunInCurrentEnvironment()
        {
            return Common.PlatformUtils.IsWindows();
        }

        protected override Shell.ExecuteArgs MakeLinkerExecuteArgs(IEnumerable<NPath> objectFiles)
        {
            var arguments = new List<string>(GetLinkerArgs());

            // The object files go into a temporary response file passed as @path, so the command
            // length stays the same however many objects are linked; this argument comes after
            // every flag from GetLinkerArgs. PostprocessObjectFiles deletes it once the link has run.
            var argumentResponseFile = _argumentResponseFile = Path.GetTempFileName();

            arguments.Add("@" + argumentResponseFile.InQuotes());

            File.WriteAllText(argumentResponseFile, objectFiles.InQuotes().SeparateWithSpaces());

            return new Shell.ExecuteArgs()
            {
                Arguments = arguments.SeparateWithSpaces(),
                Executable = MSVCTool("link.exe").ToString(),
                EnvVars = EnvVars()
            };
        }

        protected override void PostprocessObjectFiles(IEnumerable<NPath> objectFiles)
        {
            try
            {
                base.PostprocessObjectFiles(objectFiles);
            }
            finally
            {
                if (_argumentResponseFile != null)
                    File.Delete(_argumentResponseFile);
            }
        }

        protected override NPath CompilerExecutableFor(NPath sourceFile)
        {
            return MSVCTool("cl.exe");
        }

        protected override string ObjectExtension()
        {
            return ".obj";
        }

        /// <summary>
        /// Defines come first, then one quoted /I flag for each entry of the inherited include path
        /// list.
        /// </summary>
        protected override IEnumerable<string> CompileFlagsFor(NPath sourceFile)
        {
            foreach (var define in Defines(sourceFile))
                yield return define;

            foreach (var directory in _includePaths)
                yield return "/I" + directory.InQuotes();
        }

        protected override IEnumerable<string> OutputArgumentFor(NPath objectFile)
        {
            yield return "/Fo" + objectFile.InQuotes();
        }

        protected virtual IEnumerable<string> GetLinkerArgs()
        {
            yield return "/NOLOGO";
            yield return "/INCREMENTAL:NO";
            yield return "/NXCOMPAT";
            yield return "/DYNAMICBASE";

            if (_architecture is IntelX64)
                yield return "/HIGHENTROPYVA";

            yield return _architecture.MachineFlag;

            // Release links treat linker warnings as errors, while debug links allow them.
            yield return _debugMode ? "/WX:NO" : "/WX";

            yield return "/LTCG:NEWLINKORDER";

            foreach (var defaultLib in _defaultLibsWin)
                yield return "/DEFAULTLIB:\"" + defaultLib + "\"";

            if (_architecture is IntelX86)
                yield return "/SAFESEH";

            // Debug links keep debug information, and release links drop unreferenced code and
            // data; identical COMDAT folding is off for IntelX86 and on for every other
            // architecture.
            if (_debugMode)
                yield return "/DEBUG";
            else
                yield return "/OPT:REF";

            if (_architecture is IntelX86)
                yield return "/OPT:NOICF";
            else
                yield return "/OPT:ICF";

            yield return "/OUT:" + _outFile.InQuotes();

            foreach (var libraryPath in LibraryPaths())
                yield return "/LIBPATH:" + libraryPath.InQuotes();
        }

        protected override IEnumerable<string> Defines(NPath sourceFile)
        {
            foreach (var define in base.Defines(sourceFile))
                yield return define;
        }
    }
    public class MsvcWinRtIL2CPPOutputBuilder : MsvcIL2CPPOutputBuilder
    {
        private readonly NPath _windowsKitsDirectory;
        private readonly string _sdkVersion;
        /// <summary>
        /// Becomes true only when the registry key exists and both InstallationFolder and
        /// ProductVersion are non-empty; anything missing leaves it false, so CanRunInCurrentEnvironment
        /// reports false.
        /// </summary>
        private bool _hasUWPSDKInstalled;

        protected override Version VisualStudioVersion
        {
            get
            {
                return new Version(14, 0);
            }
        }

        public MsvcWinRtIL2CPPOutputBuilder() : this(GetCurrentArchitecture())
        {
        }

        public MsvcWinRtIL2CPPOutputBuilder(IArchitecture architecture)
            : base(architecture)
        {
            _hasUWPSDKInstalled = false;

            if (!PlatformUtils.IsWindows())
                return;

            // Reads the Windows 10 SDK entry from the 32-bit registry view; off Windows the
            // constructor has already returned.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SDKs\Windows\v10.0");
            if (key != null)
            {
                var windowsKitsDirectory = (string)key.GetValue("InstallationFolder");
                if (!string.IsNullOrEmpty(windowsKitsDirectory))
                {
                    _windowsKitsDirectory = new NPath(windowsKitsDirectory);
                    _sdkVersion = (string)key.GetValue("ProductVersion");
                    if (!string.IsNullOrEmpty(_sdkVersion))
                    {
                        // Appends ".0" so the value names a folder under the SDK's Include and Lib
                        // directories; for example, 10.0.10586 becomes 10.0.10586.0.
                        _sdkVersion += ".0";
                        _hasUWPSDKInstalled = true;
                    }
                }
            }
        }

        public override bool CanRunInCurrentEnvironment()
        {
            return _hasUWPSDKInstalled;
        }

        protected override void InitializeBuilder()
        {
            base.InitializeBuilder();
            // Only an .exe output gets the activation header, and the check is case-sensitive, so
            // ".EXE" skips the copy. File.Copy without overwrite throws if ActivateApp.h is
            // already in the generated sources directory.
            if (Path.GetExtension(_outFile) != ".exe")
                return;
            var activateAppFileName = CommonPaths.Il2CppRoot.Combine("Unity.IL2CPP.WinRT\\ActivateApp.h").ToString();

            var outputFileName = _generatedSourcesDir.Combine(Path.GetFileName(activateAppFileName)).ToString();
            File.Copy(activateAppFileName, outputFileName);
        }

        protected override void FinalizeBuild()
        {
            if (Path.GetExtension(_outFile) != ".exe")
                return;

            string architecture;
            // The manifest's architecture follows the native compiler architecture: x86 stays x86,
            // and anything else becomes x64.
            if (IntelArchitectureHelper.NativeCompilerArchitecture == IntelArchitectureHelper.Architecture.x86)
            {
                architecture = "x86";
            }
            else
            {
                architecture = "x64";
            }

            // Every __ARCHITECTURE__ token in the template is replaced, and the result is written
            // as AppxManifest.xml in the output file's directory, overwriting any existing copy.
            var appxManifestFileName = CommonPaths.Il2CppRoot.Combine("Unity.IL2CPP.WinRT\\AppxManifest.xml").ToString();

            var outputPath = Path.Combine(Path.GetDirectoryName(_outFile), Path.GetFileName(appxManifestFileName));

            var content = File.ReadAllText(appxManifestFileName);

            File.WriteAllText(outputPath, content.Replace("__ARCHITECTURE__", architecture));
        }

        protected override IEnumerable<string> GetLinkerArgs()
        {
            foreach (var arg in base.GetLinkerArgs())
                yield return arg;
        }

        protected override IEnumerable<string> Defines(NPath sourceFile)
        {
            foreach (var define in base.Defines(sourceFile))
                yield return define;
        }

        protected override IEnumerable<string> StaticLibraries()
        {
            yield return "Shcore.lib";
            yield return "WindowsApp.lib";
            yield return "Ws2_32.lib";
        }

        protected override IEnumerable<NPath> SystemIncludePathsForBaseDir(NPath baseDir)
        {
            yield return _visualStudioDirectory.Combine("VC/include");
            var include = _windowsKitsDirectory.Combine("Include").Combine(_sdkVersion);
            yield return include.Combine("shared");
            yield return include.Combine("um");
            yield return include.Combine("winrt");
            yield return include.Combine("ucrt");
        }

        /// <summary>
        /// With SDK version 10.0.10586.0, an x86 target gets VC/lib/store plus
        /// Lib/10.0.10586.0/um/x86 and ucrt/x86; other architectures get the amd64 store libraries
        /// and the x64 SDK folders.
        /// </summary>
        protected override IEnumerable<string> LibraryPaths()
        {
            var visualStudioSDKDirectory = _windowsKitsDirectory.Combine("Lib").Combine(_sdkVersion);

            if (_architecture is IntelX86)
            {
                yield return _visualStudioDirectory.Combine("VC/lib/store").ToString();
                yield return visualStudioSDKDirectory.Combine("um/x86").ToString();
                yield return visualStudioSDKDirectory.Combine("ucrt/x86").ToString();
            }
            else
            {
                yield return _visualStudioDirectory.Combine("VC/lib/store/amd64").ToString();
                yield return visualStudioSDKDirectory.Combine("um/x64").ToString();
                yield return visualStudioSDKDirectory.Combine("ucrt/x64").ToString();
            }
        }
    }
}
