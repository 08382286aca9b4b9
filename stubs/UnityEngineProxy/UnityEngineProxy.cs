/*
 * Plain stand-in for the engine's proxy assembly, which the bridge loads by name and whose internal
 * calls it sets up. The engine's native internal calls are not rebuilt, so there are none to bind.
 */
namespace UnityEngineProxy
{
    public static class InternalCalls
    {
        public static void SetupDelegates()
        {
        }

        /// <summary>
        /// This runtime calls native code through platform invoke.
        /// </summary>
        public static bool IsPlatformInvokeSupported()
        {
            return true;
        }
    }
}
