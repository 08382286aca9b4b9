/*
 * Reads and writes the m_Ptr field of a UnityEngine.Rendering.CommandBuffer passed as object; the
 * cast throws InvalidCastException for any other type.
 */
using System;

namespace WinRTBridge
{
    class RenderingCommandBufferIntPtrMarshaler : IIntPtrMarshaler
    {
        public void SetIntPtr(object o, IntPtr ptr)
        {
            ((UnityEngine.Rendering.CommandBuffer)o).m_Ptr = ptr;
        }

        public IntPtr GetIntPtr(object o)
        {
            return ((UnityEngine.Rendering.CommandBuffer)o).m_Ptr;
        }
    }
}
