using System;
using System.IO;
using System.Linq;

/// <summary>
/// A fresh folder under the system temp path, deleted on Dispose. Write creates parent folders.
/// </summary>
public sealed class Temp : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "EvriTra.Tests-" + Guid.NewGuid().ToString("N"));

    public Temp() { Directory.CreateDirectory(Root); }

    public string Write(string relative, string text)
    {
        string path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// A PresentMon CSV with the identity columns: one row per frame time.
    /// </summary>
    public string Csv(string name, int frames, double ms, string app = "Wow.exe", string pid = "42", Func<int, string> swap = null)
    {
        return Write(name, "Application,ProcessID,SwapChainAddress,MsBetweenPresents\n" + string.Concat(Enumerable.Range(0, frames).Select(i => app + "," + pid + "," + (swap == null ? "0x1" : swap(i)) + "," + ms.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n")));
    }

    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}
