/*
 * Decides which fields of script classes are saved and loaded, and runs both directions over them.
 * GetFields builds and caches a parent-first list of eligible fields for each type.
 * DeserializeFieldsOf and SerializeFieldsOf walk that list in order, so both sides see the fields
 * in one sequence. The shared globalAlign flag is set for each array or list element by
 * SetGlobalAlignForArray and read by ShouldAlign for every value the reader pulls.
 * DeserializeNewObject creates an object and fills it through the same field loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace WinRTBridge
{
    static class Serialization
    {
        /// <summary>
        /// Starts true; in this code only SetGlobalAlignForArray changes it.
        /// </summary>
        internal static bool globalAlign = true;
        /// <summary>
        /// Per-type cache filled by GetFields and not cleared here; the stored list is handed out
        /// as is, so callers must not modify it.
        /// </summary>
        internal static Dictionary<Type, List<FieldWrapper>> fieldsMap = new Dictionary<Type, List<FieldWrapper>>();

        /// <summary>
        /// Recursion ends at null or at a base type that ShouldSerializeType rejects, so fields
        /// declared on those bases are never gathered.
        /// </summary>
        internal static void GatherFields(List<FieldWrapper> list, Type type)
        {
            if (ShouldSerializeType(type))
            {
                // we need to iterate in parent first for deserialization
                GatherFields(list, type.GetTypeInfo().BaseType);
                // DeclaredFields skips inherited fields, which is why bases are reached by
                // recursion; for B : A : MonoBehaviour, A's fields come before B's.
                foreach (var field in type.GetTypeInfo().DeclaredFields)
                {
                    if (!ShouldSerializeField(field))
                        continue;

                    list.Add(new FieldWrapper(field));
                }
            }
        }

        /// <summary>
        /// Builds a type's list once; later calls for that type return the same list instance.
        /// </summary>
        internal static List<FieldWrapper> GetFields(Type type)
        {
            List<FieldWrapper> fields;
            if (fieldsMap.TryGetValue(type, out fields))
                return fields;

            fields = new List<FieldWrapper>();
            GatherFields(fields, type);

            fieldsMap[type] = fields;

            return fields;
        }

        internal static bool ShouldSerializeType(Type type)
        {
            return type != null && type != typeof(System.Object) &&
                   type != typeof(UnityEngine.MonoBehaviour) &&
                   type != typeof(UnityEngine.ScriptableObject) &&
                   type != typeof(UnityEngine.Object);
        }
        
        /// <summary>
        /// Used in error messages, so a type that cannot be resolved gives a placeholder instead of
        /// throwing inside a handler.
        /// </summary>
        internal static string GetFieldTypeName(this FieldInfo field)
        {
            try
            {
                // this can fail for some field's type under win store
                return field.FieldType.FullName;
            }
            catch
            {
                return "<FieldTypeWasNotResolved>";
            }
        }

        /// <summary>
        /// A field whose read or set throws is reported and skipped, and the loop continues with
        /// the next field; the outer catch covers failure to build the field list.
        /// </summary>
        public static void DeserializeFieldsOf(object target, Type type, SerializationReaderAdapter reader)
        {
            try
            {
                var fields = GetFields(type);
                foreach (var field in fields)
                {
                    try
                    {
                        var value = reader.ReadValue(field.FieldType);
                        field.SetValue(target, value);
                    }
                    catch (Exception exception)
                    {
                        ExceptionBridge.HandleException(exception, "Error while reading type " + field.GetFieldTypeName() + " for field " + field.Name + " in class " + target.GetType().FullName + "\n" + exception.Message);
                    }
                }
            }
            catch (Exception exception)
            {
                ExceptionBridge.HandleException(exception, "Error while deserializing type " + type.FullName);
            }
        }

        public static void SerializeFieldsOf(object target, Type type, BridgeSerializationWriter writer)
        {
            try
            {
                var fields = GetFields(type);
                foreach (var field in fields)
                {
                    try
                    {
                        // WinRT components can only have accessor of type Object, which means boxing is needed and it will break the whole thing
                        // when it goes back in Unity. So basically we need to "reinstantiate" the object to break the reference references
                        if (writer.WriteValue(field.FieldType, field.GetValue(target)))
                        {
                            // The fresh instance needs a public parameterless constructor or a
                            // value type; if creation throws, the catch below reports it and the
                            // field keeps its old value.
                            field.SetValue(target, Activator.CreateInstance(field.FieldType));
                            writer.WriteValue(field.FieldType, field.GetValue(target));
                        }
                    }
                    catch (Exception exception)
                    {
                        ExceptionBridge.HandleException(exception, "Error while writing type " + field.GetFieldTypeName() + " for field " + field.Name + " in class " + target.GetType().FullName + "\n" + exception.Message);
                    }
                }
            }
            catch (Exception exception)
            {
                ExceptionBridge.HandleException(exception);
            }
        }

        /// <summary>
        /// Called before each element read. Example: for three elements of a type that is not
        /// string, not a class and not accepted by IsStruct, indices 0 and 1 set the flag false and
        /// index 2 sets it true, so only the last read may align. An empty sequence leaves the flag
        /// unchanged.
        /// </summary>
        internal static void SetGlobalAlignForArray(int index, int length, Type elementType)
        {
            globalAlign = (index == length - 1 || elementType == typeof(string) || elementType.IsStruct() || elementType.GetTypeInfo().IsClass);
        }

        /// <summary>
        /// Never aligns while globalAlign is false; otherwise it aligns bool, byte, string, arrays,
        /// generic lists and types that IsStruct accepts.
        /// </summary>
        public static bool ShouldAlign(Type fieldType)
        {
            return globalAlign && (
                !(fieldType != typeof(bool) && !fieldType.IsGenericList() && !fieldType.IsArray && !fieldType.IsStruct() && fieldType != typeof(string)) || fieldType == typeof(byte)
            );
        }

        /// <summary>
        /// Applied only to array and list element types, so double[] and List&lt;double&gt; fields
        /// are rejected.
        /// </summary>
        public static bool ShouldArrayFieldTypeBeSerialized(Type fieldType)
        {
            return fieldType != typeof(double);
        }

        /// <summary>
        /// Rejects static, readonly and NonSerialized fields, and non-public fields without an
        /// attribute named SerializeField (matched by name only), then checks the type. Arrays must
        /// be one-dimensional, and neither arrays nor lists may nest arrays or lists, so int[][],
        /// float[,] and List&lt;int[]&gt; are rejected.
        /// </summary>
        public static bool ShouldSerializeField(FieldInfo fieldInfo)
        {
            var hasSerializeFieldAttribute = fieldInfo.CustomAttributes.FirstOrDefault(c => c.AttributeType.Name == "SerializeField") != null;
            if (fieldInfo.IsStatic)
                return false;

            if (fieldInfo.IsInitOnly)
                return false;

            if (!fieldInfo.IsPublic && !hasSerializeFieldAttribute)
                return false;

            if (fieldInfo.Attributes.HasFlag(System.Reflection.FieldAttributes.NotSerialized))
                return false;

            if (fieldInfo.FieldType.IsArray)
            {
                if (fieldInfo.FieldType.GetArrayRank() > 1 ||
                    fieldInfo.FieldType.GetElementType().IsArray ||
                    fieldInfo.FieldType.GetElementType().IsGenericList() ||
                    !ShouldFieldTypeBeSerialized(fieldInfo.FieldType.GetElementType()) ||
                    !ShouldArrayFieldTypeBeSerialized(fieldInfo.FieldType.GetElementType()))
                    return false;
            }
            else if (fieldInfo.FieldType.IsGenericList())
            {
                if (fieldInfo.FieldType.GenericTypeArguments[0].IsArray ||
                    fieldInfo.FieldType.GenericTypeArguments[0].IsGenericList() ||
                    !ShouldFieldTypeBeSerialized(fieldInfo.FieldType.GenericTypeArguments[0]) ||
                    !ShouldArrayFieldTypeBeSerialized(fieldInfo.FieldType.GenericTypeArguments[0]))
                    return false;
            }
            else if (!ShouldFieldTypeBeSerialized(fieldInfo.FieldType))
            {
                return false;
            }
            return true;
        }

        public static bool ShouldFieldTypeBeSerialized(Type fieldType)
        {
            // These types pass before any exclusion below can apply.
            if (fieldType.IsUnityEngineObject() || fieldType == typeof(AnimationCurve))
                return true;

            if (fieldType == typeof(string))
                return true;

            if (fieldType.IsGenericList() && !fieldType.GenericTypeArguments[0].IsArray && !fieldType.GenericTypeArguments[0].IsGenericList() && ShouldFieldTypeBeSerialized(fieldType.GenericTypeArguments[0]))
                return true;

            if (fieldType == typeof(object) ||

                fieldType == typeof(uint) ||
                fieldType == typeof(ushort) ||
                fieldType == typeof(short) ||
                fieldType == typeof(ulong) ||
                fieldType == typeof(long) ||
                fieldType == typeof(char) ||
                fieldType == typeof(Plane) ||
                fieldType == typeof(Touch) ||
                fieldType == typeof(RaycastHit) ||
                fieldType == typeof(Resolution) ||
                fieldType == typeof(Ray) ||

                fieldType.IsGenericDictionary()
                )
                return false;

            // Value types in the UnityEngine namespace pass here; a script's own struct does not.
            if (fieldType.IsStruct() && fieldType.Namespace != "UnityEngine")
                return false;

            var typeInfo = fieldType.GetTypeInfo();
            if (typeInfo.IsInterface)
                return false;

            // A class needs the Serializable flag and a namespace not containing "System."; a null
            // namespace counts as empty.
            bool isSystemSerializable = (typeInfo.IsSerializable && (fieldType.Namespace ?? "").Contains("System.") == false);
            if (typeInfo.IsClass && !isSystemSerializable)
                return false;

            if (typeInfo.IsSubclassOf(typeof(Delegate)))
                return false;

            return true;
        }

        /// <summary>
        /// Lets ReadValue rebuild class-typed fields recursively, since DeserializeFieldsOf calls
        /// back into the reader.
        /// </summary>
        public static object DeserializeNewObject(Type type, SerializationReaderAdapter serializationReader)
        {
            object value;
            if (ObjectInstantiator.GetDefaultConstructorOf(type) != null)
                value = Activator.CreateInstance(type);
            else
                value = InstantiateScriptingObjectEx(type);

            DeserializeFieldsOf(value, type, serializationReader);
            return value;
        }

        internal static object InstantiateScriptingObjectEx(Type type)
        {
            try
            {
                // The method is invoked with no target and no arguments, so it must be static and
                // parameterless; more than one match makes SingleOrDefault throw, which the catch
                // reports.
                var method = type.GetTypeInfo().DeclaredMethods.SingleOrDefault(m => m.Name == "$UnityCreateInstance");
                if (method == null)
                {
                    if (type.GetTypeInfo().IsValueType)
                        return Activator.CreateInstance(type);
                    throw new Exception("$UnityCreateInstance method not found.");
                }

                return method.Invoke(null, null);
            }
            catch (Exception exception)
            {
                ExceptionBridge.HandleException(exception);
                // After reporting, the caller gets the boxed integer -1 instead of an instance.
                return -1;
            }
        }
    }
}
