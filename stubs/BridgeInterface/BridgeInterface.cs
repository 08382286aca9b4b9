/*
 * Stand-in for the host contract (BridgeInterface) between the engine's native phone player and the
 * managed bridge: the service interfaces that the bridge implements, with the members the player
 * calls, and the callback delegates and structs that cross the boundary. Written from the bridge's
 * own classes and call sites; no behaviour lives here.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;

namespace BridgeInterface
{
    public interface IBridge
    {
        IExceptionHandling ExceptionHandling { get; }
        IGCHandles GCHandles { get; }
        IMarshalling Marshalling { get; }
        IMethodTools MethodTools { get; }
        IMonoBehaviourSerialization MonoBehaviourSerialization { get; }
        IObjectInstantiation ObjectInstantiation { get; }
        ITypeInformation TypeInformation { get; }
        IUnityEngineObjectTools UnityEngineObjectTools { get; }
        IUtils Utils { get; }
        object Control { get; set; }
        IWP8Utility WP8Utility { get; }
        IDebugOutput DebugOutput { get; }
        IGCHandledObjects GCHandledObjects { get; }
        IArrayTools ArrayTools { get; }
        IScriptingPinnedArray CreateArrayFromNativeArray([ReadOnlyArray()] object[] objs);
        ISerializationReader CreateSerializationReader(SerializationReader_Read serializationReader_Read, SerializationReader_ReadPPtr serializationReader_ReadPPtr, SerializationReader_ReadStruct serializationReader_ReadGUIStyle, SerializationReader_ReadStruct serializationReader_ReadRectOffset, SerializationReader_ReadAnimationCurve serializationReader_ReadAnimationCurve);
        ISerializationWriter CreateSerializationWriter(SerializationWriter_Write serializationWriter_Write, SerializationWriter_WritePPtr serializationWriter_WritePPtr, SerializationWriter_WriteStruct serializationWriter_WriteGUIStyle, SerializationWriter_WriteStruct serializationWriter_WriteRectOffset, SerializationWriter_WriteAnimationCurve serializationWriter_WriteAnimationCurve);
        void SetupSerializationReader(long serializationReader_Align, long serializationReader_Read, long serializationReader_ReadPPtr, long serializationReader_ReadGUIStyle, long serializationReader_ReadRectOffset, long serializationReader_ReadAnimationCurve, long serializationReader_ReadGradient);
        void SetupSerializationWriter(long serializationWriter_Align, long serializationWriter_Write, long serializationWriter_WritePPtr, long serializationWriter_WriteGUIStyle, long serializationWriter_WriteRectOffset, long serializationWriter_WriteAnimationCurve, long serializationWriter_WriteGradient);
        void SetupSerializationRemapper(long serializationRemapper_Remapper);
    }

    public interface IMarshalling
    {
        void MarshalNativePtrIntoFirstField(object instance, long ptr);
        long MarshalFirstFieldIntoNativePtr(object instance);
        void MarshalNativePtrIntoFirstFieldGC(long instance, long ptr);
        long MarshalFirstFieldIntoNativePtrGC(long instance);
        long GetMarshalFirstFieldIntoNativePtrDelegatePtr();
        long GetMarshalNativePtrIntoFirstFieldDelegatePtr();
        void SetupMarshalCallbacks(
            MarshallNativeMonoAnimationEvent1 marshalSetMonoAnimationEvent1,
            MarshallNativeMonoAnimationEvent2 marshalSetMonoAnimationEvent2,
            MarshalSetScriptingLOD marshalSetScriptingLOD,
            MarshalSetNavMeshPath marshalSetNavMeshPath,
            MarshalSetMonoGUIContent marshalSetMonoGUIContent,
            MarshalSetLightmapDataMono marshalSetLightmapDataMono,
            MarshalSetMonoTreePrototype marshalSetMonoTreePrototype,
            MarshalSetMonoDetailPrototype1 marshalSetMonoDetailPrototype1,
            MarshalSetMonoDetailPrototype2 marshalSetMonoDetailPrototype2,
            MarshalSetMonoSplatPrototype marshalSetMonoSplatPrototype,
            MarshalSetScriptingCharacterInfo marshalSetCharacterInfo,
            MarshalSetMonoAnimatorControllerParameter marshalSetMonoAnimatorControllerParameter,
            MarshalCloudServiceConfig marshalCloudServiceConfig);
        long MarshalGetAssetBundleCreateRequestPtr(long so);
        long MarshallGetManagedCoroutinePtr(long so);
        long MarshallGetManagedWWWPtr(long so);
        float MarshallGetManagedWaitForSecondsWait(long so);
        void MarshalManagedMonoAnimationEvent(long so, long target);
        void MarshallManagedScriptingLOD(long so, long target);
        void MarshallManagedMonoNavMeshPath(long so, long target);
        void MarshallManagedMonoGUIContent(long so, long target);
        void MarshallManagedLightmapDataMono(long so, long target);
        void MarshallManagedMonoTreePrototype(long so, long target);
        void MarshallManagedMonoDetailPrototype(long so, long target);
        void MarshallManagedMonoSplatPrototype(long so, long target);
        void MarshallManagedScriptingCharacterInfo(long so, long target);
        void MarshallManagedAnimatorControllerParameter(long so, long target);
        void MarshallManagedCloudServiceConfig(long so, long target);
        long MarshallNativeMonoAnimationEventTo(float time, string functionName, string stringParameter, long objectReferenceParameter, float floatParameter, int intParameter, int messageOptions, int source, long stateSender, long animatorStateInfoPtr, long animatorClipInfoPtr);
        void MarshallNativeAssetBundleRequestTo(long ptr, long assetBundle, object path, int typeId, long dest);
        long MarshallNativeLODTo(float screenRelativeTransitionHeight, float fadeTransitionWidth, long renderers);
        void MarshallNativeResourceRequestTo(long ptr, object path, int typeId, long dest);
        void MarshallNativeNavMashPathTo(long ptr, long corners, long dest);
        void MarshallNativeVoidPtrTo(long ptr, long dest);
        void MarshallNativeControllerColliderHitTo(long controller, long collider, float px, float py, float pz, float nx, float ny, float nz, float mdx, float mdy, float mdz, float motionLength, int push, long dest);
        void MarshallNativeAsyncOperationPtrTo(long ptr, long dest);
        void MarshallNativeMonoTreePrototypeTo(long prefab, float bendFactor, long dest);
        long MarshallNativeMonoWebCamDeviceTo(object name, int flags);
        void MarshallNativeMonoCollisionTo(float rvx, float rvy, float rvz, long rigidbody, long collder, long contacts, long dest);
        void MarshallNativeLightmapDataMonoTo(long light, long dir, long dest);
        void MarshallNativeMonoDetailPrototype1To(long prototype, long prototypeTexture, float healthyColorR, float healthyColorG, float healthyColorB, float healthyColorA, float dryColorR, float dryColorG, float dryColorB, float dryColorA, long dest);
        void MarshallNativeMonoDetailPrototype2To(float minWidth, float maxWidth, float minHeight, float maxHeight, float noiseSpread, float bendFactor, int renderMode, int usePrototypeMesh, long dest);
        void MarshallNativeMonoSplatPrototypeTo(long texture, long normalMap, float tileSizeX, float tileSizeY, float tileOffsetX, float tileOffsetY, long dest);
        void MarshallNativeCollision2DTo(bool enabled, long rigidbody, long collider, long contacts, float relVelocityX, float relVelocityY, long dest);
        long MarshallNativeContactPoint2DTo(float px, float py, float nx, float ny, long collider, long otherCollider);
        long MarshallNativeScriptingCharacterInfoTo(int index, RectWrapper uv, RectWrapper vert, float width, int size, int style, bool flipped);
        long MarshallNativeMonoAnimatorControllerParameterTo(string name, int type, float defaultFloat, int defaultInt, bool defaultBool);
        long MarshallNativeMonoReflectionProbeBlendInfoTo(long probe, float weight);
    }

    public interface IArrayTools
    {
        void SetArrayValue(long arrayObject, int index, long value);
        long GetArrayValue(long arrayObject, int index);
        void SetArrayStringValue(long arrayObject, int index, object value);
        object GetArrayStringValue(long arrayObject, int index);
        void SetArrayTypeValue(long arrayObject, int index, int typeId);
        int GetArrayTypeValue(long arrayObject, int index);
        int GetArrayLength(long arrayObject);
        object GetArrayObject(long arrayObject);
        long GetArrayPointerToElement(long arrayObject);
    }

    public interface IGCHandledObjects
    {
        long GetPointerToReferences(int blockId);
        bool ConvertObjectToBool(long handleId);
        int BlockCount { get; }
        void FreeHandles();
        int AllocatedObjectCount { get; }
        void ValidateBlocks();
        void ValidateObject(long handleId, int blockId, int handleIdInBlock, int referenceCount, long ptrToReferences);
        void FreeAllBlocks(bool checkForLeaks);
    }

    public interface IGCHandles
    {
        long Create(object objWrapper);
        long CreateWeak(object objWrapper);
        void Release(long handle);
        object GetObject(long handle);
        long CreateGC(long objWrapper);
        long CreateWeakGC(long objWrapper);
        long GetObjectGC(long handle);
    }

    public interface IExceptionHandling
    {
        void SetupExceptionHandler(ExceptionHandler handler);
        void RaiseException(int exceptionType, string exceptionMessage);
        ExceptionDescription GetExceptionDescription(long handleId);
    }

    public interface IUtils
    {
        long LoadAssemblies(string assemblies);
        string LoadAssembliesError { get; }
        void SetupDelegates();
        bool IsPlatformInvokeSupported();
        void ScriptingGUIContentToTempNative(object content, ScriptingGUIContentToTempNativeDelegate callback);
        void ScriptingGUIContentToTempNativeGC(long content, ScriptingGUIContentToTempNativeDelegateGC callback);
        bool CompareObjects(long a, long b);
        int GCMaxGeneration();
        void GCCollect(int maxGeneration);
        long GCGetTotalMemory(bool forceFullCollection);
        bool CanExecuteSerializationCallbacks { get; }
    }

    public interface IScriptingPinnedArray
    {
        long Ptr { get; }
        void SetValue(int index, object value);
        object GetValue(int index);
        int Length { get; }
        object ArrayObject { get; }
    }

    public interface IUnityEngineObjectTools
    {
        int ScriptingObjectGetReferenceDataCachedPtr(object objectWrapper);
        void ScriptingObjectSetReferenceDataCachedPtr(object objectWrapper, int cachedPtr);
        int ScriptingObjectGetReferenceDataInstanceID(object objectWrapper);
        void ScriptingObjectSetReferenceDataInstanceID(object objectWrapper, int instanceID);
        int ScriptingObjectGetReferenceDataCachedPtrGC(long objectWrapper);
        void ScriptingObjectSetReferenceDataCachedPtrGC(long objectWrapper, int cachedPtr);
        int ScriptingObjectGetReferenceDataInstanceIDGC(long objectWrapper);
        void ScriptingObjectSetReferenceDataInstanceIDGC(long objectWrapper, int instanceID);
    }

    public interface ITypeInformation
    {
        long CastScriptingObjectToScriptingArray(long objectWrapper);
        int MakeArrayType(int typeId, int rank);
        long CastObjectToArray(long objectHandle);
    }

    public interface IMonoBehaviourSerialization
    {
        void SetNativeReader(ISerializationReader reader);
        void SetNativeWriter(ISerializationWriter writer);
        void SetNativeRemapper(SerializationRemapper_GetScriptingWrapper remapper);
        void Deserialize(long target_);
        void Serialize(long target_);
        void Remap(long target_);
        string OutputFieldsOfLastSerializable();
    }

    public interface IObjectInstantiation
    {
        long CreateArray(int typeId, int size);
        long CreateArray2D(int typeId, int size1, int size2);
        long CreateArray3D(int typeId, int size1, int size2, int size3);
    }

    public interface IMethodTools
    {
        void InitializeFuncPtrs(long funcPtrs);
        void InitializeFunctionTable(long table);
    }

    public interface IWP8Keyboard
    {
        string Text { get; }
        bool IsActive { get; }
        bool IsDone { get; }
        void Show(string text, WP8KeyboardType type, bool autocorrection, bool multiline, bool secure);
        void Hide();
    }

    public interface IWP8Utility
    {
        bool EnableUserIdleDetection { get; set; }
        int GetOperatingSystemNumeric();
        string GetOperatingSystem();
        long GetDeviceTotalMemory();
        long GetApplicationCurrentMemoryUsage();
        string GetDeviceUniqueId();
        string GetDeviceName();
        string GetDeviceManufacturer();
        float GetDPI();
        IWP8Keyboard CreateKeyboard();
        void DisplayMessageBox(string message, string caption);
        void Quit();
        void SetupGCLatency();
        void SetupGeolocator(EnableLocationServiceCallback enableLocationServiceCallback, SetupGeolocatorCallback setupGeolocatorCallback);
    }

    public interface IDebugOutput
    {
        void Log(string message);
    }
    public interface ISerializationReader
    {
    }

    public interface ISerializationWriter
    {
    }

    public enum WP8KeyboardType
    {
        Default,
        NumbersAndPunctuation,
        Url,
        NumberPad,
        PhonePad,
        NamePhonePad,
        EmailAddress
    }

    public struct ExceptionDescription
    {
        public string condition;
        public string strippedStacktrace;
        public string stacktrace;
        public int errorNum;
        public string file;
        public int line;
    }

    public struct RectWrapper
    {
        public float m_XMin;
        public float m_YMin;
        public float m_Width;
        public float m_Height;
    }

    public struct ColorWrapper
    {
        public float r;
        public float g;
        public float b;
        public float a;
    }

    public delegate void ExceptionHandler(long exceptionHandle, string message);
    public delegate void EnableLocationServiceCallback(bool enable);
    public delegate void SetupGeolocatorCallback(Windows.Devices.Geolocation.Geolocator geolocator, Windows.Devices.Geolocation.Geoposition geoposition);
    public delegate void ScriptingGUIContentToTempNativeDelegate(string text, string tooltip, object image);
    public delegate void ScriptingGUIContentToTempNativeDelegateGC(string text, string tooltip, long image);

    public delegate void SerializationReader_Read(long ptr, int size, bool align);
    public delegate long SerializationReader_ReadPPtr();
    public delegate void SerializationReader_ReadStruct(long ptr);
    public delegate long SerializationReader_ReadAnimationCurve();
    public delegate void SerializationWriter_Write(long ptr, int size, bool align);
    public delegate void SerializationWriter_WritePPtr(int instanceID);
    public delegate void SerializationWriter_WriteStruct(long ptr);
    public delegate void SerializationWriter_WriteAnimationCurve(long ptr);
    public delegate long SerializationRemapper_GetScriptingWrapper(int instanceID);

    public delegate void MarshallNativeMonoAnimationEvent1(long target, float time, string functionName, string stringParameter,
        long objectReferenceParameter, float floatParameter, int intParameter, int messageOptions, int source, long stateSender);
    public delegate void MarshallNativeMonoAnimationEvent2(long target, long animatorStateInfoPtr, long animatorClipInfoPtr);
    public delegate void MarshalSetScriptingLOD(long target, float screenRelativeTransitionHeight, float fadeTransitionWidth, long renderers);
    public delegate void MarshalSetNavMeshPath(long target, long ptr, long corners);
    public delegate void MarshalSetMonoGUIContent(long target, string text, string tooltip, long image);
    public delegate void MarshalSetLightmapDataMono(long target, long light, long dir);
    public delegate void MarshalSetMonoTreePrototype(long target, long prefab, float bendFactor);
    public delegate void MarshalSetMonoDetailPrototype1(long target, long prototype, long prototypeTexture, ColorWrapper healthyColor, ColorWrapper dryColor);
    public delegate void MarshalSetMonoDetailPrototype2(long target, float minWidth, float maxWidth, float minHeight, float maxHeight,
        float noiseSpread, float bendFactor, int renderMode, int usePrototypeMesh);
    public delegate void MarshalSetMonoSplatPrototype(long target, long texture, long normalMap, float tileSizeX, float tileSizeY, float tileOffsetX, float tileOffsetY);
    public delegate void MarshalSetScriptingCharacterInfo(long target, int index, RectWrapper uv, RectWrapper vert, float width, int size, int style, bool flipped);
    public delegate void MarshalSetMonoAnimatorControllerParameter(long target, string name, int type, float defaultFloat, int defaultInt, bool defaultBool);
    public delegate void MarshalCloudServiceConfig(long target, int maxNumberOfEventInGroup, string sessionHeaderName, string eventsHeaderName,
        string eventsEndPoint, long networkFailureRetryTimeoutInSec);
}
