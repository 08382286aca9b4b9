/*
 * Lets native code read and write the elements of managed arrays and lists that it knows only by
 * numeric handle. Each array method resolves its handle through GCHandledObjects to a
 * ScriptingPinnedArray wrapper and then reads or writes one element. Object elements cross as
 * handles, strings cross directly, and types cross as integer ids mapped by TypeInformation.
 * FillIListWithObjects resizes a list in place to match a native array of handles.
 */
using System;
using System.Collections;

namespace WinRTBridge
{
    public sealed class ArrayTools : BridgeInterface.IArrayTools
    {
        /// <summary>
        /// The element also arrives as a handle and is resolved before it is stored, so a value of
        /// -1 stores null.
        /// </summary>
        public void SetArrayValue(long arrayObject, int index, long value)
        {
            ScriptingPinnedArray array = GCHandledObjects.GCHandleToObject(arrayObject) as ScriptingPinnedArray;

            object ro = GCHandledObjects.GCHandleToObject(value);
            array.SetValue(index, ro);
        }

        public long GetArrayValue(long arrayObject, int index)
        {
            ScriptingPinnedArray array = GCHandledObjects.GCHandleToObject(arrayObject) as ScriptingPinnedArray;

            object o = array.GetValue(index);
            // ObjectToGCHandle takes a new slot on every call, so reading the same element twice
            // gives two different handles; a null element gives -1.
            return GCHandledObjects.ObjectToGCHandle(o);
        }

        /// <summary>
        /// Strings are passed as managed strings on both sides, with no handle for the element.
        /// </summary>
        public void SetArrayStringValue(long arrayObject, int index, string value)
        {
            ScriptingPinnedArray array = GCHandledObjects.GCHandleToObject(arrayObject) as ScriptingPinnedArray;
            array.SetValue(index, value);
        }

        public string GetArrayStringValue(long arrayObject, int index)
        {
            ScriptingPinnedArray array = GCHandledObjects.GCHandleToObject(arrayObject) as ScriptingPinnedArray;
            return (string)array.GetValue(index);
        }

        public void SetArrayTypeValue(long arrayObject, int index, int typeId)
        {
            // Types cross the bridge as integer ids, which TypeInformation turns into a Type
            // before it is stored, and back again in GetArrayTypeValue.
            Type type = TypeInformation.GetTypeFromTypeId(typeId);
            ScriptingPinnedArray array = GCHandledObjects.GCHandleToObject(arrayObject) as ScriptingPinnedArray;
            array.SetValue(index, type);
        }

        public int GetArrayTypeValue(long arrayObject, int index)
        {
            ScriptingPinnedArray array = GCHandledObjects.GCHandleToObject(arrayObject) as ScriptingPinnedArray;
            Type type = (Type)array.GetValue(index);
            return TypeInformation.GetTypeIdFromType(type);
        }

        public int GetArrayLength(long arrayObject)
        {
            ScriptingPinnedArray array = GCHandledObjects.GCHandleToObject(arrayObject) as ScriptingPinnedArray;
            return array.Length;
        }

        public object GetArrayObject(long arrayObject)
        {
            ScriptingPinnedArray array = GCHandledObjects.GCHandleToObject(arrayObject) as ScriptingPinnedArray;
            // Returns the wrapped array itself rather than a handle to it.
            return array.ArrayObject;
        }

        public long GetArrayPointerToElement(long arrayObject)
        {
            ScriptingPinnedArray array = GCHandledObjects.GCHandleToObject(arrayObject) as ScriptingPinnedArray;
            return array.Ptr;
        }

        /// <summary>
        /// Leaves the list with exactly objectCount items, resolved from the native handle array,
        /// which must hold at least objectCount entries. Existing slots are overwritten by index,
        /// and then the list is trimmed or extended. Example: a list of 5 with objectCount 3 sets
        /// indices 0 to 2, then removes 4 and then 3. A list of 2 with objectCount 4 sets 0 and 1,
        /// then adds 2 and 3.
        /// </summary>
        internal static unsafe void FillIListWithObjects(long listObject, long* scriptingObjects, int objectCount)
        {
            IList list = (IList)GCHandledObjects.GCHandleToObject(listObject);

            int origListLength = list.Count;

            if (origListLength > objectCount)
            {
                for (int i = 0; i < objectCount; ++i)
                {
                    list[i] = GCHandledObjects.GCHandleToObject(scriptingObjects[i]);
                }
                // Removes from the end backwards so the indices of the items not yet removed stay
                // valid.
                for (int i = origListLength - 1; i >= objectCount; --i)
                {
                    list.RemoveAt(i);
                }
            }
            else
            {
                // Equal lengths also take this branch, and the Add loop then runs zero times.
                for (int i = 0; i < origListLength; ++i)
                {
                    list[i] = GCHandledObjects.GCHandleToObject(scriptingObjects[i]);
                }
                for (int i = origListLength; i < objectCount; ++i)
                {
                    list.Add(GCHandledObjects.GCHandleToObject(scriptingObjects[i]));
                }
            }
        }
    }
}
