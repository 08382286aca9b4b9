/*
 * Turns each ReadValue call into raw reads of the engine's saved data by way of native callbacks.
 * Primitives are read by handing the native side the address of a local, a byte count and the
 * alignment decision from Serialization.ShouldAlign. Lists and arrays recurse through ReadValue,
 * and nested classes recurse through Serialization.DeserializeNewObject. Engine objects and
 * engine-owned types such as GUIStyle are looked up or filled by dedicated callbacks.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Windows.Foundation.Metadata;
using BridgeInterface;
using UnityEngine;

namespace WinRTBridge
{
    [Version(16777216u)]
    [Activatable(typeof(ISerializationReaderFactory), 16777216u)]
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    internal sealed class SerializationReaderAdapter : BridgeInterface.ISerializationReader
    {
        /// <summary>
        /// The constructor supplies these callbacks once and every read goes through them, so a
        /// null one fails on its first use.
        /// </summary>
        private SerializationReader_Read _serializationReader_Read;
        private SerializationReader_ReadPPtr _serializationReaderReadPPtr;
        private SerializationReader_ReadStruct _serializationReaderReadGUIStyle;
        private SerializationReader_ReadStruct _serializationReaderReadRectOffset;
        private SerializationReader_ReadAnimationCurve _serializationReaderReadAnimationCurve;

        public SerializationReaderAdapter([In] SerializationReader_Read serializationReader_Read,
            [In] SerializationReader_ReadPPtr serializationReader_ReadPPtr,
            [In] SerializationReader_ReadStruct serializationReader_ReadGUIStyle,
            [In] SerializationReader_ReadStruct serializationReader_ReadRectOffset,
            [In] SerializationReader_ReadAnimationCurve serializationReader_ReadAnimationCurve)
        {
            _serializationReader_Read = serializationReader_Read;
            _serializationReaderReadPPtr = serializationReader_ReadPPtr;
            _serializationReaderReadGUIStyle = serializationReader_ReadGUIStyle;
            _serializationReaderReadRectOffset = serializationReader_ReadRectOffset;
            _serializationReaderReadAnimationCurve = serializationReader_ReadAnimationCurve;
        }

        internal unsafe byte ReadByte()
        {
            byte value;
            // Addresses are passed as long, so the native side receives 64-bit pointers; a stack
            // local needs no pinning.
            _serializationReader_Read((long)&value, sizeof(byte), Serialization.ShouldAlign(typeof(byte)));
            return value;
        }

        internal unsafe int ReadInt32()
        {
            int value;
            _serializationReader_Read((long)&value, sizeof(int), Serialization.ShouldAlign(typeof(int)));
            return value;
        }

        internal unsafe uint ReadUInt32()
        {
            uint value;
            _serializationReader_Read((long)&value, sizeof(uint), Serialization.ShouldAlign(typeof(uint)));
            return value;
        }

        internal unsafe float ReadSingle()
        {
            float value;
            _serializationReader_Read((long)&value, sizeof(float), Serialization.ShouldAlign(typeof(float)));
            return value;
        }

        internal unsafe double ReadDouble()
        {
            double value;
            _serializationReader_Read((long)&value, sizeof(double), Serialization.ShouldAlign(typeof(double)));
            return value;
        }

        internal string ReadString()
        {
            // A string is an Int32 byte count followed by UTF-8 bytes; the buffer is pinned so the
            // collector cannot move it during the native write. A count of zero gives an empty
            // string.
            int length = ReadInt32();
            byte[] bytes = new byte[length];
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            _serializationReader_Read((long) handle.AddrOfPinnedObject(), length, Serialization.ShouldAlign(typeof(string)));
            handle.Free();
            
            return Encoding.UTF8.GetString(bytes, 0, length);
        }

        internal unsafe bool ReadBoolean()
        {
            byte value;
            // Any nonzero byte reads as true.
            _serializationReader_Read((long)&value, sizeof(byte), Serialization.ShouldAlign(typeof(byte)));
            return value != 0;
        }

        internal object ReadGenericList(Type type)
        {
            // An Int32 count precedes the elements, the list type must have a parameterless
            // constructor, and globalAlign is reset before each element.
            int length = this.ReadInt32();
            IList instance = (IList)Activator.CreateInstance(type);
            Type elementType = type.GenericTypeArguments[0];
            for (int i = 0; i != length; ++i)
            {
                Serialization.SetGlobalAlignForArray(i, length, elementType);
                instance.Add(this.ReadValue(elementType));
            }
            return instance;
        }

        /// <summary>
        /// Takes the element type, not the array type; like ReadGenericList, it reads an Int32
        /// count and then each element.
        /// </summary>
        internal object ReadArray(Type elementType)
        {
            int length = this.ReadInt32();
            Array instance = Array.CreateInstance(elementType, length);
            for (int i = 0; i != length; ++i)
            {
                Serialization.SetGlobalAlignForArray(i, length, elementType);
                instance.SetValue(this.ReadValue(elementType), i);
            }
            return instance;
        }

        internal object ReadStruct(Type type)
        {
            // The boxed default instance is pinned, and the native side writes
            // Marshal.SizeOf(type) bytes straight into it. The type must therefore be blittable
            // for the pinned handle to be allowed, and the same box is returned.
            object value = Activator.CreateInstance(type);
            var handle = GCHandle.Alloc(value, GCHandleType.Pinned);
            _serializationReader_Read((long)handle.AddrOfPinnedObject(), Marshal.SizeOf(type), Serialization.ShouldAlign(type));
            handle.Free();
            return value;
        }

        internal object ReadEnum(Type type)
        {
            // Enums are always read as four bytes, whatever their underlying type.
            return Enum.ToObject(type, ReadInt32());
        }

        internal object ReadUnityEngineObject()
        {
            // The native side returns a GC handle, which GCHandledObjects turns back into the
            // managed object.
            long handle = _serializationReaderReadPPtr();
            return GCHandledObjects.GCHandleToObject(handle);
        }

        internal object ReadGUIStyle()
        {
            GUIStyle style = new GUIStyle();
            // A managed GUIStyle is created first, and the native side fills the object behind its
            // m_Ptr.
            _serializationReaderReadGUIStyle(style.m_Ptr.ToInt64());

            return style;
        }

        internal object ReadRectOffset()
        {
            RectOffset offset = new RectOffset();
            _serializationReaderReadRectOffset(offset.m_Ptr.ToInt64());
            return offset;
        }

        internal object ReadAnimationCurve()
        {
            // Unlike GUIStyle and RectOffset, here the native side creates the curve and returns
            // its pointer for wrapping.
            return new AnimationCurve(new IntPtr(_serializationReaderReadAnimationCurve()));
        }

        /// <summary>
        /// Order matters: engine objects are tested before structs, and enums after them, so an
        /// enum reaches ReadEnum only if IsStruct does not claim it. A class that matches nothing
        /// earlier is created and filled recursively, and anything else throws, which
        /// DeserializeFieldsOf reports for that field.
        /// </summary>
        internal object ReadValue(Type type)
        {
            if (type == typeof(byte))
                return ReadByte();
            if (type == typeof(int))
                return ReadInt32();
            if (type == typeof(float))
                return ReadSingle();
            if (type == typeof(double))
                return ReadDouble();
            if (type == typeof(string))
                return ReadString();
            if (type == typeof(bool))
                return ReadBoolean();
            if (type.IsGenericList())
                return ReadGenericList(type);
            if (type.IsUnityEngineObject())
                return ReadUnityEngineObject();
            if (type.IsStruct())
                return ReadStruct(type);
            if (type.IsArray)
                return ReadArray(type.GetElementType());
            if (type.GetTypeInfo().IsEnum)
                return ReadEnum(type);
            if (type == typeof(GUIStyle))
                return ReadGUIStyle();
            if (type == typeof(RectOffset))
                return ReadRectOffset();
            if (type == typeof(AnimationCurve))
                return ReadAnimationCurve();
            if (type.GetTypeInfo().IsClass)
            {
                return Serialization.DeserializeNewObject(type, this);
            }
            throw new ArgumentException(type.FullName + " could not be read");
        }
    }
}
