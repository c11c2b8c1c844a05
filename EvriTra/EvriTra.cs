/*
 * Turns PresentMon frame-time captures into FPS statistics, compares two such captures, records a
 * new capture of a chosen running window process, and picks a tuning profile and FPS cap from a
 * recent capture. Benchmark.Read parses a CSV into a BenchmarkResult. Capture.Run produces such a
 * CSV by starting the PresentMon.exe beside the program, after checking its digest against
 * ToolHash. Compare and AutoTune.Decide read fields that Read leaves unset (context, client path,
 * config hash, capture time, load), so callers fill those in first. Change, Plan and Backup are
 * data holders carrying lists of key changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
namespace EvriTra
{
    public sealed class BenchmarkResult
    {
        /// <summary>
        /// Average and Low are FPS values derived from mean frame times. P95 and P99 are frame
        /// times in milliseconds. Seconds is the summed frame time of the counted frames, not
        /// wall-clock time.
        /// </summary>
        public double Average, Low, Seconds, P95, P99;
        /// <summary>
        /// Count of counted frames longer than 50 ms.
        /// </summary>
        public int Hitches;
        /// <summary>
        /// Worst frame time in ms for each bucket of consecutive frames, with at most about 180
        /// entries.
        /// </summary>
        public double[] Timeline;
        /// <summary>
        /// Read leaves Context, CapturedUtc, ConfigHash, Load and ClientPath unset. Compare
        /// requires equal Context strings, and Decide checks CapturedUtc, ConfigHash, ClientPath
        /// and Load.
        /// </summary>
        public string Context;
        public DateTime CapturedUtc;
        public string ConfigHash;
        public LoadSummary Load;
        /// <summary>
        /// Frames counts the valid frame times used in the statistics. Skipped counts rows whose
        /// metric was unparsable, non-finite or not positive, across all streams, including streams
        /// later dropped.
        /// </summary>
        public int Frames, Skipped;
        public string Metric;
        public string App;
        public string ClientPath;
        public string StreamNote;
        /// <summary>
        /// Multi-line summary; StreamNote and the Load description are appended only when present.
        /// </summary>
        public override string ToString()
        {
            return "Average: " + Average.ToString("0.0") + " FPS\n" +
                   "1% low: " + Low.ToString("0.0") + " FPS\n" +
                   "P95 / P99 frame time: " + P95.ToString("0.0") + " / " + P99.ToString("0.0") + " ms\n" +
                   "Frames > 50 ms: " + Hitches + "\n" +
                   Frames + " frames / " + Seconds.ToString("0.0") + " seconds\n" +
                   "Metric: " + Metric + "\n" +
                   "Application: " + App + "\n" +
                   "Skipped invalid/empty rows: " + Skipped +
                   (StreamNote == null ? "" : "\n" + StreamNote) +
                   (Load == null ? "" : "\n\n" + Load.Describe());
        }
    }

    public static class Benchmark
    {
        /// <summary>
        /// Reads a PresentMon CSV and derives FPS statistics, reporting every failure as
        /// IOException. All rows must share one Application/ProcessID pair. Several swapchains of
        /// that process are allowed only with selectDominant, in which case the stream holding at
        /// least 90% of valid frames is used alone. A nonzero expectedPid rejects any row whose
        /// ProcessID text differs from it.
        /// </summary>
        public static BenchmarkResult Read(string path, bool selectDominant = false, int expectedPid = 0)
        {
            // The size cap of 25 MiB is checked before any parsing.
            if (new FileInfo(path).Length > 25L * 1024 * 1024) throw new IOException("CSV maksimal 25 MB. Rekam satu game selama 60–90 detik.");
            string[] header;
            int metricColumn;
            int appColumn;
            int pidColumn;
            int swapColumn;
            var values = new List<double>();
            var streams = new HashSet<string>();
            var byStream = new Dictionary<string, List<double>>();
            var applications = new HashSet<string>();
            int skipped = 0;
            int rows = 0;
            string application = "";
            using (var parser = new TextFieldParser(path))
            {
                parser.TextFieldType = FieldType.Delimited;
                parser.SetDelimiters(",");
                parser.HasFieldsEnclosedInQuotes = true;
                header = parser.ReadFields();
                if (header == null) throw new IOException("CSV kosong.");
                // Header names are trimmed and a leading byte order mark is removed, so exact-name
                // lookups still succeed on files written with a BOM.
                header = header.Select(h => h.Trim().TrimStart('\uFEFF')).ToArray();
                // Prefer the presented-frame cadence. CPUFrameTime is only a compatibility fallback.
                metricColumn = Array.FindIndex(header, h => h.Equals("MsBetweenPresents", StringComparison.OrdinalIgnoreCase));
                if (metricColumn < 0) metricColumn = Array.FindIndex(header, h => h.Equals("CPUFrameTime", StringComparison.OrdinalIgnoreCase));
                if (metricColumn < 0) throw new IOException("CSV harus memiliki kolom MsBetweenPresents atau CPUFrameTime dari PresentMon.");
                appColumn = Array.FindIndex(header, h => h.Equals("Application", StringComparison.OrdinalIgnoreCase));
                pidColumn = Array.FindIndex(header, h => h.Equals("ProcessID", StringComparison.OrdinalIgnoreCase));
                swapColumn = Array.FindIndex(header, h => h.Equals("SwapChainAddress", StringComparison.OrdinalIgnoreCase));
                // These three columns identify a stream; without them, frames from different
                // processes or swapchains could not be told apart.
                if (appColumn < 0 || pidColumn < 0 || swapColumn < 0)
                    throw new IOException("CSV harus memuat Application, ProcessID, dan SwapChainAddress agar capture tidak tercampur.");
                while (!parser.EndOfData)
                {
                    var f = parser.ReadFields();
                    if (f == null) continue;
                    // Every row must have exactly as many fields as the header, which also keeps
                    // the column indexes in range.
                    if (f.Length != header.Length) throw new IOException("Jumlah kolom CSV tidak konsisten.");
                    // rows counts data rows, including skipped ones, and aborts on the
                    // 1,000,001st.
                    if (++rows > 1000000) throw new IOException("Terlalu banyak frame.");
                    if (expectedPid != 0 && f[pidColumn] != expectedPid.ToString(CultureInfo.InvariantCulture))
                        throw new IOException("Capture tidak cocok dengan PID game terpilih.");
                    // The key is application plus PID, so two processes running the same
                    // executable still count as different applications.
                    applications.Add(f[appColumn] + "|" + f[pidColumn]);
                    string stream = f[appColumn] + "|" + f[pidColumn] + "|" + f[swapColumn];
                    streams.Add(stream);
                    // A second application/PID always aborts. A second swapchain of the same
                    // process aborts only when selectDominant is false.
                    if (applications.Count > 1 || (!selectDominant && streams.Count > 1))
                        throw new IOException("Capture berisi beberapa proses/swapchain. Ekspor satu game dan satu swapchain agar FPS tidak tercampur.");
                    // Only the file name is kept, so the App comparison in Compare ignores the
                    // directory.
                    application = Path.GetFileName(f[appColumn]);
                    double v;
                    // A row with an unparsable, NaN, infinite, zero or negative frame time is
                    // counted as skipped rather than failing the read.
                    if (!double.TryParse(f[metricColumn], NumberStyles.Float, CultureInfo.InvariantCulture, out v) || double.IsNaN(v) || double.IsInfinity(v) || v <= 0) { skipped++; continue; }
                    values.Add(v);
                    if (!byStream.ContainsKey(stream)) byStream[stream] = new List<double>();
                    byStream[stream].Add(v);
                }
                string note = null;
                // Dominance is judged against all valid frames. For example, with 1000 valid
                // frames, a largest stream of 920 passes (920 ≥ 900) and 80 frames are dropped; a
                // largest stream of 850 throws.
                if (selectDominant && byStream.Count > 1)
                {
                    var main = byStream.OrderByDescending(x => x.Value.Count).First();
                    if (main.Value.Count < values.Count * 0.9)
                        throw new IOException("Beberapa swapchain aktif tanpa satu yang dominan. FPS tidak digabung. Tutup overlay/video di game, lalu rekam ulang atau impor satu stream.");
                    int ignored = values.Count - main.Value.Count;
                    values = main.Value;
                    note = "Swapchain utama dipilih (≥90% frame valid). " + ignored + " frame dari stream lain tidak dihitung.";
                }
            // Duration is the sum of frame times in ms, capped at 24 hours.
            double durationMs = values.Sum(v => v);
            if (double.IsInfinity(durationMs) || durationMs > 24.0 * 3600.0 * 1000.0) throw new IOException("Durasi CSV tidak masuk akal untuk benchmark (maksimal 24 jam). Periksa format atau rekam ulang.");
            // The minimums are 100 frames and 1000 ms of summed frame time.
            if (values.Count < 100 || durationMs < 1000) throw new IOException("Capture terlalu pendek. Gunakan setidaknya 100 frame dan 1 detik; disarankan 60–90 detik.");
            var sorted = values.OrderBy(x => x).ToArray();
            // The bucket size keeps the timeline to at most about 180 points. For example, 10,000
            // frames give n = ceil(55.6) = 56 and 179 buckets, each holding the largest frame time
            // among its frames.
            int n = Math.Max(1, (int)Math.Ceiling(values.Count / 180.0));
            var timeline = new List<double>();
            int index = 0;
            while (index < values.Count)
            {
                double max = 0;
                for (int j = index; j < Math.Min(index + n, values.Count); j++) max = Math.Max(max, values[j]);
                timeline.Add(max);
                index += n;
            }
                // Average FPS is 1000 over the mean frame time. The 1% low is 1000 over the mean
                // of the slowest ceil(1%) of frames, for example the 10 longest of 1000. P95 and
                // P99 use the nearest-rank index ceil(N·p)−1 in ascending order, for example index
                // 949 of 1000 for P95.
                return new BenchmarkResult {
                    Average = 1000 / values.Average(),
                    Low = 1000 / values.OrderByDescending(x => x).Take((int)Math.Ceiling(values.Count * .01)).Average(),
                    Seconds = values.Sum() / 1000,
                    Frames = values.Count,
                    Metric = header[metricColumn],
                    App = application,
                    Skipped = skipped,
                    StreamNote = note,
                    P95 = sorted[(int)Math.Ceiling(sorted.Length * .95) - 1],
                    P99 = sorted[(int)Math.Ceiling(sorted.Length * .99) - 1],
                    Hitches = values.Count(x => x > 50),
                    Timeline = timeline.ToArray()
                };
            }
        }
        /// <summary>
        /// Returns a verdict text plus the percentage changes in Average and 1% low. Captures of
        /// different applications, metrics or (when both are known) client paths get only a refusal
        /// message. So do captures with unequal Context strings; that comparison is ordinal, so
        /// null and an empty string differ.
        /// </summary>
        public static string Compare(BenchmarkResult before, BenchmarkResult after)
        {
            if (!String.Equals(before.App, after.App, StringComparison.OrdinalIgnoreCase) || before.Metric != after.Metric || (before.ClientPath != null && after.ClientPath != null && !Lifecycle.EqualPath(before.ClientPath, after.ClientPath)))
                return "Capture berbeda aplikasi, instalasi, atau metrik. Jangan bandingkan hasil ini.";
            if (before.Context != after.Context)
                return "Kondisi tes berbeda. Samakan scene, resolusi, dan frame generation lalu rekam ulang.";
            // This text remains when the captures are adequate but Context is blank. With a
            // context, Improved needs both deltas above +5%. Otherwise any delta below −5% gives
            // regression, so +10% average with −6% low counts as regression. Everything else is
            // similar.
            string verdict = "Unverified conditions · isi Test conditions saat merekam untuk memberi konteks hasil.";
            // Relative change in percent; before 60 FPS and after 66 FPS gives +10.0.
            double deltaAverage = (after.Average / before.Average - 1) * 100, deltaLow = (after.Low / before.Low - 1) * 100;
            // The result is inconclusive when either capture is under 30 s, when the shorter is
            // under 80% of the longer (40 s vs 60 s gives 0.67), or when skipped rows exceed 1% of
            // frames. The percentages are still printed.
            if (before.Seconds < 30 || after.Seconds < 30 || Math.Min(before.Seconds, after.Seconds) / Math.Max(before.Seconds, after.Seconds) < .8 || before.Skipped > before.Frames * .01 || after.Skipped > after.Frames * .01)
                verdict = "Inconclusive · capture pendek, durasi tidak sebanding, atau terlalu banyak baris invalid. Ulangi 60–90 detik.";
            else if (!String.IsNullOrWhiteSpace(before.Context)) verdict = deltaAverage > 5 && deltaLow > 5 ? "Improved in this run · ulangi tes untuk memastikan hasilnya konsisten." : deltaAverage < -5 || deltaLow < -5 ? "Regression / mixed result · periksa 1% low dan coba Undo last apply untuk membandingkan kembali." : "Similar / mixed result · perubahan belum konsisten pada Average dan 1% low.";
            // The format prints an explicit sign for positive and negative values and a plain 0.0
            // for zero.
            return verdict + "\n\nAverage FPS: " + deltaAverage.ToString("+0.0;-0.0;0.0") +
                   "%\n1% low: " + deltaLow.ToString("+0.0;-0.0;0.0") +
                   "%\n\nPerbandingan capture, bukan bukti bahwa tool menyebabkan perubahan. Test conditions diisi pemain, bukan diverifikasi game. Gunakan rute, durasi, jumlah pemain, dan kondisi yang serupa. Loading/menu yang ikut terekam dapat menurunkan hasil.";
        }
    }

    /// <summary>
    /// Identifies a process by PID, start time in UTC ticks and executable path, so a reused PID is
    /// detected when the start time or path differs.
    /// </summary>
    public sealed class CaptureTarget
    {
        public int Pid;
        public long Started;
        public string Path;
        public override string ToString() { return System.IO.Path.GetFileName(Path) + " · PID " + Pid; }
    }

    public static class Capture
    {
        /// <summary>
        /// Expected Config.Digest value of PresentMon.exe; VerifyTool compares against it ignoring
        /// case.
        /// </summary>
        public const string ToolHash = "B2A706BC6AD475749E3B7E3409263AA1E6906D45BDCF993F6DBC0F660188F1AF";
        /// <summary>
        /// Lists processes with a main window, excluding this process and executables under the
        /// Windows folder, sorted by file name and then PID. Processes whose path or start time
        /// cannot be read are dropped by the empty catch.
        /// </summary>
        public static List<CaptureTarget> Targets()
        {
            var result = new List<CaptureTarget>();
            int own;
            using (var current = Process.GetCurrentProcess()) own = current.Id;
            // The trailing separator makes the prefix test match only paths inside the Windows
            // folder, not sibling folders whose names merely start the same way.
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + Path.DirectorySeparatorChar;
            foreach (var process in Process.GetProcesses())
            using (process)
            {
                try
                {
                    if (process.Id == own || process.MainWindowHandle == IntPtr.Zero) continue;
                    string path = Lifecycle.ProcessPath(process);
                    if (!path.StartsWith(windows, StringComparison.OrdinalIgnoreCase)) result.Add(new CaptureTarget { Pid = process.Id, Started = process.StartTime.ToUniversalTime().Ticks, Path = path });
                }
                catch { }
            }
            return result.OrderBy(x => Path.GetFileName(x.Path)).ThenBy(x => x.Pid).ToList();
        }

        /// <summary>
        /// Throws IOException unless the PID is still running with the same UTC start time and
        /// path. Process.GetProcessById throws ArgumentException when no process has that PID, and
        /// that exception passes through unchanged.
        /// </summary>
        public static void ValidateTarget(CaptureTarget target)
        {
            if (target == null) throw new IOException("Pilih game yang sedang berjalan.");
            using (var process = Process.GetProcessById(target.Pid))
            if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != target.Started || !Lifecycle.EqualPath(Lifecycle.ProcessPath(process), target.Path))
                throw new IOException("Proses berubah. Klik Refresh games dan pilih ulang.");
        }

        /// <summary>
        /// Builds the PresentMon command line and accepts only 30, 60 or 90 second lengths. The 5 s
        /// delay matches the warm-up counted in Run. The tool ends itself after the timed window or
        /// when the target exits.
        /// </summary>
        public static string Arguments(int pid, int seconds, string file, string session)
        {
            // The file is wrapped in quotes, so it cannot contain one. The session name goes
            // unquoted into this command and the stop command, so it is limited to the Evsabex-
            // prefix plus letters, digits and hyphens.
            if (pid <= 0 || !new[] { 30, 60, 90 }.Contains(seconds) || String.IsNullOrEmpty(file) || file.IndexOf('"') >= 0 || String.IsNullOrEmpty(session) || !session.StartsWith("Evsabex-") || session.Any(c => !Char.IsLetterOrDigit(c) && c != '-'))
                throw new IOException("Parameter capture tidak valid.");
            return "--process_id " + pid + " --output_file \"" + file + "\" --session_name " + session +
                   " --delay 5 --timed " + seconds + " --terminate_after_timed --terminate_on_proc_exit --no_console_stats --no_track_input --v1_metrics";
        }

        /// <summary>
        /// Returns the path of PresentMon.exe in the application base directory.
        /// Lifecycle.LocalFile runs on that path first, and the method throws unless the file's
        /// digest matches ToolHash.
        /// </summary>
        public static string VerifyTool()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PresentMon.exe");
            Lifecycle.LocalFile(path, ".exe");
            if (!Config.Digest(File.ReadAllBytes(path)).Equals(ToolHash, StringComparison.OrdinalIgnoreCase))
                throw new IOException("PresentMon tidak cocok dengan paket. Instal ulang EVSABEX dari installer resmi komunitas.");
            return path;
        }

        /// <summary>
        /// Records one capture of the target and returns the CSV path. The target is revalidated
        /// and the tool verified first. The session name and file come from a fresh GUID, whose "N"
        /// form is letters and digits only and so passes the Arguments check. Cancellation or a
        /// timeout leaves through OperationCanceledException after the finally block tries to stop
        /// the session.
        /// </summary>
        public static async Task<string> Run(CaptureTarget target, int seconds, bool elevated, CancellationToken cancel, IProgress<string> progress)
        {
            ValidateTarget(target);
            string tool = VerifyTool();
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvriTra", "Captures");
            Directory.CreateDirectory(root);
            string session = "Evsabex-" + Guid.NewGuid().ToString("N"), file = Path.Combine(root, session + ".csv");
            // Elevated runs go through the shell with the runas verb, which raises the Windows
            // elevation prompt; non-elevated runs start directly with no window.
            var startInfo = new ProcessStartInfo { FileName = tool, Arguments = Arguments(target.Pid, seconds, file, session), WorkingDirectory = root, UseShellExecute = elevated, CreateNoWindow = !elevated, WindowStyle = ProcessWindowStyle.Hidden };
            if (elevated) startInfo.Verb = "runas";
            using (var process = Process.Start(startInfo))
            {
                var watch = Stopwatch.StartNew();
                bool stopped = false;
                try
                {
                    // 5s warm-up plus the selected length and PresentMon's shutdown window.
                    while (!cancel.IsCancellationRequested && watch.Elapsed.TotalSeconds <= seconds + 25 && !process.HasExited)
                    {
                        // The countdown includes the 5 s delay. With 60 s selected, remaining
                        // starts at 65 and the loop gives up at 85 s elapsed.
                        int remaining = Math.Max(0, seconds + 5 - (int)watch.Elapsed.TotalSeconds);
                        progress.Report(watch.Elapsed.TotalSeconds < 5 ? "Capture mulai dalam " + Math.Max(1, 5 - (int)watch.Elapsed.TotalSeconds) + " detik. Kembali ke game." : "Recording · " + remaining + " detik tersisa. Mainkan rute pengujian yang sama.");
                        // The delay ignores the token, so cancellation is noticed only at the next
                        // check, up to about half a second later.
                        await Task.Delay(500);
                    }
                    if (!process.HasExited) stopped = true;
                    if (stopped) throw new OperationCanceledException("Capture dibatalkan atau melewati batas waktu.");
                    // Exit code 6 gets its own message about ETW access; any other nonzero code is
                    // reported with its number.
                    if (process.ExitCode != 0) throw new IOException(process.ExitCode == 6 ? "Windows menolak akses perekaman ETW. Centang Administrator capture lalu klik Record lagi; Windows akan meminta izin. Setting game tidak berubah." : "Capture gagal (kode " + process.ExitCode + "). Pastikan proses game masih berjalan. Jika izin Windows terbatas, gunakan Administrator capture. CSV import tetap tersedia.");
                    if (!File.Exists(file) || new FileInfo(file).Length == 0) throw new IOException("Tidak ada frame terekam. Pastikan game berjalan dan pilih proses yang merender game.");
                    try { ValidateTarget(target); } catch (ArgumentException) { } // PID may have exited just after completion.
                    return file;
                }
                finally
                {
                    // Reached only after cancellation or timeout. The stop command targets the
                    // same session name and waits up to 5 s. The capture process is then killed
                    // only if it was not started elevated.
                    if (stopped && !process.HasExited)
                    {
                        try
                        {
                            var stopInfo = new ProcessStartInfo(tool, "--session_name " + session + " --terminate_existing_session") { UseShellExecute = elevated, CreateNoWindow = !elevated, WindowStyle = ProcessWindowStyle.Hidden };
                            if (elevated) stopInfo.Verb = "runas";
                            using (var stop = Process.Start(stopInfo)) stop.WaitForExit(5000);
                        }
                        catch { }
                        if (!process.HasExited && !elevated) { try { process.Kill(); } catch { } }
                    }
                }
            }
        }
    }

    /// <summary>
    /// One key change with its old and new value and a reason; Plan and Backup each hold a list of
    /// these.
    /// </summary>
    public sealed class Change
    {
        public string Key { get; set; }
        public string Before { get; set; }
        public string After { get; set; }
        public string Reason { get; set; }
    }

    /// <summary>
    /// Holds a path and hash, the original and resulting bytes, the changes made and the skipped
    /// entries.
    /// </summary>
    public sealed class Plan
    {
        public string Path, Hash;
        public byte[] Original, Result;
        public List<Change> Changes = new List<Change>();
        public List<string> Skipped = new List<string>();
    }

    /// <summary>
    /// Records a path, hashes before and after, creation and state text, and the list of changes.
    /// </summary>
    public sealed class Backup
    {
        public string Path { get; set; }
        public string BeforeHash { get; set; }
        public string AfterHash { get; set; }
        public string Created { get; set; }
        public string State { get; set; }
        public List<Change> Changes { get; set; }
    }

    /// <summary>
    /// Result of AutoTune.Decide; Measured is set only when a valid baseline capture drove the
    /// choice.
    /// </summary>
    public sealed class AutoDecision
    {
        public string Profile;
        public string Explanation;
        public int Fps;
        public bool PreserveScale;
        public bool Measured;
        public override string ToString()
        {
            return Profile + " / " + Fps + " FPS cap\n" + Explanation;
        }
    }

    public static class AutoTune
    {
        /// <summary>
        /// Starts from the profile and FPS of Recommend.Build and refines them only when the
        /// baseline is valid. The Explanation joins all reasons with blank lines.
        /// </summary>
        public static AutoDecision Decide(PcSnapshot pc, GraphicsDevice gpu, string goal, BenchmarkResult baseline, string client, string configHash, DateTime now)
        {
            var fallback = Recommend.Build(pc, gpu, goal);
            var decision = new AutoDecision {
                Profile = fallback.Profile,
                Fps = fallback.Fps,
                PreserveScale = goal == "Keep image quality"
            };
            var reasons = new List<string>();
            // A valid baseline needs the same client path and a non-empty config hash equal to the
            // current one. It must be captured no later than now and at most 20 minutes before it.
            // It needs at least 30 s and 100 frames, skipped rows of at most 1% of all rows, and
            // finite positive Average and Low. For example, 990 frames with 10 skipped gives
            // 10/1000 = 1%, which is still valid.
            bool validBaseline = baseline != null && !String.IsNullOrEmpty(baseline.ClientPath) && Lifecycle.EqualPath(baseline.ClientPath, client) && !String.IsNullOrEmpty(configHash) && baseline.ConfigHash == configHash && baseline.CapturedUtc <= now && now - baseline.CapturedUtc <= TimeSpan.FromMinutes(20) && baseline.Seconds >= 30 && baseline.Frames >= 100 && (double)baseline.Skipped / (baseline.Frames + baseline.Skipped) <= .01 && baseline.Average > 0 && baseline.Low > 0 && !Double.IsInfinity(baseline.Average) && !Double.IsNaN(baseline.Average) && !Double.IsInfinity(baseline.Low) && !Double.IsNaN(baseline.Low);
            if (validBaseline)
            {
                decision.Measured = true;
                // The FPS ceiling is the refresh rate capped at 120, or 60 when the refresh rate
                // is below 30.
                int ceiling = pc.Refresh >= 30 ? Math.Min(pc.Refresh, 120) : 60;
                // Picks the largest standard cap not above the ceiling and 95% of average FPS. For
                // example, 144 Hz and 80 FPS give a ceiling of 120 and a limit of 76, so 60. At 28
                // FPS no cap fits and DefaultIfEmpty yields 30.
                decision.Fps = new[] { 30, 45, 60, 90, 120 }.Where(x => x <= ceiling && x <= baseline.Average * .95).DefaultIfEmpty(30).Max();
                // Below 45 FPS the profile is Low Spec. Otherwise it is High FPS when the average
                // is under 90% of the ceiling (108 at 120) or the 1% low is under 65% of the
                // average; else the fallback profile stays.
                if (baseline.Average < 45) decision.Profile = "Low Spec";
                else if (baseline.Average < ceiling * .9 || baseline.Low < baseline.Average * .65) decision.Profile = "High FPS";
                // The image-quality goal overrides any measured profile choice.
                if (goal == "Keep image quality") decision.Profile = "Balanced";
                reasons.Add("Capture game ini: " + baseline.Average.ToString("0.0") + " FPS average / " + baseline.Low.ToString("0.0") + " FPS 1% low. Cap dipilih dari average dengan ruang 5%; bukan jaminan stabil.");
                if (baseline.Average < 30) reasons.Add("Hasil awal di bawah 30 FPS. Preset lebih ringan akan dicoba; tool belum dapat menjanjikan 30 FPS.");
                var load = baseline.Load;
                // A busy CPU needs at least 10 core samples with a busiest-core average of 85 or
                // more. It forces PreserveScale whatever the goal.
                if (load != null && load.CoreSamples >= 10 && load.BusiestCoreAverage >= 85)
                {
                    decision.PreserveScale = true;
                    reasons.Add("Logical CPU sering sibuk selama tes. Render scale dipertahankan; bayangan dan view distance yang didukung diturunkan. Ini indikasi beban PC, belum bukti bottleneck game.");
                }
                // RAM pressure only adds an explanation; it changes neither the profile nor the
                // cap.
                if (load != null && load.Samples >= 10 && (load.RamPeak >= 90 || load.AvailableRamMinGb < 1))
                {
                    reasons.Add("RAM pressure terukur. Pengaturan grafis mungkin tidak menyelesaikan seluruh stutter; aplikasi lain tidak ditutup tanpa pilihanmu.");
                }
            }
            else reasons.Add("Belum ada capture valid dari game/config ini. Memakai profil awal dari hardware dan tujuan yang dipilih. Record & optimize dapat mengukur sebelum menerapkan.");
            // Also reached when the goal alone set PreserveScale, with or without a baseline.
            if (decision.PreserveScale) reasons.Add("Resolusi internal dipertahankan.");
            reasons.Add("Hanya key yang sudah tersedia di config aktif diubah. Texture, efek penanda serangan, upscaler, dan frame generation tetap mengikuti game.");
            decision.Explanation = String.Join("\n\n", reasons);
            return decision;
        }
    }

}
