/*
 * Replaces the generic parameters inside a type with the arguments of a generic context, through
 * arrays, pointers, by-reference types and generic instances. Types without generic parameters,
 * and parameters the context has no argument for, come back unchanged.
 */
using Mono.Cecil;

namespace Unity.IL2CPP.GenericsCollection
{
    public static class Inflater
    {
        /// <summary>
        /// Returns a type with generic parameters replaced from the context. A generic parameter is
        /// swapped for an argument, and arrays, by-reference types, pointers, generic instances and
        /// required modifiers are rebuilt around their inflated parts.
        /// </summary>
        public static TypeReference InflateType(GenericContext context, TypeReference type)
        {
            // A closed type, or null, comes back as the same instance, so nothing is rebuilt when
            // there is nothing to replace.
            if (type == null || !type.ContainsGenericParameter)
                return type;

            var genericParameter = type as GenericParameter;
            if (genericParameter != null)
            {
                // Parameters of the type are looked up by position in the type's arguments. For
                // example, TValue at position 1 against Dictionary<string, int> gives int.
                if (genericParameter.Type == GenericParameterType.Type && context.Type != null && genericParameter.Position < context.Type.GenericArguments.Count)
                    return context.Type.GenericArguments[genericParameter.Position];
                // Parameters of the method are looked up by position in the method's arguments. If
                // the context has no such side, or the position is past the end, the parameter is
                // returned unchanged.
                if (genericParameter.Type == GenericParameterType.Method && context.Method != null && genericParameter.Position < context.Method.GenericArguments.Count)
                    return context.Method.GenericArguments[genericParameter.Position];
                return type;
            }

            var arrayType = type as ArrayType;
            if (arrayType != null)
                return new ArrayType(InflateType(context, arrayType.ElementType), arrayType.Rank);

            var byReferenceType = type as ByReferenceType;
            if (byReferenceType != null)
                return new ByReferenceType(InflateType(context, byReferenceType.ElementType));

            var pointerType = type as PointerType;
            if (pointerType != null)
                return new PointerType(InflateType(context, pointerType.ElementType));

            var genericInstanceType = type as GenericInstanceType;
            if (genericInstanceType != null)
            {
                // The element type stays as the open generic type, and only the arguments are
                // inflated, one at a time in their order.
                var inflated = new GenericInstanceType(genericInstanceType.ElementType);
                foreach (var argument in genericInstanceType.GenericArguments)
                    inflated.GenericArguments.Add(InflateType(context, argument));
                return inflated;
            }

            var requiredModifierType = type as RequiredModifierType;
            if (requiredModifierType != null)
                return new RequiredModifierType(requiredModifierType.ModifierType, InflateType(context, requiredModifierType.ElementType));

            // Any other kind of type that still holds generic parameters comes back as it is.
            return type;
        }
    }
}
