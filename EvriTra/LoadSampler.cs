/*
 * Samples system load in the background and reports its averages and extremes, builds a plain-text
 * diagnostic report, and describes a detected game install. LoadSampler starts its sampling loop
 * on a thread-pool task as soon as it is constructed. Finish cancels that loop and awaits the
 * summary, while Dispose cancels it and releases the token source once the task ends.
 * DiagnosticReport combines a PC snapshot with the before and after benchmark captures and their
 * comparison. GameInstall formats a one-line description, asking GameLibrary whether a config
 * profile applies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace EvriTra
{
    public sealed class LoadSampler : IDisposable
    {
        readonly Task<LoadSummary> task;
        readonly CancellationTokenSource stop = new CancellationTokenSource();

        public LoadSampler()
        {
            task = Task.Run(async () => await Sample());
        }

        async Task<LoadSummary> Sample()
        {
            // AvailableRamMinGb starts at double.MaxValue so the first Math.Min keeps the real
            // reading. If no RAM reading ever succeeds, it is reset to 0 before returning.
            var summary = new LoadSummary { AvailableRamMinGb = double.MaxValue };
            var counters = new List<PerformanceCounter>();
            try
            {
                var ram = Hardware.Ram();
                summary.Samples = 1;
                summary.RamPeak = ram.Load;
                // 1073741824 is 2^30, so bytes become GiB. For example, 8589934592 bytes gives
                // 8.0.
                summary.AvailableRamMinGb = ram.Available / 1073741824.0;
            }
            catch { }
            try
            {
                // The _Total instance is excluded so the maximum reflects one core rather than the
                // overall average. At most 256 instances are taken.
                foreach (var name in new PerformanceCounterCategory("Processor").GetInstanceNames().Where(n => n != "_Total").Take(256))
                {
                    var c = new PerformanceCounter("Processor", "% Processor Time", name, true);
                    counters.Add(c);
                    // The first NextValue on a rate counter only primes it. Meaningful values come
                    // from later calls.
                    c.NextValue();
                }
            }
            catch
            {
                // If any counter fails during setup, all of them are dropped, and only overall CPU
                // from Hardware.Times is recorded.
                foreach (var c in counters) c.Dispose();
                counters.Clear();
            }
            long[] previous = Hardware.Times();
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    // Cancelling stop makes this delay throw OperationCanceledException, which
                    // ends the loop through the outer catch.
                    await Task.Delay(1000, stop.Token);
                    long[] current = Hardware.Times();
                    double? overall = Hardware.Cpu(previous, current);
                    // Each overall CPU sample covers the interval since the previous reading.
                    previous = current;
                    if (overall.HasValue)
                    {
                        summary.CpuAverage += overall.Value;
                        summary.CpuSamples++;
                    }
                    try
                    {
                        if (counters.Count > 0)
                        {
                            // Each core is clamped to 0..100 before the busiest is taken. For
                            // example, readings of 12, 97 and 40 give 97.
                            double busiest = counters.Max(c => Math.Max(0f, Math.Min(100f, c.NextValue())));
                            if (!double.IsNaN(busiest))
                            {
                                summary.BusiestCoreAverage += busiest;
                                summary.CoreSamples++;
                            }
                        }
                    }
                    catch
                    {
                        // A failure mid-run disables per-core sampling for the rest of the run.
                        foreach (var c in counters) c.Dispose();
                        counters.Clear();
                    }
                    try
                    {
                        var ram = Hardware.Ram();
                        summary.Samples++;
                        summary.RamPeak = Math.Max(summary.RamPeak, ram.Load);
                        summary.AvailableRamMinGb = Math.Min(summary.AvailableRamMinGb, ram.Available / 1073741824.0);
                    }
                    catch { }
                }
            }
            catch (OperationCanceledException) { }
            finally { foreach (var c in counters) c.Dispose(); }
            // The running sums become means here. A zero count leaves that average at 0.
            if (summary.CpuSamples > 0) summary.CpuAverage /= summary.CpuSamples;
            if (summary.CoreSamples > 0) summary.BusiestCoreAverage /= summary.CoreSamples;
            if (summary.Samples == 0) summary.AvailableRamMinGb = 0;
            return summary;
        }

        public async Task<LoadSummary> Finish()
        {
            // Cancelling wakes the pending delay, so the task returns promptly with whatever has
            // been gathered.
            stop.Cancel();
            return await task;
        }

        public void Dispose()
        {
            stop.Cancel();
            // The token source is disposed only after the task completes, because the loop still
            // reads stop and its token.
            task.ContinueWith(_ => stop.Dispose());
        }
    }

    public static class DiagnosticReport
    {
        public static string Build(PcSnapshot pc, BenchmarkResult before, BenchmarkResult after)
        {
            // The timestamp uses UTC in the universal sortable "u" format.
            var builder = new StringBuilder("EVSABEX Game Optimizer 0.6.0\nLocal report · " + DateTime.UtcNow.ToString("u") + "\n");
            if (pc != null)
            {
                builder.AppendLine("CPU: " + pc.Cpu + " / " + pc.Cores + " cores\nRAM: " + pc.RamGb.ToString("0.0") + " GB");
                foreach (var gpu in pc.Gpus) builder.AppendLine("GPU: " + gpu);
            }
            foreach (var item in new[] { Tuple.Create("BEFORE", before), Tuple.Create("AFTER", after) })
            {
                builder.AppendLine("\n" + item.Item1);
                // A missing capture prints "No capture". The comparison below is added only when
                // both captures exist.
                if (item.Item2 == null) builder.AppendLine("No capture");
                else builder.AppendLine("Conditions (player entered): " + (item.Item2.Context ?? "not recorded") + "\n" + item.Item2);
            }
            if (before != null && after != null) builder.AppendLine("\nCOMPARISON\n" + Benchmark.Compare(before, after));
            builder.AppendLine("\nConfig contents, full install paths, account names, and process lists are not included. Check your conditions text before sharing. No automatic upload.");
            return builder.ToString();
        }
    }

    public sealed class GameInstall
    {
        public string Game, Client, Config, Launcher, Folder, Source, SteamId;
        public bool Running;
        /// <summary>
        /// Requires a client path and a game that GameLibrary allows to be optimized.
        /// </summary>
        public bool Optimizable { get { return Client != null && GameLibrary.CanOptimize(Game); } }
        public override string ToString()
        {
            // When Folder is null, the directory of the Client path is shown instead.
            return Game + " · " + (Running ? "Running" : "Installed") + " · " + (Optimizable ? "Config profile" : "Detection only") + " · " + (Folder ?? Path.GetDirectoryName(Client));
        }
    }
}
