/*
 * Runs an external tool: starts the process with the given arguments and environment variables,
 * captures its standard output and error, and reports the exit code and how long it ran.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Unity.IL2CPP.Common
{
    public static class Shell
    {
        public class ExecuteArgs
        {
            public string Executable;
            public string Arguments;
            public Dictionary<string, string> EnvVars;
        }

        public class ExecuteResult
        {
            public string StdOut;
            public string StdErr;
            public int ExitCode;
            public TimeSpan Duration;
        }

        public static ExecuteResult Execute(ExecuteArgs executeArgs)
        {
            // UseShellExecute must be false for the output streams to be redirected.
            var startInfo = new ProcessStartInfo(executeArgs.Executable, executeArgs.Arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // With null EnvVars the child simply inherits the environment; otherwise each entry
            // adds a variable or overrides the inherited one.
            if (executeArgs.EnvVars != null)
            {
                foreach (var envVar in executeArgs.EnvVars)
                    startInfo.Environment[envVar.Key] = envVar.Value;
            }

            var stopwatch = Stopwatch.StartNew();
            using (var process = Process.Start(startInfo))
            {
                // Reading stderr asynchronously while stdout is read means a child that fills the
                // stderr pipe cannot stall the stdout read.
                var stdErr = process.StandardError.ReadToEndAsync();
                var stdOut = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Duration covers the time from starting the process to its exit, including
                // reading its output.
                return new ExecuteResult { StdOut = stdOut, StdErr = stdErr.Result, ExitCode = process.ExitCode, Duration = stopwatch.Elapsed };
            }
        }
    }
}
