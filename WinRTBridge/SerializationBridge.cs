/*
 * Lets native code serialize, deserialize or remap the fields of a managed object identified by an
 * Int64 GC handle, using a reader, writer and remapper that it supplies beforehand through the
 * three setters. Each operation records the object's type in _lastSerializableType and clears it
 * only after a normal return, so after an exception the type remains for
 * OutputFieldsOfLastSerializable to report.
 */
using System;
using System.Text;
using BridgeInterface;

namespace WinRTBridge
{
	internal sealed class SerializationBridge : IMonoBehaviourSerialization
	{
		public void SetNativeReader(ISerializationReader reader)
		{
			// The as cast stores null when the reader is any other implementation, and Deserialize
			// then passes that null on.
			this._reader = reader as SerializationReaderAdapter;
		}

		public void SetNativeWriter(ISerializationWriter writer)
		{
			this._writer = writer as BridgeSerializationWriter;
		}

		public void SetNativeRemapper(SerializationRemapper_GetScriptingWrapper remapper)
		{
			this._remapper = remapper;
		}

		public void Deserialize(Int64 target_)
		{
			var target = GCHandledObjects.GCHandleToObject(target_);
			// For exception dump debugging
			_lastSerializableType = target.GetType();

			Serialization.DeserializeFieldsOf(target, target.GetType(), _reader);
			_lastSerializableType = null;
		}

		public void Serialize(Int64 target_)
		{
			var target = GCHandledObjects.GCHandleToObject(target_);
			// For exception dump debugging
			_lastSerializableType = target.GetType();
			Serialization.SerializeFieldsOf(target, target.GetType(), _writer);
			_lastSerializableType = null;
		}

		public void Remap(Int64 target_)
		{
			var target = GCHandledObjects.GCHandleToObject(target_);
			// For exception dump debugging
			_lastSerializableType = target.GetType();

			SerializationRemapper.RemapFieldsOf(target, target.GetType(), _remapper);
			_lastSerializableType = null;
		}

		/// <summary>
		/// Called by unity to retrieve the last serializable's fields names.
		/// This function is located here (because the Bridge tells us what class we're serializing)
		/// rather than in unity (because the exceptions get raised in the bridge.)
		/// </summary>
		/// <returns>list of all fields present on the last serializable rooting the exception.</returns>
		public string OutputFieldsOfLastSerializable()
		{
			// Outside a failed call the type has already been cleared, so the result is an empty
			// string; otherwise each field from Serialization.GetFields prints as a line such as "
			// System.Single speed".
			if (_lastSerializableType != null)
			{
				var sb = new StringBuilder();
				sb.AppendLine("Last serializable type was " + _lastSerializableType.FullName);
				sb.AppendLine("Fields which were being serialized:");
				var fields = Serialization.GetFields(_lastSerializableType);
				foreach (var field in fields)
				{
					sb.AppendLine(string.Format("   {0} {1}", field.field.FieldType, field.field.Name));
				}

				return sb.ToString();
			}
			else
				return "";
		}

		SerializationReaderAdapter _reader = null;
		BridgeSerializationWriter _writer = null;
		SerializationRemapper_GetScriptingWrapper _remapper = null;
		Type _lastSerializableType = null;
	}
}
