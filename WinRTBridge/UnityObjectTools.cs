/*
 * Reads and sets the two native-link fields of an engine object, m_CachedPtr and m_InstanceID,
 * either on a direct reference or on an object looked up from a GC handle. Each GC variant
 * resolves the handle with GCHandledObjects.GCHandleToObject and then calls the matching reference
 * overload. This keeps the cast to UnityEngine.Object in one method per operation.
 */
using System;
using BridgeInterface;

namespace WinRTBridge
{
    internal sealed class UnityObjectTools : IUnityEngineObjectTools
    {
        public int ScriptingObjectGetReferenceDataCachedPtr(object objectWrapper)
        {
            // The cast throws InvalidCastException for objects that are not a UnityEngine.Object,
            // and a null argument throws NullReferenceException at the field access.
            return ((UnityEngine.Object)objectWrapper).m_CachedPtr;
        }

        public void ScriptingObjectSetReferenceDataCachedPtr(object objectWrapper, int cachedPtr)
        {
            ((UnityEngine.Object)objectWrapper).m_CachedPtr = cachedPtr;
        }

        public int ScriptingObjectGetReferenceDataInstanceID(object objectWrapper)
        {
            return ((UnityEngine.Object)objectWrapper).m_InstanceID;
        }

        public void ScriptingObjectSetReferenceDataInstanceID(object objectWrapper, int instanceID)
        {
            ((UnityEngine.Object)objectWrapper).m_InstanceID = instanceID;
        }

        public int ScriptingObjectGetReferenceDataCachedPtrGC(long objectWrapper)
        {
            return ScriptingObjectGetReferenceDataCachedPtr(GCHandledObjects.GCHandleToObject(objectWrapper));
        }

        public void ScriptingObjectSetReferenceDataCachedPtrGC(long objectWrapper, int cachedPtr)
        {
            ScriptingObjectSetReferenceDataCachedPtr(GCHandledObjects.GCHandleToObject(objectWrapper), cachedPtr);
        }

        public int ScriptingObjectGetReferenceDataInstanceIDGC(long objectWrapper)
        {
            return ScriptingObjectGetReferenceDataInstanceID(GCHandledObjects.GCHandleToObject(objectWrapper));
        }

        public void ScriptingObjectSetReferenceDataInstanceIDGC(long objectWrapper, int instanceID)
        {
            ScriptingObjectSetReferenceDataInstanceID(GCHandledObjects.GCHandleToObject(objectWrapper), instanceID);
        }
    }
}
