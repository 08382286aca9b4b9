/*
 * The C++ output: writes lines to a TextWriter, and extern declarations for the metadata symbols
 * a record names, each extern only once per output.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP
{
    public class CppCodeWriter
    {
        private readonly TextWriter _writer;
        /// <summary>
        /// Names already declared, keyed by symbol name alone. A name is written once, with the
        /// type string of its first request.
        /// </summary>
        private readonly HashSet<string> _externs = new HashSet<string>();

        public CppCodeWriter(TextWriter writer)
        {
            _writer = writer;
        }

        public void WriteLine(string text)
        {
            _writer.WriteLine(text);
        }

        /// <summary>
        /// Uses TextWriter composite formatting, so literal braces in the format must be doubled,
        /// as in "{{".
        /// </summary>
        public void WriteLine(string format, params object[] args)
        {
            _writer.WriteLine(format, args);
        }

        public void WriteCommentedLine(string text)
        {
            WriteLine("// " + text);
        }

        public void WriteExternForMethodInfo(MethodReference method)
        {
            WriteExtern("MethodInfo", Naming.ForMethodInfo(method));
        }

        public void WriteExternForTypeInfo(TypeReference type)
        {
            WriteExtern("TypeInfo", Naming.ForTypeInfo(type));
        }

        public void WriteExternForIl2CppType(TypeReference type)
        {
            WriteExtern("Il2CppType", Naming.ForIl2CppType(type));
        }

        public void WriteExternForIl2CppGenericInst(IEnumerable<TypeReference> genericArguments)
        {
            WriteExtern("Il2CppGenericInst", Naming.ForGenericInst(genericArguments));
        }

        public void WriteExternForGenericMethod(MethodReference method)
        {
            WriteExtern("Il2CppGenericMethod", Naming.ForGenericMethod(method));
        }

        /// <summary>
        /// Values are read once into an array, so the written count matches the items. For example,
        /// values a and b give "T name[2] = ", "{", "\ta,", "\tb,", "};". No values give [0] and
        /// empty braces.
        /// </summary>
        public void WriteArrayInitializer(string type, string name, IEnumerable<string> values)
        {
            var items = values.ToArray();
            WriteLine("{0} {1}[{2}] = ", type, name, items.Length);
            WriteLine("{");
            foreach (var item in items)
                WriteLine("\t" + item + ",");
            WriteLine("};");
        }

        private void WriteExtern(string type, string name)
        {
            // HashSet.Add returns false for a name already present, so later requests for the same
            // symbol write nothing.
            if (_externs.Add(name))
                WriteLine("extern {0} {1};", type, name);
        }
    }
}
