using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.VisualBasic;
using Microsoft.Win32;

namespace EvriTra {
/// <summary>
/// PowerSession reads Active after every Set, so Active must report the plan currently in effect.
/// </summary>
public interface IPowerControl {Guid Active();bool OnAc();void Set(Guid plan);}
public interface IClientControl
{
    bool IsAlive(CaptureTarget client);
    void Close(CaptureTarget client);
    void Kill(CaptureTarget client);
    Task Delay(int milliseconds);
}

public sealed class LaunchPreferences
{
    public string Game { get; set; }
    public string Exe { get; set; }
    public string Launcher { get; set; }
}

public sealed class PowerJournal
{
    public string Before { get; set; }
    public string After { get; set; }
    public string State { get; set; }
}

public static class Lifecycle
{
    static readonly string PreferencesFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvriTra", "launch.json");

    /// <summary>
    /// Never returns null. A missing or unreadable file gives empty preferences.
    /// </summary>
    public static LaunchPreferences Load()
    {
        try { return new JavaScriptSerializer().Deserialize<LaunchPreferences>(File.ReadAllText(PreferencesFile)) ?? new LaunchPreferences(); }
        catch { return new LaunchPreferences(); }
    }

    public static void Save(LaunchPreferences preferences)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PreferencesFile));
        File.WriteAllText(PreferencesFile, new JavaScriptSerializer().Serialize(preferences));
    }

    public static bool EqualPath(string a, string b) { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// Throws when the module can't be read, for example for a protected or exited process.
    /// </summary>
    public static string ProcessPath(Process process) { return process.MainModule.FileName; }

    /// <summary>
    /// Accepts only an existing plain file on a local drive with the given extension. Network
    /// paths and links are refused.
    /// </summary>
    public static void LocalFile(string path, string extension)
    {
        if (string.IsNullOrEmpty(path) || path.StartsWith(@"\\") || !string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase) || !File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Pilih file " + extension + " lokal yang ada, bukan link atau lokasi jaringan.");
    }

    public static void ValidateLauncher(string path) { LocalFile(path, string.Equals(Path.GetExtension(path ?? ""), ".lnk", StringComparison.OrdinalIgnoreCase) ? ".lnk" : ".exe"); }

    /// <summary>
    /// The client must be one of the game's executables, and a config must belong to that client:
    /// WTF\Config.wtf beside the WoW client, the same Unreal project for VAMPIR and RF Online Next,
    /// and the AION 2 settings folder for AION 2.
    /// </summary>
    public static void ValidateGame(string game, string exe, string config)
    {
        if (!GameLibrary.CanOptimize(game)) throw new IOException("Game belum didukung.");
        LocalFile(exe, ".exe");
        if (!GameLibrary.Matches(game, Path.GetFileNameWithoutExtension(exe))) throw new IOException("Client tidak cocok dengan game yang dipilih.");
        if (config == null) return;
        Config.ValidatePath(config);
        string client = Path.GetFullPath(exe);
        bool belongs;
        if (game == "WoW Forever") belongs = EqualPath(config, Path.Combine(Path.GetDirectoryName(client), "WTF", "Config.wtf"));
        else if (!VampirConfig.IsPath(config)) belongs = false;
        else if (game == "AION 2") belongs = VampirConfig.Game(config) == game;
        else belongs = VampirConfig.Game(config) == game && client.StartsWith(VampirConfig.Project(config) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        if (!belongs) throw new IOException("Config bukan milik client yang dipilih.");
    }

    public static string LaunchFingerprint(string launcher)
    {
        ValidateLauncher(launcher);
        return Config.Digest(File.ReadAllBytes(launcher));
    }

    /// <summary>
    /// The launcher is hashed again, so a file replaced since review is not started.
    /// </summary>
    public static void Launch(string launcher, string fingerprint)
    {
        if (LaunchFingerprint(launcher) != fingerprint) throw new IOException("Launcher berubah sejak review. Pilih ulang launcher.");
        Process.Start(new ProcessStartInfo(launcher) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(launcher)) });
    }

    /// <summary>
    /// Running processes of the game whose executable is the chosen client. Processes that can't
    /// be read are skipped, and every process is disposed.
    /// </summary>
    public static List<CaptureTarget> Find(string game, string client)
    {
        var found = new List<CaptureTarget>();
        foreach (Process process in Process.GetProcesses())
        using (process)
        {
            try
            {
                if (!GameLibrary.Matches(game, process.ProcessName)) continue;
                string path = ProcessPath(process);
                if (EqualPath(path, client)) found.Add(new CaptureTarget { Pid = process.Id, Started = process.StartTime.ToUniversalTime().Ticks, Path = path });
            }
            catch { }
        }
        return found;
    }

    public static void ValidateSelection(List<CaptureTarget> found)
    {
        if (found.Count > 1) throw new IOException("Lebih dari satu client yang cocok sedang berjalan. Tutup client lain lalu coba lagi.");
    }

    /// <summary>
    /// WoW clients share settings, so any other running Wow* process blocks a config change, by the
    /// same rule as Config.EnsureGameClosed.
    /// </summary>
    public static void RequireNoOtherWow(List<CaptureTarget> found, string game)
    {
        if (game != "WoW Forever") return;
        foreach (Process process in Process.GetProcesses())
        using (process)
        {
            try
            {
                if (process.ProcessName.StartsWith("Wow", StringComparison.OrdinalIgnoreCase) && !found.Any(x => x.Pid == process.Id))
                    throw new IOException("Client WoW lain sedang berjalan. Tutup client tersebut sebelum Apply.");
            }
            catch (InvalidOperationException) { }
        }
    }

    public static bool SameChanges(Plan a, Plan b)
    {
        return a.Changes.Count == b.Changes.Count && a.Changes.Zip(b.Changes, (x, y) => x.Key == y.Key && x.Before == y.Before && x.After == y.After).All(same => same);
    }

    /// <summary>
    /// Asks the client to close and waits up to 20 seconds. Without force, a client still running
    /// then cancels the restart; with force it is killed and awaited.
    /// </summary>
    public static async Task Stop(CaptureTarget client, bool force, IClientControl control, Action<string> status)
    {
        status("Menutup " + client + " secara normal…");
        control.Close(client);
        for (int i = 0; i < 40 && control.IsAlive(client); i++)
        {
            status("Menunggu client tertutup · " + (20 - i / 2) + " detik tersisa.");
            await control.Delay(500);
        }
        if (!control.IsAlive(client)) { status("Client tertutup."); return; }
        if (!force) throw new IOException("Client belum tertutup setelah 20 detik. Alur restart dibatalkan; config tidak diubah.");
        status("Client belum tertutup setelah 20 detik. Force close…");
        control.Kill(client);
        for (int i = 0; i < 20 && control.IsAlive(client); i++) await control.Delay(500);
        if (control.IsAlive(client)) throw new IOException("Client tidak dapat ditutup. Config tidak diubah.");
        status("Client ditutup paksa.");
    }
}

