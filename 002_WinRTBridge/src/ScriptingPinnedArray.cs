/*
 * Wraps an array for native access, pinning it when its element type passes a cached blittability
 * check and exposing the pinned address through Ptr. Enum arrays are first copied into an int
 * array, so Ptr points at the copy while GetValue, SetValue and ArrayObject use the original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BridgeInterface;

namespace WinRTBridge
{
	public sealed class ScriptingPinnedArray : IScriptingPinnedArray
	{
		GCHandle handle;
		Array originalArray;
		Array array;

		public ScriptingPinnedArray (object target)
		{
			// A target that is not an array leaves both fields null, which gives Length 0 and Ptr
			// 0.
			originalArray = array = target as Array;
			if (originalArray != null)
			{
				if (originalArray.GetType().GetElementType().GetTypeInfo().IsEnum)
					array = (from object obj in originalArray select (int)obj).ToArray();

				if (IsBlittable (array))
					handle = GCHandle.Alloc (array, GCHandleType.Pinned);
			}
		}

		/// <summary>
		/// Releases the pin when the wrapper is finalized, so the garbage collector can move or
		/// free the array again.
		/// </summary>
		~ScriptingPinnedArray ()
		{
			if (handle.IsAllocated)
				handle.Free ();
		}
		
		/// <summary>
		/// Results are cached per element type in a static dictionary shared by all instances. For
		/// example, int[] passes, string[] fails as a class type, and a struct that declares a bool
		/// field fails. Only the element type's own declared fields are inspected.
		/// </summary>
		internal static bool IsBlittable (Array array)
		{
			var type = array.GetType().GetElementType();
			bool isBlittable;
			if (m_CachedBlittableTypes.TryGetValue (type, out isBlittable))
				return isBlittable;
				
			isBlittable = true;						
			if (type.GetTypeInfo().IsClass || type.GetTypeInfo().IsInterface)
				isBlittable = false;
				
			if (isBlittable)
			{
				FieldInfo[] fields = type.GetTypeInfo().DeclaredFields.ToArray();
				foreach (var field in fields)
				{
					if (field.FieldType.GetTypeInfo().IsClass || field.FieldType == typeof (bool))
					{
						isBlittable = false;
						break;						
					}
				}
			}
			
			m_CachedBlittableTypes [type] = isBlittable;
			return isBlittable;
		}
		
		public Int64 Ptr
		{
			get
			{
				// Returns 0 when there is no array, when the array is empty, or when it was not
				// pinned, so callers must check for 0 before using the address.
				if (array != null && array.Length > 0 && handle.IsAllocated)
				{
					return (Int64)handle.AddrOfPinnedObject ();
				}
				return 0;
			}
		}

		public void SetValue(Int32 index, object value)
		{
			originalArray.SetValue (value, index);
		}

		public object GetValue(Int32 index)
		{
			return originalArray.GetValue (index);
		}

		public Int32 Length
		{
			get
			{
				if (originalArray == null)
					return 0;
				return originalArray.Length;
			}
		}

		public object ArrayObject
		{
			get
			{
				return originalArray;
			}
		}

		internal static Dictionary<Type, bool> m_CachedBlittableTypes = new Dictionary<Type, bool>();
	}
}
