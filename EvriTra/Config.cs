/*
 * Reads a game config, plans bounded edits to a fixed set of SET lines, and writes them with a
 * backup that can later be undone. Preview validates the path, decodes the bytes while keeping any
 * byte-order mark, and rewrites matching lines into a Plan holding the original bytes, their
 * SHA-256 hash and the result. Apply must receive that Plan: it rechecks the hash, stores
 * original.bin and a backup.json journal in a fresh folder under Storage, and only then replaces
 * the config. RecoveryStatus and Restore read that journal back and compare current file hashes
 * with BeforeHash and AfterHash to decide what to do.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Shapes;
using Path = System.IO.Path;
using System.Windows.Input;
using Forms = System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;

namespace EvriTra {
  public static class Config {
    /// <summary>
    /// Every Apply creates one subfolder here; Restore and RecoveryStatus take such a subfolder as
    /// their dir argument.
    /// </summary>
    public static string Storage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvriTra", "Backups");
    /// <summary>
    /// Matches a whole line of the form SET key "value", with anything allowed after the closing
    /// quote; the value cannot hold a quote or line break. The named groups let callers rebuild a
    /// line with only the value swapped. With Multiline, the lookahead keeps a trailing carriage
    /// return out of tail. Example: SET maxFPS "144" gives key maxFPS and value 144.
    /// </summary>
    private static readonly Regex Line = new Regex(@"^(?<prefix>[ \t]*SET[ \t]+)(?<key>[A-Za-z0-9_]+)(?<gap>[ \t]+"")(?<value>[^""\r\n]*)(?<tail>""[^\r\n]*)(?=\r?$)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
    /// <summary>
    /// Uppercase hex with dashes removed; all change detection in this class compares these
    /// strings.
    /// </summary>
    public static string Digest(byte[] data) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""); }
    public static void ValidatePath(string path) {
      string full = Path.GetFullPath(path);
      bool vampir = VampirConfig.IsPath(full);
      if (vampir) VampirConfig.Project(full);
      // UNC paths starting with \\ are refused even when VampirConfig accepts the path.
      if (full.StartsWith(@"\\") || (!vampir && (!string.Equals(Path.GetFileName(full), "Config.wtf", StringComparison.OrdinalIgnoreCase) || !string.Equals(new DirectoryInfo(Path.GetDirectoryName(full)).Name, "WTF", StringComparison.OrdinalIgnoreCase))))
        throw new IOException("Pilih file WTF\\Config.wtf dari folder WoW yang ingin kamu atur.");
      if (!File.Exists(full) || new FileInfo(full).Length > 2097152) throw new IOException("Config tidak ditemukan atau ukurannya lebih dari 2 MB.");
      if ((File.GetAttributes(full) & (FileAttributes.ReadOnly | FileAttributes.ReparsePoint)) != 0) throw new IOException("File read-only atau link tidak dapat diubah.");
      // Walks up to the root, so a link on any ancestor folder is rejected, not just on the file's
      // own folder.
      for (DirectoryInfo cursor = new DirectoryInfo(Path.GetDirectoryName(full)); cursor != null; cursor = cursor.Parent)
        if ((cursor.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Folder link tidak didukung. Pilih folder instalasi langsung.");
    }
    /// <summary>
    /// Reports the byte-order mark length in prefix so callers can decode after it and later copy
    /// the same bytes back. The returned encodings throw on invalid bytes instead of substituting
    /// them.
    /// </summary>
    internal static Encoding Decode(byte[] raw, out int prefix) {
      prefix = 0;
      // UTF-32 LE starts with FF FE, so it must be checked before the UTF-16 LE test below would
      // accept it.
      if (raw.Length >= 4 && ((raw[0] == 0xff && raw[1] == 0xfe && raw[2] == 0 && raw[3] == 0) || (raw[0] == 0 && raw[1] == 0 && raw[2] == 0xfe && raw[3] == 0xff)))
        throw new IOException("Encoding UTF-32 tidak didukung.");
      if (raw.Length >= 2 && raw[0] == 0xff && raw[1] == 0xfe) { prefix = 2; return new UnicodeEncoding(false, true, true); }
      if (raw.Length >= 2 && raw[0] == 0xfe && raw[1] == 0xff) { prefix = 2; return new UnicodeEncoding(true, true, true); }
      if (raw.Length >= 3 && raw[0] == 0xef && raw[1] == 0xbb && raw[2] == 0xbf) prefix = 3;
      return new UTF8Encoding(prefix == 3, true);
    }
    /// <summary>
    /// Builds a Plan without writing anything; a throw from any step means no plan at all.
    /// </summary>
    public static Plan Preview(string path, string profile, int fps, bool preserveScale = false) {
      // Paths VampirConfig claims are handled entirely there, skipping every check below.
      if (VampirConfig.IsPath(path)) return VampirConfig.Preview(path, profile, fps, preserveScale);
      ValidatePath(path);
      if (!new[] { "Balanced", "High FPS", "Low Spec" }.Contains(profile) || !new[] { 30, 45, 60, 90, 120 }.Contains(fps)) throw new ArgumentException("Profil atau target FPS tidak valid.");
      // Original and Hash are what Apply later compares against the file on disk.
      var p = new Plan { Path = Path.GetFullPath(path), Original = File.ReadAllBytes(path) }; p.Hash = Digest(p.Original); int prefix; var enc = Decode(p.Original, out prefix);
      // A NUL after decoding means the bytes were not text in the detected encoding.
      string text = enc.GetString(p.Original, prefix, p.Original.Length - prefix); if (text.IndexOf('\0') >= 0) throw new IOException("Config bukan teks yang valid.");
      var matches = Line.Matches(text).Cast<Match>().ToList(); if (matches.Count < 2) throw new IOException("Isi file tidak dikenali sebagai config WoW.");
      // Duplicates are refused because Replace would edit every copy and Restore needs exactly one
      // line per key.
      var duplicate = matches.GroupBy(m => m.Groups["key"].Value, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1); if (duplicate != null) throw new IOException("Config punya key ganda: " + duplicate.Key + ". Rapikan melalui game sebelum mencoba lagi.");
      var targets = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) {
        { "maxFPS", fps }, { "maxFPSBk", 30 }, { "useMaxFPS", 1 }, { "useMaxFPSBk", 1 }, { "shadowMode", profile == "Balanced" ? 1 : 0 }, { "SSAO", 0 }, { "RenderScale", profile == "Low Spec" ? .75 : profile == "High FPS" ? .85 : 1 }
      };
      // Missing keys are only reported; lines are never appended.
      foreach (string key in targets.Keys) if (!matches.Any(m => string.Equals(m.Groups["key"].Value, key, StringComparison.OrdinalIgnoreCase))) p.Skipped.Add(key + " — tidak ada di config; tidak ditambahkan.");
      text = Line.Replace(text, m => {
        string key = m.Groups["key"].Value, raw = m.Groups["value"].Value; double target; if (!targets.TryGetValue(key, out target)) return m.Value;
        if (preserveScale && key.Equals("RenderScale", StringComparison.OrdinalIgnoreCase)) return m.Value;
        // Throwing inside the evaluator aborts the whole Replace, so a bad value never yields a
        // partial plan.
        double current; if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out current) || double.IsNaN(current) || double.IsInfinity(current) || current < 0) throw new IOException("Nilai " + key + " tidak dikenali. Tidak ada perubahan diterapkan.");
        bool toggle = key.StartsWith("use", StringComparison.OrdinalIgnoreCase); bool fpsCap = key.StartsWith("maxFPS", StringComparison.OrdinalIgnoreCase);
        // A use toggle is changed only when the key without its prefix exists; for example
        // useMaxFPS needs maxFPS. Toggles are then set to 1 whatever their current value.
        if (toggle && !matches.Any(x => string.Equals(x.Groups["key"].Value, key.Substring(3), StringComparison.OrdinalIgnoreCase))) { p.Skipped.Add(key + " — pasangan FPS cap tidak ada; toggle tidak diubah."); return m.Value; }
        // Other keys only move down: RenderScale 0.9 with target .85 becomes .85, while 0.7 stays
        // 0.7. An FPS cap of 0 is replaced outright, so maxFPS 0 with fps 60 becomes 60.
        if (!toggle && (!fpsCap || current != 0)) target = Math.Min(current, target);
        // A value already at the target produces no Change, so an up-to-date config yields an
        // empty plan, which Apply refuses.
        if (Math.Abs(current-target) < .00001) return m.Value;
        // Invariant format with at most two decimals: .85 is written 0.85 and 60 stays 60.
        string shown = target.ToString("0.##", CultureInfo.InvariantCulture);
        string reason = toggle ? "Aktifkan batas FPS yang sudah tersedia." : fpsCap ? "Batasi beban; ini batas FPS, bukan jaminan FPS tercapai." : key.Equals("RenderScale", StringComparison.OrdinalIgnoreCase) ? "Resolusi internal lebih rendah; gambar bisa kurang tajam." : "Kurangi beban bayangan / ambient occlusion.";
        p.Changes.Add(new Change { Key = key, Before = raw, After = shown, Reason = reason });
        // Rebuilt from captured parts so spacing, quotes, key casing and trailing text survive.
        return m.Groups["prefix"].Value + key + m.Groups["gap"].Value + shown + m.Groups["tail"].Value;
      });
      // GetBytes writes no mark, so the original mark bytes are prepended to keep the file's byte
      // order and BOM.
      p.Result = p.Original.Take(prefix).Concat(enc.GetBytes(text)).ToArray();
      return p;
    }
    /// <summary>
    /// Throws if any running process looks like the game: for VampirConfig paths
    /// GameLibrary.Matches decides, otherwise a name starting with Wow counts. Processes whose name
    /// can no longer be read raise InvalidOperationException and are skipped.
    /// </summary>
    public static void EnsureGameClosed(string path = null) {
      foreach (Process p in Process.GetProcesses()) using (p) {
        try { bool installedGame = path != null && VampirConfig.IsPath(path) ? GameLibrary.Matches(VampirConfig.Game(path), p.ProcessName) : p.ProcessName.StartsWith("Wow", StringComparison.OrdinalIgnoreCase); if (installedGame) throw new IOException("Tutup client game sebelum Apply atau Restore."); }
        catch (InvalidOperationException) { }
      }
    }
    /// <summary>
    /// Writes a uniquely named temp file beside the target, flushes it to disk, then swaps it in,
    /// so the target is never half-written. The finally removes the temp if any step threw.
    /// </summary>
    private static void AtomicWrite(string path, byte[] data) {
      string tmp = path + ".evsabex-" + Guid.NewGuid().ToString("N") + ".tmp";
      try {
        using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { fs.Write(data, 0, data.Length); fs.Flush(true); }
        if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
      } finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    /// <summary>
    /// Returns the backup folder. The journal and original.bin are saved as Prepared before the
    /// config is touched, so an interruption leaves what RecoveryStatus and Restore need.
    /// </summary>
    public static string Apply(Plan p) {
      EnsureGameClosed(p.Path); ValidatePath(p.Path); if (p.Changes.Count == 0) throw new IOException("Tidak ada perubahan untuk diterapkan."); if (Digest(File.ReadAllBytes(p.Path)) != p.Hash) throw new IOException("Config berubah setelah preview. Buat preview baru dulu.");
      // UTC time plus a GUID keeps two applies in the same second apart.
      string dir = Path.Combine(Storage, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir);
      Backup b = new Backup { Path=p.Path, BeforeHash=p.Hash, AfterHash=Digest(p.Result), Created=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), State="Prepared", Changes=p.Changes };
      AtomicWrite(Path.Combine(dir,"original.bin"), p.Original); SaveJournal(dir,b);
      // Game and hash checks repeat after the backup writes, so a change made meanwhile aborts
      // with the backup kept.
      EnsureGameClosed(p.Path);
      if (Digest(File.ReadAllBytes(p.Path)) != p.Hash) throw new IOException("Config berubah. Apply dibatalkan; backup tetap tersimpan.");
      // Reading the file back confirms the replace really landed.
      AtomicWrite(p.Path, p.Result); if (Digest(File.ReadAllBytes(p.Path)) != b.AfterHash) throw new IOException("Verifikasi Apply gagal. Backup tersimpan; buka Backups untuk memeriksa dan Restore.");
      b.State="Applied"; SaveJournal(dir,b); return dir;
    }
    private static void SaveJournal(string dir, Backup b) { AtomicWrite(Path.Combine(dir,"backup.json"), Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(b))); }
    /// <summary>
    /// Size is checked before deserializing so an oversized journal is never parsed.
    /// </summary>
    public static Backup ReadBackup(string dir) { string f=Path.Combine(dir,"backup.json"); if (new FileInfo(f).Length>65536) throw new IOException("Metadata backup terlalu besar."); return new JavaScriptSerializer().Deserialize<Backup>(File.ReadAllText(f)); }
    /// <summary>
    /// Any state other than Prepared means Apply finished and is returned as is; Prepared is
    /// classified by comparing original.bin with BeforeHash and the config with both hashes.
    /// </summary>
    public static string RecoveryStatus(string dir) {
      Backup b = ReadBackup(dir); if (b.State != "Prepared") return b.State; ValidatePath(b.Path); byte[] data = File.ReadAllBytes(Path.Combine(dir,"original.bin")); if (Digest(data) != b.BeforeHash) return "Interrupted: backup integrity failed";
      string current = Digest(File.ReadAllBytes(b.Path)); if (current == b.BeforeHash) return "Interrupted: original settings intact"; if (current == b.AfterHash) return "Interrupted: settings applied; Restore available"; return "Interrupted: config changed; review before Restore";
    }
    /// <summary>
    /// Config equal to BeforeHash needs nothing; equal to AfterHash gets original.bin back whole;
    /// anything else gets only the recorded keys reset.
    /// </summary>
    public static void Restore(string dir) {
      Backup b = ReadBackup(dir); EnsureGameClosed(b.Path); ValidatePath(b.Path);
      byte[] backup = File.ReadAllBytes(Path.Combine(dir,"original.bin")); if (Digest(backup) != b.BeforeHash) throw new IOException("Backup gagal verifikasi. Restore dibatalkan.");
      byte[] raw = File.ReadAllBytes(b.Path); string current=Digest(raw); if (current == b.BeforeHash) { b.State="Restored"; SaveJournal(dir,b); return; }
      byte[] output = backup;
      // VampirConfig paths do their own key-by-key restore.
      if (current != b.AfterHash && VampirConfig.IsPath(b.Path)) output = VampirConfig.RestoreChanges(raw, b.Changes);
      else if (current != b.AfterHash) {
        int prefix; var enc = Decode(raw, out prefix); string text = enc.GetString(raw, prefix, raw.Length-prefix);
        var matches = Line.Matches(text).Cast<Match>().ToList();
        foreach (var change in b.Changes) {
          var found = matches.Where(m => m.Groups["key"].Value.Equals(change.Key, StringComparison.OrdinalIgnoreCase)).ToArray();
          // Each recorded key must appear once and still hold its Before or After text. With
          // Before 144 and After 60, a maxFPS of 144 or 60 passes, but 75 stops the restore.
          if (found.Length != 1 || (found[0].Groups["value"].Value != change.After && found[0].Groups["value"].Value != change.Before)) throw new IOException("Setting " + change.Key + " berubah lagi setelah Apply. Restore dihentikan agar pilihan barumu tidak tertimpa. Backup tetap tersimpan.");
        }
        // Only recorded keys get their Before text back, so other edits made since Apply are kept.
        text = Line.Replace(text, m => { var c=b.Changes.FirstOrDefault(x=>x.Key.Equals(m.Groups["key"].Value,StringComparison.OrdinalIgnoreCase)); return c==null ? m.Value : m.Groups["prefix"].Value+m.Groups["key"].Value+m.Groups["gap"].Value+c.Before+m.Groups["tail"].Value; });
        output = raw.Take(prefix).Concat(enc.GetBytes(text)).ToArray();
      }
      EnsureGameClosed(b.Path);
      // A change since current was read aborts before writing.
      if (Digest(File.ReadAllBytes(b.Path)) != current) throw new IOException("Config berubah saat Restore. Coba lagi setelah game ditutup.");
      // The journal is marked Restored only after the written bytes verify.
      AtomicWrite(b.Path, output); if (Digest(File.ReadAllBytes(b.Path)) != Digest(output)) throw new IOException("Verifikasi Restore gagal. Backup tetap tersimpan."); b.State="Restored"; SaveJournal(dir,b);
    }
  }

}
