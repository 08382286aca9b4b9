/*
 * The start: loads the input assembly with Cecil and writes, for each of its types and for the
 * generic instances its code uses, the metadata declarations and then the definitions (method and
 * parameter records, nested types, properties, RGCTX data and the vtable slots) to the output
 * .cpp file.
 */
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.GenericsCollection;
using Unity.IL2CPP.Metadata;
using Unity.IL2CPP.Metadata.Methods;
using Unity.IL2CPP.Metadata.NestedTypes;
using Unity.IL2CPP.Metadata.Properties;

namespace Unity.IL2CPP
{
    internal static class Program
    {
        internal static int Main(string[] args)
        {
            // There must be exactly two arguments and the input file must exist. Otherwise the
            // usage text goes to the error stream and the exit code is 2.
            if (args.Length != 2 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: UnityIL2CPP <input.dll> <output.cpp>");
                return 2;
            }

            var resolver = new DefaultAssemblyResolver();
            // The resolver searches the input's own folder and the folder of the running core
            // library. This lets references the input makes to other assemblies and to framework
            // types be found when later code calls Resolve.
            resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(args[0])));
            resolver.AddSearchDirectory(Path.GetDirectoryName(typeof(object).Assembly.Location));
            // Both the assembly and the output stream are disposed before the count is printed, so
            // the .cpp file is flushed and closed first.
            using (var assembly = AssemblyDefinition.ReadAssembly(args[0], new ReaderParameters { AssemblyResolver = resolver }))
            using (var output = new StreamWriter(args[1]))
                WriteMetadata(assembly.MainModule, new CppCodeWriter(output));
            Console.WriteLine("{0}: {1} method infos written to {2}", args[0], Stats.MethodInfoCount, args[1]);
            return 0;
        }

        internal static void WriteMetadata(ModuleDefinition module, CppCodeWriter writer)
        {
            var allGenerics = InflatedCollection.For(module);
            // The module's types, nested ones included, come first, followed by the generic
            // instances collected from its code.
            var types = module.GetTypes().Cast<TypeReference>().Concat(allGenerics.Types).ToArray();
            // One builder serves every type and every generic method.
            var vTableBuilder = new VTableBuilder();

            // All declarations are written before any definition, so a definition can take the
            // address of a record declared for a type that appears later in the list.
            foreach (var type in types)
            {
                MethodInfoWriter.For(type, writer).WriteMetadataDeclarationsFor();
                PropertyInfoWriter.For(type, writer).WriteMetadataDeclarationsFor();
            }

            foreach (var type in types)
            {
                MethodInfoWriter.For(type, writer).WriteMetadataDefinitionsFor(vTableBuilder, allGenerics);
                NestedTypeInfoWriter.For(type, writer).WriteMetadataDefinitionsFor();
                PropertyInfoWriter.For(type, writer).WriteMetadataDefinitionsFor();
                var slots = vTableBuilder.VTableFor(type).Slots;
                // Each slot method gets an extern declaration before the vtable array takes its
                // address, because a slot may belong to another type.
                foreach (var slot in slots)
                    writer.WriteExternForMethodInfo(slot);
                writer.WriteArrayInitializer("static MethodInfo*", Naming.ForType(type) + "_VTable", slots.Select(m => Naming.AddressOf(Naming.ForMethodInfo(m))));
            }

            // Generic method instances come last. Each one is written by the writer for the
            // definition that declares its element method.
            foreach (var method in allGenerics.Methods)
                MethodInfoWriter.For(method.ElementMethod.DeclaringType.Resolve(), writer).WriteGenericMethodInfoDefinition(writer, allGenerics, method, vTableBuilder);
        }
    }
}
