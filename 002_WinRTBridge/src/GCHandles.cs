/*
 * Lets native code hold managed objects as 32-bit integers taken from GCHandle.ToIntPtr, where 0
 * means no handle. The methods ending in GC convert between these integers and GCHandledObjects
 * handles.
 */
using System;
using System.Runtime.InteropServices;

namespace WinRTBridge
{
    public sealed class GCHandles : BridgeInterface.IGCHandles
    {
        public int Create(object objWrapper)
        {
            // A normal handle keeps the object alive until Release frees it.
            GCHandle handle = GCHandle.Alloc(objWrapper);
            return GCHandle.ToIntPtr(handle).ToInt32();
        }

        public int CreateWeak(object objWrapper)
        {
            // With a weak handle, GetObject returns null once the object has been collected.
            GCHandle handle = GCHandle.Alloc(objWrapper, GCHandleType.Weak);
            return GCHandle.ToIntPtr(handle).ToInt32();
        }

        public void Release(int handle)
        {
            if (handle == 0)
                return;

            GCHandle gchandle = GCHandle.FromIntPtr(new IntPtr(handle));
            gchandle.Free();
        }

        public object GetObject(int handle)
        {
            if (handle == 0)
                return null;

            GCHandle gchandle = GCHandle.FromIntPtr(new IntPtr(handle));
            return gchandle.Target;
        }

        public int CreateGC(long objWrapper)
        {
            return Create(GCHandledObjects.GCHandleToObject(objWrapper));
        }

        public int CreateWeakGC(long objWrapper)
        {
            return CreateWeak(GCHandledObjects.GCHandleToObject(objWrapper));
        }

        /// <summary>
        /// Allocates a new GCHandledObjects slot on every call, and returns -1 when the target is
        /// null or has been collected.
        /// </summary>
        public long GetObjectGC(int handle)
        {
            return GCHandledObjects.ObjectToGCHandle(GetObject(handle));
        }
    }
}
