/*
 * Adds a string extension that rewrites nested type names from runtime notation into dotted source
 * notation.
 */
using System;

using Boo.Lang.Compiler;
using Boo.Lang.Compiler.Ast;
using Boo.Lang.Compiler.Steps;
using Boo.Lang.Compiler.IO;

namespace BooUpdater {
    internal static class StringExtensions {
        public static string NormalizeInnerClassName(this string name) {
            // Replaces every plus, so "A+B+C" becomes "A.B.C"; a null name throws
            // NullReferenceException.
            return name.Replace('+', '.');
        }
    }
}
