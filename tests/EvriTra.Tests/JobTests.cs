/*
 * Exercises each job of EvriTra.exe end to end against files written into a per-test folder. The
 * jobs covered are hardware reports, game discovery, config preview with backup and restore,
 * benchmark import and comparison, capture arguments, recommendations, and auto-tuning with a
 * power plan. Config.Storage is static and several tests set it, so the assembly turns off
 * parallel test runs. Power stands in for the Windows power plan so PowerSession can be driven
 * without touching the machine; RuleTests reuses it.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using EvriTra;
using Xunit;

// Tests share Config.Storage, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One test per job of EvriTra.exe, calling its classes as Program.Main and Studio do. E4 (the
/// window) needs WPF; E7 runs through LifecycleTests.
/// </summary>
public class JobTests
{
    /// <summary>
    /// A power plan that reports what was last set, on mains power unless told otherwise.
    /// </summary>
    public sealed class Power : IPowerControl
    {
        /// <summary>
        /// Starts on the saver plan so that a switch to balanced shows; Set records the last plan
        /// for the test to read back.
        /// </summary>
        public Guid Plan = PowerSession.Saver;
        /// <summary>
        /// Set to false to run as if on battery.
        /// </summary>
        public bool Ac = true;
        public Guid Active() { return Plan; }
        public bool OnAc() { return Ac; }
        public void Set(Guid plan) { Plan = plan; }
    }

    /// <summary>
    /// The window itself needs WPF; its embedded XAML must hold every name Studio looks up, with
    /// that element type.
    /// </summary>
    [Fact]
    public void E4_WindowResourcesHoldEveryControlStudioUses()
    {
        // Maps each XAML element type to the space-separated x:Name values of that type that
        // Studio looks up.
        var names = new System.Collections.Generic.Dictionary<string, string> {
            { "TextBlock", "Status Troubleshooting Guide ApplyInfo ConfigPath ClientFile LauncherFile ClientState RestartInfo HardwareText Load LoadAdvice Consumers BeforeResult AfterResult Comparison ChartScale QuickResult QuickLocation QuickPreview QuickState AutoState AdviceHardware AdviceState AdviceText DriverAdvice CaptureState" },
            { "Button", "PickClient PickLauncher DetectClient LaunchOnly ApplyRestart RestartOnly Browse Apply CopyGuide Scan Before After PresentMon RefreshBackups OpenBackups Restore AutoNow AutoMeasure AutoAfter AutoUndo AutoCancel QuickScan QuickFolder QuickApply QuickRestore RecommendScan UseRecommendation WindowsGraphics GpuSoftware CaptureRefresh CaptureBefore CaptureAfter CaptureCancel ExportReport" },
            { "ComboBox", "Game Profile Fps RestartGame QuickGame QuickProfile QuickFps AdviceGoal CaptureDuration QuickInstalls AdviceGpu CaptureGame" },
            { "CheckBox", "Consent ForceClose AutoPower CaptureAdmin" }, { "TextBox", "Preview AutoScene TestConditions" },
            { "ListBox", "Backups" }, { "Canvas", "FrameChart" }, { "Image", "Logo" }, { "TabControl", "Tabs" } };
        var assembly = typeof(Config).Assembly;
        // A missing resource gives a null stream and the read throws, so this also proves logo.png
        // is embedded.
        using (Stream logo = assembly.GetManifestResourceStream("logo.png")) Assert.Equal(0x89, logo.ReadByte());
        System.Xml.Linq.XDocument xaml;
        using (Stream stream = assembly.GetManifestResourceStream("Main.xaml")) xaml = System.Xml.Linq.XDocument.Load(stream);
        // x:Name lives in the XAML namespace, so a lookup of a plain Name attribute would not find
        // it.
        System.Xml.Linq.XName name = System.Xml.Linq.XName.Get("Name", "http://schemas.microsoft.com/winfx/2006/xaml");
        // ToDictionary throws on a repeated x:Name, so duplicate names fail the test here.
        var found = xaml.Descendants().Where(x => x.Attribute(name) != null).ToDictionary(x => x.Attribute(name).Value, x => x.Name.LocalName);
        // Both sides become sorted name:type lists, so a missing control, an extra named element
        // or a wrong element type all make them differ.
        Assert.Equal(names.SelectMany(x => x.Value.Split(' ').Select(n => n + ":" + x.Key)).OrderBy(x => x), found.Select(x => x.Key + ":" + x.Value).OrderBy(x => x));
        Assert.Equal("Window", xaml.Root.Name.LocalName);
        // Only the first two TabItem headers in document order are checked, which pins the order
        // of those tabs.
        Assert.Equal(new[] { "Optimize", "Benchmark" }, xaml.Descendants().Where(x => x.Name.LocalName == "TabItem").Select(x => (string)x.Attribute("Header")).Take(2));
    }

    [Fact]
    public void E1_E2_E5_HardwareReportSnapshotAndLoad()
    {
        using (var temp = new Temp())
        {
            // The report and snapshot are written to files first and checked from the files, as
            // the diagnose and snapshot jobs produce them.
            string report = Path.Combine(temp.Root, "diagnose.txt"), json = Path.Combine(temp.Root, "pc.json");
            File.WriteAllText(report, Hardware.Scan());
            File.WriteAllText(json, new JavaScriptSerializer().Serialize(Recommend.Scan()));
            string text = File.ReadAllText(report);
            foreach (string line in new[] { "OS: ", "CPU: ", "RAM: ", "Display: ", "GPU: " }) Assert.Contains(line, text);
            var pc = new JavaScriptSerializer().Deserialize<PcSnapshot>(File.ReadAllText(json));
            Hardware.Memory ram = Hardware.Ram();
            // Snapshot RAM is the byte total divided by 2^30, and precision 1 compares both values
            // rounded to one decimal. For example, 17179869184 bytes gives 16.0.
            Assert.Equal(ram.Total / 1073741824.0, pc.RamGb, 1);
            // The report prints RAM with one decimal, so it must agree with the snapshot value
            // formatted the same way.
            Assert.Contains("RAM: " + pc.RamGb.ToString("0.0") + " GB", text);
            Assert.InRange(ram.Load, 0, 100);
            Assert.True(ram.Available > 0 && ram.Available <= ram.Total);
            Assert.Contains(" MB", Hardware.MemoryConsumers());
        }
    }

    [Fact]
    public void E3_E11_ScanFindsChosenFolderAndSteamLibrary()
    {
        using (var temp = new Temp())
        {
            // Each game's client and config sit at their usual relative places under one chosen
            // Games folder.
            string wow = temp.Write("Games/WoW/Wow.exe", "MZ"), wowConfig = temp.Write("Games/WoW/WTF/Config.wtf", Configs.Wow);
            string vampir = temp.Write("Games/Vampir/ProjectRED/Binaries/Win64/ProjectRed-Win64-Shipping.exe", "MZ");
            string ini = temp.Write("Games/Vampir/ProjectRED/Saved/Config/Windows/GameUserSettings.ini", Configs.Vampir);
            var found = Discovery.Scan(GameLibrary.All, Path.Combine(temp.Root, "Games"));
            Assert.Equal(2, found.Count);
            Assert.Contains(found, x => x.Game == "WoW Forever" && x.Client == wow && x.Config == wowConfig && x.Optimizable);
            Assert.Contains(found, x => x.Game == "VAMPIR" && x.Client == vampir && x.Config == ini && x.Optimizable);
            // The flag survives JSON serialization under the name Optimizable.
            Assert.Contains("\"Optimizable\":true", new JavaScriptSerializer().Serialize(found.Select(x => new { x.Game, x.Client, x.Folder, x.Running, x.Optimizable })));

            string library = Path.Combine(temp.Root, "Library");
            // libraryfolders.vdf points to a second library outside the Steam folder, and the game
            // is reachable only through that entry.
            temp.Write("Steam/steamapps/libraryfolders.vdf", "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library + "\"\n\t}\n}\n");
            temp.Write("Library/steamapps/appmanifest_5.acf", "\"AppState\"\n{\n\t\"appid\"\t\t\"5\"\n\t\"name\"\t\t\"AION 2\"\n\t\"installdir\"\t\t\"Aion2\"\n}\n");
            Directory.CreateDirectory(Path.Combine(library, "steamapps", "common", "Aion2"));
            var steam = GameLibrary.Steam(new[] { Path.Combine(temp.Root, "Steam") }).Single();
            Assert.Equal("AION 2", steam.Game);
            Assert.Equal("5", steam.SteamId);
            // The folder is the library from the vdf, then steamapps/common, then the manifest's
            // installdir.
            Assert.Equal(Path.Combine(library, "steamapps", "common", "Aion2"), steam.Folder);
        }
    }

    [Theory]
    [InlineData("WoW/WTF/Config.wtf")]
    [InlineData("ProjectRED/Saved/Config/Windows/GameUserSettings.ini")]
    public void E6_E10_PreviewApplyBackupAndRestore(string file)
    {
        using (var temp = new Temp())
        {
            // Backups go into the test folder. Config.Storage is static, so every test that
            // applies a plan sets it first.
            Config.Storage = Path.Combine(temp.Root, "Backups");
            // The Vampir client sits under the same ProjectRED tree as its ini; both data rows
            // create it.
            temp.Write("ProjectRED/Binaries/Win64/ProjectRed-Win64-Shipping.exe", "MZ");
            string path = temp.Write(file, file.EndsWith(".wtf") ? Configs.Wow : Configs.Vampir);
            byte[] original = File.ReadAllBytes(path);
            Plan plan = Config.Preview(path, "Balanced", 60);
            Assert.NotEmpty(plan.Changes);
            // Apply writes the planned bytes and returns the backup folder, which holds the
            // untouched original as original.bin.
            string backup = Config.Apply(plan);
            Assert.Equal(plan.Result, File.ReadAllBytes(path));
            Assert.Equal(original, File.ReadAllBytes(Path.Combine(backup, "original.bin")));
            // One Apply creates exactly one backup folder in Storage.
            Assert.Equal(backup, Directory.GetDirectories(Config.Storage).Single());
            Assert.Equal("Applied", Config.RecoveryStatus(backup));
            Config.Restore(backup);
            Assert.Equal(original, File.ReadAllBytes(path));
            Assert.Equal("Restored", Config.ReadBackup(backup).State);
        }
    }

    [Fact]
    public void E8_ImportCompareAndReport()
    {
        using (var temp = new Temp())
        {
            // 2000 frames of 20 ms give 40 s at 50 FPS. The after capture, 2400 frames of 16 ms,
            // gives 62.5 FPS, which is the +25.0% asserted below.
            BenchmarkResult before = Benchmark.Read(temp.Csv("before.csv", 2000, 20), false, 0);
            BenchmarkResult after = Benchmark.Read(temp.Csv("after.csv", 2400, 16), false, 0);
            Assert.Equal(50, before.Average, 6);
            Assert.Equal(40, before.Seconds, 6);
            Assert.Equal("Wow.exe", before.App);
            Assert.Equal(167, before.Timeline.Length);
            // Both runs carry the same test conditions. Differing or missing conditions make
            // Compare refuse or answer Unverified (see RuleTests).
            before.Context = after.Context = "Orgrimmar, 1080p";
            string comparison = Benchmark.Compare(before, after);
            Assert.StartsWith("Improved", comparison);
            Assert.Contains("Average FPS: +25.0%", comparison);
            string report = DiagnosticReport.Build(new PcSnapshot { Cpu = "Test CPU", Cores = 8, RamGb = 16 }, before, after);
            Assert.Contains("CPU: Test CPU / 8 cores", report);
            // The report embeds the comparison text verbatim after a COMPARISON heading line.
            Assert.Contains("COMPARISON\n" + comparison, report);
        }
    }

    [Fact]
    public void E9_CaptureArgumentsForTimedCapture()
    {
        // The whole command line is pinned: the PID, the quoted output path, the timed length and
        // the session name all pass through unchanged.
        Assert.Equal("--process_id 42 --output_file \"C:\\c.csv\" --session_name Evsabex-1a --delay 5 --timed 60 --terminate_after_timed --terminate_on_proc_exit --no_console_stats --no_track_input --v1_metrics",
            Capture.Arguments(42, 60, "C:\\c.csv", "Evsabex-1a"));
    }

    [Fact]
    public void E12_RecommendationAndDriverGuide()
    {
        // 8UL << 30 is 8 GiB of dedicated memory.
        var gpu = new GraphicsDevice { Name = "GeForce", Vendor = 0x10DE, DedicatedBytes = 8UL << 30 };
        var pc = new PcSnapshot { RamGb = 16, Cores = 8, Width = 1920, Height = 1080, Refresh = 144, Gpus = { gpu } };
        // Even with a 144 Hz display and a Higher FPS goal, the advice is the High FPS profile
        // capped at 60 FPS.
        Recommendation advice = Recommend.Build(pc, gpu, "Higher FPS");
        Assert.Equal("High FPS", advice.Profile);
        Assert.Equal(60, advice.Fps);
        Assert.StartsWith("NVIDIA · Guided setup", Recommend.DriverGuide(gpu));
    }

    [Fact]
    public void E13_AutoTuneFromMeasuredBaselineAndPowerPlanRoundTrip()
    {
        DateTime now = DateTime.UtcNow;
        // A 70 FPS baseline captured five minutes ago, for the same client path and config hash
        // that Decide is given.
        var baseline = new BenchmarkResult { Average = 70, Low = 50, Seconds = 60, Frames = 4200, ClientPath = "/games/Wow.exe", ConfigHash = "H", CapturedUtc = now.AddMinutes(-5) };
        // Matching client, matching hash and a recent capture make the decision count as measured.
        // With the Balanced goal it ends at High FPS with a 60 FPS cap.
        AutoDecision decision = AutoTune.Decide(new PcSnapshot { RamGb = 16, Cores = 8, Refresh = 144 }, null, "Balanced", baseline, "/games/Wow.exe", "H", now);
        Assert.True(decision.Measured);
        Assert.Equal(60, decision.Fps);
        Assert.Equal("High FPS", decision.Profile);

        using (var temp = new Temp())
        {
            var power = new Power();
            var session = new PowerSession(power, Path.Combine(temp.Root, "power-session.json"));
            // On mains power Apply switches from saver to balanced and leaves a journal pending
            // until Restore.
            Assert.StartsWith("Windows power applied", session.Apply());
            Assert.Equal(PowerSession.Balanced, power.Plan);
            Assert.True(session.Pending());
            Assert.Equal("Windows power restored.", session.Restore());
            // Restore sets back the plan that was active before Apply and clears the pending
            // state.
            Assert.Equal(PowerSession.Saver, power.Plan);
            Assert.False(session.Pending());
        }
    }
}
