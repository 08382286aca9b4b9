/*
 * Where the tool chain finds the runtime sources and the engine's source tree, and what host it
 * runs on. Both roots are settings (environment variables), never fixed paths: IL2CPP_ROOT names
 * the folder holding libil2cpp and external/boehmgc, ENGINE_SOURCE_ROOT an optional source tree.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using NiceIO;

namespace Unity.IL2CPP.Common
{
    public static class CommonPaths
    {
        public static NPath Il2CppRoot
        {
            get
            {
                var root = Environment.GetEnvironmentVariable("IL2CPP_ROOT");
                if (string.IsNullOrEmpty(root))
                    throw new InvalidOperationException("Set IL2CPP_ROOT to the folder that holds libil2cpp and external/boehmgc");
                return new NPath(root);
            }
        }
    }

    public static class UnitySourceCode
    {
        public static bool Available
        {
            get { return Paths.UnityRoot != null && Directory.Exists(Paths.UnityRoot.ToString()); }
        }

        public static class Paths
        {
            public static NPath UnityRoot
            {
                get
                {
                    var root = Environment.GetEnvironmentVariable("ENGINE_SOURCE_ROOT");
                    return string.IsNullOrEmpty(root) ? null : new NPath(root);
                }
            }
        }
    }

    public static class PlatformUtils
    {
        public static bool IsWindows()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }

        public static bool IsLinux()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        }

        public static bool IsOSX()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        }
    }

    public static class IntelArchitectureHelper
    {
        public enum Architecture
        {
            x86,
            x64
        }

        /// <summary>
        /// The architecture the host's native compiler targets: x86 on a 32-bit Intel host, x64
        /// otherwise.
        /// </summary>
        public static Architecture NativeCompilerArchitecture
        {
            get { return RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.X86 ? Architecture.x86 : Architecture.x64; }
        }
    }

    public enum Il2CppRuntimePlatform
    {
        iOS,
        JavaScript,
        MacOSX,
        WinRT
    }
}
