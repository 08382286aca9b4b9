/*
 * Implements ISerializedStateReader by mapping each typed read onto native callbacks. Unlike
 * SerializationReaderAdapter, these reads carry no alignment flag; alignment happens only when
 * Align is called, and ReadString calls it by itself after its bytes. Engine-owned values such as
 * GUIStyle, RectOffset, AnimationCurve and Gradient are created here and then filled by the native
 * side through their m_Ptr.
 */
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace WinRTBridge
{
    class SerializationWeaverReader : ISerializedStateReader
    {
        /// <summary>
        /// All seven callbacks come from the constructor and are used without null checks.
        /// </summary>
        SerializationWeaverReader_Align _serializationReader_Align;
        SerializationWeaverReader_Read _serializationReader_Read;
        SerializationWeaverReader_ReadPPtr _serializationReaderReadPPtr;
        SerializationWeaverReader_ReadStruct _serializationReaderReadGUIStyle;
        SerializationWeaverReader_ReadStruct _serializationReaderReadRectOffset;
        SerializationWeaverReader_ReadStruct _serializationReaderReadAnimationCurve;
        SerializationWeaverReader_ReadStruct _serializationReaderReadGradient;

        public SerializationWeaverReader(SerializationWeaverReader_Align serializationReader_Align,
            SerializationWeaverReader_Read serializationReader_Read,
            SerializationWeaverReader_ReadPPtr serializationReader_ReadPPtr,
            SerializationWeaverReader_ReadStruct serializationReader_ReadGUIStyle,
            SerializationWeaverReader_ReadStruct serializationReader_ReadRectOffset,
            SerializationWeaverReader_ReadStruct serializationReader_ReadAnimationCurve,
            SerializationWeaverReader_ReadStruct serializationReaderReadGradient)
        {
            _serializationReader_Align = serializationReader_Align;
            _serializationReader_Read = serializationReader_Read;
            _serializationReaderReadPPtr = serializationReader_ReadPPtr;
            _serializationReaderReadGUIStyle = serializationReader_ReadGUIStyle;
            _serializationReaderReadRectOffset = serializationReader_ReadRectOffset;
            _serializationReaderReadAnimationCurve = serializationReader_ReadAnimationCurve;
            _serializationReaderReadGradient = serializationReaderReadGradient;
        }

        /// <summary>
        /// Passes straight to the native align callback; within this class only ReadString calls
        /// it.
        /// </summary>
        public void Align()
        {
            _serializationReader_Align();
        }

        public unsafe sbyte ReadSByte()
        {
            sbyte value;
            // Each read passes a local's address as a 64-bit long with the exact byte count of the
            // type, for example 2 for char and 8 for long.
            _serializationReader_Read((long)&value, sizeof(sbyte));
            return value;
        }

        public unsafe byte ReadByte()
        {
            byte value;
            _serializationReader_Read((long)&value, sizeof(byte));
            return value;
        }

        public unsafe char ReadChar()
        {
            char value;
            _serializationReader_Read((long)&value, sizeof(char));
            return value;
        }

        public unsafe short ReadInt16()
        {
            short value;
            _serializationReader_Read((long)&value, sizeof(short));
            return value;
        }

        public unsafe ushort ReadUInt16()
        {
            ushort value;
            _serializationReader_Read((long)&value, sizeof(ushort));
            return value;
        }

        public unsafe int ReadInt32()
        {
            int value;
            _serializationReader_Read((long)&value, sizeof(int));
            return value;
        }

        public unsafe uint ReadUInt32()
        {
            uint value;
            _serializationReader_Read((long)&value, sizeof(uint));
            return value;
        }

        public unsafe long ReadInt64()
        {
            long value;
            _serializationReader_Read((long)&value, sizeof(long));
            return value;
        }

        public unsafe ulong ReadUInt64()
        {
            ulong value;
            _serializationReader_Read((long)&value, sizeof(ulong));
            return value;
        }

        public unsafe float ReadSingle()
        {
            float value;
            _serializationReader_Read((long)&value, sizeof(float));
            return value;
        }

        public unsafe double ReadDouble()
        {
            double value;
            _serializationReader_Read((long)&value, sizeof(double));
            return value;
        }

        public unsafe bool ReadBoolean()
        {
            byte value;
            _serializationReader_Read((long)&value, sizeof(byte));
            // Any nonzero byte reads as true.
            return value != 0;
        }

        public string ReadString()
        {
            // Reads an Int32 byte count, then the UTF-8 bytes into a pinned buffer, then calls
            // Align; a count of zero still aligns.
            int length = ReadInt32();
            byte[] bytes = new byte[length];
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            _serializationReader_Read((long)handle.AddrOfPinnedObject(), length);
            handle.Free();

            _serializationReader_Align();

            return Encoding.UTF8.GetString(bytes, 0, length);
        }

        public object ReadUnityEngineObject()
        {
            // The native side returns a handle index, which GCHandledObjects resolves to the
            // managed object.
            long handle = _serializationReaderReadPPtr();
            return GCHandledObjects.GCHandleToObject(handle);
        }

        public object ReadGUIStyle()
        {
            GUIStyle style = new GUIStyle();
            _serializationReaderReadGUIStyle(style.m_Ptr.ToInt64());
            return style;
        }

        public object ReadRectOffset()
        {
            RectOffset offset = new RectOffset();
            _serializationReaderReadRectOffset(offset.m_Ptr.ToInt64());
            return offset;
        }

        /// <summary>
        /// Unlike SerializationReaderAdapter, the curve is created here and the native side fills
        /// it.
        /// </summary>
        public object ReadAnimationCurve()
        {
            AnimationCurve curve = new AnimationCurve();
            _serializationReaderReadAnimationCurve(curve.m_Ptr.ToInt64());
            return curve;
        }

        public object ReadGradient()
        {
            var gradient = new Gradient();
            _serializationReaderReadGradient(gradient.m_Ptr.ToInt64());
            return gradient;
        }

        public unsafe Matrix4x4 ReadMatrix4x4()
        {
            var m = Matrix4x4.zero;
            // Reads the raw matrix bytes and returns their transpose, so the saved element order
            // is the transpose of Matrix4x4's in-memory layout.
            _serializationReader_Read((long)&m, sizeof(Matrix4x4));
            return m.transpose;
        }


        public unsafe Color32 ReadColor32()
        {
            Color32 c;
            _serializationReader_Read((long)&c, sizeof(Color32));
            return c;
        }

        #region faster_object_serialization

        /// <summary>
        /// Reads an Int32 count, then the bytes in one native read into a pinned array; unlike
        /// ReadString, no Align follows.
        /// </summary>
        public byte[] ReadArrayOfByte()
        {
            var length = ReadInt32();
            var bytesArray = new byte[length];
            GCHandle handle = GCHandle.Alloc(bytesArray, GCHandleType.Pinned);
            {
                _serializationReader_Read(handle.AddrOfPinnedObject().ToInt64(), length);
            }
            handle.Free();
            return bytesArray;
        }

        public System.Collections.Generic.List<byte> ReadListOfByte()
        {
            // Copies the array from ReadArrayOfByte into a new list, so the data layout is the
            // same as for an array.
            return new System.Collections.Generic.List<byte>(ReadArrayOfByte());
        }

        #endregion
    }
}
