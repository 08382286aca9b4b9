/*
 * Reads and writes the m_Ptr field of a TouchScreenKeyboard passed as object; the cast throws
 * InvalidCastException for any other type.
 */
using System;
using UnityEngine;

namespace WinRTBridge
{
    class TouchScreenKeyboardIntPtrMarshaler : IIntPtrMarshaler
    {
        public void SetIntPtr(object o, IntPtr ptr)
        {
            ((TouchScreenKeyboard)o).m_Ptr = ptr;
        }

        public IntPtr GetIntPtr(object o)
        {
            return ((TouchScreenKeyboard)o).m_Ptr;
        }
    }
}
