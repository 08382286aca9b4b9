/*
 * Reads and writes the m_Ptr field of a WWW object passed as object; the cast throws for any other
 * type.
 */
using System;
using UnityEngine;

namespace WinRTBridge
{
    class WWWIntPtrMarshaler : IIntPtrMarshaler
    {
        public void SetIntPtr(object o, IntPtr ptr)
        {
            ((WWW)o).m_Ptr = ptr;
        }

        public IntPtr GetIntPtr(object o)
        {
            return ((WWW)o).m_Ptr;
        }
    }
}
