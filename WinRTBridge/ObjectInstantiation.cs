/*
 * Creates arrays and objects from type ids and hands them to native code as GCHandledObjects
 * handles.
 */
using System;
using System.Reflection;
using BridgeInterface;

namespace WinRTBridge
{
    public sealed class ObjectInstantiation : IObjectInstantiation
    {
        /// <summary>
        /// The handle refers to the ScriptingPinnedArray wrapper, not the raw array. A size of 0
        /// gives an empty array whose Ptr is 0, and a negative size makes Array.CreateInstance
        /// throw.
        /// </summary>
        public Int64 CreateArray (Int32 typeId, Int32 size)
		{
            Type type = BridgeTypeInformation.GetTypeFromTypeId(typeId);
            ScriptingPinnedArray pinnedArray = new ScriptingPinnedArray(Array.CreateInstance(type, size));
			return GCHandledObjects.ObjectToGCHandle(pinnedArray);
		}

        public Int64 CreateArray2D (Int32 typeId, Int32 size1, Int32 size2)
		{
            Type type = BridgeTypeInformation.GetTypeFromTypeId(typeId);
            // Creates a rectangular array, for example 2 by 3 holding six elements, not an array
            // of arrays.
            ScriptingPinnedArray pinnedArray = new ScriptingPinnedArray(Array.CreateInstance(type, new int[] { size1, size2 }));
            return GCHandledObjects.ObjectToGCHandle(pinnedArray);
		}

        public Int64 CreateArray3D (Int32 typeId, Int32 size1, Int32 size2, Int32 size3)
		{
            Type type = BridgeTypeInformation.GetTypeFromTypeId(typeId);
            ScriptingPinnedArray pinnedArray = new ScriptingPinnedArray(Array.CreateInstance(type, new int[] { size1, size2, size3 }));
            return GCHandledObjects.ObjectToGCHandle(pinnedArray);
		}

		public static Int64 CreateObjectFromTypeId (Int32 typeId)
		{
            var type = BridgeTypeInformation.GetTypeFromTypeId(typeId);
			// Activator.CreateInstance needs a parameterless constructor and throws if the type
			// has none.
			var instance = Activator.CreateInstance (type);
			return GCHandledObjects.ObjectToGCHandle(instance);
		}

		/// <summary>
		/// Returns null when the type declares no public parameterless instance constructor;
		/// non-public constructors are not considered.
		/// </summary>
		internal static ConstructorInfo GetDefaultConstructorOf(Type type)
		{
			const BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
			return type.GetConstructor(bindingFlags, null, Type.EmptyTypes, null);
		}
    }
}
