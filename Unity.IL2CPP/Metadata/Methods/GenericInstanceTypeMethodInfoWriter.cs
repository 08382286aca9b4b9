/*
 * Writes method metadata for a generic instance type: the methods of its definition, cloned
 * against the instance so that each record and parameter table is named after it and its types
 * resolve to the instance's arguments.
 */
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.GenericsCollection;

namespace Unity.IL2CPP.Metadata.Methods
{
    internal class GenericInstanceTypeMethodInfoWriter : MethodInfoWriter
    {
        private readonly GenericInstanceType _type;

        internal GenericInstanceTypeMethodInfoWriter(GenericInstanceType type, CppCodeWriter writer)
            : base(writer)
        {
            _type = type;
        }

        private MethodReference[] Methods()
        {
            return _type.Resolve().Methods.Select(m => VTableBuilder.CloneMethodReference(_type, m)).ToArray();
        }

        internal override void WriteMetadataDeclarationsFor()
        {
            foreach (var method in Methods())
            {
                WriteLine("\n// {0}", method.FullName);
                ParameterInfoWriter.WriteDeclarations(method);
                Writer.WriteExternForMethodInfo(method);
            }
        }

        internal override void WriteMetadataDefinitionsFor(VTableBuilder vTableBuilder, InflatedCollection allGenerics)
        {
            var methods = Methods();
            foreach (var method in methods)
            {
                ParameterInfoWriter.WriteDefinitions(method);
                WriteMethodInformationFor(method, vTableBuilder, allGenerics);
            }

            WriteLine("static MethodInfo* {0}[] =", Naming.ForMethodInfos(_type));
            WriteArrayInitializer(methods.Select(m => Naming.AddressOf(Naming.ForMethodInfo(m))), ArrayTerminator.Null);
        }
    }
}
