/*
 * Gives array types no properties, so PropertyInfoWriter.WriteMetadataDefinitionsFor finds an
 * empty list and writes nothing for them.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.IL2CPP.Metadata.Types;
using Mono.Cecil;

namespace Unity.IL2CPP.Metadata.Properties
{
    internal class ArrayTypePropertyInfoWriter : PropertyInfoWriter
    {
        private readonly ArrayType _type;

        internal ArrayTypePropertyInfoWriter(ArrayType type, CppCodeWriter writer)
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
            return Enumerable.Empty<PropertyDefinition>();
        }
    }
}
