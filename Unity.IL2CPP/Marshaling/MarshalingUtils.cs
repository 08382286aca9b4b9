/*
 * Decides whether a type's memory can be handed to native code directly by checking its layout and
 * then, recursively, every instance field. IsPinnable adds arrays, strings, chars and booleans on
 * top of IsBlittable. IsBlittable picks one of two AreFieldsBlittable overloads, and those call
 * IsBlittable again for each field type, so nested structs are checked to any depth.
 */
using System;
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.Marshaling
{
	public static class MarshalingUtils
	{
		public static bool IsPinnable(TypeReference type)
		{
			ArrayType arrayType = type as ArrayType;
			// An array is judged only by its element type, so int[] is pinnable exactly when int
			// is blittable.
			if (arrayType != null)
				return IsBlittable(arrayType.ElementType);

			// Strings, chars and booleans can always be pinned
			if (type.MetadataType == MetadataType.String || type.MetadataType == MetadataType.Char || type.MetadataType == MetadataType.Boolean)
				return true;

			return IsBlittable(type);
		}

		internal static bool IsBlittable(TypeReference type)
		{
			// Strings are not blittable
			if (!type.IsValueType)
				return false;			

			// Generic instance types work different compared to non-generic instances.
			// Deal with them first.
			var genericInstance = type as GenericInstanceType;
			if (genericInstance != null)
			{
				var resolvedType = genericInstance.Resolve();
				// Only sequential or explicit layout passes, so an auto-layout struct fails before any
				// field is examined.
				if (!resolvedType.IsSequentialLayout && !resolvedType.IsExplicitLayout)
					return false;
				if (!AreFieldsBlittable(genericInstance))
					return false;
				return true;
			}

			// Other specifications such as ArrayType are never blittable.
			var typeSpecification = type as TypeSpecification;
			if (typeSpecification != null)
				return false;

			var typeDef = type.Resolve();
			if (!typeDef.IsSequentialLayout && !typeDef.IsExplicitLayout)
				return false;
			if (!AreFieldsBlittable(typeDef))
				return false;
			return true;
		}

		private static bool AreFieldsBlittable(TypeDefinition typeDef)
		{
			if (typeDef.MetadataType == MetadataType.Char || typeDef.MetadataType == MetadataType.Boolean)
				return false;
			// Primitives pass without a field check, but char and bool are rejected first. Static
			// fields are skipped because they are not stored inside each value.
			return typeDef.IsPrimitive || typeDef.Fields.All(field => field.IsStatic || IsBlittable(field.FieldType));
		}

		private static bool AreFieldsBlittable(GenericInstanceType genericInstance)
		{
			var typeDef = genericInstance.Resolve();
			foreach (var field in typeDef.Fields)
			{
				if (field.IsStatic)
					continue;
				var fieldType = field.FieldType;
				var genericParameter = fieldType as GenericParameter;
				if (genericParameter != null)
				{
					var owner = genericParameter.Owner;

					// If the generic parameter is owned by a method or if it is owned by a different type
					// then we are looking at an invalid type reference. (We don't support partial instantiation.)
					if (owner.GenericParameterType == GenericParameterType.Method || owner != typeDef)
						throw new NotSupportedException(string.Format("Unknown owner of field type: {0}::{1}", typeDef.FullName, field.Name));

					// The type is generic so it's not blittable if the generic type argument is not blittable
					fieldType = genericInstance.GenericArguments[genericParameter.Position];
				}
				if (!IsBlittable(fieldType))
					return false;
			}
			return true;
		}
	}
}
