/*
 * Four independent on/off flags, each false until set, with no checks linking them.
 */
namespace Unity.IL2CPP {
    class MethodBodyWriterDebugOptions {
        public bool EmitInputAndOutputs { get; set; }
        public bool EmitLineNumbers { get; set; }
        public bool EmitIlCode { get; set; }
        public bool EmitBlockInfo { get; set; }
    }
}
