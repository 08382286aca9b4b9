/*
 * Writes the generic container of a generic method: a table of its generic parameters, each
 * with its name, position and attribute flags, and the container record that points at the
 * method and at that table.
 */
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.Metadata
{
    internal class GenericContainerWriter : MetadataWriter
    {
        public GenericContainerWriter(CppCodeWriter writer) : base(writer)
        {
        }

        public void WriteDefinition(MethodReference method)
        {
            var name = Naming.ForGenericContainer(method);
            Writer.WriteExternForMethodInfo(method);
            WriteLine("extern Il2CppGenericContainer {0};", name);
            WriteLine("static Il2CppGenericParameter {0}_Parameters[] = ", name);
            WriteArrayInitializer(method.GenericParameters.Select(p => string.Format("{{ {0}, {1}, {2}, {3} }}",
                Naming.AddressOf(name), Quote(p.Name), p.Position, (ushort)p.Attributes)), ArrayTerminator.None);
            WriteLine("Il2CppGenericContainer {0} = ", name);
            WriteFieldInitializer(new FieldInitializers
            {
                { "owner", Naming.AddressOf(Naming.ForMethodInfo(method)) },
                { "type_argc", method.GenericParameters.Count },
                { "is_method", true },
                { "type_argv", name + "_Parameters" },
            });
        }
    }
}
