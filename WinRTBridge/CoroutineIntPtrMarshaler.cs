/*
 * Reads and writes a Coroutine's native pointer field for NativeMarshaller's type table; any other
 * type throws InvalidCastException.
 */
using System;
using UnityEngine;

namespace WinRTBridge
{
    internal class CoroutineIntPtrMarshaler : IIntPtrMarshaler
    {
        public void SetIntPtr(object o, IntPtr ptr)
        {
            ((UnityEngine.Coroutine)o).m_Ptr = ptr;
        }

        public IntPtr GetIntPtr(object o)
        {
            return ((UnityEngine.Coroutine)o).m_Ptr;
        }
    }
}
