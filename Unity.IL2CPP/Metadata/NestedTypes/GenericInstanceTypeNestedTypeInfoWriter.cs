/*
 * Lists the nested types of a generic instance type by inflating its definition's nested types
 * with the instance's generic context. The nested type table then refers to the instance's version
 * of each nested type rather than to the plain definitions.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.IL2CPP.GenericsCollection;
using Mono.Cecil;

namespace Unity.IL2CPP.Metadata.NestedTypes
{
    internal sealed class GenericInstanceTypeNestedTypeInfoWriter : NestedTypeInfoWriter
    {
        private readonly GenericContext _genericContext;
        private readonly TypeDefinition _typeDefinition;

        public GenericInstanceTypeNestedTypeInfoWriter(GenericInstanceType type, CppCodeWriter writer)
            : base(writer)
        {
            _genericContext = new GenericContext(type, null);
            _typeDefinition = type.Resolve();
        }


        internal override bool HasNestedTypeInfos
        {
            get
            {
                return GetNestedTypes().Count() > 0;
            }
        }

        protected override TypeReference GetTypeReference()
        {
            return _genericContext.Type;
        }

        protected override IEnumerable<TypeReference> GetNestedTypes()
        {
            // Nested types with their own generic parameters are dropped. Each remaining one is
            // inflated again on every enumeration, including the full count that
            // HasNestedTypeInfos takes.
            return _typeDefinition.NestedTypes.Where(type => !type.HasGenericParameters).Select(type => Inflater.InflateType(_genericContext, type));
        }
    }
}
