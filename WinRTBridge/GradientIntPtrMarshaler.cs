/*
 * Reads and writes a Gradient's native pointer field for NativeMarshaller's type table; any other
 * type throws InvalidCastException.
 */
using System;

namespace WinRTBridge
{
    internal class GradientIntPtrMarshaler : IIntPtrMarshaler
    {
        public void SetIntPtr(object o, IntPtr ptr)
        {
            ((UnityEngine.Gradient)o).m_Ptr = ptr;
        }

        public IntPtr GetIntPtr(object o)
        {
            return ((UnityEngine.Gradient)o).m_Ptr;
        }
    }
}
