/*
 * Drives Lifecycle.Stop with a scripted client whose delays finish at once, so the close, timeout
 * and forced-kill paths run instantly and can be counted. The other tests cover game validation,
 * plan comparison, the CPU busy share from Hardware.Cpu, and agreement between Profiles.Guide and
 * Config.Preview. Configs holds the sample files that JobTests and RuleTests also use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using EvriTra;
using Xunit;

/// <summary>
/// E7 (Restart tab) runs through Lifecycle; its rules and the helpers it shares with Hardware and
/// Profiles.
/// </summary>
public class LifecycleTests
{
    /// <summary>
    /// A client that exits after Close once closeAfter checks have passed (never when negative),
    /// or at once after Kill.
    /// </summary>
    sealed class Client : IClientControl
    {
        /// <summary>
        /// Checks counts every IsAlive call, including those made before Close. Delays counts the
        /// waits, so a test can prove how long Stop polled.
        /// </summary>
        public int CloseAfter, Checks, Delays;
        public bool Closed, Killed;
        /// <summary>
        /// Take CloseAfter = 3 with Close called before the first check: checks 1 to 3 report alive
        /// and the fourth reports gone.
        /// </summary>
        public bool IsAlive(CaptureTarget client) { Checks++; return !Killed && !(Closed && CloseAfter >= 0 && Checks > CloseAfter); }
        public void Close(CaptureTarget client) { Closed = true; }
        public void Kill(CaptureTarget client) { Killed = true; }
        /// <summary>
        /// Returns a completed task so that Stop's waiting costs no real time.
        /// </summary>
        public Task Delay(int milliseconds) { Delays++; return Task.FromResult(0); }
    }

    static readonly CaptureTarget Target = new CaptureTarget { Pid = 7, Path = "Wow.exe" };

    [Fact]
    public async Task StopClosesGracefullyOrForcesOrCancels()
    {
        var messages = new List<string>();
        var graceful = new Client { CloseAfter = 3 };
        await Lifecycle.Stop(Target, false, graceful, messages.Add);
        Assert.True(graceful.Closed);
        Assert.False(graceful.Killed);
        Assert.NotEmpty(messages);

        var stubborn = new Client { CloseAfter = -1 };
        // The client never exits and force is off, so Stop gives up with an IOException after
        // exactly 40 delays and still does not kill it.
        var error = await Assert.ThrowsAsync<IOException>(() => Lifecycle.Stop(Target, false, stubborn, messages.Add));
        Assert.Contains("20 detik", error.Message);
        Assert.False(stubborn.Killed);
        Assert.Equal(40, stubborn.Delays);

        var forced = new Client { CloseAfter = -1 };
        // With the force flag set, the same stubborn client is killed.
        await Lifecycle.Stop(Target, true, forced, messages.Add);
        Assert.True(forced.Killed);
    }

    [Fact]
    public void ValidateGameAcceptsOwnConfigAndRefusesOthers()
    {
        using (var temp = new Temp())
        {
            string wow = temp.Write("WoW/Wow.exe", "MZ"), config = temp.Write("WoW/WTF/Config.wtf", Configs.Wow);
            string other = temp.Write("Other/WTF/Config.wtf", Configs.Wow);
            string vampir = temp.Write("Vampir/ProjectRED/Binaries/Win64/ProjectRed-Win64-Shipping.exe", "MZ");
            string ini = temp.Write("Vampir/ProjectRED/Saved/Config/Windows/GameUserSettings.ini", Configs.Vampir);
            // Each game accepts its client together with the config under that client's own
            // folder.
            Lifecycle.ValidateGame("WoW Forever", wow, config);
            Lifecycle.ValidateGame("VAMPIR", vampir, ini);
            // Refused cases are a config from another folder, the other game's config, no config,
            // an unknown game, and a client path that does not exist.
            Assert.Throws<IOException>(() => Lifecycle.ValidateGame("WoW Forever", wow, other));
            Assert.Throws<IOException>(() => Lifecycle.ValidateGame("VAMPIR", vampir, config));
            Assert.Throws<IOException>(() => Lifecycle.ValidateGame("VAMPIR", wow, null));
            Assert.Throws<IOException>(() => Lifecycle.ValidateGame("Minecraft", wow, null));
            Assert.Throws<IOException>(() => Lifecycle.ValidateGame("WoW Forever", Path.Combine(temp.Root, "WoW/Missing/Wow.exe"), null));
        }
    }

    [Fact]
    public void SameChangesNeedsSameChangesInSameOrder()
    {
        // Builds a plan with one change per key, in the given order, each going from 3 to 1.
        Func<string[], Plan> plan = keys => { var p = new Plan(); foreach (string key in keys) p.Changes.Add(new Change { Key = key, Before = "3", After = "1" }); return p; };
        Assert.True(Lifecycle.SameChanges(plan(new[] { "SSAO", "shadowMode" }), plan(new[] { "SSAO", "shadowMode" })));
        // The same keys in another order, a different count, or a different After value all count
        // as different plans.
        Assert.False(Lifecycle.SameChanges(plan(new[] { "SSAO", "shadowMode" }), plan(new[] { "shadowMode", "SSAO" })));
        Assert.False(Lifecycle.SameChanges(plan(new[] { "SSAO" }), plan(new[] { "SSAO", "shadowMode" })));
        var changed = plan(new[] { "SSAO" });
        changed.Changes[0].After = "0";
        Assert.False(Lifecycle.SameChanges(plan(new[] { "SSAO" }), changed));
    }

    [Fact]
    public void CpuIsBusyShareBetweenReadingsAndNullWithoutOne()
    {
        // Kernel time includes idle: 40 idle of 100 kernel + 100 user gives 80 % busy.
        Assert.Equal(80, Hardware.Cpu(new long[] { 100, 200, 100 }, new long[] { 140, 300, 200 }));
        // Each reading holds idle, kernel and user times. With no earlier reading, or with two
        // identical readings that give zero elapsed time, the result is null.
        Assert.Null(Hardware.Cpu(null, new long[] { 1, 2, 3 }));
        Assert.Null(Hardware.Cpu(new long[] { 1, 2, 3 }, new long[] { 1, 2, 3 }));
    }

    /// <summary>
    /// Every value the guide names is the one Preview would write for the same profile and cap.
    /// </summary>
    [Theory]
    [InlineData("WoW Forever", "WoW/WTF/Config.wtf", "Low Spec", 45)]
    [InlineData("VAMPIR", "ProjectRED/Saved/Config/Windows/GameUserSettings.ini", "High FPS", 90)]
    public void GuideNamesThePreviewValues(string game, string file, string profile, int fps)
    {
        using (var temp = new Temp())
        {
            temp.Write("ProjectRED/Binaries/Win64/ProjectRed-Win64-Shipping.exe", "MZ");
            string path = temp.Write(file, game == "VAMPIR" ? Configs.Vampir : Configs.Wow);
            string guide = Profiles.Guide(game, profile, fps);
            Plan plan = Config.Preview(path, profile, fps);
            Assert.NotEmpty(plan.Changes);
            // The guide names the sg. quality keys as one sg.*Quality entry, except
            // sg.ResolutionQuality, which keeps its own name.
            foreach (Change change in plan.Changes)
                Assert.Contains((change.Key.StartsWith("sg.") && change.Key != "sg.ResolutionQuality" ? "sg.*Quality" : change.Key) + " " + change.After, guide);
        }
    }
}

/// <summary>
/// Config files with values above every profile's targets.
/// </summary>
static class Configs
{
    /// <summary>
    /// shadowMode is the only value written as "3", which RuleTests replaces to make an unknown
    /// value. maxFPS 144 is above every cap the tests use.
    /// </summary>
    public const string Wow = "SET gxWindow \"1\"\nSET maxFPS \"144\"\nSET maxFPSBk \"60\"\nSET useMaxFPS \"0\"\nSET useMaxFPSBk \"1\"\nSET shadowMode \"3\"\nSET SSAO \"2\"\nSET RenderScale \"1\"\n";
    /// <summary>
    /// RuleTests edits sg.FoliageQuality by hand as the key outside any plan; the Low Spec plan
    /// there leaves it unchanged.
    /// </summary>
    public const string Vampir = "[/Script/Engine.GameUserSettings]\nFrameRateLimit=0.000000\n[ScalabilityGroups]\nsg.ResolutionQuality=100\nsg.ShadowQuality=3\nsg.FoliageQuality=0\n";
}
