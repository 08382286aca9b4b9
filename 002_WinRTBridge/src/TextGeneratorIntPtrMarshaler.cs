/*
 * Reads and writes the m_Ptr field of a TextGenerator passed as object; the cast throws for any
 * other type.
 */
using System;
using UnityEngine;

namespace WinRTBridge
{
    class TextGeneratorIntPtrMarshaler : IIntPtrMarshaler
    {
        public void SetIntPtr(object o, IntPtr ptr)
        {
            ((TextGenerator)o).m_Ptr = ptr;
        }

        public IntPtr GetIntPtr(object o)
        {
            return ((TextGenerator)o).m_Ptr;
        }
    }
}
