/*
 * Switches for the generated code: generic sharing (on unless turned off), the form in which
 * shared generic methods are referenced, and debugger information (off unless turned on).
 */
namespace Unity.IL2CPP
{
    public static class CodeGenOptions
    {
        public static bool EnableGenericSharing = true;
        public static Options.SharedGenericMethodFormat SharedMethodFormat = Options.SharedGenericMethodFormat.Disabled;
        public static bool EnableDebugger;
    }

    public class Options
    {
        /// <summary>
        /// Disabled: a shareable method's entry point is the shared method's _gshared symbol.
        /// Enabled: every method is referenced by its own symbol.
        /// </summary>
        public enum SharedGenericMethodFormat
        {
            Disabled,
            Enabled
        }
    }
}
