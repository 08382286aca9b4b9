/*
 * Creates managed objects and arrays from engine type ids and hands them to native code as Int64
 * GC handles. Arrays of one, two or three dimensions are wrapped in ScriptingPinnedArray, so the
 * handle refers to that wrapper rather than to the raw array.
 */
using BridgeInterface;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;

namespace WinRTBridge
{
	using BaseType = System.Object;

	sealed internal class ObjectInstantiator : IObjectInstantiation
	{
		public Int64 CreateArray(int typeId, int size)
		{
			var unityType = BridgeTypeInformation.GetTypeFromTypeId(typeId);
			return GCHandledObjects.ObjectToGCHandle(new ScriptingPinnedArray(Array.CreateInstance(unityType, size)));
		}

		public Int64 CreateArray2D(int typeId, int size1, int size2)
		{
			var unityType = BridgeTypeInformation.GetTypeFromTypeId(typeId);
			// The element count is the product of the sizes, so 2 by 3 gives six elements; a
			// negative size makes Array.CreateInstance throw.
			return GCHandledObjects.ObjectToGCHandle(new ScriptingPinnedArray(Array.CreateInstance(unityType, size1, size2)));
		}

		public Int64 CreateArray3D(int typeId, int size1, int size2, int size3)
		{
			var unityType = BridgeTypeInformation.GetTypeFromTypeId(typeId);
			return GCHandledObjects.ObjectToGCHandle(new ScriptingPinnedArray(Array.CreateInstance(unityType, size1, size2, size3)));
		}

		public static Int64 CreateObjectFromTypeId([In] int typeId)
		{
			var realType = BridgeTypeInformation.GetTypeFromTypeId(typeId);

			// Activator.CreateInstance needs a parameterless constructor on the type and throws
			// when there is none.
			BaseType instance = Activator.CreateInstance(realType);

			return GCHandledObjects.ObjectToGCHandle(instance);
		}

		static internal ConstructorInfo GetDefaultConstructorOf(Type type)
		{
			return type.GetTypeInfo().DeclaredConstructors.SingleOrDefault(c => !c.IsStatic && c.IsPublic && c.GetParameters().Count() == 0);
		}
	}
}
