/*
 * Times named sections of a build: each section measures from its start until it is disposed and
 * writes its name, details and duration to the trace listeners.
 */
using System;
using System.Diagnostics;

namespace Unity.TinyProfiling
{
    public static class TinyProfiler
    {
        public static IDisposable Section(string name, string details = "")
        {
            return new TimedSection(name, details);
        }

        private class TimedSection : IDisposable
        {
            private readonly string _name;
            private readonly string _details;
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

            public TimedSection(string name, string details)
            {
                _name = name;
                _details = details;
            }

            public void Dispose()
            {
                Trace.WriteLine(string.Format("{0} {1}: {2} ms", _name, _details, _stopwatch.ElapsedMilliseconds));
            }
        }
    }
}
