/*
 * Reports Visual Studio version 10.0 and builds header and library search paths from the base
 * class's _visualStudioDirectory plus a fixed Windows SDK v7.0A folder. Defines, static libraries
 * and compile flags are passed through from the base class unchanged.
 */
using System;
using System.Collections.Generic;
using NiceIO;
using Unity.IL2CPP.Building.Architectures;

namespace Unity.IL2CPP.Building.ToolChains
{
	public class MsvcDesktopToolChain : MsvcToolChain
	{
		public MsvcDesktopToolChain(Architecture architecture, BuildConfiguration buildConfiguration) : base(architecture, buildConfiguration)
		{
		}

		protected override Version VisualStudioVersion
		{ 
			get { return new Version(10, 0); }
		}

		protected override NPath VisualStudioLibPath()
		{
			// This returns the 32-bit lib folder whatever the architecture, unlike
			// ToolChainLibraryPaths, which picks VC\lib\amd64 for x64.
			return _visualStudioDirectory.Combine("VC/lib");
		}

		public override IEnumerable<string> ToolChainDefines()
		{
			foreach (var define in base.ToolChainDefines())
			{
				yield return define;
			}
		}

		public override IEnumerable<NPath> ToolChainIncludePaths()
		{
			yield return _visualStudioDirectory.Combine("VC/include");
			yield return new NPath(@"C:\Program Files (x86)\Microsoft SDKs\Windows\v7.0A\Include");
		}

		public override IEnumerable<NPath> ToolChainLibraryPaths()
		{
			// The architecture check runs lazily, so the NotSupportedException appears only when a
			// caller enumerates the result, not when the method is called.
			if(Architecture is x86Architecture)
				yield return _visualStudioDirectory.Combine(@"VC\lib");
			else if(Architecture is x64Architecture)
				yield return _visualStudioDirectory.Combine(@"VC\lib\amd64");
			else throw new NotSupportedException("Unknown architecture: " + Architecture);

			// Both SDK library folders come after the architecture-specific folder for x86 and x64
			// alike, with the 32-bit SDK folder listed first.
			yield return new NPath(@"C:\Program Files (x86)\Microsoft SDKs\Windows\v7.0A\Lib");
			yield return new NPath(@"C:\Program Files (x86)\Microsoft SDKs\Windows\v7.0A\Lib\x64");
		}

		public override IEnumerable<string> ToolChainStaticLibraries()
		{
			foreach (var staticLibrary in base.ToolChainStaticLibraries())
			{
				yield return staticLibrary;
			}
		}

		public override IEnumerable<string> CompileFlagsFor(CppSourceCompileInstruction cppSourceCompileInstruction)
		{
			foreach (var flag in base.CompileFlagsFor(cppSourceCompileInstruction))
			{
				yield return flag;
			}
		}
	}
}
