/*
 * Architecture types that report their bit width and linker machine flag: IntelX64 gives 64,
 * IntelX86 and EmscriptenJavaScript give 32; JavaScript has no machine flag.
 */
using Unity.IL2CPP.Common;

namespace Unity.IL2CPP.Building
{
    public class IntelX64 : IArchitecture
    {
        public int Bits
        {
            get { return 64;}
        }

        public string MachineFlag { get { return "/MACHINE:X64"; } }
    }

    public class IntelX86 : IArchitecture
    {
        public int Bits { get { return 32;} }
        public string MachineFlag { get { return "/MACHINE:X86"; } }
    }


    public class EmscriptenJavaScript : IArchitecture
    {
        public int Bits { get { return 32; } }
        public string MachineFlag { get { return null; } }
    }
}
