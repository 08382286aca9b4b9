/*
 * The base of the metadata writers: holds the CppCodeWriter they all write to and the helpers
 * that write record initializers, array initializers and the addresses of types.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.Metadata
{
    public abstract class MetadataWriter
    {
        private readonly CppCodeWriter _writer;

        protected MetadataWriter(CppCodeWriter writer)
        {
            _writer = writer;
        }

        public CppCodeWriter Writer
        {
            get { return _writer; }
        }

        protected void WriteLine(string text)
        {
            _writer.WriteLine(text);
        }

        protected void WriteLine(string format, params object[] args)
        {
            _writer.WriteLine(format, args);
        }

        public static string Quote(string text)
        {
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        public static string TypeInfoAddressFor(TypeReference type)
        {
            return Naming.AddressOf(Naming.ForTypeInfo(type));
        }

        public static string TypeRepositoryTypeFor(TypeReference type, int attrs = 0)
        {
            return Naming.AddressOf(Naming.ForIl2CppType(type, attrs));
        }

        /// <summary>
        /// Writes the values in order, one a line, each followed by a comment naming its field;
        /// booleans are written as C++ true and false.
        /// </summary>
        protected void WriteFieldInitializer(FieldInitializers initializers)
        {
            WriteLine("{");
            foreach (var initializer in initializers)
                WriteLine("\t{0}, /* {1} */", ValueText(initializer.Value), initializer.Key);
            WriteLine("};");
        }

        protected void WriteArrayInitializer(IEnumerable<string> values, ArrayTerminator terminator)
        {
            WriteLine("{");
            foreach (var value in values)
                WriteLine("\t" + value + ",");
            if (terminator == ArrayTerminator.Null)
                WriteLine("\tNULL");
            WriteLine("};");
        }

        private static string ValueText(object value)
        {
            if (value is bool)
                return (bool)value ? "true" : "false";
            return value.ToString();
        }
    }
}