/// <summary>
/// Acts only on a process whose PID, start time and path still match the client, so a reused PID
/// is never closed or killed.
/// </summary>
public sealed class WindowsClientControl : IClientControl
{
    static Process Open(CaptureTarget client)
    {
        Process process = null;
        try
        {
            process = Process.GetProcessById(client.Pid);
            if (!process.HasExited && process.StartTime.ToUniversalTime().Ticks == client.Started && Lifecycle.EqualPath(Lifecycle.ProcessPath(process), client.Path)) return process;
        }
        catch { }
        if (process != null) process.Dispose();
        return null;
    }
    public bool IsAlive(CaptureTarget client) { using (Process process = Open(client)) return process != null; }
    public void Close(CaptureTarget client) { using (Process process = Open(client)) if (process != null) process.CloseMainWindow(); }
    public void Kill(CaptureTarget client) { using (Process process = Open(client)) if (process != null) process.Kill(); }
    public Task Delay(int milliseconds) { return Task.Delay(milliseconds); }
}

public sealed class WindowsPowerControl : IPowerControl
{
    [DllImport("powrprof.dll")] static extern uint PowerGetActiveScheme(IntPtr root, out IntPtr scheme);
    [DllImport("powrprof.dll")] static extern uint PowerSetActiveScheme(IntPtr root, ref Guid scheme);
    [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr memory);
    [DllImport("kernel32.dll")] static extern bool GetSystemPowerStatus(out PowerStatus status);
    struct PowerStatus { public byte AcLine, BatteryFlag, BatteryPercent, Saver; public uint BatteryLifeTime, BatteryFullLifeTime; }

    public Guid Active()
    {
        IntPtr scheme;
        if (PowerGetActiveScheme(IntPtr.Zero, out scheme) != 0) throw new IOException("Power plan aktif tidak terbaca.");
        try { return (Guid)Marshal.PtrToStructure(scheme, typeof(Guid)); }
        finally { LocalFree(scheme); }
    }

    /// <summary>
    /// True only on mains power with battery saver off. An unreadable status counts as false.
    /// </summary>
    public bool OnAc() { PowerStatus status; return GetSystemPowerStatus(out status) && status.AcLine == 1 && status.Saver == 0; }

