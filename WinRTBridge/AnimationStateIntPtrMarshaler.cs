/*
 * Reads and writes an AnimationState's native pointer through its TrackedReference base, where the
 * m_Ptr field is reached; other types fail the cast.
 */
using System;
using UnityEngine;

namespace WinRTBridge
{
    internal class AnimationStateIntPtrMarshaler : IIntPtrMarshaler
    {
        public void SetIntPtr(object o, IntPtr ptr)
        {
            ((TrackedReference)(AnimationState)o).m_Ptr = ptr;
        }

        public IntPtr GetIntPtr(object o)
        {
            return ((TrackedReference)(AnimationState)o).m_Ptr;
        }
    }
}
