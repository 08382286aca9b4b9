/*
 * Exposes the engine's scripting services through one bridge object and turns native function
 * pointers into managed serialization callbacks. Every service sits in a static field created when
 * the type is first initialized, and each IBridge property returns one of them, so every
 * WinRTBridge instance hands out the same services. The three Setup methods convert raw addresses
 * into delegates with Marshal.GetDelegateForFunctionPointer, wrap them in a reader, writer or
 * remapper object, and register that object through a static SetInstance call. The Create methods
 * instead wrap delegates the caller already holds. The delegate types at the end fix the native
 * signatures those addresses must match.
 */
namespace WinRTBridge
{
    using BridgeInterface;
    using System;
    using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Controls;
    using System.Runtime.InteropServices;
    using System.Security;
    using Windows.Devices.Geolocation;
    using UnityEngine;
    using UnityEngine.Serialization;
    using System.IO.IsolatedStorage;
    using System.Runtime.CompilerServices;
using System.Windows.Threading;

    public sealed class WinRTBridge : IBridge
    {
        /// <summary>
        /// These services are static rather than per instance, so any state they keep is shared by
        /// every caller of the bridge. For example, GetGCHandles and the GCHandles property return
        /// the same object.
        /// </summary>
        private static ExceptionBridge _exceptionHandling = new ExceptionBridge();
        private static GCHandles _gcHandles = new GCHandles();
        private static NativeMarshaller _marshalling = new NativeMarshaller();
        private static MethodTools _methodTools = new MethodTools();
        private static SerializationBridge _monoBehaviourSerialization = new SerializationBridge();
        private static ObjectInstantiator _objectInstantiation = new ObjectInstantiator();
        private static BridgeTypeInformation _typeInformation = new BridgeTypeInformation();
        private static UnityObjectTools _unityEngineObjectTools = new UnityObjectTools();
        private static UtilsBridge _utils = new UtilsBridge();
        private static WP8Utility _wp8Utility = new WP8Utility();
        private static IDebugOutput _debugOutput = new DebugOutput();
        private static GCHandledObjects _gcHandledObjects = new GCHandledObjects();
        private static ArrayTools _arrayTools = new ArrayTools();

        /// <summary>
        /// Filled lazily by GetInstance and null until its first call.
        /// </summary>
        private static WinRTBridge _bridge = null;

        /// <summary>
        /// Gives code in this assembly the concrete GCHandles object, the same one the public
        /// GCHandles property exposes as IGCHandles.
        /// </summary>
        internal static GCHandles GetGCHandles()
        {
            return _gcHandles;
        }

        /// <summary>
        /// Creates the bridge on the first call and returns that same object afterwards. Because
        /// all services are static, an instance made with new elsewhere still sees the same
        /// services.
        /// </summary>
        public static WinRTBridge GetInstance()
        {
            if (_bridge == null)
                _bridge = new WinRTBridge();
            return _bridge;
        }

        public IExceptionHandling ExceptionHandling { get { return _exceptionHandling; } }

        public IGCHandles GCHandles { get { return _gcHandles; } }

        public IMarshalling Marshalling { get { return _marshalling; } }

        public IMethodTools MethodTools { get { return _methodTools; } }

        public IMonoBehaviourSerialization MonoBehaviourSerialization { get { return _monoBehaviourSerialization; } }

        public IObjectInstantiation ObjectInstantiation { get { return _objectInstantiation; } }

        public ITypeInformation TypeInformation { get { return _typeInformation; } }

        public IUnityEngineObjectTools UnityEngineObjectTools { get { return _unityEngineObjectTools; } }

        public IUtils Utils { get { return _utils; } }

        /// <summary>
        /// Forwards to the shared WP8Utility. The setter casts, so assigning anything other than a
        /// DrawingSurfaceBackgroundGrid or null throws InvalidCastException. CreateKeyboard and the
        /// idle-detection setter both read this value, so it must be set before either is used.
        /// </summary>
        public object Control { get { return _wp8Utility.Control; } set { _wp8Utility.Control = (DrawingSurfaceBackgroundGrid)value; } }

        public IWP8Utility WP8Utility { get { return _wp8Utility; } }

        public IDebugOutput DebugOutput { get { return _debugOutput; } }

        public IGCHandledObjects GCHandledObjects { get { return _gcHandledObjects; } }

        public IArrayTools ArrayTools { get { return _arrayTools; } }

