/*
 * Runs an action on every array element, using one thread per processor core. Each thread keeps
 * claiming the next unprocessed index from a shared counter until none remain, and both methods
 * block until all threads finish.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Unity.IL2CPP.Building
{
    internal static class ParallelFor
    {
        public static void Run<D>(D[] data, Action<D> action)
        {
            int nextJobToTake = 0;

            var threads = new List<Thread>();
            for (int i = 0; i < Environment.ProcessorCount; ++i)
            {
                threads.Add(new Thread(delegate(object o)
                    {
                        while (true)
                        {
                            // Interlocked.Increment returns the new value, so subtracting one
                            // gives each thread a distinct index starting at 0; with an empty
                            // array, every thread exits on its first pass.
                            int myJobToTake = Interlocked.Increment(ref nextJobToTake) - 1;

                            if (myJobToTake >= data.Length)
                                return; // Nothing more to do.

                            action(data[myJobToTake]);
                        }
                    }));
            }

            foreach (var thread in threads)
                thread.Start();

            foreach (var thread in threads)
                thread.Join();
        }

        public static IEnumerable<T> RunWithResult<D, T>(D[] data, Func<D, T> action)
        {
            int nextJobToTake = 0;

            T[] results = new T[data.Length];

            var threads = new List<Thread>();
            for (int i = 0; i < Environment.ProcessorCount; ++i)
            {
                threads.Add(new Thread(delegate(object o)
                    {
                        while (true)
                        {
                            int myJobToTake = Interlocked.Increment(ref nextJobToTake) - 1;

                            if (myJobToTake >= data.Length)
                                return; // Nothing more to do.

                            var result = action(data[myJobToTake]);

                            lock (results)
                            {
                                // Storing the result at the claimed index keeps results in input
                                // order, whichever thread finishes first.
                                results[myJobToTake] = result;
                            }
                        }
                    }));
            }

            foreach (var thread in threads)
                thread.Start();

            foreach (var thread in threads)
                thread.Join();

            // Returned only after every thread has joined, so every slot has been written.
            return results;
        }
    }
}
