/*
 * Loads the game's assemblies into one list ordered by priority, then hands control to
 * UnityEngine's own metadata loader. LoadAssemblies must run before LoadedAssemblies or
 * UnityEngineAssembly is read. It loads UnityEngine first, connects UnityEngine's scripting
 * utilities to this bridge's handle lookup and method lookup, and then loads each other eligible
 * .dll by name. It sorts the list with AssemblySorter and stores it. It returns the pointer that
 * the metadata Load method returns, or IntPtr.Zero if UnityEngine can't be loaded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngineInternal;

namespace WinRTBridge
{
    public static class AssemblyProvider
    {
        /// <summary>
        /// Assigned only by LoadAssemblies, after sorting.
        /// </summary>
        private static List<Assembly> _assemblies;
        private static Assembly _unityEngineAssembly;

        internal static List<Assembly> LoadedAssemblies
        {
            get
            {
                // After a successful LoadAssemblies the list holds at least the core assembly and
                // UnityEngine, so it is never empty here.
                if (_assemblies.Count == 0)
                {
                    throw new Exception("No assemblies loaded?!");
                }
                return _assemblies;
            }
        }

        internal static Assembly UnityEngineAssembly { get { return _unityEngineAssembly; } }

        /// <summary>
        /// Orders assemblies by descending priority: UnityEngine comes first, then the main game
        /// script assemblies, then the firstpass ones, and then every other assembly at 0.
        /// </summary>
        internal class AssemblySorter : IComparer<Assembly>
        {
            private int GetPriority(Assembly a)
            {
                string name = a.ManifestModule.Name;
                if (String.Compare(name, "UnityEngine.dll", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return 1000;
                }
                if (String.Compare(name, "Assembly-CSharp.dll", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return 499;
                }
                if (String.Compare(name, "Assembly-UnityScript.dll", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return 498;
                }
                if (String.Compare(name, "Assembly-Boo.dll", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return 497;
                }
                if (String.Compare(name, "Assembly-CSharp-firstpass.dll", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return 399;
                }
                if (String.Compare(name, "Assembly-UnityScript-firstpass.dll", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return 398;
                }
                if (String.Compare(name, "Assembly-Boo-firstpass.dll", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return 397;
                }
                return 0;
            }

            public int Compare(Assembly a, Assembly b)
            {
                // Subtracting a from b gives a descending order. Example: Compare(UnityEngine,
                // Assembly-CSharp) = 499 - 1000 = -501, so UnityEngine sorts first. The priorities
                // are small, so the subtraction cannot overflow. List.Sort is not stable, so
                // assemblies that share priority 0 may come out in any relative order.
                return GetPriority(b) - GetPriority(a);
            }
        }

        internal static unsafe IntPtr LoadAssemblies(string[] assemblyPaths)
        {
            List<Assembly> list = new List<Assembly>();
            // The assembly that defines object is added first, but it has priority 0 and so ends
            // up among the unranked assemblies after sorting.
            list.Add(typeof(object).Assembly);
            try
            {
                _unityEngineAssembly = Assembly.Load(new AssemblyName("UnityEngine"));
                // The callbacks are registered right after UnityEngine loads and before any game
                // assembly is loaded.
                ScriptingUtils.SetupGCHandleToObjectCallback(WinRTBridge.GetGCHandles().GetObject);
                ScriptingUtils._getMethodDelegate = InternalUtils.GetMethod;
                list.Add(_unityEngineAssembly);
            }
            catch (Exception ex)
            {
                ExceptionHandling.HandleException(ex, "Failed to load UnityEngine.dll");
                // On failure nothing is stored in _assemblies.
                return IntPtr.Zero;
            }
            for (int i = 0; i < assemblyPaths.Length; ++i)
            {
                string text = assemblyPaths[i];
                // The path must end in ".dll". IndexOf finds the first occurrence, so "Foo.dll"
                // (index 3 = 7 - 4) passes, while "Foo.dll.bak" and "a.dll.dll" fail. The listed
                // names are excluded by exact, case-sensitive match, and UnityEngine.dll is
                // excluded because it was loaded above.
                if (text.IndexOf(".dll") == text.Length - 4 && text != "UnityEngine.dll" && text != "UnityPlayer.dll" && text != "BridgeInterface.dll" && text != "d3dcompiler_45.dll" && text != "StubCppComponent.dll")
                {
                    // Assembly.Load takes a simple assembly name, so only the file name without
                    // its extension is kept.
                    string assemblyString = System.IO.Path.GetFileNameWithoutExtension(text);
                    // Files that fail to load are skipped without any report.
                    try
                    {
                        Assembly assembly = Assembly.Load(new AssemblyName(assemblyString));
                        list.Add(assembly);
                    }
                    catch
                    {
                    }
                }
            }
            list.Sort(new AssemblySorter());
            _assemblies = list;
            return LoadUnityMetadata();
        }
        private static IntPtr LoadUnityMetadata()
        {
            // The metadata type is found by its full name through reflection. Its Load method must
            // be public, static, declared on that type and take no arguments, and it returns a
            // boxed IntPtr that is unboxed here.
            Type a = _unityEngineAssembly.GetType("UnityEngine.Internal.$Metadata");
            MethodInfo method = a.GetMethod("Load", BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly);
            return (IntPtr)method.Invoke(null, null);
        }
    }
}