        /// <summary>
        /// Wraps the caller's array in a ScriptingPinnedArray. ReadOnlyArray tells the Windows
        /// Runtime projection that the array's contents flow only into this method.
        /// </summary>
        public IScriptingPinnedArray CreateArrayFromNativeArray([ReadOnlyArray()] object[] objs)
        {
            return new ScriptingPinnedArray(objs);
        }

        /// <summary>
        /// Passes the five read callbacks through in the same order. GUIStyle and RectOffset
        /// reading share the ReadStruct delegate type, so only their position tells them apart;
        /// swapping those two arguments still compiles.
        /// </summary>
        public ISerializationReader CreateSerializationReader(SerializationReader_Read serializationReader_Read, SerializationReader_ReadPPtr serializationReader_ReadPPtr, SerializationReader_ReadStruct serializationReader_ReadGUIStyle, SerializationReader_ReadStruct serializationReader_ReadRectOffset, SerializationReader_ReadAnimationCurve serializationReader_ReadAnimationCurve)
        {
            return new SerializationReaderAdapter(serializationReader_Read, serializationReader_ReadPPtr, serializationReader_ReadGUIStyle, serializationReader_ReadRectOffset, serializationReader_ReadAnimationCurve);
        }

        /// <summary>
        /// Mirrors CreateSerializationReader for writing, with the same five-slot order and
        /// GUIStyle and RectOffset both typed as WriteStruct.
        /// </summary>
        public ISerializationWriter CreateSerializationWriter(SerializationWriter_Write serializationWriter_Write, SerializationWriter_WritePPtr serializationWriter_WritePPtr, SerializationWriter_WriteStruct serializationWriter_WriteGUIStyle, SerializationWriter_WriteStruct serializationWriter_WriteRectOffset, SerializationWriter_WriteAnimationCurve serializationWriter_WriteAnimationCurve)
        {
            return new BridgeSerializationWriter(serializationWriter_Write, serializationWriter_WritePPtr, serializationWriter_WriteGUIStyle, serializationWriter_WriteRectOffset, serializationWriter_WriteAnimationCurve);
        }

        /// <summary>
        /// Each long is a native function address. It is turned into an IntPtr and then into a
        /// delegate of the matching SerializationWeaverReader type. The last four addresses
        /// (GUIStyle, RectOffset, AnimationCurve, Gradient) all become ReadStruct delegates taking
        /// one long, so argument order alone decides which callback handles which struct. A zero
        /// address makes GetDelegateForFunctionPointer throw before anything is registered.
        /// </summary>
        public void SetupSerializationReader(long serializationReader_Align, long serializationReader_Read, long serializationReader_ReadPPtr, long serializationReader_ReadGUIStyle, long serializationReader_ReadRectOffset, long serializationReader_ReadAnimationCurve, long serializationReader_ReadGradient)
        {
            ISerializedStateReader reader = new SerializationWeaverReader((SerializationWeaverReader_Align)Marshal.GetDelegateForFunctionPointer(new IntPtr(serializationReader_Align), typeof(SerializationWeaverReader_Align)), (SerializationWeaverReader_Read)Marshal.GetDelegateForFunctionPointer(new IntPtr(serializationReader_Read), typeof(SerializationWeaverReader_Read)), (SerializationWeaverReader_ReadPPtr)Marshal.GetDelegateForFunctionPointer(new IntPtr(serializationReader_ReadPPtr), typeof(SerializationWeaverReader_ReadPPtr)), (SerializationWeaverReader_ReadStruct)Marshal.GetDelegateForFunctionPointer(new IntPtr(serializationReader_ReadGUIStyle), typeof(SerializationWeaverReader_ReadStruct)), (SerializationWeaverReader_ReadStruct)Marshal.GetDelegateForFunctionPointer(new IntPtr(serializationReader_ReadRectOffset), typeof(SerializationWeaverReader_ReadStruct)), (SerializationWeaverReader_ReadStruct)Marshal.GetDelegateForFunctionPointer(new IntPtr(serializationReader_ReadAnimationCurve), typeof(SerializationWeaverReader_ReadStruct)), (SerializationWeaverReader_ReadStruct)Marshal.GetDelegateForFunctionPointer(new IntPtr(serializationReader_ReadGradient), typeof(SerializationWeaverReader_ReadStruct)));
            // Building the reader registers nothing by itself. It becomes reachable through
            // SerializedStateReader only with this call.
            SerializedStateReader.SetInstance(reader);
        }

