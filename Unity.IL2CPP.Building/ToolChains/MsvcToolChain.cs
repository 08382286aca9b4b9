/*
 * The Visual C++ tool chain that the desktop and Windows Store tool chains refine: finds Visual
 * Studio by its version under Program Files (x86), and builds the compile flags for one source and
 * the linker arguments from the architecture, configuration, paths and libraries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NiceIO;
using Unity.IL2CPP.Building.Architectures;
using Unity.IL2CPP.Common;

namespace Unity.IL2CPP.Building.ToolChains
{
	/// <summary>
	/// Carries one source file's own compile inputs. CompileFlagsFor emits its Defines and
	/// IncludePaths after the tool chain's own, so neither sequence may be null.
	/// </summary>
	public class CppSourceCompileInstruction
	{
		public NPath SourceFile;
		public IEnumerable<string> Defines;
		public IEnumerable<NPath> IncludePaths;
	}

	public abstract class MsvcToolChain
	{
		protected readonly NPath _visualStudioDirectory;
		protected readonly bool _hasUWPSDKInstalled;

		public Architecture Architecture { get; private set; }
		public BuildConfiguration BuildConfiguration { get; private set; }

		protected MsvcToolChain(Architecture architecture, BuildConfiguration buildConfiguration)
		{
			Architecture = architecture;
			BuildConfiguration = buildConfiguration;
			var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
			// The folder name uses the version's first two components, e.g. version 14.0 gives
			// "<Program Files (x86)>\Microsoft Visual Studio 14.0". Whether the folder exists is
			// not checked.
			_visualStudioDirectory = new NPath(Path.Combine(programFilesX86, "Microsoft Visual Studio " + VisualStudioVersion.ToString(2)));
			// The IsWindows test comes first and short-circuits, so the registry is opened only on
			// Windows. The flag is true only when the SDK key opens.
			_hasUWPSDKInstalled = PlatformUtils.IsWindows() && Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SDKs\Windows\v10.0") != null;
		}

		/// <summary>
		/// Only Major.Minor of this value reaches the directory name.
		/// </summary>
		protected abstract Version VisualStudioVersion { get; }

		protected abstract NPath VisualStudioLibPath();

		public virtual bool CanBuildInCurrentEnvironment()
		{
			return PlatformUtils.IsWindows();
		}

		public virtual IEnumerable<Type> SupportedArchitectures()
		{
			return new[] { typeof(x86Architecture), typeof(x64Architecture) };
		}

		public virtual IEnumerable<string> ToolChainDefines()
		{
			yield return "_WINDOWS";
			yield return BuildConfiguration == BuildConfiguration.Debug ? "_DEBUG" : "NDEBUG";
		}

		public virtual IEnumerable<NPath> ToolChainIncludePaths()
		{
			yield return _visualStudioDirectory.Combine("VC/include");
		}

		/// <summary>
		/// Picks the library folder by architecture: x64 uses the amd64 subfolder, ARMv7 uses arm,
		/// and any other architecture (x86 among those supported) uses the lib path itself.
		/// </summary>
		public virtual IEnumerable<NPath> ToolChainLibraryPaths()
		{
			if (Architecture is x64Architecture)
				yield return VisualStudioLibPath().Combine("amd64");
			else if (Architecture is ARMv7Architecture)
				yield return VisualStudioLibPath().Combine("arm");
			else
				yield return VisualStudioLibPath();
		}

		public virtual IEnumerable<string> ToolChainStaticLibraries()
		{
			yield return "kernel32.lib";
		}

		/// <summary>
		/// Order matters: tool chain defines come before the instruction's defines, tool chain
		/// include paths before the instruction's, and the source file comes last. /c compiles
		/// without linking. Debug gets /Od, and every other configuration gets /O2.
		/// </summary>
		public virtual IEnumerable<string> CompileFlagsFor(CppSourceCompileInstruction cppSourceCompileInstruction)
		{
			yield return "/nologo";
			yield return "/c";
			yield return BuildConfiguration == BuildConfiguration.Debug ? "/Od" : "/O2";
			foreach (var define in ToolChainDefines())
				yield return "/D" + define;
			foreach (var define in cppSourceCompileInstruction.Defines)
				yield return "/D" + define;
			foreach (var includePath in ToolChainIncludePaths())
				yield return "/I" + includePath.InQuotes();
			foreach (var includePath in cppSourceCompileInstruction.IncludePaths)
				yield return "/I" + includePath.InQuotes();
			yield return cppSourceCompileInstruction.SourceFile.InQuotes();
		}

		/// <summary>
		/// The machine flag comes from the architecture. Debug links with /DEBUG and any other
		/// configuration with /OPT:REF. Tool chain libraries are bare names found through the
		/// /LIBPATH folders; the caller's libraries follow as quoted paths.
		/// </summary>
		protected virtual IEnumerable<string> GetLinkerArgs(IEnumerable<NPath> staticLibraries, NPath outputFile)
		{
			yield return "/NOLOGO";
			yield return Architecture.MachineFlag;
			yield return BuildConfiguration == BuildConfiguration.Debug ? "/DEBUG" : "/OPT:REF";
			yield return "/OUT:" + outputFile.InQuotes();
			foreach (var libraryPath in ToolChainLibraryPaths())
				yield return "/LIBPATH:" + libraryPath.InQuotes();
			foreach (var library in ToolChainStaticLibraries())
				yield return library;
			foreach (var library in staticLibraries)
				yield return library.InQuotes();
		}

		/// <summary>
		/// Does nothing here. Subclasses can override it to act on the finished output file.
		/// </summary>
		public virtual void FinalizeBuild(NPath outputFile)
		{
		}
	}
}
