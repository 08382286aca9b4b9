/*
 * Gives each managed Type a dense integer id and converts between ids, Types and GC handles for
 * the native side. The static constructor fills both tables through BootstrapHelpers.FillTypeMaps
 * before any member runs. GetTypeIdFromType appends unseen types, giving each new id the index the
 * type takes in the list. The instance methods resolve a handle to an object, then either wrap it
 * in a ScriptingPinnedArray or convert it through the tables, and return the result as a new
 * handle.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BridgeInterface;

namespace WinRTBridge
{
    internal sealed class BridgeTypeInformation : ITypeInformation
    {
        /// <summary>
        /// Both tables are static and shared by every instance; ids are indexes into
        /// typeIdToTypeMap.
        /// </summary>
        private static Dictionary<Type, int> typeToTypeIdMap;
        private static List<Type> typeIdToTypeMap;

        static BridgeTypeInformation()
        {
            UnityEngineInternal.BootstrapHelpers.FillTypeMaps(ref typeToTypeIdMap, ref typeIdToTypeMap);
        }

        public long CastScriptingObjectToScriptingArray(long objectWrapper)
        {
            // The resolved object is wrapped even when it is null, whereas CastObjectToArray
            // passes null through unwrapped.
            object arrayWrapper = new ScriptingPinnedArray(GCHandledObjects.GCHandleToObject(objectWrapper));

            return GCHandledObjects.ObjectToGCHandle(arrayWrapper);
        }

        public int MakeArrayType(int typeId, int rank)
        {
            var type = GetTypeFromTypeId(typeId);
            Type arrayType;

            // Rank 1 uses MakeArrayType() because MakeArrayType(1) yields a multidimensional array
            // type of rank one, which .NET keeps distinct from the T[] vector type.
            if (rank == 1)
            {
                arrayType = type.MakeArrayType();
            }
            else
            {
                        arrayType = type.MakeArrayType(rank);
            }

            // If the array type has not been seen before, GetTypeIdFromType registers it and
            // returns a fresh id.
            return GetTypeIdFromType(arrayType);
        }

        public long CastObjectToArray(long objectHandle)
        {
            object target = GCHandledObjects.GCHandleToObject(objectHandle);
            var arrayWrapper = target != null ? new ScriptingPinnedArray(target) : null;
            return GCHandledObjects.ObjectToGCHandle(arrayWrapper);
        }

        public static int GetObjectTypeIdFromObjectHandle([In] long objectHandle)
        {
            object instance = GCHandledObjects.GCHandleToObject(objectHandle);

            return GetTypeIdFromType(instance.GetType());
        }

        public static int GetTypeIdFromSystemTypeObjectHandle([In] long objectHandle)
        {
            var type = (Type)GCHandledObjects.GCHandleToObject(objectHandle);

            return GetTypeIdFromType(type);
        }

        public static int GetTypeIdFromObject([In] object obj)
        {
            // Unlike GetTypeIdFromType, this lookup does not register unknown types and throws
            // KeyNotFoundException for them; a null obj throws before the lookup.
            return typeToTypeIdMap[obj.GetType()];
        }

        public static int GetTypeIdFromType([In] Type type)
        {
            // A null type maps to id 0.
            if (type == null)
                return 0;

            int typeId;

            if (!typeToTypeIdMap.TryGetValue(type, out typeId))
            {
                // A new id is the current list count, so it equals the index the type is about to
                // take: with 120 types registered, an unseen type gets id 120 and the list grows
                // to 121.
                typeId = typeIdToTypeMap.Count;

                typeToTypeIdMap[type]   = typeId;
                typeIdToTypeMap.Add(type);
            }

            return typeId;
        }

        public static Type GetTypeFromTypeId([In] int typeId)
        {
            // An id outside the list's range throws ArgumentOutOfRangeException.
            return typeIdToTypeMap[typeId];
        }

        public static long GetTypeObjectHandleFromTypeId([In] int typeId)
        {
            return GCHandledObjects.ObjectToGCHandle(GetTypeFromTypeId(typeId));
        }
    }

    class TypeInformationGatherer
    {
        /// <summary>
        /// Fills the native record at typeInformation, two pointer-sized slots, with the type's
        /// name as GetTypeName builds it and its namespace, each as a new UTF-16 string that the
        /// native side owns from then on.
        /// </summary>
        internal unsafe static void GatherTypeInfo(int typeId, IntPtr typeInformation)
        {
            var type = BridgeTypeInformation.GetTypeFromTypeId(typeId);
            var slots = (void**)typeInformation;

            StorePtr(slots, (void*)Marshal.StringToHGlobalUni(GetTypeName(type)));
            StorePtr(slots + 1, (void*)Marshal.StringToHGlobalUni(type.Namespace));
        }

        /// <summary>
        /// Builds names such as Outer+Inner for nested types and
        /// Dictionary`2[System.String,System.Int32] for constructed generics, qualifying each type
        /// argument with its namespace but leaving the outermost type unqualified.
        /// </summary>
        static string GetTypeName(Type type)
        {
            var info = type.GetTypeInfo();
            var name = type.Name;

            if (info.IsNested)
                name = GetTypeName(info.DeclaringType) + '+' + name;


            if (!info.IsGenericType || info.IsGenericTypeDefinition)
                return name;

            name += '[';
            foreach (var arg in info.GenericTypeArguments)
            {
                // A comma goes before every argument except the first, which is detected by the
                // name still ending in the opening bracket.
                if (name[name.Length - 1] != '[')
                    name += ',';

                var argName = arg.Namespace;

                if (!string.IsNullOrEmpty(arg.Namespace))
                    argName += '.';

                argName += GetTypeName(arg);

                name += argName;
            }

            return name + ']';
        }

        /// <summary>
        /// Writes value through target, which must point to writable storage for one pointer.
        /// </summary>
        unsafe static void StorePtr(void** target, void* value)
        {
            *target = value;
        }
    }
}
