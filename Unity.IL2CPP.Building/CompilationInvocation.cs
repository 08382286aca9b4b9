/*
 * One compiler run over one source file, and the header hashes that go into its cache key. The
 * hash covers the compiler, the arguments, the environment, the source's path and contents and the
 * hash of the headers its base directory can reach, so a change to any of them gives a new object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NiceIO;
using Unity.IL2CPP.Common;

namespace Unity.IL2CPP.Building
{
    public class CompilationInvocation
    {
        public NPath CompilerExecutable;
        public NPath SourceFile;
        public IEnumerable<string> Arguments;
        public Dictionary<string, string> EnvVars;

        public string Hash(string headerHash)
        {
            var text = new StringBuilder();
            text.AppendLine(CompilerExecutable.ToString());
            foreach (var argument in Arguments)
                text.AppendLine(argument);
            if (EnvVars != null)
            {
                foreach (var envVar in EnvVars.OrderBy(e => e.Key))
                    text.AppendLine(envVar.Key + "=" + envVar.Value);
            }
            text.AppendLine(SourceFile.ToString());
            text.AppendLine(headerHash);
            text.Append(SourceFile.ReadAllText());
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
        }

        /// <summary>
        /// Compiles only (-c, which gcc, clang, emcc and cl all accept) the source file with the
        /// arguments, which by now include the output argument.
        /// </summary>
        public Shell.ExecuteResult Execute()
        {
            return Shell.Execute(new Shell.ExecuteArgs
            {
                Executable = CompilerExecutable.ToString(),
                Arguments = CommandLineArguments(),
                EnvVars = EnvVars
            });
        }

        public string Summary()
        {
            return CompilerExecutable.InQuotes() + " " + CommandLineArguments();
        }

        string CommandLineArguments()
        {
            return new[] { "-c", SourceFile.InQuotes() }.Concat(Arguments).SeparateWithSpaces();
        }
    }

    internal class HeaderHashProvider
    {
        private readonly IL2CPPOutputBuilder _builder;
        private readonly Dictionary<NPath, string> _hashes = new Dictionary<NPath, string>();

        public HeaderHashProvider(IL2CPPOutputBuilder builder)
        {
            _builder = builder;
        }

        /// <summary>
        /// Hashes, for each base directory, the path and contents of every header under the
        /// include paths that its sources see.
        /// </summary>
        public void Initialize(IEnumerable<NPath> baseDirs)
        {
            _hashes.Clear();
            foreach (var baseDir in baseDirs)
            {
                var headers = _builder.IncludePathsForBaseDir(baseDir)
                    .Where(d => Directory.Exists(d.ToString()))
                    .SelectMany(d => d.Files("*.h", true))
                    .Distinct()
                    .OrderBy(h => h.ToString(), StringComparer.Ordinal);

                var text = new StringBuilder();
                foreach (var header in headers)
                    text.AppendLine(header.ToString()).AppendLine(header.ReadAllText());
                _hashes[baseDir] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
            }
        }

        public string HashForAllHeaderFilesReachableByFilesIn(NPath baseDir)
        {
            return _hashes[baseDir];
        }
    }
}
