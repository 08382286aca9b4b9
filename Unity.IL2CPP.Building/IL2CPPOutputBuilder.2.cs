/*
 * Declares an object-file result holder and an architecture's bit count.
 */
using NiceIO;
using Unity.IL2CPP.Common;

namespace Unity.IL2CPP.Building
{
    public class ProvideObjectResult
    {
        public NPath ObjectFile;
    }

    public interface IArchitecture
    {
        int Bits { get; }
        string MachineFlag { get; }
    }
}
