/*
 * Counts what the metadata writers emit.
 */
using Mono.Cecil;

namespace Unity.IL2CPP
{
    public static class Stats
    {
        public static int MethodInfoCount { get; private set; }

        public static void RecordMethodInfo(MethodReference method)
        {
            MethodInfoCount++;
        }
    }
}
