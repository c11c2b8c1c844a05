/*
 * Checks the refusals and limits the jobs depend on. Each test plants exactly the input that
 * should trip one rule and asserts the exception or result it yields. The rules cover CSV reading
 * and comparison, config preview and restore, Steam manifests, folder search limits,
 * recommendations, auto-tune baselines, the power session journal and capture arguments. Several
 * assertions match fragments of the product's messages, so rewording a message can break a test.
 */
using System;
using System.IO;
using System.Linq;
using EvriTra;
using Xunit;

/// <summary>
/// The rules and error paths the jobs rest on, one test per rule.
/// </summary>
public class RuleTests
{
    [Fact]
    public void CsvRefusesMissingIdentityMixedProcessesAndShortCaptures()
    {
        using (var temp = new Temp())
        {
            // The header lacks a SwapChainAddress column, so even 200 well-formed rows are
            // refused, and the message names the missing column.
            string noSwapchain = temp.Write("a.csv", "Application,ProcessID,MsBetweenPresents\n" + string.Concat(Enumerable.Repeat("Wow.exe,42,16\n", 200)));
            Assert.Contains("SwapChainAddress", Assert.Throws<IOException>(() => Benchmark.Read(noSwapchain)).Message);
            string mixed = temp.Csv("b.csv", 200, 16);
            // A single row from another process is enough to refuse the capture.
            File.AppendAllText(mixed, "Other.exe,43,0x1,16\n");
            Assert.Contains("beberapa proses", Assert.Throws<IOException>(() => Benchmark.Read(mixed, true)).Message);
            // 99 frames are too short, while the 200-frame captures here pass that check.
            Assert.Contains("terlalu pendek", Assert.Throws<IOException>(() => Benchmark.Read(temp.Csv("c.csv", 99, 20))).Message);
            // An expected PID of 7 that the capture's rows do not carry is refused.
            Assert.Contains("PID game", Assert.Throws<IOException>(() => Benchmark.Read(temp.Csv("d.csv", 200, 16), false, 7)).Message);
        }
    }

    [Fact]
    public void DominantSwapchainNeedsNinetyPercentOfFrames()
    {
        using (var temp = new Temp())
        {
            // 850 of 1000 frames on one swapchain is 85%, under the 90% needed. Without the flag
            // the read is refused over the swapchain; with it, over the lack of a dominant one.
            string split = temp.Csv("split.csv", 1000, 16, swap: i => i < 850 ? "0x1" : "0x2");
            Assert.Contains("swapchain", Assert.Throws<IOException>(() => Benchmark.Read(split)).Message);
            Assert.Contains("dominan", Assert.Throws<IOException>(() => Benchmark.Read(split, true)).Message);
            // 950 of 1000 is 95%: the read keeps the 950 dominant frames and notes the 50 from the
            // other swapchain.
            BenchmarkResult main = Benchmark.Read(temp.Csv("main.csv", 1000, 16, swap: i => i < 950 ? "0x1" : "0x2"), true);
            Assert.Equal(950, main.Frames);
            Assert.Contains("50 frame", main.StreamNote);
        }
    }

    [Fact]
    public void CompareRefusesOtherAppOrConditionsAndFlagsInconclusiveAndRegression()
    {
        // Low is half the average and Frames is FPS times seconds; for example, 60 FPS for 60 s
        // gives 3600.
        Func<double, double, string, BenchmarkResult> run = (fps, seconds, app) => new BenchmarkResult { Average = fps, Low = fps / 2, Seconds = seconds, Frames = (int)(fps * seconds), Metric = "MsBetweenPresents", App = app, Context = "route" };
        Assert.StartsWith("Capture berbeda aplikasi", Benchmark.Compare(run(60, 60, "Wow.exe"), run(60, 60, "Vampir.exe")));
        var other = run(60, 60, "Wow.exe");
        other.Context = "other route";
        Assert.StartsWith("Kondisi tes berbeda", Benchmark.Compare(run(60, 60, "Wow.exe"), other));
        // The second run is faster, 80 against 60 FPS, but lasts 45 s instead of 60 s, and the
        // verdict is Inconclusive rather than Improved.
        Assert.StartsWith("Inconclusive", Benchmark.Compare(run(60, 60, "Wow.exe"), run(80, 45, "Wow.exe")));
        Assert.StartsWith("Regression", Benchmark.Compare(run(60, 60, "Wow.exe"), run(50, 60, "Wow.exe")));
        var unverified = run(60, 60, "Wow.exe");
        unverified.Context = null;
        // Without test conditions, even a run compared with itself is Unverified.
        Assert.StartsWith("Unverified", Benchmark.Compare(unverified, unverified));
    }

