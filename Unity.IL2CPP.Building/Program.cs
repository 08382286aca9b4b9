/*
 * The start: builds a folder of generated sources with the named builder ("native" picks the
 * host's) into an output file, and reports why when the build fails.
 */
using System;
using NiceIO;

namespace Unity.IL2CPP.Building
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: UnityIL2CPPBuilding <builder: native, Gcc, Clang, Emscripten, MsvcDesktop, MsvcWinRt> <generated sources folder> <output file>");
                return 2;
            }

            try
            {
                IL2CPPOutputBuilder.BuilderFor(args[0]).Build(args[2], new NPath(args[1]));
            }
            catch (BuilderFailedException e)
            {
                Console.Error.WriteLine("Build failed: " + e.Message);
                return 1;
            }
            Console.WriteLine("Built " + args[2]);
            return 0;
        }
    }
}
