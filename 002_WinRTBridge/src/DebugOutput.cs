/*
 * Sends the engine's log messages to the debugger output through Debug.WriteLine.
 */
using System.Diagnostics;

namespace WinRTBridge
{
    internal class DebugOutput : BridgeInterface.IDebugOutput
    {
        public void Log(string message)
        {
            Debug.WriteLine(message);
        }
    }
}
