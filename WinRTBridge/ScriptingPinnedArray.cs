/*
 * Wraps a managed array so native code can get a stable address for its elements while values are
 * still read and written through the managed array. Enum arrays are first copied into int arrays,
 * and only arrays judged blittable are pinned; the finalizer releases the pin when the wrapper is
 * collected.
 */
using BridgeInterface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;

namespace WinRTBridge
{
	using BaseType = System.Object;

	sealed internal class ScriptingPinnedArray : IScriptingPinnedArray
	{
		public ScriptingPinnedArray([In]BaseType target)
		{
			// A target that is not an array leaves both fields null, so Length and Ptr report 0.
			// For an enum array, Ptr exposes the int copy while SetValue and GetValue use the
			// original, so a change on one side is not seen on the other.
			originalArray = array = target as Array;
			if (originalArray != null)
			{
				// If it's an enum array, create a copy which is a simple array with the integer values of the enum
				if (originalArray.GetType().GetElementType().GetTypeInfo().IsEnum)
					array = originalArray.Cast<object>().Select(value => Convert.ToInt32(value)).ToArray();
				
				if (IsBlittable(array))
					handle = GCHandle.Alloc(array, GCHandleType.Pinned);
			}
		}

		~ScriptingPinnedArray()
		{
			if (handle.IsAllocated)
				handle.Free();
		}

		// It would be best to find out whether a type is blittable at compile time, but we can't since we're using T's. (the values would also vary on platform,
		// but we're doing it at runtime to be safe.)
		// Non blittable types are any class or interface type, any bool types. Classes shouldn't appear, but structs can contain blittable things still.
		internal static bool IsBlittable(Array array)
		{
			// Only the element type and its directly declared instance fields are checked, and each
			// verdict is cached per type in a static dictionary; for example, a struct with a float
			// field and a bool field is judged non-blittable, so arrays of it are never pinned.
			var elementType = array.GetType().GetElementType();
			bool cached;
			if (m_CachedBlittableTypes.TryGetValue(elementType, out cached))
				return cached;

			bool blittable = true;
			if (elementType.GetTypeInfo().IsClass || elementType.GetTypeInfo().IsInterface)
				blittable = false;
			if (blittable)
			{
				foreach (var field in elementType.GetTypeInfo().DeclaredFields)
				{
					if (!field.IsStatic && (field.FieldType.GetTypeInfo().IsClass || field.FieldType == typeof(bool)))
					{
						blittable = false;
						break;
					}
				}
			}

			m_CachedBlittableTypes[elementType] = blittable;
			return blittable;
		}

		internal static Dictionary<Type, bool> m_CachedBlittableTypes = new Dictionary<Type, bool>();


		// If possible (the array is blittable,) this is the address of the first object in the buffer.
		// Returns 0 if Ptr is not available.
		public Int64 Ptr
		{
			get
			{
				// An empty array yields 0 even when it is pinned.
				if (array != null && array.Length > 0 && handle.IsAllocated)
					return handle.AddrOfPinnedObject().ToInt64();
				return 0;
			}
		}


		public void SetValue(int index, BaseType value)
		{
			originalArray.SetValue(value, Indices(index));
		}

		public BaseType GetValue(int index)
		{
			return originalArray.GetValue(Indices(index));
		}

		// A two- or three-dimensional array is indexed by element count in row-major order, so in a
		// 2 by 3 array index 4 is element [1, 1].
		private int[] Indices(int index)
		{
			var indices = new int[originalArray.Rank];
			for (int dimension = originalArray.Rank - 1; dimension > 0; dimension--)
			{
				indices[dimension] = index % originalArray.GetLength(dimension);
				index /= originalArray.GetLength(dimension);
			}
			indices[0] = index;
			return indices;
		}

		public int Length 
		{
			get { return originalArray != null ? originalArray.Length : 0; }
		}

		public BaseType ArrayObject
		{
			get { return originalArray; }
		}
	
		private GCHandle handle;
		private Array originalArray;
		private Array array;
	}
}
