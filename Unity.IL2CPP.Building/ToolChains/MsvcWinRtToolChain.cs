/*
 * Extends the MSVC toolchain for Windows Store builds by overriding a few base hooks: the Visual
 * Studio version, the environment check, the library directory and a post-build step. After
 * linking, FinalizeBuild turns the configured Architecture into a short token and writes it into a
 * manifest template copied beside the executable. The define, library, linker and compile-flag
 * overrides yield the base sequences unchanged, so those parts behave as in MsvcToolChain.
 */
using System.Collections.Generic;
using NiceIO;
using Unity.IL2CPP.Building.Architectures;
using Unity.IL2CPP.Common;

namespace Unity.IL2CPP.Building.ToolChains
{
    public class MsvcWinRtToolChain : MsvcToolChain
    {
        public MsvcWinRtToolChain(Architecture architecture, BuildConfiguration buildConfiguration) : base(architecture, buildConfiguration)
        {
        }

        protected override System.Version VisualStudioVersion { get { return new System.Version(14, 0); } }

        public override bool CanBuildInCurrentEnvironment()
        {
            return _hasUWPSDKInstalled;
        }

        public override IEnumerable<System.Type> SupportedArchitectures()
        {
            return new[] { typeof(x86Architecture), typeof(x64Architecture), typeof(ARMv7Architecture) };
        }

        public override void FinalizeBuild(NPath outputFile)
        {
            // Only executables get a manifest; a .dll or .lib output returns here without writing
            // anything.
            if (!outputFile.HasExtension(".exe"))
                return;

            string arch;
            // Type patterns pick the token; any other architecture throws before any file is read
            // or written.
            switch (Architecture)
            {
                case x86Architecture _:
                    arch = "x86";
                    break;
                case x64Architecture _:
                    arch = "x64";
                    break;
                case ARMv7Architecture _:
                    arch = "arm";
                    break;
                default:
                    throw new System.NotSupportedException($"Architecture {Architecture} is not supported by MsvcWinRtIL2CPPOutputBuilder!");
            }

            var appxManifestPath = CommonPaths.Il2CppRoot.Combine("Unity.IL2CPP.WinRT\\AppxManifest.xml");
            // The copy keeps the template's file name, AppxManifest.xml, and goes in the output
            // file's directory.
            var outputAppxManifestPath = outputFile.Parent.Combine(appxManifestPath.FileName);

            var appxTemplateContents = appxManifestPath.ReadAllText();
            // Replace swaps every occurrence of the placeholder, so __ARCHITECTURE__ becomes arm
            // on ARMv7.
            outputAppxManifestPath.WriteAllText(appxTemplateContents.Replace("__ARCHITECTURE__", arch));
        }

        protected override NPath VisualStudioLibPath()
        {
            return _visualStudioDirectory.Combine("VC/lib/store");
        }

        public override IEnumerable<string> ToolChainDefines()
        {
            // Yields the base defines lazily, one at a time, adding nothing.
            foreach (var item in base.ToolChainDefines())
                yield return item;
        }

        public override IEnumerable<string> ToolChainStaticLibraries()
        {
            foreach (var item in base.ToolChainStaticLibraries())
                yield return item;
        }

        protected override IEnumerable<string> GetLinkerArgs(IEnumerable<NPath> staticLibraries, NPath outputFile)
        {
            foreach (var item in base.GetLinkerArgs(staticLibraries, outputFile))
                yield return item;
        }

        public override IEnumerable<string> CompileFlagsFor(CppSourceCompileInstruction cppSourceCompileInstruction)
        {
            foreach (var item in base.CompileFlagsFor(cppSourceCompileInstruction))
                yield return item;
        }
    }
}
