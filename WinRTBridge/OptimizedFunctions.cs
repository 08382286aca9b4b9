/*
 * Holds the names of six engine per-frame and startup callbacks in a static array.
 */
using BridgeInterface;

namespace WinRTBridge
{
	internal static class OptimizedFunctions
	{
		internal static string[] functionStrings = new string[]
		{
			"Update",
			"LateUpdate",
			"OnGUI",
			"FixedUpdate",
			"Start",
			"Awake"
		};
	}
}
