/*
 * Architecture types that report only their bit width: IntelX64 gives 64, IntelX86 and
 * EmscriptenJavaScript give 32.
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
    }

    public class IntelX86 : IArchitecture
    {
        public int Bits { get { return 32;} }
    }


    public class EmscriptenJavaScript : IArchitecture
    {
        public int Bits { get { return 32; } }
    }
}
