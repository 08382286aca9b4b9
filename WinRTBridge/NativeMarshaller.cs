/*
 * Moves engine objects across the managed/native boundary in both directions, with native code
 * referring to managed objects by long GC handles that GCHandledObjects resolves. The
 * MarshallManaged methods resolve a handle and push that object's fields out through native
 * callbacks stored by SetupMarshalCallbacks. The MarshallNative methods go the other way: some
 * fill an existing object named by a dest handle, others build a new object or struct and return a
 * fresh handle to it. A static table keyed by exact runtime type reads or writes the native
 * pointer field of supported classes, and two function pointers over its handle-taking wrappers
 * can be given to native code. SetupMarshalCallbacks must run before any MarshallManaged method,
 * since those invoke the stored callbacks without checking them.
 */
using System;
using System.Runtime.InteropServices;
using BridgeInterface;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Cloud.Service;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using Windows.Foundation.Metadata;

namespace WinRTBridge
{
    /// <summary>
    /// Agile marshaling with ThreadingModel.Both lets the Windows Runtime call an instance from any
    /// apartment without a proxy.
    /// </summary>
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [VersionAttribute(16777216u)]
    [ActivatableAttribute(16777216u)]
    internal sealed class NativeMarshaller : IMarshalling
    {
        /// <summary>
        /// Signature of the function pointer returned by
        /// GetMarshalFirstFieldIntoNativePtrDelegatePtr: it takes a GC handle as a long and returns
        /// that object's native pointer as a long.
        /// </summary>
        internal delegate long MarshalFirstFieldIntoNativePtrDelegate(long instance);

        /// <summary>
        /// Signature of the function pointer returned by
        /// GetMarshalNativePtrIntoFirstFieldDelegatePtr: it takes a GC handle and a long pointer to
        /// store into that object.
        /// </summary>
        internal delegate void MarshalNativePtrIntoFirstFieldDelegate(long instance, long ptr);

        /// <summary>
        /// Lookups use the exact result of GetType(), so a subclass of a listed type is not found.
        /// The resulting KeyNotFoundException is caught and reported by the two callers.
        /// </summary>
        internal static Dictionary<Type, IIntPtrMarshaler> _intPtrMarshallers;

        /// <summary>
        /// Holds the delegate whose unmanaged pointer was handed out, so the delegate stays
        /// reachable and is not collected while native code may still call it.
        /// </summary>
        private MarshalFirstFieldIntoNativePtrDelegate _marshalFirstFieldIntoNativePtrDelegate;

        private MarshalNativePtrIntoFirstFieldDelegate _marshalNativePtrIntoFirstFieldDelegate;

        /// <summary>
        /// Native callbacks, each writing one managed object's fields into a native target. They
        /// are null until SetupMarshalCallbacks assigns them.
        /// </summary>
        private MarshallNativeMonoAnimationEvent1 _marshalSetMonoAnimationEvent1;

        private MarshallNativeMonoAnimationEvent2 _marshalSetMonoAnimationEvent2;

        private MarshalSetScriptingLOD _marshalSetScriptingLOD;

        private MarshalSetNavMeshPath _marshalSetNavMeshPath;

        private MarshalSetMonoGUIContent _marshalSetMonoGUIContent;

        private MarshalSetLightmapDataMono _marshalSetLightmapDataMono;

        private MarshalSetMonoTreePrototype _marshalSetMonoTreePrototype;

        private MarshalSetMonoDetailPrototype1 _marshalSetMonoDetailPrototype1;

        private MarshalSetMonoDetailPrototype2 _marshalSetMonoDetailPrototype2;

        private MarshalSetMonoSplatPrototype _marshalSetMonoSplatPrototype;

        private MarshalSetScriptingCharacterInfo _marshalSetScriptingCharacterInfo;

        private MarshalSetMonoAnimatorControllerParameter _marshalSetMonoAnimatorControllerParameter;

        private MarshalCloudServiceConfig _marshalCloudServiceConfig;

