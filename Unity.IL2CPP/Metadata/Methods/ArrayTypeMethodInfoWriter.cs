/*
 * Array types declare no methods of their own (the runtime supplies them), so both passes write
 * nothing for them.
 */
using Mono.Cecil;
using Unity.IL2CPP.GenericsCollection;

namespace Unity.IL2CPP.Metadata.Methods
{
    internal class ArrayTypeMethodInfoWriter : MethodInfoWriter
    {
        private readonly ArrayType _type;

        internal ArrayTypeMethodInfoWriter(ArrayType type, CppCodeWriter writer)
            : base(writer)
        {
            _type = type;
        }

        internal override void WriteMetadataDeclarationsFor()
        {
        }

        internal override void WriteMetadataDefinitionsFor(VTableBuilder vTableBuilder, InflatedCollection allGenerics)
        {
        }
    }
}
