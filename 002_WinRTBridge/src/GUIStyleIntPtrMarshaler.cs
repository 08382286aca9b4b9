/*
 * Reads and writes the m_Ptr field of a GUIStyle passed as object; any other object makes the cast
 * throw InvalidCastException.
 */
using System;
using UnityEngine;

namespace WinRTBridge
{
    class GUIStyleIntPtrMarshaler : IIntPtrMarshaler
    {
        public void SetIntPtr (object o, IntPtr ptr)
        {
            ((GUIStyle)o).m_Ptr = ptr;
        }
        
        public IntPtr GetIntPtr (object o)
        {
            return ((GUIStyle)o).m_Ptr;
        }
    }
}
