/*
 * The target architectures of the tool chains: each reports its bit width and the linker's
 * machine flag, as the builders' IArchitecture does.
 */
namespace Unity.IL2CPP.Building.Architectures
{
    public abstract class Architecture : IArchitecture
    {
        public abstract int Bits { get; }
        public abstract string MachineFlag { get; }
    }

    public class x86Architecture : Architecture
    {
        public override int Bits { get { return 32; } }
        public override string MachineFlag { get { return "/MACHINE:X86"; } }
    }

    public class x64Architecture : Architecture
    {
        public override int Bits { get { return 64; } }
        public override string MachineFlag { get { return "/MACHINE:X64"; } }
    }

    public class ARMv7Architecture : Architecture
    {
        public override int Bits { get { return 32; } }
        public override string MachineFlag { get { return "/MACHINE:ARM"; } }
    }
}
