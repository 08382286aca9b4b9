/*
 * Runs field-by-field deserialization, serialization and remapping on an object identified by an
 * Int64 handle. The work is handed to Serialization and SerializationRemapper, using a reader,
 * writer or remapper that must be set beforehand. While each operation runs, the object's type is
 * recorded, so OutputFieldsOfLastSerializable can list the fields involved.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BridgeInterface;

namespace WinRTBridge
{
    public sealed class MonoBehaviourSerialization : IMonoBehaviourSerialization
    {
        SerializationReaderAdapter _reader;
        BridgeSerializationWriter _writer;
        SerializationRemapper_GetScriptingWrapper _remapper;
        /// <summary>
        /// Non-null only while an operation runs, or after one has thrown, because the reset that
        /// follows each call is skipped when an exception escapes.
        /// </summary>
        Type _lastSerializableType = null;

        public void SetNativeReader(ISerializationReader reader)
        {
            // The as cast stores null when the reader is not a SerializationReaderAdapter, so the
            // concrete type must be supplied before Deserialize is called.
            _reader = reader as SerializationReaderAdapter;
        }
        
        public void SetNativeWriter(ISerializationWriter writer)
        {
            _writer = writer as BridgeSerializationWriter;
        }

        public void SetNativeRemapper(SerializationRemapper_GetScriptingWrapper remapper)
        {
            _remapper = remapper;
        }

        /// <summary>
        /// Requires SetNativeReader to have been called first. The handle is resolved through
        /// GCHandledObjects before fields are read into the object.
        /// </summary>
        public void Deserialize(Int64 target_)
        {
            var target = GCHandledObjects.GCHandleToObject(target_);

            _lastSerializableType = target.GetType();
            Serialization.DeserializeFieldsOf(target, target.GetType(), _reader);
            _lastSerializableType = null;
        }

        public void Serialize(Int64 target_)
        {
            var target = GCHandledObjects.GCHandleToObject(target_);

            _lastSerializableType = target.GetType();
            Serialization.SerializeFieldsOf(target, target.GetType(), _writer);
            _lastSerializableType = null;
        }
        
        public void Remap(Int64 target_)
        {
            var target = GCHandledObjects.GCHandleToObject(target_);

            _lastSerializableType = target.GetType();
            SerializationRemapper.RemapFieldsOf(target, target.GetType(), _remapper);
            _lastSerializableType = null;
        }

        /// <summary>
        /// For a type with two fields, the result is a line naming the type, a line introducing the
        /// fields, then one indented line per field giving its type and name. With no recorded type
        /// it returns an empty string.
        /// </summary>
        public string OutputFieldsOfLastSerializable()
        {
            if (_lastSerializableType != null)
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendLine("Last serializable type was " + _lastSerializableType.FullName);
                builder.AppendLine("Fields which were being serialized:");
                List<FieldWrapper> fields = Serialization.GetFields (_lastSerializableType);
                foreach (FieldWrapper field in fields)
                {
                    builder.AppendLine (String.Format("   {0} {1}", field.field.FieldType, field.field.Name));
                }
                
                return builder.ToString ();
            }
            else
            {
                return "";
            }
        }
    }
}