    [Fact]
    public void ConfigRefusesDuplicateKeysUnknownValuesAndOtherFiles()
    {
        using (var temp = new Temp())
        {
            // The appended lowercase ssao collides with SSAO, so duplicate keys are found
            // regardless of case.
            string duplicate = temp.Write("a/WTF/Config.wtf", Configs.Wow + "SET ssao \"1\"\n");
            Assert.Contains("key ganda", Assert.Throws<IOException>(() => Config.Preview(duplicate, "Balanced", 60)).Message);
            // Only shadowMode holds "3", so it alone gets a value Preview does not know, and the
            // error names that key.
            string unknown = temp.Write("b/WTF/Config.wtf", Configs.Wow.Replace("\"3\"", "\"high\""));
            Assert.Contains("shadowMode", Assert.Throws<IOException>(() => Config.Preview(unknown, "Balanced", 60)).Message);
            // A file not named Config.wtf, or one not inside a WTF folder, is refused.
            string renamed = temp.Write("c/WTF/Settings.wtf", Configs.Wow);
            Assert.Throws<IOException>(() => Config.Preview(renamed, "Balanced", 60));
            string outside = temp.Write("d/Config.wtf", Configs.Wow);
            Assert.Throws<IOException>(() => Config.Preview(outside, "Balanced", 60));
        }
    }

    [Fact]
    public void ConfigNeverRaisesValuesNorAddsKeys()
    {
        using (var temp = new Temp())
        {
            string path = temp.Write("WTF/Config.wtf", "SET maxFPS \"30\"\nSET shadowMode \"0\"\nSET RenderScale \"0.5\"\n");
            // Preview must not raise these already low values, and it reports the missing SSAO as
            // skipped instead of adding it.
            Plan plan = Config.Preview(path, "Balanced", 120);
            Assert.Empty(plan.Changes);
            Assert.Contains(plan.Skipped, x => x.StartsWith("SSAO"));
            Assert.Equal(File.ReadAllBytes(path), plan.Result);
        }
    }

    [Theory]
    [InlineData("WTF/Config.wtf", "SET gxWindow \"1\"", "SET gxWindow \"0\"", "SET shadowMode \"1\"", "SET shadowMode \"2\"")]
    [InlineData("ProjectRED/Saved/Config/Windows/GameUserSettings.ini", "sg.FoliageQuality=0", "sg.FoliageQuality=2", "sg.ShadowQuality=1", "sg.ShadowQuality=2")]
    public void RestoreKeepsOtherEditsButRefusesAKeyChangedAgain(string file, string otherKey, string otherEdit, string applied, string changedAgain)
    {
        using (var temp = new Temp())
        {
            Config.Storage = Path.Combine(temp.Root, "Backups");
            temp.Write("ProjectRED/Binaries/Win64/ProjectRed-Win64-Shipping.exe", "MZ");
            string path = temp.Write(file, file.EndsWith(".wtf") ? Configs.Wow : Configs.Vampir);
            // The first Apply lowers the shadow key from 3; then an unrelated key is edited by
            // hand.
            string backup = Config.Apply(Config.Preview(path, "Balanced", 60));
            string edited = File.ReadAllText(path).Replace(otherKey, otherEdit);
            File.WriteAllText(path, edited);
            // An edit to a key the plan never touched leaves the backup in the Applied state.
            Assert.Equal("Applied", Config.RecoveryStatus(backup));
            Config.Restore(backup);
            Assert.Contains(otherEdit, File.ReadAllText(path));
            // "hadow" matches both shadowMode and sg.ShadowQuality, so one check serves both data
            // rows. Restore put back only the planned key, and the hand edit stays.
            Assert.Contains("3", File.ReadAllText(path).Split('\n').Single(x => x.Contains("hadow")));

            // The second Apply starts from the restored file, and its applied shadow value is then
            // changed again by hand.
            string again = Config.Apply(Config.Preview(path, "Balanced", 60));
            File.WriteAllText(path, File.ReadAllText(path).Replace(applied, changedAgain));
            // A planned key that no longer holds the applied value blocks Restore, and the file
            // keeps the newer edit.
            Assert.Throws<IOException>(() => Config.Restore(again));
            Assert.Contains(changedAgain, File.ReadAllText(path));
        }
    }