        /// <summary>
        /// Runs once, before the first use of the class, so the pointer table is complete before
        /// any marshal call.
        /// </summary>
        static NativeMarshaller()
        {
            // Twenty-three exact types, each paired with its accessor; CommandBuffer uses
            // RenderingCommandBufferIntPtrMarshaler. AssetBundleRequest, AssetBundleCreateRequest
            // and ResourceRequest need entries of their own beside AsyncOperation because the
            // lookup does not follow base classes. A type missing here makes both pointer methods
            // report an exception: the getter then yields 0, and the setter leaves the object
            // unchanged.
            _intPtrMarshallers = new Dictionary<Type, IIntPtrMarshaler>
            {
                { typeof(RectOffset), new RectOffsetIntPtrMarshaler() },
                { typeof(AnimationState), new AnimationStateIntPtrMarshaler() },
                { typeof(AnimationCurve), new AnimationCurveIntPtrMarshaler() },
                { typeof(Coroutine), new CoroutineIntPtrMarshaler() },
                { typeof(UnityEngine.Event), new EventIntPtrMarshaler() },
                { typeof(Gradient), new GradientIntPtrMarshaler() },
                { typeof(MaterialPropertyBlock), new MaterialPropertyBlockIntPtrMarshaler() },
                { typeof(GUIStyleState), new GUIStyleStateIntPtrMarshaler() },
                { typeof(GUIStyle), new GUIStyleIntPtrMarshaler() },
                { typeof(NavMeshPath), new NavMeshPathIntPtrMarshaler() },
                { typeof(AsyncOperation), new AsyncOperationIntPtrMarshaler() },
                { typeof(ComputeBuffer), new ComputeBufferIntPtrMarshaler() },
                { typeof(WWW), new WWWIntPtrMarshaler() },
                { typeof(AssetBundleRequest), new AssetBundleRequestIntPtrMarshaler() },
                { typeof(AssetBundleCreateRequest), new AssetBundleCreateRequestIntPtrMarshaler() },
                { typeof(TouchScreenKeyboard), new TouchScreenKeyboardIntPtrMarshaler() },
                { typeof(TextGenerator), new TextGeneratorIntPtrMarshaler() },
                { typeof(CommandBuffer), new RenderingCommandBufferIntPtrMarshaler() },
                { typeof(ResourceRequest), new ResourceRequestIntPtrMarshaler() },
                { typeof(ConnectionSimulatorConfig), new ConnectionSimulatorConfigIntPtrMarshaler() },
                { typeof(ConnectionConfigInternal), new ConnectionConfigInternalIntPtrMarshaler() },
                { typeof(HostTopologyInternal), new HostTopologyInternalIntPtrMarshaler() },
                { typeof(GlobalConfigInternal), new GlobalConfigInternalIntPtrMarshaler() }
            };
        }

        /// <summary>
        /// Writes a native pointer into the instance through the table. Failures go to
        /// ExceptionBridge with the type name instead of propagating back to the native caller.
        /// </summary>
        public void MarshalNativePtrIntoFirstField(object instance, long ptr)
        {
            try
            {
                // The long becomes an IntPtr, matching the width that
                // MarshalFirstFieldIntoNativePtr returns through ToInt64.
                _intPtrMarshallers[instance.GetType()]
                    .SetIntPtr(instance, new IntPtr(ptr));
            }
            catch (Exception ex)
            {
                ExceptionBridge.HandleException(ex, "MarshalNativePtrIntoFirstField type: " + instance.GetType().FullName);
            }
        }

