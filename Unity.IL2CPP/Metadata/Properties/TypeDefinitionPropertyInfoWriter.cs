/*
 * Supplies a type definition's own properties directly, with the definition itself as the
 * declaring type that names the property records and their table.
 */
using System.Collections.Generic;
using Unity.IL2CPP.Metadata.Types;
using Mono.Cecil;

namespace Unity.IL2CPP.Metadata.Properties
{
    internal class TypeDefinitionPropertyInfoWriter : PropertyInfoWriter
    {
        private readonly TypeDefinition _type;

        internal TypeDefinitionPropertyInfoWriter(TypeDefinition type, CppCodeWriter writer)
            : base(writer)
        {
            _type = type;
        }

        internal override TypeReference GetTypeReference()
        {
            return _type;
        }

        internal override IEnumerable<PropertyDefinition> GetPropertyDefinitions()
        {
            return _type.Properties;
        }
    }
}
