/*
 * Declares an architecture's bit count and the linker's machine flag.
 */
namespace Unity.IL2CPP.Building
{
    public interface IArchitecture
    {
        int Bits { get; }
        string MachineFlag { get; }
    }
}
