/*
 * Quoting and joining of command-line arguments.
 */
using System.Collections.Generic;
using System.Linq;
using NiceIO;

namespace Unity.IL2CPP.Common
{
    /// <summary>
    /// Chooses how InQuotes(NPath) rewrites separators; Native leaves the path text unchanged.
    /// </summary>
    public enum SlashMode
    {
        Native,
        Forward,
        Backward
    }

    public static class Extensions
    {
        /// <summary>
        /// Wraps the value in double quotes as it stands, with no escaping of its contents.
        /// </summary>
        public static string InQuotes(this string value)
        {
            return "\"" + value + "\"";
        }

        /// <summary>
        /// For example, the path a/b with Backward becomes "a\b" including the quotes.
        /// </summary>
        public static string InQuotes(this NPath path, SlashMode slashMode = SlashMode.Native)
        {
            var text = path.ToString();
            if (slashMode == SlashMode.Forward)
                text = text.Replace('\\', '/');
            else if (slashMode == SlashMode.Backward)
                text = text.Replace('/', '\\');
            return text.InQuotes();
        }

        public static IEnumerable<string> InQuotes(this IEnumerable<NPath> paths)
        {
            // Each path is quoted lazily, in Native mode.
            return paths.Select(p => p.InQuotes());
        }

        public static string SeparateWithSpaces(this IEnumerable<string> values)
        {
            // Joins with single spaces; an empty sequence gives an empty string.
            return string.Join(" ", values);
        }
    }
}
