/*
 * Debugger information for methods, written only when CodeGenOptions.EnableDebugger is set: a
 * record with the method's name, token and code size, and a debug_info field in its MethodInfo.
 * Records are written for definitions, so a method points at its definition's record unless
 * ownRecord is set.
 */
using Mono.Cecil;
using Unity.IL2CPP.Metadata;

namespace Unity.IL2CPP
{
    public static class DebuggerSupport
    {
        public static void WriteDebugMethodInfoDefinitionFor(CppCodeWriter writer, MethodDefinition method)
        {
            if (!CodeGenOptions.EnableDebugger)
                return;
            writer.WriteLine("Il2CppDebugMethodInfo {0} = {{ {1}, {2}, {3} }};", DebugMethodInfoName(method),
                MetadataWriter.Quote(method.Name), method.MetadataToken.RID, method.HasBody ? method.Body.CodeSize : 0);
        }

        public static void ExtendMethodInfoInitializer(FieldInitializers initializers, MethodReference method, bool ownRecord = false)
        {
            if (!CodeGenOptions.EnableDebugger)
                return;
            var recordMethod = ownRecord ? method : method.Resolve();
            initializers.Add("debug_info", Naming.AddressOf(DebugMethodInfoName(recordMethod)));
        }

        private static string DebugMethodInfoName(MethodReference method)
        {
            return Naming.ForMethod(method) + "_DebugInfo";
        }
    }
}
