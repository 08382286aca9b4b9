using System;

namespace BooUpdater {
    internal static class Program {
        // Prints each class name given as an argument, or read one per line from standard input, in dotted form.
        public static void Main(string[] args) {
            if (args.Length > 0) {
                foreach (string name in args) Console.WriteLine(name.NormalizeInnerClassName());
                return;
            }
            for (string line; (line = Console.ReadLine()) != null;) Console.WriteLine(line.NormalizeInnerClassName());
        }
    }
}
