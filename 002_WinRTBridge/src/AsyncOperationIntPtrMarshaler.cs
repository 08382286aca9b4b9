/*
 * Reads and writes the m_Ptr field of an AsyncOperation passed as object; the cast throws
 * InvalidCastException for other types.
 */
using System;
using UnityEngine;

namespace WinRTBridge
{
    class AsyncOperationIntPtrMarshaler : IIntPtrMarshaler
    {
        public void SetIntPtr(object o, IntPtr ptr)
        {
            ((AsyncOperation)o).m_Ptr = ptr;
        }
        
        public IntPtr GetIntPtr(object o)
        {
            return ((AsyncOperation)o).m_Ptr;
        }
    }
}