        /// <summary>
        /// Performs the same conversion as SetupSerializationReader, but for writing. The seven
        /// addresses come in the order Align, Write, WritePPtr, then four struct writers that share
        /// the WriteStruct type, and the result is registered through SerializedStateWriter.
        /// </summary>
        public void SetupSerializationWriter(long serializationWriter_Align, long serializationWriter_Write, long serializationWriter_WritePPtr, long serializationWriter_WriteGUIStyle, long serializationWriter_WriteRectOffset, long serializationWriter_WriteAnimationCurve, long serializationWriter_WriteGradient)
        {
            ISerializedStateWriter writer = new SerializationWeaverWriter((SerializationWeaverWriter_Align)Marshal.GetDelegateForFunctionPointer(new IntPtr(serializationWriter_Align), typeof(SerializationWeaverWriter_Align)), (SerializationWeaverWriter_Write)Marshal.GetDelegateForFunctionPointer(new IntPtr(serializationWriter_Write), typeof(SerializationWeaverWriter_Write)), (SerializationWeaverWriter_WritePPtr)Marshal.GetDelegateForFunctionPointer(new IntPtr(serializationWriter_WritePPtr), typeof(SerializationWeaverWriter_WritePPtr)), (SerializationWeaverWriter_WriteStruct)Marshal.GetDelegateForFunctionPointer(new IntPtr(serializationWriter_WriteGUIStyle), typeof(SerializationWeaverWriter_WriteStruct)), (SerializationWeaverWriter_WriteStruct)Marshal.GetDelegateForFunctionPointer(new IntPtr(serializationWriter_WriteRectOffset), typeof(SerializationWeaverWriter_WriteStruct)), (SerializationWeaverWriter_WriteStruct)Marshal.GetDelegateForFunctionPointer(new IntPtr(serializationWriter_WriteAnimationCurve), typeof(SerializationWeaverWriter_WriteStruct)), (SerializationWeaverWriter_WriteStruct)Marshal.GetDelegateForFunctionPointer(new IntPtr(serializationWriter_WriteGradient), typeof(SerializationWeaverWriter_WriteStruct)));
            SerializedStateWriter.SetInstance(writer);
        }

        /// <summary>
        /// Converts one native address into the callback that maps an old instance ID to a long,
        /// then registers the remapper built around it through PPtrRemapper.
        /// </summary>
        public void SetupSerializationRemapper(long serializationRemapper_Remapper)
        {
            IPPtrRemapper remapper = new SerializationWeaverRemapper((SerializationWeaverRemapper_GetScriptingWrapper)Marshal.GetDelegateForFunctionPointer(new IntPtr(serializationRemapper_Remapper), typeof(SerializationWeaverRemapper_GetScriptingWrapper)));
            PPtrRemapper.SetInstance(remapper);
        }
    }

    internal interface IIntPtrMarshaler
    {
        void SetIntPtr(object o, IntPtr ptr);
        IntPtr GetIntPtr(object o);
    }

    /// <summary>
    /// SuppressUnmanagedCodeSecurity skips the runtime's security stack walk on each call into
    /// native code through these delegates. The long ptr parameters carry native addresses as 64-bit
    /// values. Each signature must match the native function whose address is passed to the Setup
    /// methods.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal delegate void SerializationWeaverReader_Align();
    [SuppressUnmanagedCodeSecurity]
    internal delegate void SerializationWeaverReader_Read(long ptr, int size);
    [SuppressUnmanagedCodeSecurity]
    internal delegate long SerializationWeaverReader_ReadPPtr();
    /// <summary>
    /// Shared by all four struct readers; the single long carries the struct's address.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal delegate void SerializationWeaverReader_ReadStruct(long ptr);
    /// <summary>
    /// Takes an old instance ID and returns a long from native code; SerializationWeaverRemapper is
    /// built around it.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal delegate long SerializationWeaverRemapper_GetScriptingWrapper(int oldInstanceId);
    [SuppressUnmanagedCodeSecurity]
    internal delegate void SerializationWeaverWriter_Align();
    [SuppressUnmanagedCodeSecurity]
    internal delegate void SerializationWeaverWriter_Write(long ptr, int size);
    [SuppressUnmanagedCodeSecurity]
    internal delegate void SerializationWeaverWriter_WritePPtr(int instanceID);
    [SuppressUnmanagedCodeSecurity]
    internal delegate void SerializationWeaverWriter_WriteStruct(long ptr);
}
