/*
 * Build configurations that a toolchain is constructed with, such as Debug.
 */
namespace Unity.IL2CPP.Building
{
    public enum BuildConfiguration
    {
        Debug,
        Release,
        ReleasePlus,
    }
}
