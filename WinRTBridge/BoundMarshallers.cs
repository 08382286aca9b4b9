/*
 * Adapts a set of engine types to IIntPtrMarshaler so that generic bridge code can read and write
 * the native pointer each engine object keeps in its m_Ptr field without knowing the concrete
 * type. Every class follows one pattern: cast the untyped object to its single engine type, then
 * either assign or return m_Ptr, with no other state and no checks. An object of the wrong type
 * makes the cast throw InvalidCastException, and a null object throws NullReferenceException, so
 * each object must be paired with the marshaler for its type. The covered types span rendering,
 * GUI styling, navigation, asynchronous loading, web requests, text layout, the on-screen keyboard
 * and networking configuration.
 */
using BridgeInterface;
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Networking;

namespace WinRTBridge
{
	internal class MaterialPropertyBlockIntPtrMarshaler : IIntPtrMarshaler
	{
		/// <summary>
		/// Overwrites the stored pointer outright; the previous value is neither returned nor
		/// released here, so anything it referred to must be dealt with before this call.
		/// </summary>
		public void SetIntPtr(object o, IntPtr ptr)
		{
			((MaterialPropertyBlock)o).m_Ptr = ptr;
		}

		public IntPtr GetIntPtr(object o)
		{
			return ((MaterialPropertyBlock)o).m_Ptr;
		}
	}

	internal class GUIStyleStateIntPtrMarshaler : IIntPtrMarshaler
	{
		public void SetIntPtr(object o, IntPtr ptr)
		{
			((GUIStyleState)o).m_Ptr = ptr;
		}

		public IntPtr GetIntPtr(object o)
		{
			return ((GUIStyleState)o).m_Ptr;
		}
	}

	internal class GUIStyleIntPtrMarshaler : IIntPtrMarshaler
	{
		public void SetIntPtr(object o, IntPtr ptr)
		{
			((GUIStyle)o).m_Ptr = ptr;
		}

		public IntPtr GetIntPtr(object o)
		{
			return ((GUIStyle)o).m_Ptr;
		}
	}

	internal class NavMeshPathIntPtrMarshaler : IIntPtrMarshaler
	{
		public void SetIntPtr(object o, IntPtr ptr)
		{
			((NavMeshPath)o).m_Ptr = ptr;
		}

		public IntPtr GetIntPtr(object o)
		{
			return ((NavMeshPath)o).m_Ptr;
		}
	}

	internal class AssetBundleRequestIntPtrMarshaler : IIntPtrMarshaler
	{
		public void SetIntPtr(object o, IntPtr ptr)
		{
			((AssetBundleRequest)o).m_Ptr = ptr;
		}

		public IntPtr GetIntPtr(object o)
		{
			return ((AssetBundleRequest)o).m_Ptr;
		}
	}

	internal class AssetBundleCreateRequestIntPtrMarshaler : IIntPtrMarshaler
	{
		public void SetIntPtr(object o, IntPtr ptr)
		{
			((AssetBundleCreateRequest)o).m_Ptr = ptr;
		}

		public IntPtr GetIntPtr(object o)
		{
			return ((AssetBundleCreateRequest)o).m_Ptr;
		}
	}

	internal class ResourceRequestIntPtrMarshaler : IIntPtrMarshaler
	{
		public void SetIntPtr(object o, IntPtr ptr)
		{
			((ResourceRequest)o).m_Ptr = ptr;
		}

		public IntPtr GetIntPtr(object o)
		{
			return ((ResourceRequest)o).m_Ptr;
		}
	}

	/// <summary>
	/// The cast accepts any object assignable to this class, so an instance of a subclass also
	/// passes and has its m_Ptr read or written through this marshaler.
	/// </summary>
	internal class AsyncOperationIntPtrMarshaler : IIntPtrMarshaler
	{
		public void SetIntPtr(object o, IntPtr ptr)
		{
			((AsyncOperation)o).m_Ptr = ptr;
		}

		public IntPtr GetIntPtr(object o)
		{
			return ((AsyncOperation)o).m_Ptr;
		}
	}

	internal class ComputeBufferIntPtrMarshaler : IIntPtrMarshaler
	{
		public void SetIntPtr(object o, IntPtr ptr)
		{
			((ComputeBuffer)o).m_Ptr = ptr;
		}

		public IntPtr GetIntPtr(object o)
		{
			return ((ComputeBuffer)o).m_Ptr;
		}
	}

	internal class WWWIntPtrMarshaler : IIntPtrMarshaler
	{
		public void SetIntPtr(object o, IntPtr ptr)
		{
			((WWW)o).m_Ptr = ptr;
		}

		public IntPtr GetIntPtr(object o)
		{
			return ((WWW)o).m_Ptr;
		}
	}

	internal class TouchScreenKeyboardIntPtrMarshaler : IIntPtrMarshaler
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

	internal class TextGeneratorIntPtrMarshaler : IIntPtrMarshaler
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

	/// <summary>
	/// CommandBuffer comes from UnityEngine.Rendering, which is why this marshaler's name carries a
	/// namespace prefix; the body follows the same pattern as the others.
	/// </summary>
	internal class RenderingCommandBufferIntPtrMarshaler : IIntPtrMarshaler
	{
		public void SetIntPtr(object o, IntPtr ptr)
		{
			((CommandBuffer)o).m_Ptr = ptr;
		}

		public IntPtr GetIntPtr(object o)
		{
			return ((CommandBuffer)o).m_Ptr;
		}
	}

	/// <summary>
	/// This and the next three marshalers cover configuration types from UnityEngine.Networking,
	/// and each exchanges only the native pointer, like the rest.
	/// </summary>
	internal class ConnectionSimulatorConfigIntPtrMarshaler : IIntPtrMarshaler
	{
		public void SetIntPtr(object o, IntPtr ptr)
		{
			((ConnectionSimulatorConfig)o).m_Ptr = ptr;
		}

		public IntPtr GetIntPtr(object o)
		{
			return ((ConnectionSimulatorConfig)o).m_Ptr;
		}
	}

	internal class ConnectionConfigInternalIntPtrMarshaler : IIntPtrMarshaler
	{
		public void SetIntPtr(object o, IntPtr ptr)
		{
			((ConnectionConfigInternal)o).m_Ptr = ptr;
		}

		public IntPtr GetIntPtr(object o)
		{
			return ((ConnectionConfigInternal)o).m_Ptr;
		}
	}

	internal class HostTopologyInternalIntPtrMarshaler : IIntPtrMarshaler
	{
		public void SetIntPtr(object o, IntPtr ptr)
		{
			((HostTopologyInternal)o).m_Ptr = ptr;
		}

		public IntPtr GetIntPtr(object o)
		{
			return ((HostTopologyInternal)o).m_Ptr;
		}
	}

	internal class GlobalConfigInternalIntPtrMarshaler : IIntPtrMarshaler
	{
		public void SetIntPtr(object o, IntPtr ptr)
		{
			((GlobalConfigInternal)o).m_Ptr = ptr;
		}

		public IntPtr GetIntPtr(object o)
		{
			return ((GlobalConfigInternal)o).m_Ptr;
		}
	}
}
