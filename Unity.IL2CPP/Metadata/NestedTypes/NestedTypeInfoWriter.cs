/*
 * Writes a NULL-terminated C++ array of pointers to the TypeInfo of each nested type of one type,
 * preceded by an extern for each TypeInfo it names. For chooses the subclass by kind of type
 * reference, and resolves any other kind to its definition. Subclasses supply the type, its nested
 * types and whether it has any.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.Metadata.NestedTypes
{
    internal abstract class NestedTypeInfoWriter : MetadataWriter
    {
        protected NestedTypeInfoWriter(CppCodeWriter writer)
            : base(writer)
        {
        }

        internal abstract bool HasNestedTypeInfos { get; }
        protected abstract TypeReference GetTypeReference();
        protected abstract IEnumerable<TypeReference> GetNestedTypes();

        public static NestedTypeInfoWriter For(TypeReference type, CppCodeWriter writer)
        {
            if (type is TypeDefinition)
                return new TypeDefinitionNestedTypeInfoWriter((TypeDefinition)type, writer);
            if (type is GenericInstanceType)
                return new GenericInstanceTypeNestedTypeInfoWriter((GenericInstanceType)type, writer);
            if (type is ArrayType)
                return new ArrayTypeNestedTypeInfoWriter((ArrayType)type, writer);
            return new TypeDefinitionNestedTypeInfoWriter(type.Resolve(), writer);
        }

        /// <summary>
        /// Nothing is written when HasNestedTypeInfos is false. The array is sized one past the
        /// nested type count to hold the NULL terminator: with two nested types it is declared with
        /// size 3, holding two addresses and then NULL.
        /// </summary>
        internal void WriteMetadataDefinitionsFor()
        {
            if (!HasNestedTypeInfos)
                return;

            var type = GetTypeReference();

            var nestedTypes = GetNestedTypes().ToArray();
            var arrayVariableName = Naming.ForNestedTypeInfos(type);
            var nestedTypeInfoVariableNames = new string[nestedTypes.Length];
            for (int i = 0; i < nestedTypes.Count(); ++i)
            {
                nestedTypeInfoVariableNames[i] = Naming.ForTypeInfo(nestedTypes[i]);
                WriteLine("extern TypeInfo {0};", nestedTypeInfoVariableNames[i]);
            }

            WriteLine("static TypeInfo* {0}[{1}] =", arrayVariableName, nestedTypes.Length + 1);
            WriteLine("{");
            foreach (var nestedTypeInfoVariableName in nestedTypeInfoVariableNames)
            {
                WriteLine("\t{0},", Naming.AddressOf(nestedTypeInfoVariableName));
            }

            WriteLine("\tNULL");
            WriteLine("};");
        }
    }
}
