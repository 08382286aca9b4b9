/*
 * What ends a C++ array initializer: nothing, or a NULL entry after the last value.
 */
namespace Unity.IL2CPP.Metadata
{
    public enum ArrayTerminator
    {
        None,
        Null
    }
}