        /// <summary>
        /// Returns 0 to native code whenever the lookup or the read fails, so the caller sees a
        /// null pointer instead of an exception.
        /// </summary>
        public long MarshalFirstFieldIntoNativePtr(object instance)
        {
            long result;
            try
            {
                result = _intPtrMarshallers[instance.GetType()].GetIntPtr(instance).ToInt64();
            }
            catch (Exception ex)
            {
                ExceptionBridge.HandleException(ex, "MarshalFirstFieldIntoNativePtr type: " + instance.GetType().FullName);
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// These handle-taking forms are what the two exported delegates wrap. They resolve the
        /// long handle to its object and forward it to the object-based methods above.
        /// </summary>
        public void MarshalNativePtrIntoFirstFieldGC(long instance, long ptr)
        {
            MarshalNativePtrIntoFirstField(GCHandledObjects.GCHandleToObject(instance), ptr);
        }

        public long MarshalFirstFieldIntoNativePtrGC(long instance)
        {
            return MarshalFirstFieldIntoNativePtr(GCHandledObjects.GCHandleToObject(instance));
        }

        /// <summary>
        /// Returns the unmanaged entry point for MarshalFirstFieldIntoNativePtrGC as a long, or 0
        /// if any step throws.
        /// </summary>
        public long GetMarshalFirstFieldIntoNativePtrDelegatePtr()
        {
            long result;
            try
            {
                // The delegate is stored in the field before its pointer is taken, so the instance
                // that owns the pointer is the one kept alive.
                _marshalFirstFieldIntoNativePtrDelegate =
                    MarshalFirstFieldIntoNativePtrGC;
                result = Marshal.GetFunctionPointerForDelegate<MarshalFirstFieldIntoNativePtrDelegate>(_marshalFirstFieldIntoNativePtrDelegate).ToInt64();
            }
            catch (Exception ex)
            {
                ExceptionBridge.HandleException(ex);
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// Same as the getter above, but for MarshalNativePtrIntoFirstFieldGC, which stores a
        /// pointer instead of reading one.
        /// </summary>
        public long GetMarshalNativePtrIntoFirstFieldDelegatePtr()
        {
            long result;
            try
            {
                _marshalNativePtrIntoFirstFieldDelegate = MarshalNativePtrIntoFirstFieldGC;
                result = Marshal.GetFunctionPointerForDelegate<MarshalNativePtrIntoFirstFieldDelegate>(_marshalNativePtrIntoFirstFieldDelegate).ToInt64();
            }
            catch (Exception ex)
            {
                ExceptionBridge.HandleException(ex);
                result = 0;
            }
            return result;
        }

        /// <summary>
        /// RectWrapper stores the minimum corner plus the size, the same order as Rect's
        /// constructor. For example, Rect(2,3,10,5) becomes m_XMin 2, m_YMin 3, m_Width 10,
        /// m_Height 5, and converts back to the same rectangle.
        /// </summary>
        internal static Rect ToUnityEngineRect(RectWrapper rc)
        {
            return new Rect(rc.m_XMin, rc.m_YMin, rc.m_Width, rc.m_Height);
        }

        internal static RectWrapper ToRectWrapper(Rect rc)
        {
            RectWrapper result;
            result.m_XMin = rc.xMin;
            result.m_YMin = rc.yMin;
            result.m_Width = rc.width;
            result.m_Height = rc.height;
            return result;
        }

        /// <summary>
        /// Copies the four channels one by one; the order of the assignments has no effect on the
        /// result.
        /// </summary>
        internal static ColorWrapper ToColorWrapper(Color c)
        {
            ColorWrapper result;
            result.r = c.r;
            result.b = c.b;
            result.g = c.g;
            result.a = c.a;
            return result;
        }

        /// <summary>
        /// Stores all thirteen native callbacks at once, and a later call replaces every one.
        /// Callers must make this call before any MarshallManaged method, which invoke these fields
        /// directly.
        /// </summary>
        public void SetupMarshalCallbacks(
            MarshallNativeMonoAnimationEvent1 marshalSetMonoAnimationEvent1,
            MarshallNativeMonoAnimationEvent2 marshalSetMonoAnimationEvent2,
            MarshalSetScriptingLOD marshalSetScriptingLOD, MarshalSetNavMeshPath marshalSetNavMeshPath,
            MarshalSetMonoGUIContent marshalSetMonoGUIContent, MarshalSetLightmapDataMono marshalSetLightmapDataMono,
            MarshalSetMonoTreePrototype marshalSetMonoTreePrototype,
            MarshalSetMonoDetailPrototype1 marshalSetMonoDetailPrototype1,
            MarshalSetMonoDetailPrototype2 marshalSetMonoDetailPrototype2,
            MarshalSetMonoSplatPrototype marshalSetMonoSplatPrototype,
            MarshalSetScriptingCharacterInfo marshalSetCharacterInfo,
            MarshalSetMonoAnimatorControllerParameter marshalSetMonoAnimatorControllerParameter,
            MarshalCloudServiceConfig marshalCloudServiceConfig)
        {
            _marshalSetMonoAnimationEvent1 = marshalSetMonoAnimationEvent1;
            _marshalSetMonoAnimationEvent2 = marshalSetMonoAnimationEvent2;
            _marshalSetScriptingLOD = marshalSetScriptingLOD;
            _marshalSetNavMeshPath = marshalSetNavMeshPath;
            _marshalSetMonoGUIContent = marshalSetMonoGUIContent;
            _marshalSetLightmapDataMono = marshalSetLightmapDataMono;
            _marshalSetMonoTreePrototype = marshalSetMonoTreePrototype;
            _marshalSetMonoDetailPrototype1 = marshalSetMonoDetailPrototype1;
            _marshalSetMonoDetailPrototype2 = marshalSetMonoDetailPrototype2;
            _marshalSetMonoSplatPrototype = marshalSetMonoSplatPrototype;
            _marshalSetScriptingCharacterInfo = marshalSetCharacterInfo;
            _marshalSetMonoAnimatorControllerParameter = marshalSetMonoAnimatorControllerParameter;
            _marshalCloudServiceConfig = marshalCloudServiceConfig;
        }

        /// <summary>
        /// Resolves the handle and returns the request's native pointer as long, or 0 when the
        /// handle yields null. A handle to a different type makes the cast throw, and this method
        /// does not catch that.
        /// </summary>
        public long MarshalGetAssetBundleCreateRequestPtr(long so)
        {
            AssetBundleCreateRequest request = (AssetBundleCreateRequest)GCHandledObjects.GCHandleToObject(so);
            if (request != null)
            {
                return request.m_Ptr.ToInt64();
            }
            return 0;
        }

        /// <summary>
        /// Same pattern as above, for a Coroutine's native pointer.
        /// </summary>
        public long MarshallGetManagedCoroutinePtr(long so)
        {
            Coroutine coroutine = (Coroutine)GCHandledObjects.GCHandleToObject(so);
            if (coroutine != null)
            {
                return coroutine.m_Ptr.ToInt64();
            }
            return 0;
        }

        /// <summary>
        /// Same pattern, for a WWW object's native pointer.
        /// </summary>
        public long MarshallGetManagedWWWPtr(long so)
        {
            WWW www = (WWW)GCHandledObjects.GCHandleToObject(so);
            if (www != null)
            {
                return www.m_Ptr.ToInt64();
            }
            return 0;
        }

        /// <summary>
        /// A null handle returns 0, which native code cannot tell apart from a real zero-second
        /// wait.
        /// </summary>
        public float MarshallGetManagedWaitForSecondsWait(long so)
        {
            WaitForSeconds waitForSeconds = (WaitForSeconds)GCHandledObjects.GCHandleToObject(so);
            if (waitForSeconds != null)
            {
                return waitForSeconds.m_Seconds;
            }
            return 0f;
        }

        /// <summary>
        /// Sends one AnimationEvent to native code through two callbacks. The first carries the
        /// scalars, the strings and new GC handles for the referenced objects; the second carries
        /// the addresses of the two embedded structs.
        /// </summary>
        public void MarshalManagedMonoAnimationEvent(long so, long target)
        {
            AnimationEvent ev = (AnimationEvent)GCHandledObjects.GCHandleToObject(so);
            unsafe
            {
                // Pinning the two struct fields keeps their addresses fixed while native code
                // reads them. The addresses are valid only inside these blocks, so the native side
                // must copy the data before the second callback returns.
                fixed (AnimatorStateInfo* animatorStateInfoPtr = &ev.m_AnimatorStateInfo)
                {
                    fixed (AnimatorClipInfo* animatorClipInfoPtr = &ev.m_AnimatorClipInfo)
                    {
                        // Null strings are replaced with empty strings, so native code always
                        // receives a string.
                        _marshalSetMonoAnimationEvent1(target, ev.m_Time,
                            (ev.m_FunctionName == null) ? "" : ev.m_FunctionName,
                            (ev.m_StringParameter == null) ? "" : ev.m_StringParameter,
                            GCHandledObjects.ObjectToGCHandle(ev.m_ObjectReferenceParameter), ev.m_FloatParameter, ev.m_IntParameter,
                            ev.m_MessageOptions, (int)ev.m_Source, GCHandledObjects.ObjectToGCHandle(ev.m_StateSender));
                        _marshalSetMonoAnimationEvent2(target, (long)animatorStateInfoPtr, (long)animatorClipInfoPtr);
                    }
                }
            }
        }

        /// <summary>
        /// LOD is a struct, so it is unboxed from the handle. Its renderer array goes out wrapped
        /// in ScriptingPinnedArray as a GC handle, the same form that MarshallNativeLODTo reads
        /// back through GCHandleToPinnedArrayObject.
        /// </summary>
        public void MarshallManagedScriptingLOD(long so, long target)
        {
            LOD lod = (LOD)GCHandledObjects.GCHandleToObject(so);
            _marshalSetScriptingLOD(target, lod.screenRelativeTransitionHeight, lod.fadeTransitionWidth,
                GCHandledObjects.ObjectToGCHandle(new ScriptingPinnedArray(lod.renderers)));
        }

        public void MarshallManagedMonoNavMeshPath(long so, long target)
        {
            NavMeshPath navMeshPath = (NavMeshPath)GCHandledObjects.GCHandleToObject(so);
            // This pointer is passed as 64 bits through ToInt64.
            _marshalSetNavMeshPath(target, navMeshPath.m_Ptr.ToInt64(), GCHandledObjects.ObjectToGCHandle(new ScriptingPinnedArray(navMeshPath.m_corners)));
        }

        /// <summary>
        /// When the handle yields null, no callback is made and the native target is left as it
        /// was.
        /// </summary>
        public void MarshallManagedMonoGUIContent(long so, long target)
        {
            GUIContent guiContent = (GUIContent)GCHandledObjects.GCHandleToObject(so);
            if (guiContent != null)
            {
                _marshalSetMonoGUIContent(target, guiContent.text, guiContent.tooltip,
                    GCHandledObjects.ObjectToGCHandle(guiContent.image));
            }
        }

        /// <summary>
        /// The two lightmap textures go out as separate GC handles, in the order light then dir.
        /// </summary>
        public void MarshallManagedLightmapDataMono(long so, long target)
        {
            LightmapData lightmapData = (LightmapData)GCHandledObjects.GCHandleToObject(so);
            if (lightmapData != null)
            {
                _marshalSetLightmapDataMono(target, GCHandledObjects.ObjectToGCHandle(lightmapData.m_Light),
                    GCHandledObjects.ObjectToGCHandle(lightmapData.m_Dir));
            }
        }

        /// <summary>
        /// The prefab goes out as a GC handle and the bend factor as a float.
        /// </summary>
        public void MarshallManagedMonoTreePrototype(long so, long target)
        {
            TreePrototype treePrototype = (TreePrototype)GCHandledObjects.GCHandleToObject(so);
            if (treePrototype != null)
            {
                _marshalSetMonoTreePrototype(target, GCHandledObjects.ObjectToGCHandle(treePrototype.prefab),
                    treePrototype.bendFactor);
            }
        }

        /// <summary>
        /// Splits a DetailPrototype over two callbacks: object handles and colors first, sizes and
        /// flags second. MarshallNativeMonoDetailPrototype1To and
        /// MarshallNativeMonoDetailPrototype2To mirror these two halves when data comes back.
        /// </summary>
        public void MarshallManagedMonoDetailPrototype(long so, long target)
        {
            DetailPrototype detailPrototype = (DetailPrototype)GCHandledObjects.GCHandleToObject(so);
            if (detailPrototype != null)
            {
                Color healthyColor = detailPrototype.healthyColor;
                Color dryColor = detailPrototype.dryColor;
                _marshalSetMonoDetailPrototype1(target, GCHandledObjects.ObjectToGCHandle(detailPrototype.prototype),
                    GCHandledObjects.ObjectToGCHandle(detailPrototype.prototypeTexture), ToColorWrapper(healthyColor),
                    ToColorWrapper(dryColor));
                // renderMode is sent as its enum integer and usePrototypeMesh as 1 or 0, because
                // native code receives plain numbers.
                _marshalSetMonoDetailPrototype2(target, detailPrototype.minWidth, detailPrototype.maxWidth,
                    detailPrototype.minHeight, detailPrototype.maxHeight, detailPrototype.noiseSpread,
                    detailPrototype.bendFactor, (int)detailPrototype.renderMode,
                    detailPrototype.usePrototypeMesh ? 1 : 0);
            }
        }

        /// <summary>
        /// The tile size and tile offset vectors are split into x and y floats, matching the
        /// parameters of MarshallNativeMonoSplatPrototypeTo.
        /// </summary>
        public void MarshallManagedMonoSplatPrototype(long so, long target)
        {
            SplatPrototype splatPrototype = (SplatPrototype)GCHandledObjects.GCHandleToObject(so);
            if (splatPrototype != null)
            {
                _marshalSetMonoSplatPrototype(target, GCHandledObjects.ObjectToGCHandle(splatPrototype.texture),
                    GCHandledObjects.ObjectToGCHandle(splatPrototype.normalMap), splatPrototype.tileSize.x, splatPrototype.tileSize.y,
                    splatPrototype.tileOffset.x, splatPrototype.tileOffset.y);
            }
        }

        /// <summary>
        /// The uv and vert rectangles go through ToRectWrapper, and the font style is sent as its
        /// enum integer.
        /// </summary>
        public void MarshallManagedScriptingCharacterInfo(long so, long target)
        {
            CharacterInfo characterInfo = (CharacterInfo)GCHandledObjects.GCHandleToObject(so);
            _marshalSetScriptingCharacterInfo(target, characterInfo.index, ToRectWrapper(characterInfo.uv),
                ToRectWrapper(characterInfo.vert), characterInfo.width, characterInfo.size, (int)characterInfo.style,
                characterInfo.flipped);
        }

        /// <summary>
        /// The parameter type is sent as an int, the reverse of the cast in
        /// MarshallNativeMonoAnimatorControllerParameterTo.
        /// </summary>
        public void MarshallManagedAnimatorControllerParameter(long so, long target)
        {
            AnimatorControllerParameter animatorControllerParameter =
                (AnimatorControllerParameter)GCHandledObjects.GCHandleToObject(so);
            _marshalSetMonoAnimatorControllerParameter(target, animatorControllerParameter.m_Name,
                (int)animatorControllerParameter.m_Type, animatorControllerParameter.m_DefaultFloat,
                animatorControllerParameter.m_DefaultInt, animatorControllerParameter.m_DefaultBool);
        }

        /// <summary>
        /// The retry timeout array goes out through ArrayToGCHandle instead of ObjectToGCHandle,
        /// while the other config fields are passed as plain values.
        /// </summary>
        public void MarshallManagedCloudServiceConfig(long so, long target)
        {
            CloudServiceConfig cloudServiceConfig = (CloudServiceConfig)GCHandledObjects.GCHandleToObject(so);
            _marshalCloudServiceConfig(target, cloudServiceConfig.maxNumberOfEventInGroup,
                cloudServiceConfig.sessionHeaderName, cloudServiceConfig.eventsHeaderName,
                cloudServiceConfig.eventsEndPoint, GCHandledObjects.ArrayToGCHandle(cloudServiceConfig.networkFailureRetryTimeoutInSec));
        }

        /// <summary>
        /// Builds a new AnimationEvent from native data and returns a GC handle to it. Object
        /// references are resolved from handles, and the two structs are copied from native memory
        /// by PtrToStructure, so the managed event does not depend on that memory after this method
        /// returns.
        /// </summary>
        public long MarshallNativeMonoAnimationEventTo(float time, string functionName, string stringParameter,
            long objectReferenceParameter, float floatParameter, int intParameter, int messageOptions, int source,
            long stateSender, long animatorStateInfoPtr, long animatorClipInfoPtr)
        {
            AnimationEvent result = new AnimationEvent
            {
                m_Time = time,
                m_FunctionName = functionName,
                m_StringParameter = stringParameter,
                m_ObjectReferenceParameter = (UnityEngine.Object)GCHandledObjects.GCHandleToObject(objectReferenceParameter),
                m_FloatParameter = floatParameter,
                m_IntParameter = intParameter,
                m_MessageOptions = messageOptions,
                m_Source = (AnimationEventSource)source,
                m_StateSender = (AnimationState)GCHandledObjects.GCHandleToObject(stateSender),
                m_AnimatorStateInfo = (AnimatorStateInfo)Marshal.PtrToStructure(new IntPtr(animatorStateInfoPtr),
                    typeof(AnimatorStateInfo)),
                m_AnimatorClipInfo = (AnimatorClipInfo)Marshal.PtrToStructure(new IntPtr(animatorClipInfoPtr),
                    typeof(AnimatorClipInfo))
            };
            return GCHandledObjects.ObjectToGCHandle(result);
        }

        /// <summary>
        /// Fills an existing request named by dest, and does nothing if dest yields null. The path
        /// arrives as object and is cast to string, and typeId is turned into a Type through
        /// BridgeTypeInformation.
        /// </summary>
        public void MarshallNativeAssetBundleRequestTo(long ptr, long assetBundle, object path, int typeId, long dest)
        {
            AssetBundleRequest assetBundleRequest = (AssetBundleRequest)GCHandledObjects.GCHandleToObject(dest);
            if (assetBundleRequest != null)
            {
                assetBundleRequest.m_Ptr = new IntPtr(ptr);
                assetBundleRequest.m_AssetBundle = (AssetBundle)GCHandledObjects.GCHandleToObject(assetBundle);
                assetBundleRequest.m_Path = (string)path;
                assetBundleRequest.m_Type = BridgeTypeInformation.GetTypeFromTypeId(typeId);
            }
        }

        /// <summary>
        /// Builds the LOD struct field by field and returns it boxed in a new handle. The renderer
        /// array is recovered through GCHandleToPinnedArrayObject, mirroring
        /// MarshallManagedScriptingLOD.
        /// </summary>
        public long MarshallNativeLODTo(float screenRelativeTransitionHeight, float fadeTransitionWidth, long renderers)
        {
            LOD lod;
            lod.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            lod.fadeTransitionWidth = fadeTransitionWidth;
            lod.renderers = (Renderer[])GCHandledObjects.GCHandleToPinnedArrayObject(renderers);
            return GCHandledObjects.ObjectToGCHandle(lod);
        }

        /// <summary>
        /// Same as the asset bundle request above, but without an asset bundle field.
        /// </summary>
        public void MarshallNativeResourceRequestTo(long ptr, object path, int typeId, long dest)
        {
            ResourceRequest resourceRequest = (ResourceRequest)GCHandledObjects.GCHandleToObject(dest);
            if (resourceRequest != null)
            {
                resourceRequest.m_Ptr = new IntPtr(ptr);
                resourceRequest.m_Path = (string)path;
                resourceRequest.m_Type = BridgeTypeInformation.GetTypeFromTypeId(typeId);
            }
        }

        /// <summary>
        /// Sets the native pointer and the corner array of an existing path, and does nothing if
        /// dest yields null.
        /// </summary>
        public void MarshallNativeNavMashPathTo(long ptr, long corners, long dest)
        {
            NavMeshPath navMeshPath = (NavMeshPath)GCHandledObjects.GCHandleToObject(dest);
            if (navMeshPath != null)
            {
                navMeshPath.m_Ptr = new IntPtr(ptr);
                navMeshPath.m_corners = (Vector3[])GCHandledObjects.GCHandleToPinnedArrayObject(corners);
            }
        }

        /// <summary>
        /// Only handles AnimationState: it stores the pointer into the object named by dest, and a
        /// handle to any other type fails the cast.
        /// </summary>
        public void MarshallNativeVoidPtrTo(long ptr, long dest)
        {
            AnimationState animationState = (AnimationState)GCHandledObjects.GCHandleToObject(dest);
            if (animationState != null)
            {
                animationState.m_Ptr = new IntPtr(ptr);
            }
        }

        /// <summary>
        /// Rebuilds a controller hit from flat floats: the point, normal and move direction each
        /// arrive as three components, with the move length and push flag alongside.
        /// </summary>
        public void MarshallNativeControllerColliderHitTo(long controller, long collider, float px, float py, float pz,
            float nx, float ny, float nz, float mdx, float mdy, float mdz, float motionLength, int push, long dest)
        {
            ControllerColliderHit controllerColliderHit = (ControllerColliderHit)GCHandledObjects.GCHandleToObject(dest);
            if (controllerColliderHit != null)
            {
                controllerColliderHit.m_Controller = (CharacterController)GCHandledObjects.GCHandleToObject(controller);
                controllerColliderHit.m_Collider = (Collider)GCHandledObjects.GCHandleToObject(collider);
                controllerColliderHit.m_Point = new Vector3(px, py, pz);
                controllerColliderHit.m_Normal = new Vector3(nx, ny, nz);
                controllerColliderHit.m_MoveDirection = new Vector3(mdx, mdy, mdz);
                controllerColliderHit.m_MoveLength = motionLength;
                controllerColliderHit.m_Push = push;
            }
        }

        /// <summary>
        /// Stores the native pointer into an existing AsyncOperation, and does nothing if dest
        /// yields null.
        /// </summary>
        public void MarshallNativeAsyncOperationPtrTo(long ptr, long dest)
        {
            AsyncOperation asyncOperation = (AsyncOperation)GCHandledObjects.GCHandleToObject(dest);
            if (asyncOperation != null)
            {
                asyncOperation.m_Ptr = new IntPtr(ptr);
            }
        }

        /// <summary>
        /// Writes the backing fields m_Prefab and m_BendFactor directly.
        /// </summary>
        public void MarshallNativeMonoTreePrototypeTo(long prefab, float bendFactor, long dest)
        {
            TreePrototype treePrototype = (TreePrototype)GCHandledObjects.GCHandleToObject(dest);
            if (treePrototype != null)
            {
                treePrototype.m_Prefab = (GameObject)GCHandledObjects.GCHandleToObject(prefab);
                treePrototype.m_BendFactor = bendFactor;
            }
        }

        /// <summary>
        /// Builds the WebCamDevice struct from the name, cast from object, and the flags, then
        /// returns it boxed in a new handle.
        /// </summary>
        public long MarshallNativeMonoWebCamDeviceTo(object name, int flags)
        {
            WebCamDevice device;
            device.m_Name = (string)name;
            device.m_Flags = flags;
            return GCHandledObjects.ObjectToGCHandle(device);
        }

        /// <summary>
        /// Fills an existing Collision; the contact array is recovered from a pinned-array handle.
        /// </summary>
        public void MarshallNativeMonoCollisionTo(float rvx, float rvy, float rvz, long rigidbody, long collder,
            long contacts, long dest)
        {
            Collision collision = (Collision)GCHandledObjects.GCHandleToObject(dest);
            if (collision != null)
            {
                collision.m_RelativeVelocity = new Vector3(rvx, rvy, rvz);
                collision.m_Rigidbody = (Rigidbody)GCHandledObjects.GCHandleToObject(rigidbody);
                collision.m_Collider = (Collider)GCHandledObjects.GCHandleToObject(collder);
                collision.m_Contacts = (ContactPoint[])GCHandledObjects.GCHandleToPinnedArrayObject(contacts);
            }
        }

        /// <summary>
        /// Fills both lightmap textures of an existing LightmapData, the reverse of
        /// MarshallManagedLightmapDataMono.
        /// </summary>
        public void MarshallNativeLightmapDataMonoTo(long light, long dir, long dest)
        {
            LightmapData lightmapData = (LightmapData)GCHandledObjects.GCHandleToObject(dest);
            if (lightmapData != null)
            {
                lightmapData.m_Light = (Texture2D)GCHandledObjects.GCHandleToObject(light);
                lightmapData.m_Dir = (Texture2D)GCHandledObjects.GCHandleToObject(dir);
            }
        }

        /// <summary>
        /// First half of the reverse of MarshallManagedMonoDetailPrototype: object handles plus the
        /// two colors, each sent as four floats in r, g, b, a order.
        /// </summary>
        public void MarshallNativeMonoDetailPrototype1To(long prototype, long prototypeTexture, float healthyColorR,
            float healthyColorG, float healthyColorB, float healthyColorA, float dryColorR, float dryColorG,
            float dryColorB, float dryColorA, long dest)
        {
            DetailPrototype detailPrototype = (DetailPrototype)GCHandledObjects.GCHandleToObject(dest);
            if (detailPrototype != null)
            {
                detailPrototype.prototype = (GameObject)GCHandledObjects.GCHandleToObject(prototype);
                detailPrototype.prototypeTexture = (Texture2D)GCHandledObjects.GCHandleToObject(prototypeTexture);
                detailPrototype.healthyColor = new Color(healthyColorR, healthyColorG, healthyColorB, healthyColorA);
                detailPrototype.dryColor = new Color(dryColorR, dryColorG, dryColorB, dryColorA);
            }
        }

        /// <summary>
        /// Second half of the detail prototype: renderMode is cast back to DetailRenderMode, and
        /// any nonzero usePrototypeMesh means true, so 2 also gives true.
        /// </summary>
        public void MarshallNativeMonoDetailPrototype2To(float minWidth, float maxWidth, float minHeight, float maxHeight,
            float noiseSpread, float bendFactor, int renderMode, int usePrototypeMesh, long dest)
        {
            DetailPrototype detailPrototype = (DetailPrototype)GCHandledObjects.GCHandleToObject(dest);
            if (detailPrototype != null)
            {
                detailPrototype.minWidth = minWidth;
                detailPrototype.maxWidth = maxWidth;
                detailPrototype.minHeight = minHeight;
                detailPrototype.maxHeight = maxHeight;
                detailPrototype.noiseSpread = noiseSpread;
                detailPrototype.bendFactor = bendFactor;
                detailPrototype.renderMode = (DetailRenderMode)renderMode;
                detailPrototype.usePrototypeMesh = (usePrototypeMesh != 0);
            }
        }

        /// <summary>
        /// Rebuilds the tile size and tile offset vectors from their split components.
        /// </summary>
        public void MarshallNativeMonoSplatPrototypeTo(long texture, long normalMap, float tileSizeX, float tileSizeY,
            float tileOffsetX, float tileOffsetY, long dest)
        {
            SplatPrototype splatPrototype = (SplatPrototype)GCHandledObjects.GCHandleToObject(dest);
            if (splatPrototype != null)
            {
                splatPrototype.texture = (Texture2D)GCHandledObjects.GCHandleToObject(texture);
                splatPrototype.normalMap = (Texture2D)GCHandledObjects.GCHandleToObject(normalMap);
                splatPrototype.tileSize = new Vector2(tileSizeX, tileSizeY);
                splatPrototype.tileOffset = new Vector2(tileOffsetX, tileOffsetY);
            }
        }

        /// <summary>
        /// Fills an existing Collision2D, including the enabled flag and a contact array from a
        /// pinned-array handle.
        /// </summary>
        public void MarshallNativeCollision2DTo(bool enabled, long rigidbody, long collider, long contacts,
            float relVelocityX, float relVelocityY, long dest)
        {
            Collision2D collision2D = (Collision2D)GCHandledObjects.GCHandleToObject(dest);
            if (collision2D != null)
            {
                collision2D.m_Enabled = enabled;
                collision2D.m_Rigidbody = (Rigidbody2D)GCHandledObjects.GCHandleToObject(rigidbody);
                collision2D.m_Collider = (Collider2D)GCHandledObjects.GCHandleToObject(collider);
                collision2D.m_Contacts = (ContactPoint2D[])GCHandledObjects.GCHandleToPinnedArrayObject(contacts);
                collision2D.m_RelativeVelocity = new Vector2(relVelocityX, relVelocityY);
            }
        }

        /// <summary>
        /// Builds the ContactPoint2D struct and returns it boxed in a new handle.
        /// </summary>
        public long MarshallNativeContactPoint2DTo(float px, float py, float nx, float ny, long collider,
            long otherCollider)
        {
            ContactPoint2D contactPoint;
            contactPoint.m_Point = new Vector2(px, py);
            contactPoint.m_Normal = new Vector2(nx, ny);
            contactPoint.m_Collider = (Collider2D)GCHandledObjects.GCHandleToObject(collider);
            contactPoint.m_OtherCollider = (Collider2D)GCHandledObjects.GCHandleToObject(otherCollider);
            return GCHandledObjects.ObjectToGCHandle(contactPoint);
        }

        /// <summary>
        /// Reverse of MarshallManagedScriptingCharacterInfo: the rectangles go back through
        /// ToUnityEngineRect and the style int is cast to FontStyle.
        /// </summary>
        public long MarshallNativeScriptingCharacterInfoTo(int index, RectWrapper uv, RectWrapper vert, float width,
            int size, int style, bool flipped)
        {
            CharacterInfo characterInfo = new CharacterInfo
            {
                index = index,
                uv = ToUnityEngineRect(uv),
                vert = ToUnityEngineRect(vert),
                width = width,
                size = size,
                style = (FontStyle)style,
                flipped = flipped
            };
            return GCHandledObjects.ObjectToGCHandle(characterInfo);
        }

        /// <summary>
        /// Reverse of MarshallManagedAnimatorControllerParameter, returning a new handle to the
        /// rebuilt parameter.
        /// </summary>
        public long MarshallNativeMonoAnimatorControllerParameterTo(string name, int type, float defaultFloat,
            int defaultInt, bool defaultBool)
        {
            AnimatorControllerParameter animatorControllerParameter = new AnimatorControllerParameter
            {
                m_Name = name,
                m_Type = (AnimatorControllerParameterType)type,
                m_DefaultFloat = defaultFloat,
                m_DefaultInt = defaultInt,
                m_DefaultBool = defaultBool
            };
            return GCHandledObjects.ObjectToGCHandle(animatorControllerParameter);
        }

        /// <summary>
        /// Resolves the probe handle, pairs it with its weight, and returns the new struct boxed in
        /// a handle.
        /// </summary>
        public long MarshallNativeMonoReflectionProbeBlendInfoTo(long probe, float weight)
        {
            ReflectionProbeBlendInfo reflectionProbeBlendInfo = new ReflectionProbeBlendInfo
            {
                probe = (ReflectionProbe)GCHandledObjects.GCHandleToObject(probe),
                weight = weight
            };
            return GCHandledObjects.ObjectToGCHandle(reflectionProbeBlendInfo);
        }
    }
}
