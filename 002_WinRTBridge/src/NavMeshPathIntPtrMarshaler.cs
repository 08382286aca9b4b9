/*
 * Reads and writes the m_Ptr field of a NavMeshPath passed as object; the cast throws for any
 * other type.
 */
using System;
using UnityEngine;

namespace WinRTBridge
{
    class NavMeshPathIntPtrMarshaler : IIntPtrMarshaler
    {
        public void SetIntPtr(object o, IntPtr ptr)
        {
            ((NavMeshPath)o).m_Ptr = ptr;
        }

        public IntPtr GetIntPtr(object o)
        {
            return ((NavMeshPath)o).m_Ptr;
        }
    }
}
