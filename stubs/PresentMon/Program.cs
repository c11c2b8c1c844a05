// STAND-IN for PresentMon, Intel's ETW frame-capture tool for Windows, which can't be had or run
// here. It takes only the call EvriTra-Setup.exe makes to check recording access:
//   --process_id PID --session_name NAME --timed N --terminate_after_timed
//   [--no_csv] [--no_console_stats] [--no_track_input]
// It follows that process for N seconds and exits 0. Wrong arguments exit 2, a process that does
// not exist exits 3. It records no frames and writes no CSV. A release build embeds the genuine
// tool instead (README: PresentMonExe).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

static class PresentMon
{
    static int Main(string[] args)
    {
        var values = new Dictionary<string, string>();
        var flags = new HashSet<string>();
        var optional = new HashSet<string> { "--no_csv", "--no_console_stats", "--no_track_input" };
        for (int i = 0; i < args.Length; i++)
        {
            if ((args[i] == "--process_id" || args[i] == "--session_name" || args[i] == "--timed") && i + 1 < args.Length) values[args[i]] = args[++i];
            else if (args[i] == "--terminate_after_timed" || optional.Contains(args[i])) flags.Add(args[i]);
            else return Usage("unknown argument " + args[i]);
        }
        int pid, seconds;
        string text, session;
        if (!values.TryGetValue("--process_id", out text) || !int.TryParse(text, out pid) || pid <= 0) return Usage("--process_id needs a process id");
        if (!values.TryGetValue("--timed", out text) || !int.TryParse(text, out seconds) || seconds <= 0) return Usage("--timed needs a number of seconds");
        if (!values.TryGetValue("--session_name", out session) || session.Length == 0) return Usage("--session_name needs a name");
        if (!flags.Contains("--terminate_after_timed")) return Usage("only timed captures are supported");
        Process process;
        try { process = Process.GetProcessById(pid); }
        catch (ArgumentException) { Console.Error.WriteLine("error: process " + pid + " does not exist"); return 3; }
        using (process)
        {
            Console.WriteLine("Session " + session + ": following process " + pid + " for " + seconds + " s");
            var watch = Stopwatch.StartNew();
            // Polled, since a process that is not this one's child can't be waited on everywhere.
            while (watch.Elapsed.TotalSeconds < seconds && !process.HasExited) Thread.Sleep(100);
            Console.WriteLine("Session " + session + ": " + (process.HasExited ? "process exited" : "timed period ended") + " after " + watch.Elapsed.TotalSeconds.ToString("0.0") + " s");
        }
        return 0;
    }

    static int Usage(string problem)
    {
        Console.Error.WriteLine("error: " + problem + "\nusage: PresentMon --process_id PID --session_name NAME --timed N --terminate_after_timed [--no_csv] [--no_console_stats] [--no_track_input]");
        return 2;
    }
}
