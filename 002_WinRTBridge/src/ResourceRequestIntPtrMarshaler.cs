/*
 * Reads and writes m_Ptr on a ResourceRequest through an AsyncOperation cast, so the field is
 * accessed as declared on AsyncOperation.
 */
using System;
using UnityEngine;

namespace WinRTBridge
{
    class ResourceRequestIntPtrMarshaler : IIntPtrMarshaler
    {
        public void SetIntPtr(object o, IntPtr ptr)
        {
            ((AsyncOperation)(ResourceRequest)o).m_Ptr = ptr;
        }

        public IntPtr GetIntPtr(object o)
        {
            return ((AsyncOperation)(ResourceRequest)o).m_Ptr;
        }
    }
}
