/*
 * Serializes managed values according to their runtime Type into a native stream through five host
 * callbacks, and each raw write passes along a flag from Serialization.ShouldAlign for the written
 * type. WriteValue is the dispatcher. Byte, Int32, Single, Double, String and Boolean go straight
 * to the write callback. Lists and arrays write a count and then recurse per element after
 * Serialization.SetGlobalAlignForArray, and engine objects become instance ids. Other classes go
 * to Serialization.SerializeFieldsOf with this writer, so their fields come back through
 * WriteValue. TypeExtensions supplies the type tests the dispatcher depends on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using BridgeInterface;
using UnityEngine;
using UnityEngineInternal;
using Object = UnityEngine.Object;

namespace WinRTBridge
{
    internal sealed partial class BridgeSerializationWriter : ISerializationWriter
    {
        private SerializationWriter_Write _serializationWriter_Write;
        private SerializationWriter_WritePPtr _serializationWriter_WritePPtr;
        private SerializationWriter_WriteStruct _serializationWriter_WriteGUIStyle;
        private SerializationWriter_WriteStruct _serializationWriter_WriteRectOffset;
        private SerializationWriter_WriteAnimationCurve _serializationWriter_WriteAnimationCurve;

        public BridgeSerializationWriter(SerializationWriter_Write serializationWriter_Write,
            SerializationWriter_WritePPtr serializationWriter_WritePPtr,
            SerializationWriter_WriteStruct serializationWriter_WriteGUIStyle,
            SerializationWriter_WriteStruct serializationWriter_WriteRectOffset,
            SerializationWriter_WriteAnimationCurve serializationWriter_WriteAnimationCurve)
        {
            _serializationWriter_Write = serializationWriter_Write;
            _serializationWriter_WritePPtr = serializationWriter_WritePPtr;
            _serializationWriter_WriteGUIStyle = serializationWriter_WriteGUIStyle;
            _serializationWriter_WriteRectOffset = serializationWriter_WriteRectOffset;
            _serializationWriter_WriteAnimationCurve = serializationWriter_WriteAnimationCurve;
        }

        internal unsafe void WriteByte(byte value)
        {
            // Each write passes the address of the parameter copy, its size and whether that type
            // should be aligned, so the callback must use the bytes before this method returns.
            _serializationWriter_Write((long)&value, sizeof(byte), Serialization.ShouldAlign(typeof(byte)));
        }

        internal unsafe void WriteInt32(Int32 value)
        {
            _serializationWriter_Write((long)&value, sizeof(Int32), Serialization.ShouldAlign(typeof(Int32)));
        }

        internal unsafe void WriteUInt32(UInt32 value)
        {
            _serializationWriter_Write((long)&value, sizeof(UInt32), Serialization.ShouldAlign(typeof(UInt32)));
        }

        internal unsafe void WriteSingle(Single value)
        {
            _serializationWriter_Write((long)&value, sizeof(Single), Serialization.ShouldAlign(typeof(Single)));
        }

        internal unsafe void WriteDouble(Double value)
        {
            _serializationWriter_Write((long)&value, sizeof(Double), Serialization.ShouldAlign(typeof(Double)));
        }

        internal void WriteString(String value)
        {
            if (value == null)
            {
                WriteInt32(0);
            }
            else
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(value);

                // The length prefix uses Int32's alignment flag and the UTF-8 bytes use String's
                // flag; for example "abc" writes 3 and then 3 bytes, while a null string writes
                // only the zero prefix.
                WriteInt32(bytes.Length);
                var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                _serializationWriter_Write(handle.AddrOfPinnedObject().ToInt64(), bytes.Length, Serialization.ShouldAlign(typeof(String)));

                handle.Free();
            }
        }

        internal unsafe void WriteBoolean(Boolean value)
        {
            byte boolean = (value ? (byte) 1 : (byte) 0);
            // The bool is written as one byte holding 1 or 0 and takes byte's alignment flag.
            _serializationWriter_Write((long)&boolean, sizeof(byte), Serialization.ShouldAlign(typeof(byte)));
        }

        internal void WriteGenericList(Type type, object value)
        {
            if (value == null)
            {
                WriteInt32(0);
            }
            else
            {
                IList list = (IList)value;

                // Example: a List<int> holding {4, 5, 6} writes count 3, then for i = 0, 1, 2 sets
                // the global alignment for that position and writes one Int32; a null list writes
                // only the count 0.
                WriteInt32(list.Count);

                // The element type comes from the declared List<T>, not from each item, so every
                // item is dispatched as T.
                var elementType = type.GenericTypeArguments[0];

                for (int i = 0; i != list.Count; i++)
                {
                    // Alignment depends on the element's index and the total count, so it is set
                    // before WriteValue runs for that index.
                    Serialization.SetGlobalAlignForArray(i, list.Count, elementType);

                    WriteValue(elementType, list[i]);
                }
            }
        }

        internal void WriteArray(Type type, object value)
        {
            if (value == null)
            {
                WriteInt32(0);
            }
            else
            {
                Array array = (Array)value;

                WriteInt32(array.Length);

                // Only one-dimensional arrays fit this loop: Array.Length counts all elements, and
                // GetValue with a single index throws on arrays of higher rank.
                var elementType = type.GetElementType();

                for (int i = 0; i != array.Length; i++)
                {
                    Serialization.SetGlobalAlignForArray(i, array.Length, elementType);

                    object element = array.GetValue(i);

                    WriteValue(elementType, element);
                }
            }
        }

        /// <summary>
        /// Null maps to instance id 0; any other value has to be a UnityEngine.Object for the cast
        /// to succeed.
        /// </summary>
        internal void WriteUnityEngineObject(object value) { _serializationWriter_WritePPtr(value != null ? ((Object)value).m_InstanceID : 0); }

        /// <summary>
        /// Unboxing to Int32 succeeds only for enums whose underlying type is Int32; other
        /// underlying types throw InvalidCastException.
        /// </summary>
        internal void WriteEnum(object value) { WriteInt32((Int32)value);  }

        internal void WriteGUIStyle(GUIStyle value) { _serializationWriter_WriteGUIStyle(value.m_Ptr.ToInt64()); }

        internal void WriteRectOffset(RectOffset value) { _serializationWriter_WriteRectOffset(value.m_Ptr.ToInt64()); }

        internal void WriteAnimationCurve(AnimationCurve value) { _serializationWriter_WriteAnimationCurve(value.m_Ptr.ToInt64()); }

        internal void WriteStruct(Type type, object value)
        {
            var handle = GCHandle.Alloc(value, GCHandleType.Pinned);
            _serializationWriter_Write((long)handle.AddrOfPinnedObject(), Marshal.SizeOf(type), Serialization.ShouldAlign(type));
            handle.Free();
        }

        /// <summary>
        /// The order of the checks decides the path. A short or long value reaches the final
        /// exception, because only byte, Int32, Single, Double, String and Boolean have their own
        /// branches. The GUIStyle, RectOffset and AnimationCurve tests must stay above the IsClass
        /// branch, or those types would be serialized field by field.
        /// </summary>
        internal bool WriteValue(Type type, object value)
        {
            if (type == typeof(byte))
                WriteByte((byte)value);
            else if (type == typeof(Int32))
                WriteInt32((Int32)value);
            else if (type == typeof(Single))
                WriteSingle((Single)value);
            else if (type == typeof(Double))
                WriteDouble((Double)value);
            else if (type == typeof(String))
                WriteString((string)value);
            else if (type == typeof(Boolean))
                WriteBoolean((Boolean)value);

            else if (type.IsGenericList())
                WriteGenericList(type, value);
            else if (type.IsArray)
                WriteArray(type, value);

            else if (type.IsUnityEngineObject())
                WriteUnityEngineObject(value);
            else if (type.IsStruct())
                WriteStruct(type, value);
            else if (type.GetTypeInfo().IsEnum)
                WriteEnum(value);
            else if (type == typeof(GUIStyle))
                WriteGUIStyle((GUIStyle)value);
            else if (type == typeof(RectOffset))
                WriteRectOffset((RectOffset)value);

            else if (type == typeof(AnimationCurve))
                WriteAnimationCurve((AnimationCurve)value);

            else if (type.GetTypeInfo().IsClass)
            {
                // check for null
                if (value == null)
                    return true;
                // Fields are written through this same writer, so nested values recurse back into
                // WriteValue.
                Serialization.SerializeFieldsOf(value, type, this);
            }
            else
                throw new ArgumentException("SerializationWriter::WriteValue " + type.FullName + " could not be written");

            // True is returned only when a null class-typed value was skipped without writing
            // anything; every other case that is handled returns false.
            return false;
        }
    }

    static class TypeExtensions
    {
        /// <summary>
        /// A struct here is a value type that is not an enum, not a primitive such as Int32 or
        /// Single, and not decimal; Vector3 and Color32 qualify.
        /// </summary>
        public static bool IsStruct(this Type type)
        {
            TypeInfo typeInfo = type.GetTypeInfo();
            return typeInfo.IsValueType && !typeInfo.IsEnum && !typeInfo.IsPrimitive && type != typeof(decimal);
        }

        /// <summary>
        /// Matches only the exact List&lt;T&gt; by name and namespace, so a class deriving from
        /// List&lt;int&gt; is not treated as a list and reaches the class branch instead.
        /// </summary>
        public static bool IsGenericList(this Type type)
        {
            return type.Name == "List`1" && type.Namespace == "System.Collections.Generic";
        }

        public static bool IsGenericDictionary(this Type type)
        {
            return type.Name == "Dictionary`2" && type.Namespace == "System.Collections.Generic";
        }

        /// <summary>
        /// True for UnityEngine.Object itself and for any type derived from it.
        /// </summary>
        public static bool IsUnityEngineObject(this Type t)
        {
            return typeof(Object).GetTypeInfo().IsAssignableFrom(t.GetTypeInfo());
        }
    }
}
