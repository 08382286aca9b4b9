/*
 * Reads and writes an Event's native pointer field for NativeMarshaller's type table; any other
 * type throws InvalidCastException.
 */
using System;

namespace WinRTBridge
{
    internal class EventIntPtrMarshaler : IIntPtrMarshaler
    {
        public void SetIntPtr(object o, IntPtr ptr)
        {
            ((UnityEngine.Event)o).m_Ptr = ptr;
        }

        public IntPtr GetIntPtr(object o)
        {
            return ((UnityEngine.Event)o).m_Ptr;
        }
    }
}