    public void Set(Guid plan) { if (PowerSetActiveScheme(IntPtr.Zero, ref plan) != 0) throw new IOException("Power plan tidak dapat diubah."); }
}

public static class Hardware
{
    public sealed class Memory { public int Load; public ulong Total, Available; }

    [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    public static Memory Ram()
    {
        var info = new Microsoft.VisualBasic.Devices.ComputerInfo();
        ulong total = info.TotalPhysicalMemory, available = info.AvailablePhysicalMemory;
        return new Memory { Total = total, Available = available, Load = total == 0 ? 0 : (int)Math.Round(100.0 * (total - available) / total) };
    }

    /// <summary>
    /// Idle, kernel and user time; kernel time includes idle time. Null where they can't be read.
    /// </summary>
    public static long[] Times()
    {
        try { long idle, kernel, user; return GetSystemTimes(out idle, out kernel, out user) ? new[] { idle, kernel, user } : null; }
        catch { return null; }
    }

    public static double? Cpu(long[] previous, long[] current)
    {
        if (previous == null || current == null) return null;
        long idle = current[0] - previous[0], total = current[1] - previous[1] + current[2] - previous[2];
        if (total <= 0) return null;
        return 100.0 * (total - idle) / total;
    }

    public static string Scan()
    {
        PcSnapshot pc = Recommend.Scan();
        var text = new StringBuilder();
        text.AppendLine("OS: " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " · 64-bit" : " · 32-bit"));
        text.AppendLine("CPU: " + (pc.Cpu ?? "tidak terbaca") + " · " + (pc.Cores > 0 ? pc.Cores.ToString() : "?") + " cores · " + Environment.ProcessorCount + " logical processors");
        text.AppendLine("RAM: " + pc.RamGb.ToString("0.0") + " GB");
        text.AppendLine("Display: " + (pc.Width > 0 ? pc.Width + " × " + pc.Height + " · " + pc.Refresh + " Hz" : "tidak terbaca"));
        if (pc.Gpus.Count == 0) text.AppendLine("GPU: tidak terbaca");
        foreach (GraphicsDevice gpu in pc.Gpus) text.AppendLine("GPU: " + gpu);
        return text.ToString();
    }

    /// <summary>
    /// The five processes with the largest working set. Processes that can't be read are skipped.
    /// </summary>
    public static string MemoryConsumers()
    {
        var usage = new List<Tuple<string, long>>();
        foreach (Process process in Process.GetProcesses())
        using (process)
        {
            try { usage.Add(Tuple.Create(process.ProcessName, process.WorkingSet64)); }
            catch { }
        }
        return "RAM terbesar saat ini:\n" + string.Join("\n", usage.OrderByDescending(x => x.Item2).Take(5).Select(x => x.Item1 + " · " + (x.Item2 / 1048576.0).ToString("0") + " MB"));
    }
}

public static class Profiles
{
    /// <summary>
    /// Manual steps naming the values that Config.Preview (WoW) and VampirConfig.Preview (VAMPIR)
    /// set for the profile and FPS cap. Settings already lower stay as they are.
    /// </summary>
    public static string Guide(string game, string profile, int fps)
    {
        int quality = profile == "Balanced" ? 1 : 0, scale = profile == "Low Spec" ? 75 : profile == "High FPS" ? 85 : 100;
        string steps = game == "WoW Forever"
            ? "1. Options → Graphics → Max Foreground FPS: aktif, " + fps + " (maxFPS " + fps + ", useMaxFPS 1).\n2. Max Background FPS: aktif, 30 (maxFPSBk 30, useMaxFPSBk 1).\n3. Shadow Quality: " + quality + " (shadowMode " + quality + ").\n4. SSAO: off (SSAO 0).\n5. Render Scale: " + scale + "% (RenderScale " + (scale / 100.0).ToString("0.##", CultureInfo.InvariantCulture) + ")."
            : "1. Settings → Graphics → Frame rate limit: " + fps + " (FrameRateLimit " + fps + ").\n2. Render scale: " + scale + "% (sg.ResolutionQuality " + scale + ").\n3. Shadow, Global illumination, Reflection, Post-processing, Shading, View distance, Foliage: " + quality + " (sg.*Quality " + quality + ").";
        return game + " · " + profile + " · cap " + fps + " FPS\n\n" + steps + "\n\nHanya turunkan: setting yang sudah lebih rendah dipertahankan. Uji di rute yang sama sebelum dan sesudah.";
    }
}
}
