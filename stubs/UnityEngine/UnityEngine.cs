/*
 * Plain stand-in for the engine's scripting API: the types and fields that the bridge reads and
 * writes, as data holders. The engine itself (its native objects behind m_Ptr, its rendering,
 * physics, animation and networking) is not rebuilt; m_Ptr stays whatever native code stores in it.
 */
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public class Object
    {
        public int m_InstanceID;
        public int m_CachedPtr;
    }

    /// <summary>
    /// This derives straight from Exception, whereas the engine's UnityException derives from
    /// SystemException, so a handler for SystemException does not catch it here.
    /// </summary>
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Component : Object { }
    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal static Action<Exception> fastCallExceptionHandler;

        public static void SetupFastCallExceptionHandler(Action<Exception> handler)
        {
            fastCallExceptionHandler = handler;
        }
    }

    public class GameObject : Object { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class Renderer : Component { }
    public class Collider : Component { }
    public class CharacterController : Collider { }
    public class Rigidbody : Component { }
    public class Collider2D : Behaviour { }
    public class Rigidbody2D : Component { }
    public class ReflectionProbe : Behaviour { }
    public class AnimationState : TrackedReference { }
    public class AssetBundle : Object { }

    public class TrackedReference
    {
        public IntPtr m_Ptr;
    }

    public class AsyncOperation
    {
        public IntPtr m_Ptr;
    }

    public class AssetBundleCreateRequest : AsyncOperation { }

    public class AssetBundleRequest : AsyncOperation
    {
        public AssetBundle m_AssetBundle;
        public string m_Path;
        public Type m_Type;
    }

    public class ResourceRequest : AsyncOperation
    {
        public string m_Path;
        public Type m_Type;
    }

    public class PtrObject
    {
        public IntPtr m_Ptr;
    }

    public sealed class Coroutine : PtrObject { }
    public sealed class Event : PtrObject { }
    public sealed class Gradient : PtrObject { }
    public sealed class MaterialPropertyBlock : PtrObject { }
    public sealed class GUIStyleState : PtrObject { }
    public sealed class GUIStyle : PtrObject { }
    public sealed class RectOffset : PtrObject { }
    public sealed class ComputeBuffer : PtrObject { }
    public sealed class WWW : PtrObject { }
    public sealed class TouchScreenKeyboard : PtrObject { }
    public sealed class TextGenerator : PtrObject { }

    public sealed class AnimationCurve : PtrObject
    {
        public AnimationCurve() { }
        public AnimationCurve(IntPtr ptr) { m_Ptr = ptr; }
    }

    public sealed class NavMeshPath : PtrObject
    {
        public Vector3[] m_corners;
    }

    public sealed class WaitForSeconds
    {
        public float m_Seconds;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
    }

    public struct Rect
    {
        public float xMin, yMin, width, height;
        public Rect(float x, float y, float width, float height) { xMin = x; yMin = y; this.width = width; this.height = height; }
    }

    public struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

        public static Matrix4x4 zero { get { return new Matrix4x4(); } }

        public Matrix4x4 transpose
        {
            get
            {
                return new Matrix4x4
                {
                    m00 = m00, m01 = m10, m02 = m20, m03 = m30,
                    m10 = m01, m11 = m11, m12 = m21, m13 = m31,
                    m20 = m02, m21 = m12, m22 = m22, m23 = m32,
                    m30 = m03, m31 = m13, m32 = m23, m33 = m33
                };
            }
        }
    }

    public enum AnimationEventSource { NoSource, Legacy, Animator }

    /// <summary>
    /// Only two of the engine's fields are kept; the engine's struct also holds the state's path
    /// hashes, length, speed, speed multiplier, tag and loop flag, so this sequential layout is
    /// shorter than the engine's.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AnimatorStateInfo
    {
        public int m_Name;
        public float m_NormalizedTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AnimatorClipInfo
    {
        public int m_ClipInstanceID;
        public float m_Weight;
    }

    public sealed class AnimationEvent
    {
        public float m_Time;
        public string m_FunctionName;
        public string m_StringParameter;
        public Object m_ObjectReferenceParameter;
        public float m_FloatParameter;
        public int m_IntParameter;
        public int m_MessageOptions;
        public AnimationEventSource m_Source;
        public AnimationState m_StateSender;
        public AnimatorStateInfo m_AnimatorStateInfo;
        public AnimatorClipInfo m_AnimatorClipInfo;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
    }

    public sealed class GUIContent
    {
        public string text;
        public string tooltip;
        public Texture image;
    }

    public sealed class LightmapData
    {
        public Texture2D m_Light;
        public Texture2D m_Dir;
    }

    public sealed class TreePrototype
    {
        public GameObject m_Prefab;
        public float m_BendFactor;
        /// <summary>
        /// These are read-only here, whereas the engine's TreePrototype lets prefab and bendFactor
        /// be set; only m_Prefab and m_BendFactor can be written in this stub.
        /// </summary>
        public GameObject prefab { get { return m_Prefab; } }
        public float bendFactor { get { return m_BendFactor; } }
    }

    public enum DetailRenderMode { GrassBillboard, VertexLit, Grass }

    public sealed class DetailPrototype
    {
        public GameObject prototype;
        public Texture2D prototypeTexture;
        public Color healthyColor;
        public Color dryColor;
        public float minWidth, maxWidth, minHeight, maxHeight, noiseSpread, bendFactor;
        public DetailRenderMode renderMode;
        public bool usePrototypeMesh;
    }

    public sealed class SplatPrototype
    {
        public Texture2D texture;
        public Texture2D normalMap;
        public Vector2 tileSize;
        public Vector2 tileOffset;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public struct CharacterInfo
    {
        public int index;
        public Rect uv;
        public Rect vert;
        public float width;
        public int size;
        public FontStyle style;
        public bool flipped;
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public sealed class AnimatorControllerParameter
    {
        public string m_Name;
        public AnimatorControllerParameterType m_Type;
        public float m_DefaultFloat;
        public int m_DefaultInt;
        public bool m_DefaultBool;
    }

    public sealed class ControllerColliderHit
    {
        public CharacterController m_Controller;
        public Collider m_Collider;
        public Vector3 m_Point, m_Normal, m_MoveDirection;
        public float m_MoveLength;
        public int m_Push;
    }

    /// <summary>
    /// ContactPoint has no fields here, unlike the engine's, which carries the point, normal and
    /// the two colliders, so Collision.m_Contacts can only count contacts.
    /// </summary>
    public struct ContactPoint { }

    public sealed class Collision
    {
        public Vector3 m_RelativeVelocity;
        public Rigidbody m_Rigidbody;
        public Collider m_Collider;
        public ContactPoint[] m_Contacts;
    }

    public struct ContactPoint2D
    {
        public Vector2 m_Point, m_Normal;
        public Collider2D m_Collider, m_OtherCollider;
    }

    public sealed class Collision2D
    {
        public bool m_Enabled;
        public Rigidbody2D m_Rigidbody;
        public Collider2D m_Collider;
        public ContactPoint2D[] m_Contacts;
        public Vector2 m_RelativeVelocity;
    }

    public struct WebCamDevice
    {
        public string m_Name;
        public int m_Flags;
    }

    public struct ReflectionProbeBlendInfo
    {
        public ReflectionProbe probe;
        public float weight;
    }

    public class ScriptableObject : Object { }
    /// <summary>
    /// Plane, Touch, RaycastHit, Resolution and Ray are empty here, whereas the engine's carry a
    /// normal and distance, finger data, hit point and collider, width, height and refresh rate,
    /// and an origin and direction; every value of them is alike.
    /// </summary>
    public struct Plane { }
    public struct Touch { }
    public struct RaycastHit { }
    public struct Resolution { }
    public struct Ray { }

    public interface ISerializedStateReader
    {
        int ReadInt32();
        string ReadString();
        object ReadUnityEngineObject();
    }

    public interface ISerializedStateWriter
    {
        void WriteInt32(int value);
        void WriteString(string value);
        void WriteUnityEngineObject(object value);
    }

    public interface IPPtrRemapper
    {
        object GetNewInstanceToReplaceOldInstance(object value);
    }
}

namespace UnityEngine.Rendering
{
    public sealed class CommandBuffer : UnityEngine.PtrObject { }
}

namespace UnityEngine.Networking
{
    public sealed class ConnectionSimulatorConfig : UnityEngine.PtrObject { }
    public sealed class ConnectionConfigInternal : UnityEngine.PtrObject { }
    public sealed class HostTopologyInternal : UnityEngine.PtrObject { }
    public sealed class GlobalConfigInternal : UnityEngine.PtrObject { }
}

namespace UnityEngine.Cloud.Service
{
    public sealed class CloudServiceConfig
    {
        public int maxNumberOfEventInGroup;
        public string sessionHeaderName;
        public string eventsHeaderName;
        public string eventsEndPoint;
        public int[] networkFailureRetryTimeoutInSec;
    }
}

namespace UnityEngine.Serialization
{
    public static class SerializedStateReader
    {
        public static UnityEngine.ISerializedStateReader Instance { get; private set; }
        public static void SetInstance(UnityEngine.ISerializedStateReader reader) { Instance = reader; }
    }

    public static class SerializedStateWriter
    {
        public static UnityEngine.ISerializedStateWriter Instance { get; private set; }
        public static void SetInstance(UnityEngine.ISerializedStateWriter writer) { Instance = writer; }
    }

    public static class PPtrRemapper
    {
        public static UnityEngine.IPPtrRemapper Instance { get; private set; }
        public static void SetInstance(UnityEngine.IPPtrRemapper remapper) { Instance = remapper; }
    }
}

namespace UnityEngine.Internal
{
    // The engine's generated entry points, named $Metadata, $FuncPtrs and $MethodUtility once the
    // build has renamed them. The engine's metadata, internal calls and generated invokers are not
    // rebuilt: there is no metadata to point at, the native table is only kept, and each invoker
    // returns the default of its result.
    internal static class _Metadata
    {
        public static IntPtr Load() { return IntPtr.Zero; }
    }

    internal static class _FuncPtrs
    {
        internal static IntPtr Table;

        public static void Initialize(IntPtr funcPtrs) { Table = funcPtrs; }
    }

    internal static unsafe class _MethodUtility
    {
        public static IntPtr GetUnityType(int id, IntPtr methodPtr) { return IntPtr.Zero; }
        public static long CreateInstance(IntPtr managedHandle) { return 0; }
        public static long InvokeDefaultConstructor(long instance) { return 0; }
        public static long InvokeMethod(long instance, long* args, IntPtr methodPtr) { return 0; }
        public static long InvokeMethodBoolean(long instance, long arg, IntPtr unityMethod) { return 0; }
        public static long InvokeMethodInt32(long instance, long arg, IntPtr unityMethod) { return 0; }
        public static long InvokeMethodSingle(long instance, long arg, IntPtr unityMethod) { return 0; }
        public static long InvokeMethodDouble(long instance, long arg, IntPtr unityMethod) { return 0; }
        public static long InvokeMethodString(long instance, long arg, IntPtr unityMethod) { return 0; }
        public static long InvokeMethodClass(long instance, long arg, IntPtr unityMethod) { return 0; }
        public static bool GetFieldBoolean(long instance, IntPtr getterMethodPtr) { return false; }
        public static void SetFieldBoolean(long instance, bool value, IntPtr setterMethodPtr) { }
        public static float GetFieldSingle(long instance, IntPtr getterMethodPtr) { return 0; }
        public static void SetFieldSingle(long instance, float value, IntPtr setterMethodPtr) { }
        public static float GetFieldStruct(long instance, int index, IntPtr getterMethodPtr) { return 0; }
        public static void SetFieldStruct(long instance, float value, int index, IntPtr setterMethodPtr) { }
        public static long GetFieldInt64(long instance, IntPtr getterMethodPtr) { return 0; }
        public static void SetFieldInt64(long instance, long value, IntPtr setterMethodPtr) { }
    }
}

namespace UnityEngineInternal
{
    public static class BootstrapHelpers
    {
        /// <summary>
        /// The engine registers no types up front here; id 0 is kept for null, so the bridge
        /// hands out ids from 1 as it meets types.
        /// </summary>
        public static void FillTypeMaps(ref System.Collections.Generic.Dictionary<Type, int> typeToTypeIdMap, ref System.Collections.Generic.List<Type> typeIdToTypeMap)
        {
            typeToTypeIdMap = new System.Collections.Generic.Dictionary<Type, int>();
            typeIdToTypeMap = new System.Collections.Generic.List<Type> { null };
        }
    }

    public static class ScriptingUtils
    {
        public static Func<long, object> gcHandleToObject;
        public static Func<Type, string, bool, bool, Type[], System.Reflection.MethodBase> _getMethodDelegate;

        public static void SetupGCHandleToObjectCallback(Func<long, object> callback)
        {
            gcHandleToObject = callback;
        }
    }
}
