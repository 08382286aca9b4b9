/*
 * Supplies a type definition's own nested types unchanged, generic ones included, for the table
 * written by NestedTypeInfoWriter. Reports nested type infos whenever that collection is
 * non-empty.
 */
using System.Collections.Generic;
using Unity.IL2CPP.Metadata.Types;
using Mono.Cecil;

namespace Unity.IL2CPP.Metadata.NestedTypes
{
    internal sealed class TypeDefinitionNestedTypeInfoWriter : NestedTypeInfoWriter
    {
        private readonly TypeDefinition _type;

        public TypeDefinitionNestedTypeInfoWriter(TypeDefinition type, CppCodeWriter writer)
            : base(writer)
        {
            _type = type;
        }

        internal override bool HasNestedTypeInfos
        {
            get
            {
                return _type.NestedTypes.Count > 0;
            }
        }

        protected override TypeReference GetTypeReference()
        {
            return _type;
        }

        protected override IEnumerable<TypeReference> GetNestedTypes()
        {
            return _type.NestedTypes;
        }
    }
}
