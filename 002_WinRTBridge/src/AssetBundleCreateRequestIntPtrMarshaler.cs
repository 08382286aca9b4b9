/*
 * Reads and writes m_Ptr on an AssetBundleCreateRequest through an AsyncOperation cast, so the
 * field is accessed as declared on AsyncOperation.
 */
using System;
using UnityEngine;

namespace WinRTBridge
{
    class AssetBundleCreateRequestIntPtrMarshaler : IIntPtrMarshaler
    {
        public void SetIntPtr(object o, IntPtr ptr)
        {
            ((AsyncOperation)(AssetBundleCreateRequest)o).m_Ptr = ptr;
        }

        public IntPtr GetIntPtr(object o)
        {
            return ((AsyncOperation)(AssetBundleCreateRequest)o).m_Ptr;
        }
    }
}
