/*
 * Implements ISerializedStateWriter by forwarding each call to one or more of seven host-supplied
 * delegates, and keeps no buffer of its own. Primitive writers pass the address of their own
 * parameter together with its size. Strings and byte arrays go out as an Int32 length followed by
 * their bytes. Engine objects, styles, offsets, curves and gradients send an instance id or a
 * native pointer instead of their contents. Alignment is requested only through Align and after
 * each non-null string.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BridgeInterface;
using UnityEngine;
using UnityEngineInternal;
using Object = UnityEngine.Object;

namespace WinRTBridge
{
    class SerializationWeaverWriter : ISerializedStateWriter
    {
        private SerializationWeaverWriter_Align _serializationWriter_Align;
        private SerializationWeaverWriter_Write _serializationWriter_Write;
        private SerializationWeaverWriter_WritePPtr _serializationWriter_WritePPtr;
        /// <summary>
        /// The four struct callbacks share one delegate type, and each receives a managed wrapper's
        /// native pointer as a 64-bit long rather than the wrapper's field data.
        /// </summary>
        private SerializationWeaverWriter_WriteStruct _serializationWriter_WriteGUIStyle;
        private SerializationWeaverWriter_WriteStruct _serializationWriter_WriteRectOffset;
        private SerializationWeaverWriter_WriteStruct _serializationWriter_WriteAnimationCurve;
        private SerializationWeaverWriter_WriteStruct _serializationWriter_WriteGradient;

        /// <summary>
        /// Stores the seven callbacks as given; everything this writer does comes from them.
        /// </summary>
        public SerializationWeaverWriter(SerializationWeaverWriter_Align serializationWriter_Align,
            SerializationWeaverWriter_Write serializationWriter_Write,
            SerializationWeaverWriter_WritePPtr serializationWriter_WritePPtr,
            SerializationWeaverWriter_WriteStruct serializationWriter_WriteGUIStyle,
            SerializationWeaverWriter_WriteStruct serializationWriter_WriteRectOffset,
            SerializationWeaverWriter_WriteStruct serializationWriter_WriteAnimationCurve,
            SerializationWeaverWriter_WriteStruct serializationWriter_WriteGradient)
        {
            _serializationWriter_Align = serializationWriter_Align;
            _serializationWriter_Write = serializationWriter_Write;
            _serializationWriter_WritePPtr = serializationWriter_WritePPtr;
            _serializationWriter_WriteGUIStyle = serializationWriter_WriteGUIStyle;
            _serializationWriter_WriteRectOffset = serializationWriter_WriteRectOffset;
            _serializationWriter_WriteAnimationCurve = serializationWriter_WriteAnimationCurve;
            _serializationWriter_WriteGradient = serializationWriter_WriteGradient;
        }

        public void Align() { _serializationWriter_Align(); }

        public unsafe void WriteSByte(sbyte value)
        {
            // The address points at this method's copy of the parameter on the stack and is valid
            // only until the call returns, so the callback has to copy the bytes before it
            // returns; the address is passed as a 64-bit long.
            _serializationWriter_Write((long)&value, sizeof(sbyte));
        }

        public unsafe void WriteByte(byte value)
        {
            _serializationWriter_Write((long)&value, sizeof(byte));
        }

        public unsafe void WriteChar(char value)
        {
            // sizeof(char) is 2, so a char goes out as one UTF-16 code unit, not as UTF-8.
            _serializationWriter_Write((long)&value, sizeof(char));
        }

        public unsafe void WriteInt16(Int16 value)
        {
            _serializationWriter_Write((long)&value, sizeof(Int16));
        }

        public unsafe void WriteUInt16(UInt16 value)
        {
            _serializationWriter_Write((long)&value, sizeof(UInt16));
        }

        public unsafe void WriteInt32(Int32 value)
        {
            _serializationWriter_Write((long)&value, sizeof(Int32));
        }

        public unsafe void WriteUInt32(UInt32 value)
        {
            _serializationWriter_Write((long)&value, sizeof(UInt32));
        }

        public unsafe void WriteInt64(Int64 value)
        {
            _serializationWriter_Write((long)&value, sizeof(Int64));
        }

        public unsafe void WriteUInt64(UInt64 value)
        {
            _serializationWriter_Write((long)&value, sizeof(UInt64));
        }

        public unsafe void WriteSingle(Single value)
        {
            _serializationWriter_Write((long)&value, sizeof(Single));
        }

        public unsafe void WriteDouble(Double value)
        {
            _serializationWriter_Write((long)&value, sizeof(Double));
        }

        public unsafe void WriteBoolean(Boolean value)
        {
            // The bool is normalised to a single byte holding exactly 1 or 0 before it is written.
            byte boolean = (value ? (byte) 1 : (byte) 0);
            _serializationWriter_Write((long)&boolean, sizeof(byte));
        }

        public void WriteString(string value)
        {
            // A null string writes only the zero length prefix, while a non-null string, even an
            // empty one, also passes its bytes and then calls Align.
            if (value == null)
            {
                WriteInt32(0);
            }
            else
            {
                // The length prefix counts UTF-8 bytes, not characters: "héllo" encodes to 6
                // bytes, so 6 is written, followed by those 6 bytes.
                var bytes = System.Text.Encoding.UTF8.GetBytes(value);

                WriteInt32(bytes.Length);

                // Pinning stops the garbage collector from moving the byte array while the
                // callback reads from its address, and the handle is released straight after the
                // call.
                var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                _serializationWriter_Write(handle.AddrOfPinnedObject().ToInt64(), bytes.Length);
                handle.Free();

                _serializationWriter_Align();
            }
        }



        /// <summary>
        /// Only the instance id is written, with 0 standing for null, so the referenced object's
        /// contents are not serialized here.
        /// </summary>
        public void WriteUnityEngineObject(object value) { _serializationWriter_WritePPtr(value != null ? ((Object)value).m_InstanceID : 0); }

        public void WriteGUIStyle(object value) { _serializationWriter_WriteGUIStyle(((GUIStyle)value).m_Ptr.ToInt64()); }

        public void WriteRectOffset(object value) { _serializationWriter_WriteRectOffset(((RectOffset)value).m_Ptr.ToInt64()); }

        public void WriteAnimationCurve(object value)
        {
            // A null curve is replaced by a newly constructed AnimationCurve, so a native pointer
            // can be read from it instead of dereferencing null.
            if (value == null)
                value = new AnimationCurve();

            _serializationWriter_WriteAnimationCurve(((AnimationCurve)value).m_Ptr.ToInt64());
        }

        public void WriteGradient(object value) { _serializationWriter_WriteGradient(((Gradient)value).m_Ptr.ToInt64()); }

        public unsafe void WriteMatrix4x4(ref Matrix4x4 value)
        {
            // The transpose property returns a copy, so the caller's matrix is left unchanged, and
            // the callback receives the 64 bytes of the transposed matrix.
            var m = value.transpose;
            _serializationWriter_Write((long)&m, sizeof(Matrix4x4));
        }

        public unsafe void WriteColor32(Color32 value)
        {
            _serializationWriter_Write((long)&value, sizeof(Color32));
        }

        public unsafe void WriteArrayOfByte(byte[] value)
        {
            if (value == null)
            {
                WriteInt32(0);
            }
            else
            {
                WriteInt32(value.Length);

                // fixed pins the array for the duration of the callback; for example {1, 2, 3}
                // writes Int32 3 and then three bytes, while an empty array writes 0 and then
                // makes a call with a null address and length 0.
                fixed (byte* bytes = value)
                {
                    _serializationWriter_Write((long)bytes, value.Length);
                }
            }
        }

        /// <summary>
        /// ToArray copies the list into a new array, and a null list maps to a null array, which
        /// writes a zero length.
        /// </summary>
        public void WriteListOfByte(List<byte> value) { WriteArrayOfByte(value != null ? value.ToArray() : null); }
    }
}
