/*
 * Gives array types an empty nested type list and a HasNestedTypeInfos of false, so
 * WriteMetadataDefinitionsFor in the base class returns before writing anything for them.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.IL2CPP.Metadata.Types;
using Mono.Cecil;

namespace Unity.IL2CPP.Metadata.NestedTypes
{
    internal sealed class ArrayTypeNestedTypeInfoWriter : NestedTypeInfoWriter
    {
        private readonly ArrayType _type;

        public ArrayTypeNestedTypeInfoWriter(ArrayType type, CppCodeWriter writer)
            : base(writer)
        {
            _type = type;
        }

        internal override bool HasNestedTypeInfos
        {
            get
            {
                return false;
            }
        }

        protected override TypeReference GetTypeReference()
        {
            return _type;
        }

        protected override IEnumerable<TypeReference> GetNestedTypes()
        {
            return Enumerable.Empty<TypeReference>();
        }
    }
}
