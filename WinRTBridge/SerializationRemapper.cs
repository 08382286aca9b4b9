/*
 * After loading, replaces references to engine objects in a script's saved fields with the
 * instances the native side now maps them to. RemapFieldsOf walks the same cached field list that
 * loading uses. Fields flagged needToRemap are swapped directly, arrays and lists go through
 * RemapArray, and other values are walked recursively.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace WinRTBridge
{
    class SerializationRemapper
    {
        /// <summary>
        /// Only engine object types are swapped; other types are searched for nested references.
        /// </summary>
        internal static bool ShouldTypeBeRemapped(Type type)
        {
            return type.IsUnityEngineObject();
        }

        internal static bool ShouldFieldBeRemapped(System.Reflection.FieldInfo fieldInfo)
        {
            return ShouldTypeBeRemapped(fieldInfo.FieldType);
        }

        internal static void RemapArray(IList list, Type elementType, BridgeInterface.SerializationRemapper_GetScriptingWrapper remapper)
        {
            // Uses the declared element type, not each element's runtime type. In the
            // engine-object branch null elements stay as they are, and struct element types are
            // skipped because they are not classes.
            if (ShouldTypeBeRemapped(elementType))
            {
                for (int i = 0; i != list.Count; ++i)
                {
                    var target = list[i] as UnityEngine.Object;
                    if (target != null)
                        list[i] = GCHandledObjects.GCHandleToObject(remapper(target.m_InstanceID));
                }
            }
            else if (Serialization.ShouldSerializeType(elementType) && elementType.GetTypeInfo().IsClass)
            {
                for (int i = 0; i != list.Count; ++i)
                {
                    RemapFieldsOf(list[i], elementType, remapper);
                }
            }
        }

        internal static void RemapFieldsOf(object target, Type type, BridgeInterface.SerializationRemapper_GetScriptingWrapper remapper)
        {
            try
            {
                // Value types and other non-classes return at once, which ends the recursion at
                // plain values.
                if (!type.GetTypeInfo().IsClass)
                    return;
                
                var fields = Serialization.GetFields(type);
                foreach (var field in fields)
                {
                    try
                    {
                        // A non-null engine object is replaced by the object the native lookup
                        // returns for its instance ID.
                        if (field.needToRemap)
                        {
                            var value = field.GetValue(target) as UnityEngine.Object;
                            if (value != null)
                                field.SetValue(target, GCHandledObjects.GCHandleToObject(remapper(value.m_InstanceID)));
                        }
                        else
                        {
                            if (field.FieldType.IsArray)
                            {
                                var array = (Array)field.GetValue(target);
                                if (array != null)
                                    RemapArray(array, field.FieldType.GetElementType(), remapper);
                            }
                            else if (field.FieldType.IsGenericList())
                            {
                                var list = (IList)field.GetValue(target);
                                if (list != null)
                                    RemapArray(list, field.FieldType.GenericTypeArguments[0], remapper);
                            }
                            else
                            {
                                // Recursion uses the declared field type, so fields added by a
                                // derived runtime type are not visited.
                                var fieldValue = field.GetValue(target);
                                if (fieldValue != null)
                                    RemapFieldsOf(fieldValue, field.FieldType, remapper);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // A failure on one field is reported, and the remaining fields are still
                        // visited.
                        ExceptionBridge.HandleException(exception, "Error while remapping " + field.FieldType.FullName + " for field " + field.Name + " in class " + target.GetType().FullName);
                    }
                }
            }
            catch (Exception exception)
            {
                ExceptionBridge.HandleException(exception);
            }
        }
    }
}
