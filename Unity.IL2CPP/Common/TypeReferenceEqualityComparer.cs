/*
 * Compares type references by what they denote rather than by object identity: generic
 * parameters by kind and position, arrays by rank and element, generic instances by element type
 * and arguments, and every other type by full name.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.Common
{
    public enum TypeComparisonMode
    {
        Exact
    }

    public class TypeReferenceEqualityComparer : IEqualityComparer<TypeReference>
    {
        public static bool AreEqual(TypeReference a, TypeReference b, TypeComparisonMode comparisonMode)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (a == null || b == null)
                return false;
            // A definition and a reference to it compare by name; any other kind must match.
            if ((a is TypeSpecification || a is GenericParameter || b is TypeSpecification || b is GenericParameter) && a.GetType() != b.GetType())
                return false;

            var genericParameterA = a as GenericParameter;
            if (genericParameterA != null)
            {
                var genericParameterB = (GenericParameter)b;
                return genericParameterA.Type == genericParameterB.Type && genericParameterA.Position == genericParameterB.Position;
            }

            var arrayA = a as ArrayType;
            if (arrayA != null && arrayA.Rank != ((ArrayType)b).Rank)
                return false;

            var genericInstanceA = a as GenericInstanceType;
            if (genericInstanceA != null)
            {
                var genericInstanceB = (GenericInstanceType)b;
                return AreEqual(genericInstanceA.ElementType, genericInstanceB.ElementType, comparisonMode)
                    && genericInstanceA.GenericArguments.Count == genericInstanceB.GenericArguments.Count
                    && genericInstanceA.GenericArguments.Zip(genericInstanceB.GenericArguments, (x, y) => AreEqual(x, y, comparisonMode)).All(equal => equal);
            }

            var modifierA = a as IModifierType;
            if (modifierA != null && !AreEqual(modifierA.ModifierType, ((IModifierType)b).ModifierType, comparisonMode))
                return false;

            var specificationA = a as TypeSpecification;
            if (specificationA != null)
                return AreEqual(specificationA.ElementType, ((TypeSpecification)b).ElementType, comparisonMode);

            return a.FullName == b.FullName;
        }

        public bool Equals(TypeReference x, TypeReference y)
        {
            return AreEqual(x, y, TypeComparisonMode.Exact);
        }

        public int GetHashCode(TypeReference obj)
        {
            return obj.GetElementType().FullName.GetHashCode();
        }
    }
}
