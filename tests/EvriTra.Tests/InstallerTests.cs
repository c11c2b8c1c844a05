/*
 * Runs the setup executable as a child process for each scenario and checks its exit code, its
 * standard error and the files it leaves behind. Run points the temp and local-data variables into
 * the test's own folder, so everything the setup writes can be inspected there.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Runs the built EvriTra-Setup.exe (under Mono off Windows) with its temp and data folders in a
/// test folder.
/// </summary>
public class InstallerTests
{
    static int Run(Temp temp, string argument, out string error)
    {
        string build = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // Climbs five folders up from the output folder, then goes into Setup/bin under the name
        // of the output folder's parent, so the setup built under the same folder name is used.
        string setup = Path.GetFullPath(Path.Combine(build, "../../../../../Setup/bin", new DirectoryInfo(build).Parent.Name, "net48/EvriTra-Setup.exe"));
        // Under Mono the executable is not started directly: mono becomes the program and the
        // quoted setup path becomes its first argument.
        bool mono = Type.GetType("Mono.Runtime") != null;
        var info = new ProcessStartInfo(mono ? "mono" : setup, (mono ? "\"" + setup + "\" " : "") + argument) { UseShellExecute = false, RedirectStandardError = true };
        info.EnvironmentVariables["TMPDIR"] = info.EnvironmentVariables["TEMP"] = info.EnvironmentVariables["TMP"] = temp.Root;
        info.EnvironmentVariables["XDG_DATA_HOME"] = info.EnvironmentVariables["LOCALAPPDATA"] = Path.Combine(temp.Root, "data");
        using (Process process = Process.Start(info))
        {
            // Standard error is read to the end before waiting, so a child that fills the pipe
            // cannot stall while the test waits for it to exit.
            error = process.StandardError.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }
    }

    [Fact]
    public void S1_VerifyPayload()
    {
        using (var temp = new Temp())
        {
            string error;
            Assert.Equal(0, Run(temp, "--verify-payload", out error));
            Assert.Equal("", error);
        }
    }

    [Fact]
    public void S2_SelfTestExtractsUpdatesAndRemovesOnlyItsFiles()
    {
        using (var temp = new Temp())
        {
            string error;
            Assert.Equal(0, Run(temp, "--self-test", out error));
            string folder = Directory.GetDirectories(temp.Root, "EvriTra-InstallerTest-*")[0];
            Assert.StartsWith("Payload integrity", File.ReadAllText(Path.Combine(folder, "PASS.txt")));
            // Removal must leave only the user's keep-user.txt in the EvriTra folder.
            Assert.Equal(new[] { Path.Combine(folder, "EvriTra", "keep-user.txt") }, Directory.GetFiles(Path.Combine(folder, "EvriTra")));
        }
    }

    [Fact]
    public void S4_UpdateRefusedWhereNothingIsInstalled()
    {
        using (var temp = new Temp())
        {
            string error;
            // With an empty data folder there is nothing to update, so the setup must exit with 1
            // and give the reason on standard error.
            Assert.Equal(1, Run(temp, "--update-existing", out error));
            Assert.Contains("Bukan folder instalasi", error);
        }
    }
}
