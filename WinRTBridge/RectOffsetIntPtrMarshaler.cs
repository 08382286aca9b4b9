/*
 * Reads and writes a RectOffset's native pointer field for NativeMarshaller's type table; any
 * other type throws InvalidCastException.
 */
using System;

namespace WinRTBridge
{
    internal class RectOffsetIntPtrMarshaler : IIntPtrMarshaler
    {
        public void SetIntPtr(object o, IntPtr ptr)
        {
            ((UnityEngine.RectOffset)o).m_Ptr = ptr;
        }

        public IntPtr GetIntPtr(object o)
        {
            return ((UnityEngine.RectOffset)o).m_Ptr;
        }
    }
}