    [Fact]
    public void VampirConfigNeedsBothSectionsAndKeysInTheirOwn()
    {
        using (var temp = new Temp())
        {
            temp.Write("ProjectRED/Binaries/Win64/ProjectRed-Win64-Shipping.exe", "MZ");
            Func<string, Plan> preview = text => Config.Preview(temp.Write("ProjectRED/Saved/Config/Windows/GameUserSettings.ini", text), "Low Spec", 30);
            // Moving [ScalabilityGroups] to the end leaves the sg. keys under the Engine section,
            // which is refused.
            Assert.Contains("section yang tidak didukung", Assert.Throws<IOException>(() => preview(Configs.Vampir.Replace("[ScalabilityGroups]\n", "") + "[ScalabilityGroups]\n")).Message);
            Assert.Contains("Section config ganda", Assert.Throws<IOException>(() => preview(Configs.Vampir + "[ScalabilityGroups]\n")).Message);
            // A file without the Engine section is refused.
            Assert.Contains("belum didukung", Assert.Throws<IOException>(() => preview("[ScalabilityGroups]\nsg.ShadowQuality=3\n")).Message);
            // Keys in an extra section stay as they are. The changes come only from the two known
            // sections, in file order, and the extra section ends the result unchanged.
            Plan plan = preview(Configs.Vampir + "[DefaultScalabilityGroups]\nsg.ShadowQuality=3\n");
            Assert.Equal(new[] { "FrameRateLimit", "sg.ResolutionQuality", "sg.ShadowQuality" }, plan.Changes.Select(c => c.Key));
            Assert.EndsWith("[DefaultScalabilityGroups]\nsg.ShadowQuality=3\n", System.Text.Encoding.UTF8.GetString(plan.Result));
        }
    }

    [Fact]
    public void SteamSkipsInvalidManifests()
    {
        using (var temp = new Temp())
        {
            Action<string, string, string> manifest = (id, name, dir) =>
            {
                // Names each manifest by the lengths of name, id and installdir written one after
                // another. For example, "Bad id", "12a" and "BadId" give appmanifest_635.acf,
                // which keeps the four files apart.
                temp.Write("Steam/steamapps/appmanifest_" + name.Length + id.Length + dir.Length + ".acf", "\"AppState\"\n{\n\t\"appid\"\t\t\"" + id + "\"\n\t\"name\"\t\t\"" + name + "\"\n\t\"installdir\"\t\t\"" + dir + "\"\n}\n");
                Directory.CreateDirectory(Path.Combine(temp.Root, "Steam/steamapps/common", dir));
            };
            // These entries must be rejected: a non-numeric appid, the 228980 redistributables
            // entry, and an installdir of "..", each with its folder present.
            manifest("12a", "Bad id", "BadId");
            manifest("228980", "Steamworks Common Redistributables", "Redist");
            manifest("7", "Escape", "..");
            manifest("9", "Vampir", "VAMPIR");
            // This manifest lacks the AppState block, and its install folder was never created.
            temp.Write("Steam/steamapps/appmanifest_8.acf", "\"appid\" \"8\"\n\"name\" \"No folder\"\n\"installdir\" \"Missing\"\n");
            var found = GameLibrary.Steam(new[] { Path.Combine(temp.Root, "Steam") });
            // Only the Vampir manifest remains, reported under the game name VAMPIR.
            Assert.Equal("VAMPIR", found.Single().Game);
        }
    }

    [Fact]
    public void SearchStopsAtSixLevelsAndAtTheFolderLimit()
    {
        using (var temp = new Temp())
        {
            // The client six folders below the root is found; the one seven folders down is not.
            string six = temp.Write("1/2/3/4/5/6/Wow.exe", "MZ");
            temp.Write("a/b/c/d/e/f/g/Wow.exe", "MZ");
            Assert.Equal(six, Discovery.Search("WoW Forever", new[] { temp.Root }, 5000).Single().Client);
            // Counting the start, the client is four folders deep (1/2/3, 4, 5, 6), so a limit of
            // 3 folders misses it and a limit of 4 finds it.
            Assert.Empty(Discovery.Search("WoW Forever", new[] { Path.Combine(temp.Root, "1/2/3") }, 3));
            Assert.Single(Discovery.Search("WoW Forever", new[] { Path.Combine(temp.Root, "1/2/3") }, 4));
        }
    }

