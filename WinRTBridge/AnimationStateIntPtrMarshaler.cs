/*
 * Reads and writes an AnimationState's native pointer, the m_Ptr field it inherits from
 * TrackedReference; other types fail the cast.
 */
using System;
using UnityEngine;

namespace WinRTBridge
{
    internal class AnimationStateIntPtrMarshaler : IIntPtrMarshaler
    {
        public void SetIntPtr(object o, IntPtr ptr)
        {
            ((AnimationState)o).m_Ptr = ptr;
        }

        public IntPtr GetIntPtr(object o)
        {
            return ((AnimationState)o).m_Ptr;
        }
    }
}
