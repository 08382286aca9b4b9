/*
 * Holds the formats in which runtime generic context data is written: Definition and Usage as
 * plain addresses, Pointers as tagged entries ending in a sentinel.
 */
namespace Unity.IL2CPP.Metadata.Types
{
    internal class TypeInfoWriter
    {
        internal enum RGCTXFormat
        {
            Definition,
            Usage,
            Pointers
        }
    }
}
