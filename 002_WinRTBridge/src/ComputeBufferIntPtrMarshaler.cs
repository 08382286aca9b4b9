/*
 * Reads and writes the m_Ptr field of a ComputeBuffer passed as object; the cast throws for any
 * other type.
 */
using System;
using UnityEngine;

namespace WinRTBridge
{
    class ComputeBufferIntPtrMarshaler : IIntPtrMarshaler
    {
        public void SetIntPtr(object o, IntPtr ptr)
        {
            ((ComputeBuffer)o).m_Ptr = ptr;
        }

        public IntPtr GetIntPtr(object o)
        {
            return ((ComputeBuffer)o).m_Ptr;
        }
    }
}
