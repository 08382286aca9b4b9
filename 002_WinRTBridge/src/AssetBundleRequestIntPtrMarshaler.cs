/*
 * Reads and writes m_Ptr on an AssetBundleRequest by casting it to AsyncOperation, so the field is
 * accessed as declared on AsyncOperation.
 */
using System;
using UnityEngine;

namespace WinRTBridge
{
    class AssetBundleRequestIntPtrMarshaler : IIntPtrMarshaler
    {
        public void SetIntPtr(object o, IntPtr ptr)
        {
            ((AsyncOperation)(AssetBundleRequest)o).m_Ptr = ptr;
        }

        public IntPtr GetIntPtr(object o)
        {
            return ((AsyncOperation)(AssetBundleRequest)o).m_Ptr;
        }
    }
}
