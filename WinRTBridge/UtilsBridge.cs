/*
 * Gives the engine side a set of runtime services through one bridge class. These cover loading
 * script libraries named in a line-separated list, forwarding delegate setup and a platform-invoke
 * query by reflection to a proxy type, and converting interface content for a callback. It also
 * compares handled objects and passes memory collection calls through to the runtime. Load
 * failures are not thrown; their text is stored in LoadAssembliesError, and the call returns zero.
 * The two content conversions differ only in whether objects travel as references or as handles.
 */
using System;
using System.Linq;
using System.Reflection;

namespace WinRTBridge
{
    /// <summary>
    /// Windows Runtime metadata marks the class as usable under both threading models and agile
    /// across apartments, with its static members described by IUtilsStatic.
    /// </summary>
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(16777216u)]
    [global::Windows.Foundation.Metadata.StaticAttribute(typeof(global::WinRTBridge.IUtilsStatic), 16777216u)]
    [global::Windows.Foundation.Metadata.VersionAttribute(16777216u)]
    internal sealed class UtilsBridge : global::BridgeInterface.IUtils
    {
        public static bool IsDebuggerAttached()
        {
            return global::System.Diagnostics.Debugger.IsAttached;
        }
        
        public global::System.Int64 LoadAssemblies(global::System.String assemblies)
        {
            try
            {
                // Splitting on both '\n' and '\r' and dropping empty entries means "A\r\nB\n"
                // yields only "A" and "B".
                string[] assemblyNames = assemblies.Split(new char[] { '\n', '\r' }, global::System.StringSplitOptions.RemoveEmptyEntries);
                return AssemblyProvider.LoadAssemblies(assemblyNames).ToInt64();
            }
            catch (Exception ex)
            {
                // The full exception text is kept for the caller, and zero is returned. A later
                // successful call leaves this text unchanged.
                LoadAssembliesError = $"Failed to load assemblies:{Environment.NewLine}{ex}";
                return 0;
            }
        }
        
        public string LoadAssembliesError { get; private set; }
        
        /// <summary>
        /// Yields null when the named type is not found in the loaded assembly.
        /// </summary>
        private global::System.Type GetUnityEngineProxyType()
        {
            Assembly assembly = Assembly.Load(new global::System.Reflection.AssemblyName("UnityEngineProxy"));
            if (assembly != null)
                return assembly.GetType("UnityEngineProxy.InternalCalls");
            return null;
        }
        
        public void SetupDelegates()
        {
            Type type = GetUnityEngineProxyType();
            if (type == null)
                return;
            MethodInfo method = type.GetTypeInfo().DeclaredMethods.First(m => m.Name == "SetupDelegates");
            if (method == null)
                return;
            // A null target and null arguments invoke the method as static with no parameters.
            method.Invoke(null, null);
        }
        
        public bool IsPlatformInvokeSupported()
        {
            Type type = GetUnityEngineProxyType();
            if (type == null)
                return false;
            MethodInfo method = type.GetTypeInfo().DeclaredMethods.First(m => m.Name == "IsPlatformInvokeSupported");
            if (method == null)
                return false;
            // The invoked method's boxed result is unboxed to bool.
            return (bool)method.Invoke(null, null);
        }
        
        public void ScriptingGUIContentToTempNative(object content, BridgeInterface.ScriptingGUIContentToTempNativeDelegate callback)
        {
            global::UnityEngine.GUIContent guiContent = (global::UnityEngine.GUIContent)content;
            global::UnityEngine.Texture image = guiContent.image;
            // Null text is replaced by the literal "(Null)", while the tooltip is passed on as it
            // is.
            string text = (guiContent.text != null) ? guiContent.text : @"(Null)";
            callback(text, guiContent.tooltip, image);
        }
        
        public void ScriptingGUIContentToTempNativeGC(long content, BridgeInterface.ScriptingGUIContentToTempNativeDelegateGC callback)
        {
            global::UnityEngine.GUIContent guiContent = (global::UnityEngine.GUIContent)GCHandledObjects.GCHandleToObject(content);
            global::UnityEngine.Texture image = guiContent.image;
            string text = (guiContent.text != null) ? guiContent.text : @"(Null)";
            // The image goes back as a handle rather than a reference, matching the handle-based
            // input of this variant.
            callback(text, guiContent.tooltip, GCHandledObjects.ObjectToGCHandle(image));
        }
        
        public bool CompareObjects(long a, long b)
        {
            // Compares the objects the two handles resolve to, not the handle numbers themselves.
            return GCHandledObjects.GCHandleToObject(a) == GCHandledObjects.GCHandleToObject(b);
        }
        
        public int GCMaxGeneration()
        {
            return GC.MaxGeneration;
        }
        
        public void GCCollect(int maxGeneration)
        {
            // Collects generations zero through maxGeneration.
            GC.Collect(maxGeneration);
        }
        
        public long GCGetTotalMemory(bool forceFullCollection)
        {
            // Passing true lets the runtime collect before it measures.
            return GC.GetTotalMemory(forceFullCollection);
        }
        
        public bool CanExecuteSerializationCallbacks
        {
            get
            {
                var remapper = global::UnityEngine.Serialization.PPtrRemapper.Instance;
                // With no remapper instance the flag reads as false; otherwise it comes from the
                // weaver remapper the instance is cast to.
                return (remapper != null) ? ((SerializationWeaverRemapper)remapper).canExecuteSerializationCallbacks : false;
            }
            set
            {
                var remapper = global::UnityEngine.Serialization.PPtrRemapper.Instance;
                // With no remapper instance the assigned value is dropped.
                if (remapper != null)
                    ((SerializationWeaverRemapper)remapper).canExecuteSerializationCallbacks = value;
            }
        }
    }
}
