/*
 * Takes the properties from the generic instance's resolved definition but reports the instance
 * itself as the type. The base class therefore names each record after the instance and clones its
 * accessors against it.
 */
using System.Collections.Generic;
using Unity.IL2CPP.Metadata.Types;
using Mono.Cecil;

namespace Unity.IL2CPP.Metadata.Properties
{
    internal class GenericInstanceTypePropertyInfoWriter : PropertyInfoWriter
    {
        private readonly GenericInstanceType _type;

        internal GenericInstanceTypePropertyInfoWriter(GenericInstanceType type, CppCodeWriter writer)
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
            var typeDefinition = _type.Resolve();
            return typeDefinition.Properties;
        }
    }
}