    [Fact]
    public void RecommendStartsLowCapacityPcsAtThirty()
    {
        var pc = new PcSnapshot { RamGb = 6, Cores = 8, Refresh = 144 };
        // With 6 GB of RAM, a Balanced goal drops to Low Spec capped at 30 FPS, despite 8 cores
        // and a 144 Hz display.
        Recommendation low = Recommend.Build(pc, null, "Balanced");
        Assert.Equal("Low Spec", low.Profile);
        Assert.Equal(30, low.Fps);
        // The Keep image quality goal keeps Balanced on the same PC, and an unknown goal throws
        // ArgumentException.
        Assert.Equal("Balanced", Recommend.Build(pc, null, "Keep image quality").Profile);
        Assert.Throws<ArgumentException>(() => Recommend.Build(pc, null, "Ultra"));
    }

    [Fact]
    public void AutoTuneIgnoresStaleOrForeignBaseline()
    {
        DateTime now = DateTime.UtcNow;
        var pc = new PcSnapshot { RamGb = 16, Cores = 8, Refresh = 144 };
        var baseline = new BenchmarkResult { Average = 70, Low = 50, Seconds = 60, Frames = 4200, ClientPath = "/games/Wow.exe", ConfigHash = "H", CapturedUtc = now.AddMinutes(-21) };
        // A baseline 21 minutes old does not count, so the decision falls back to the unmeasured
        // advice: High FPS at 60 FPS.
        AutoDecision stale = AutoTune.Decide(pc, null, "Higher FPS", baseline, "/games/Wow.exe", "H", now);
        Assert.False(stale.Measured);
        Assert.Equal("High FPS", stale.Profile);
        Assert.Equal(60, stale.Fps);
        baseline.CapturedUtc = now;
        // The baseline is fresh again, but a different config hash also keeps it from counting.
        Assert.False(AutoTune.Decide(pc, null, "Balanced", baseline, "/games/Wow.exe", "other config", now).Measured);
    }

    [Fact]
    public void PowerSessionKeepsPlanOnBatteryAndDoesNotStackPendingJournal()
    {
        using (var temp = new Temp())
        {
            string file = Path.Combine(temp.Root, "power-session.json");
            var battery = new JobTests.Power { Ac = false };
            // On battery, Apply keeps the saver plan and writes no journal.
            Assert.Contains("baterai", new PowerSession(battery, file).Apply());
            Assert.Equal(PowerSession.Saver, battery.Plan);
            Assert.False(File.Exists(file));

            // A journal left in the Prepared state marks a pending session, so Apply does not
            // start another and leaves the plan alone.
            File.WriteAllText(file, "{\"Before\":\"" + PowerSession.Saver + "\",\"After\":\"" + PowerSession.Balanced + "\",\"State\":\"Prepared\"}");
            var pending = new JobTests.Power();
            var session = new PowerSession(pending, file);
            Assert.Contains("tidak ditumpuk", session.Apply());
            Assert.Equal(PowerSession.Saver, pending.Plan);

            // A journal whose plan values are not GUIDs is refused with an IOException.
            File.WriteAllText(file, "{\"Before\":\"x\",\"After\":\"y\",\"State\":\"Applied\"}");
            Assert.Throws<IOException>(() => session.Apply());
        }
    }

    [Fact]
    public void CaptureArgumentsRefuseUnsafeValues()
    {
        // Refused cases are process ID 0, a 45 s duration, a quote in the output path, a session
        // name carrying a space and an extra option, and a session name without the Evsabex-
        // prefix.
        Assert.Throws<IOException>(() => Capture.Arguments(0, 60, "c.csv", "Evsabex-1"));
        Assert.Throws<IOException>(() => Capture.Arguments(42, 45, "c.csv", "Evsabex-1"));
        Assert.Throws<IOException>(() => Capture.Arguments(42, 60, "c\".csv", "Evsabex-1"));
        Assert.Throws<IOException>(() => Capture.Arguments(42, 60, "c.csv", "Evsabex-1 --x"));
        Assert.Throws<IOException>(() => Capture.Arguments(42, 60, "c.csv", "Other-1"));
    }
}
