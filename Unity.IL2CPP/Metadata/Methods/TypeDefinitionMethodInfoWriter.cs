/*
 * Writes method metadata for a type definition in two passes. The declaration pass emits each
 * method's parameter info declarations and its MethodInfo extern, each under a comment with the
 * method's full name. The definition pass emits, for each method, its parameter info definitions,
 * debug method info and MethodInfo record, then a static table of the addresses of all those
 * records.
 */
using System.Linq;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.CompilerServices;
using Unity.IL2CPP.GenericsCollection;
using Unity.IL2CPP.GenericSharing;
using Unity.IL2CPP.ILPreProcessor;
using Unity.IL2CPP.Metadata.NestedTypes;
using Unity.IL2CPP.Metadata.Types;
using Unity.IL2CPP.PInvoke;
using Mono.Cecil;

namespace Unity.IL2CPP.Metadata.Methods
{
    internal class TypeDefinitionMethodInfoWriter : MethodInfoWriter
    {
        private readonly TypeDefinition _type;

        internal TypeDefinitionMethodInfoWriter(TypeDefinition type, CppCodeWriter writer)
            : base(writer)
        {
            _type = type;
        }

        internal override void WriteMetadataDeclarationsFor()
        {
            foreach (var method in _type.Methods)
            {
                WriteLine("\n// {0}", method.FullName);
                ParameterInfoWriter.WriteDeclarations(method);
                Writer.WriteExternForMethodInfo(method);
            }
        }

        internal override void WriteMetadataDefinitionsFor(VTableBuilder vTableBuilder, InflatedCollection allGenerics)
        {
            // Copying to an array fixes one order for both the per-method records and the table.
            // The table lists MethodInfo addresses in declaration order, and ArrayTerminator.Null
            // is passed for its end.
            var methods = _type.Methods.ToArray();

            foreach (var method in methods)
            {
                ParameterInfoWriter.WriteDefinitions(method);

                DebuggerSupport.WriteDebugMethodInfoDefinitionFor(Writer, method);
                WriteMethodInformationFor(method, vTableBuilder, allGenerics);
            }

            WriteLine("static MethodInfo* {0}[] =", Naming.ForMethodInfos(_type));
            WriteArrayInitializer(methods.Select(m => Naming.AddressOf(Naming.ForMethodInfo(m))), ArrayTerminator.Null);
        }
    }
}
