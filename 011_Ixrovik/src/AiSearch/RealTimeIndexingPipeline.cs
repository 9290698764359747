/*
 * Runs each key through a build step and then an async send step, with concurrency limited by
 * three semaphores. RunAsync reads keys lazily and waits on the in-flight semaphore before
 * starting each item, while ProcessAsync releases that slot when the item ends, which holds back
 * reading of the source. Inside ProcessAsync the CPU slot is held only during build and the
 * network slot only during send. A shared Counters instance gathers peak concurrency, summed stage
 * time and completion counts, which become PipelineStats after every item has finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrovik.AiSearch
{
    /// <summary>
    /// Stats reported after a real-time pipeline run.
    /// </summary>
    public sealed class PipelineStats
    {
        /// <summary>
        /// Peaks are the highest number of items seen in each stage at the same moment.
        /// </summary>
        public int PeakBuilding { get; internal set; }
        public int PeakSending { get; internal set; }
        /// <summary>
        /// Times are summed across items, so with overlapping work they can exceed the run's
        /// wall-clock time.
        /// </summary>
        public long BuildMilliseconds { get; internal set; }
        public long SendMilliseconds { get; internal set; }
        /// <summary>
        /// Completed includes items whose build returned null and so skipped the send stage.
        /// </summary>
        public int Completed { get; internal set; }
        public int Failed { get; internal set; }
    }

    /// <summary>
    /// Two-stage pipeline for the real-time indexer: a CPU-bound build stage
    /// (<paramref name="build"/>, e.g. enrichments + embedding text) followed by a
    /// network-bound stage (<paramref name="send"/>, the provider embedding call).
    /// Each stage has its own semaphore, so build never blocks on a slow (or hung)
    /// embedding request, and the network stage never over-fires ahead of what the
    /// provider can answer. A single semaphore bounds the total number of items held
    /// in flight, so unprocessed items stay in their source sequence
    /// rather than being loaded into memory.
    /// </summary>
    public static class RealTimeIndexingPipeline
    {
        /// <summary>
        /// Exceptions from build or send never escape; they raise Failed and go to onFailure, which
        /// may be null. A null keys sequence runs nothing and returns zero stats.
        /// </summary>
        public static async Task<PipelineStats> RunAsync<TKey, TBuilt>(
            IEnumerable<TKey> keys,
            int cpuSlots,
            int networkSlots,
            int maxInFlight,
            Func<TKey, TBuilt> build,
            Func<TKey, TBuilt, Task> send,
            Action<TKey, Exception> onFailure)
            where TBuilt : class
        {
            if (build == null) throw new ArgumentNullException(nameof(build));
            if (send == null) throw new ArgumentNullException(nameof(send));

            cpuSlots = Math.Max(1, cpuSlots);
            networkSlots = Math.Max(1, networkSlots);
            // maxInFlight is raised to at least cpuSlots so the build stage can fill every slot;
            // cpuSlots 4 with maxInFlight 2 becomes 4.
            maxInFlight = Math.Max(cpuSlots, maxInFlight);

            var counters = new Counters();
            // The semaphores are disposed only after Task.WhenAll, because every item task
            // releases them in its finally blocks.
            using (var inFlight = new SemaphoreSlim(maxInFlight))
            using (var cpu = new SemaphoreSlim(cpuSlots))
            using (var network = new SemaphoreSlim(networkSlots))
            {
                var tasks = new List<Task>();
                foreach (var key in keys ?? Array.Empty<TKey>())
                {
                    // Once maxInFlight items are outstanding, enumeration pauses here until one
                    // finishes and releases its slot.
                    await inFlight.WaitAsync().ConfigureAwait(false);
                    tasks.Add(ProcessAsync(key, inFlight, cpu, network, build, send, onFailure, counters));
                }

                await Task.WhenAll(tasks).ConfigureAwait(false);
            }

            return new PipelineStats
            {
                PeakBuilding = counters.PeakBuilding,
                PeakSending = counters.PeakSending,
                BuildMilliseconds = Interlocked.Read(ref counters.BuildTicks) / TimeSpan.TicksPerMillisecond,
                SendMilliseconds = Interlocked.Read(ref counters.SendTicks) / TimeSpan.TicksPerMillisecond,
                Completed = counters.Completed,
                Failed = counters.Failed
            };
        }

        private static async Task ProcessAsync<TKey, TBuilt>(
            TKey key,
            SemaphoreSlim inFlight,
            SemaphoreSlim cpu,
            SemaphoreSlim network,
            Func<TKey, TBuilt> build,
            Func<TKey, TBuilt, Task> send,
            Action<TKey, Exception> onFailure,
            Counters counters)
            where TBuilt : class
        {
            try
            {
                await cpu.WaitAsync().ConfigureAwait(false);
                counters.EnterBuilding();
                var buildWatch = Stopwatch.StartNew();
                TBuilt built;
                try
                {
                    // Task.Run moves the synchronous build off the calling context so the
                    // enumeration loop can keep admitting keys.
                    built = await Task.Run(() => build(key)).ConfigureAwait(false);
                }
                finally
                {
                    // The finally block records time and frees the CPU slot even when build
                    // throws, before the item waits for a network slot.
                    Interlocked.Add(ref counters.BuildTicks, buildWatch.Elapsed.Ticks);
                    counters.LeaveBuilding();
                    cpu.Release();
                }

                // A null result means there is nothing to send; the item still counts as
                // completed.
                if (built != null)
                {
                    // While waiting here the item still holds its in-flight slot, which bounds how
                    // many built results queue for the network.
                    await network.WaitAsync().ConfigureAwait(false);
                    counters.EnterSending();
                    var sendWatch = Stopwatch.StartNew();
                    try
                    {
                        await send(key, built).ConfigureAwait(false);
                    }
                    finally
                    {
                        Interlocked.Add(ref counters.SendTicks, sendWatch.Elapsed.Ticks);
                        counters.LeaveSending();
                        network.Release();
                    }
                }

                Interlocked.Increment(ref counters.Completed);
            }
            catch (Exception ex)
            {
                // Counts a failure in either stage; exceptions thrown by onFailure itself are
                // swallowed so the item still releases its slot.
                Interlocked.Increment(ref counters.Failed);
                try
                {
                    onFailure?.Invoke(key, ex);
                }
                catch
                {
                    // Never let the failure callback take down the worker loop.
                }
            }
            finally
            {
                // Runs on every path, which lets the RunAsync loop admit the next key.
                inFlight.Release();
            }
        }

        /// <summary>
        /// Totals are public fields so Interlocked can take them by ref; the live stage counts stay
        /// private behind Enter/Leave.
        /// </summary>
        private sealed class Counters
        {
            public long BuildTicks;
            public long SendTicks;
            public int Completed;
            public int Failed;
            private int _building;
            private int _sending;
            private int _peakBuilding;
            private int _peakSending;

            public int PeakBuilding => Volatile.Read(ref _peakBuilding);
            public int PeakSending => Volatile.Read(ref _peakSending);

            public void EnterBuilding() => RaisePeak(ref _peakBuilding, Interlocked.Increment(ref _building));
            public void LeaveBuilding() => Interlocked.Decrement(ref _building);

            public void EnterSending() => RaisePeak(ref _peakSending, Interlocked.Increment(ref _sending));
            public void LeaveSending() => Interlocked.Decrement(ref _sending);

            /// <summary>
            /// Compare-and-swap loop that only ever raises the peak. With peak 3 and value 5 it
            /// swaps in 5; if another thread wrote 6 first, the reread shows 6, 5 is not greater,
            /// and the loop ends.
            /// </summary>
            private static void RaisePeak(ref int peak, int value)
            {
                int observed;
                while (value > (observed = Volatile.Read(ref peak)))
                {
                    if (Interlocked.CompareExchange(ref peak, value, observed) == observed)
                    {
                        break;
                    }
                }
            }
        }
    }
}
