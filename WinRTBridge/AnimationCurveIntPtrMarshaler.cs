/*
 * Reads and writes an AnimationCurve's native pointer field for NativeMarshaller's type table; any
 * other type throws InvalidCastException.
 */
using System;

namespace WinRTBridge
{
    internal class AnimationCurveIntPtrMarshaler : IIntPtrMarshaler
    {
        public void SetIntPtr(object o, IntPtr ptr)
        {
            ((UnityEngine.AnimationCurve)o).m_Ptr = ptr;
        }

        public IntPtr GetIntPtr(object o)
        {
            return ((UnityEngine.AnimationCurve)o).m_Ptr;
        }
    }
}
