/*
 * Installs, updates and removes a per-user copy of an application under the local application data
 * Programs folder, using files embedded in this executable as manifest resources. Main picks a
 * mode from its arguments: a silent update of an existing install, a payload check or self-test,
 * an uninstall that relaunches from a temporary copy, or a WinForms wizard shown after a language
 * dialog. Install and Uninstall share the static paths, the marker file and the per-user uninstall
 * registry key. Extract and RemoveOwned pass VerifyDirectory before they touch the folder, and
 * Extract checks the embedded payload against its SHA-256 manifest first. The wizard runs the work
 * on a background task and marshals progress back to the UI thread, and the static language flag
 * that SelectLanguage sets decides every string T returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Setup {
    /// <summary>
    /// Exact text of install.marker. VerifyDirectory compares the whole file content to this value,
    /// so changing it makes folders from earlier installs fail the marker check and be refused for
    /// update and removal.
    /// </summary>
    const string Marker = "EVRITRA_INSTALL_V1";
    static readonly string ProgramsRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
    static readonly string InstallDir = Path.Combine(ProgramsRoot, "EvriTra");
    static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvriTra");
    /// <summary>
    /// Extract writes these names in this order and RemoveOwned deletes only these names plus the
    /// setup copy and the marker. VerifyPayload needs one manifest line per entry, so adding a name
    /// here also needs an embedded resource and a manifest line.
    /// </summary>
    static readonly string[] Payloads = {"EvriTra.exe", "PresentMon.exe", "THIRD-PARTY-NOTICES.txt", "README.md", "RESEARCH.md"};
    /// <summary>
    /// Per-user key under HKCU. Install writes it last, and update mode and Uninstall compare its
    /// InstallLocation value to InstallDir before they change anything.
    /// </summary>
    const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\EvriTra";
    /// <summary>
    /// Name of the copy of setup stored in the install folder; the registered uninstall string runs
    /// that copy with --uninstall.
    /// </summary>
    const string SetupName = "EvriTra-Setup.exe";
    /// <summary>
    /// Set only by SelectLanguage, so it stays false in the console modes and T returns English
    /// there.
    /// </summary>
    static bool Indonesian;

    /// <summary>
    /// Runs the installed helper against this setup process and turns its exit code or any
    /// exception into a message for the finish page. It never throws, so the install that has
    /// already completed is still reported as installed when the check fails. The wizard calls it
    /// on its worker thread after Install.
    /// </summary>
    static string CheckRecordingAccess() {
        try {
            string helper = Path.Combine(InstallDir, "PresentMon.exe");
            // The installed helper must hash-match the embedded copy before it is started. A
            // mismatch or a missing file reaches the general catch and becomes an "Installed.
            // Recording check:" message.
            if (!File.Exists(helper) || Hash(File.ReadAllBytes(helper)) != Hash(Resource("PresentMon.exe")))
                throw new IOException("Recording helper integrity check failed.");
            int processId;
            // The helper is pointed at setup's own process id, which stays alive for the whole
            // probe.
            using (Process current = Process.GetCurrentProcess()) processId = current.Id;
            // The new GUID gives every probe, including the elevated retry, its own session name.
            string arguments = "--process_id " + processId + " --session_name Evsabex-Setup-" + Guid.NewGuid().ToString("N") + " --timed 1 --terminate_after_timed --no_csv --no_console_stats --no_track_input";
            bool elevated = false;
            int code = ProbeRecording(helper, arguments, false);
            // Only exit code 6 leads to a second attempt with elevation; any other non-zero code
            // is reported as is. A success after the retry switches the text to advise
            // Administrator capture.
            if (code == 6) { elevated = true; code = ProbeRecording(helper, arguments, true); }
            if (code != 0)
                return T("Installed. Recording access check did not succeed (code ", "Terpasang. Pemeriksaan akses recording belum berhasil (kode ") + code + T("). Try Administrator capture in Benchmark. No driver settings were changed.", "). Coba Administrator capture di Benchmark. Setting driver tidak berubah.");
            return T("Recording access check passed. ", "Pemeriksaan akses recording berhasil. ")
                + (elevated ? T("Select Administrator capture in Benchmark. Windows will request approval for each elevated recording.", "Pilih Administrator capture di Benchmark. Windows akan meminta persetujuan setiap recording dengan izin admin.") : T("Capture can run with this account's current permissions.", "Capture bisa berjalan dengan izin akun saat ini."))
                + T(" This checks trace access, not game FPS or compatibility.", " Ini mengecek akses trace, bukan FPS atau kompatibilitas game.");
        } catch (Win32Exception exception) {
            // Code 1223 gets the message about cancelled approval; other Win32 failures, such as
            // the helper failing to start, append the system message.
            if (exception.NativeErrorCode == 1223)
                return T("Installed. Administrator approval was cancelled. You can enable Administrator capture later in Benchmark.", "Terpasang. Persetujuan Administrator dibatalkan. Administrator capture bisa dipilih nanti di Benchmark.");
            return T("Installed. Recording check: ", "Terpasang. Pemeriksaan recording: ") + exception.Message;
        } catch (Exception exception) {
            return T("Installed. Recording check: ", "Terpasang. Pemeriksaan recording: ") + exception.Message;
        }
    }
    /// <summary>
    /// Starts the helper and returns its exit code after waiting at most 15000 ms (15 s); a longer
    /// run throws an IOException. The runas verb, which requests elevation, needs UseShellExecute,
    /// so elevated runs use the shell. CreateNoWindow only takes effect without the shell, so it is
    /// set just for normal runs.
    /// </summary>
    static int ProbeRecording(string helper, string args, bool elevated) {
        ProcessStartInfo info = new ProcessStartInfo(helper, args) { UseShellExecute = elevated, CreateNoWindow = !elevated, WindowStyle = ProcessWindowStyle.Hidden };
        if (elevated) info.Verb = "runas";
        using (Process process = Process.Start(info)) {
            if (!process.WaitForExit(15000)) throw new IOException(T("Recording check is still pending. No Windows permission was changed.", "Pemeriksaan recording belum selesai. Izin Windows tidak diubah."));
            return process.ExitCode;
        }
    }

    /// <summary>
    /// Returns 0 on success and 1 on failure in every mode. STA is needed for the WinForms wizard
    /// and the COM shell object used for shortcuts.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
        // Update mode needs this flag as the only argument. It refuses unless the folder already
        // holds a matching marker and the registry entry points at InstallDir. Errors go to stderr
        // with exit code 1 and no window. Language stays English here.
        if (args.Length == 1 && args[0] == "--update-existing") {
            try {
                VerifyDirectory(InstallDir, ProgramsRoot, true);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                    if (key == null || !string.Equals(key.GetValue("InstallLocation") as string, InstallDir, StringComparison.OrdinalIgnoreCase)) {
                        throw new IOException("Instalasi milik EVSABEX Game Optimizer tidak ditemukan.");
                    }
                // Passing false means no desktop shortcut is created; an existing desktop shortcut
                // is left as it is.
                Install(false);
                return 0;
            } catch (Exception exception) {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }
        // Either flag may appear anywhere in the arguments. --self-test also runs SelfTest after
        // the payload check.
        if (args.Contains("--verify-payload") || args.Contains("--self-test")) {
            try {
                VerifyPayload();
                if (args.Contains("--self-test")) SelfTest();
                return 0;
            } catch (Exception exception) {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            // The registered uninstaller runs from InstallDir, and RemoveOwned deletes that very
            // file. Setup therefore copies itself to a uniquely named file in the temp folder,
            // starts the copy with --uninstall-copy and exits at once.
            if (args.Contains("--uninstall")) {
                string temp = Path.Combine(Path.GetTempPath(), "EvriTra-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
                File.Copy(Assembly.GetExecutingAssembly().Location, temp);
                Process.Start(new ProcessStartInfo(temp, "--uninstall-copy") { UseShellExecute = true });
                return 0;
            }
            ShowForm(args.Contains("--uninstall-copy"));
            return 0;
        } catch (Exception exception) {
            // Any exception in the UI path ends as a message box and exit code 1.
            MessageBox.Show(exception.Message, "EVSABEX Game Optimizer Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }
    }

    /// <summary>
    /// Reads a whole embedded resource by its bare file name, which must equal the resource's
    /// logical name exactly. A missing resource throws an IOException that names it.
    /// </summary>
    static byte[] Resource(string name) {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (MemoryStream memory = new MemoryStream()) {
            if (stream == null) throw new IOException("Isi installer tidak lengkap: " + name);
            stream.CopyTo(memory);
            return memory.ToArray();
        }
    }
    static string Hash(byte[] bytes) {
        // Produces uppercase hex without separators: BitConverter gives "0A-FF", which becomes
        // "0AFF". Manifest lines must use uppercase hex, because the later comparisons are
        // case-sensitive.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
    }
    /// <summary>
    /// The manifest is UTF-8 with an optional BOM, split on CR and LF with blank lines dropped. Its
    /// entry count must equal Payloads.Length (5). Each payload needs at least 100 bytes and an
    /// exact line of "HASH", two spaces, then the name. A trailing blank line passes, but a sixth
    /// entry or a trailing space on a line fails.
    /// </summary>
    static void VerifyPayload() {
        string text = Encoding.UTF8.GetString(Resource("payload.sha256")).TrimStart('\uFEFF');
        var expected = text.Split(new[] {'\r','\n'}, StringSplitOptions.RemoveEmptyEntries);
        if (expected.Length != Payloads.Length) throw new IOException("Manifest installer tidak cocok.");
        foreach (string name in Payloads) {
            byte[] bytes = Resource(name);
            if (bytes.Length < 100 || !expected.Contains(Hash(bytes) + "  " + name)) throw new IOException("Integritas paket gagal: " + name);
            // Executables must start with the "MZ" header bytes.
            if (name.EndsWith(".exe") && (bytes[0] != 'M' || bytes[1] != 'Z')) throw new IOException("Executable tidak valid.");
        }
    }
    /// <summary>
    /// The target must be a direct child of allowedParent. For example, ProgramsRoot\EvriTra
    /// passes, while ProgramsRoot\a\EvriTra and ProgramsRoot itself fail. The trailing separator
    /// stops a sibling such as "Programs2" from passing the prefix test.
    /// </summary>
    static void VerifyDirectory(string target, string allowedParent, bool requireMarker) {
        // Normalizes the parent to a full path with exactly one trailing separator, whether or not
        // the caller included one.
        string parent = Path.GetFullPath(allowedParent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(target);
        if (!full.StartsWith(parent, StringComparison.OrdinalIgnoreCase) ||
            Path.GetDirectoryName(full) != parent.TrimEnd(Path.DirectorySeparatorChar)) throw new IOException("Target instalasi tidak valid.");
        // Walks from the target up to the root and rejects any existing level that is a junction
        // or symlink. Levels that don't exist yet are skipped, so a target that hasn't been
        // created passes.
        for (DirectoryInfo item = new DirectoryInfo(full); item != null; item = item.Parent)
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Folder junction/symlink tidak didukung.");
        string markerPath = Path.Combine(target, "install.marker");
        // An existing marker must be a regular file whose full text equals Marker. Nothing is
        // trimmed, so a marker with a trailing newline fails.
        if (File.Exists(markerPath) && ((File.GetAttributes(markerPath) & FileAttributes.ReparsePoint) != 0 || File.ReadAllText(markerPath) != Marker)) throw new IOException("Penanda instalasi tidak cocok.");
        // Update and removal pass true, so only a folder that setup has marked can be changed or
        // emptied.
        if (requireMarker && !File.Exists(markerPath)) throw new IOException("Bukan folder instalasi EVSABEX Game Optimizer. Tidak ada berkas dihapus.");
        // Without a marker the target must be missing or empty. A fresh install therefore never
        // writes into a folder holding other data, while a marked folder may contain extra files.
        if (!File.Exists(markerPath) && Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any()) throw new IOException("Folder tujuan berisi data lain; tidak ditimpa.");
    }
    /// <summary>
    /// Blocks when any process with the main app's name is running, whatever its path. Each Process
    /// object found is disposed.
    /// </summary>
    static void RequireClosed() {
        bool open = false;
        foreach (Process p in Process.GetProcessesByName("EvriTra")) using (p) open = true;
        if (open) throw new IOException("Tutup semua versi EVSABEX Game Optimizer terlebih dahulu.");
    }
    /// <summary>
    /// Writes to a random ".new" file in the same folder and then swaps it in: File.Replace when
    /// the destination exists, File.Move otherwise. Keeping both files in one folder keeps them on
    /// one volume, which File.Replace requires. A destination that is a link is refused before
    /// anything is written.
    /// </summary>
    static void ReplaceOwned(string target, string name, byte[] bytes) {
        string dst = Path.Combine(target, name);
        if (File.Exists(dst) && (File.GetAttributes(dst) & FileAttributes.ReparsePoint) != 0) throw new IOException("File tujuan tidak boleh berupa link.");
        string temp = Path.Combine(target, Guid.NewGuid().ToString("N") + ".new");
        File.WriteAllBytes(temp, bytes);
        if (File.Exists(dst)) File.Replace(temp, dst, null); else File.Move(temp, dst);
    }
    /// <summary>
    /// The order matters. The payload is verified before the disk is touched, and the folder is
    /// verified before it is created. The marker is written before the payloads, so a half-finished
    /// extraction is still recognized as owned and can be updated or removed later.
    /// </summary>
    static void Extract(string target, string allowedParent) {
        VerifyPayload();
        VerifyDirectory(target, allowedParent, false);
        Directory.CreateDirectory(target);
        ReplaceOwned(target, "install.marker", Encoding.UTF8.GetBytes(Marker));
        foreach (string name in Payloads) ReplaceOwned(target, name, Resource(name));
        string currentSetup = Assembly.GetExecutingAssembly().Location;
        // When setup is already running from the target's own copy, as in an update started from
        // the installed uninstaller file, it doesn't copy itself onto itself.
        if (!string.Equals(Path.GetFullPath(currentSetup), Path.Combine(target, SetupName), StringComparison.OrdinalIgnoreCase))
            ReplaceOwned(target, SetupName, File.ReadAllBytes(currentSetup));
    }
    /// <summary>
    /// Checks the platform, then reports progress at 10, 70, 85 and 100 through the callback, or
    /// through a no-op when none is given. The wizard calls this on a worker thread, and its
    /// callback marshals updates to the UI.
    /// </summary>
    static void Install(bool desktop, Action<int, string> progress = null) {
        if (!Environment.Is64BitOperatingSystem) throw new InvalidOperationException(T("This application requires 64-bit Windows.", "Aplikasi ini membutuhkan Windows 64-bit."));
        // A missing key or Release value reads as 0. Any value below 528040 is rejected with the
        // message asking for .NET Framework 4.8. The key is only read, so no administrator rights
        // are needed.
        using (RegistryKey dotnet = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            if (dotnet == null || Convert.ToInt32(dotnet.GetValue("Release", 0)) < 528040)
                throw new InvalidOperationException("Butuh .NET Framework 4.8 dari Microsoft. Tidak diunduh otomatis.");
        if (progress == null) progress = (value, message) => { };
        progress(10, T("Checking installation files…", "Memeriksa file instalasi…"));
        // Runs before any file is written, so a running app stops the install with nothing
        // changed.
        RequireClosed();
        Extract(InstallDir, ProgramsRoot);
        progress(70, T("Creating shortcuts…", "Membuat shortcut…"));
        // The Start Menu shortcut is always made. A same-named shortcut pointing elsewhere throws
        // here, after the files are extracted but before the registry entry exists.
        Shortcut(Environment.SpecialFolder.Programs, false);
        if (desktop) Shortcut(Environment.SpecialFolder.DesktopDirectory, false);
        progress(85, T("Registering the uninstaller…", "Mendaftarkan uninstaller…"));
        // The uninstall entry is written last, so it exists only once the files and shortcuts are
        // in place. The setup path is quoted so that spaces in the profile path survive; NoModify
        // and NoRepair are stored as DWORD 1.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath)) {
            key.SetValue("DisplayName", "EVSABEX Game Optimizer");
            key.SetValue("DisplayVersion", "0.6.0");
            key.SetValue("Publisher", "EVSABEX MMORPG");
            key.SetValue("InstallLocation", InstallDir);
            key.SetValue("DisplayIcon", Path.Combine(InstallDir, "EvriTra.exe"));
            key.SetValue("UninstallString", "\"" + Path.Combine(InstallDir, SetupName) + "\" --uninstall");
            key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1);
        }
        progress(100, T("Installation complete.", "Instalasi selesai."));
    }
    /// <summary>
    /// Makes two passes. The first checks every owned name for links before anything is deleted, so
    /// a refusal leaves the folder untouched. The second deletes only the listed names. The folder
    /// itself is removed only when nothing else is left, non-recursively, so unrelated files keep
    /// it in place.
    /// </summary>
    static void RemoveOwned(string target, string allowedParent) {
        VerifyDirectory(target, allowedParent, true);
        string[] names = Payloads.Concat(new[] { SetupName, "install.marker" }).ToArray();
        foreach (string name in names) {
            string at = Path.Combine(target, name);
            if (File.Exists(at) && (File.GetAttributes(at) & FileAttributes.ReparsePoint) != 0) throw new IOException("File instalasi tidak valid.");
        }
        foreach (string name in names) {
            string at = Path.Combine(target, name);
            if (File.Exists(at)) File.Delete(at);
        }
        if (!Directory.EnumerateFileSystemEntries(target).Any()) Directory.Delete(target, false);
    }
    /// <summary>
    /// Order: closed check, marker check, registry check, files, both shortcuts, then the registry
    /// key. A missing key is accepted but a key pointing elsewhere is refused. The key goes last,
    /// so a failure earlier leaves the entry for a retry; DeleteSubKey with false doesn't throw
    /// when it's gone.
    /// </summary>
    static void Uninstall() {
        RequireClosed(); VerifyDirectory(InstallDir, ProgramsRoot, true);
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
            if (key != null && !string.Equals(key.GetValue("InstallLocation") as string, InstallDir, StringComparison.OrdinalIgnoreCase)) throw new IOException("Entri uninstall menunjuk lokasi lain; tidak diubah.");
        RemoveOwned(InstallDir, ProgramsRoot);
        Shortcut(Environment.SpecialFolder.Programs, true); Shortcut(Environment.SpecialFolder.DesktopDirectory, true);
        Registry.CurrentUser.DeleteSubKey(RegistryPath, false);
    }
    /// <summary>
    /// Late-binds the WScript.Shell COM object through reflection. CreateShortcut loads an existing
    /// .lnk or starts a new one in memory, and its TargetPath is compared with the install's main
    /// executable. When removing, a missing file or a shortcut aimed elsewhere is left alone
    /// without error. When creating, one aimed elsewhere throws, and one aimed at the install is
    /// rewritten. The finally block releases both COM objects on every path, early returns
    /// included.
    /// </summary>
    static void Shortcut(Environment.SpecialFolder folder, bool remove) {
        string path = Path.Combine(Environment.GetFolderPath(folder), "EVSABEX Game Optimizer.lnk");
        string expectedTarget = Path.Combine(InstallDir, "EvriTra.exe");
        object shell = null; object link = null;
        try {
            if (remove && !File.Exists(path)) return;
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Shortcut berupa link tidak diubah.");
            Type type = Type.GetTypeFromProgID("WScript.Shell"); shell = Activator.CreateInstance(type);
            link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
            Type linkType = link.GetType();
            // A shortcut that doesn't exist yet has no meaningful target; the value only matters
            // when the file exists.
            string existingTarget = linkType.InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null) as string;
            if (File.Exists(path) && !string.Equals(existingTarget, expectedTarget, StringComparison.OrdinalIgnoreCase)) {
                if (remove) return;
                throw new IOException("Shortcut bernama sama menunjuk aplikasi lain; tidak ditimpa.");
            }
            if (remove) { File.Delete(path); return; }
            linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { expectedTarget });
            linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { InstallDir });
            linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        } finally { if (link != null) Marshal.FinalReleaseComObject(link); if (shell != null) Marshal.FinalReleaseComObject(shell); }
    }
    /// <summary>
    /// Exercises the file logic in a new temp folder. It extracts twice, the second pass going
    /// through File.Replace, and compares hashes. It plants an unrelated file and a foreign marker
    /// and expects removal to be refused, then restores the marker and expects a scoped removal.
    /// Last, it expects Extract to refuse the folder that is left. Any failure throws, and Main
    /// returns 1.
    /// </summary>
    static void SelfTest() {
        string temp = Path.Combine(Path.GetTempPath(), "EvriTra-InstallerTest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        string target = Path.Combine(temp, "EvriTra");
        Extract(target, temp); Extract(target, temp);
        foreach (string name in Payloads) if (Hash(File.ReadAllBytes(Path.Combine(target, name))) != Hash(Resource(name))) throw new Exception("Extract/update hash mismatch.");
        File.WriteAllText(Path.Combine(target, "keep-user.txt"), "Preserve unrelated data");
        File.WriteAllText(Path.Combine(target, "install.marker"), "OTHER_APP");
        // The foreign marker text fails VerifyDirectory's content check, so RemoveOwned must throw
        // before it deletes anything.
        bool foreignRefused = false; try { RemoveOwned(target, temp); } catch (IOException) { foreignRefused = true; }
        if (!foreignRefused || !File.Exists(Path.Combine(target, "EvriTra.exe"))) throw new Exception("Foreign marker not protected.");
        File.WriteAllText(Path.Combine(target, "install.marker"), Marker);
        // The folder survives this removal because keep-user.txt is still in it.
        RemoveOwned(target, temp);
        if (!File.Exists(Path.Combine(target, "keep-user.txt")) || File.Exists(Path.Combine(target, "EvriTra.exe"))) throw new Exception("Scoped uninstall failed.");
        bool unownedPopulatedRefused = false;
        // RemoveOwned deleted the marker but kept keep-user.txt, so the folder is non-empty and
        // unmarked, and Extract must refuse it.
        try { Extract(target, temp); } catch (IOException) { unownedPopulatedRefused = true; }
        if (!unownedPopulatedRefused) throw new Exception("Unowned populated target not protected.");
        File.WriteAllText(Path.Combine(temp, "PASS.txt"), "Payload integrity, extraction/update, foreign marker, scoped removal, unrelated-file preservation: PASS. Registry/shortcuts not exercised.");
    }

    static string T(string english, string indonesian) {
        return Indonesian ? indonesian : english;
    }

    /// <summary>
    /// Copies the decoded image into a new Bitmap so it no longer depends on the memory stream,
    /// which is disposed here; GDI+ images from Image.FromStream need their stream kept open. The
    /// caller owns and must dispose the result.
    /// </summary>
    static Image BrandImage() {
        using (MemoryStream stream = new MemoryStream(Resource("logo.png")))
        using (Image original = Image.FromStream(stream)) return new Bitmap(original);
    }

    /// <summary>
    /// Returns false when the dialog is cancelled or closed, and ShowForm then exits without
    /// showing the wizard. Index 1 selects Indonesian, and the prompt follows the selection live.
    /// </summary>
    static bool SelectLanguage() {
        using (Form form = new Form { Text = "Select Setup Language", ClientSize = new Size(430, 165), Font = new Font("Segoe UI", 9F), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false, MinimizeBox = false, AutoScaleDimensions = new SizeF(96F, 96F), AutoScaleMode = AutoScaleMode.Dpi })
        using (Image brand = BrandImage()) {
            PictureBox icon = new PictureBox { Image = brand, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(17, 20, 27), Location = new Point(16, 18), Size = new Size(75, 51) };
            Label prompt = new Label { Text = "Select the language to use during installation.", Location = new Point(104, 20), Size = new Size(310, 32) };
            ComboBox languages = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(104, 58), Size = new Size(307, 26) };
            languages.Items.AddRange(new object[] { "English", "Bahasa Indonesia" });
            languages.SelectedIndex = 0;
            Panel buttonPanel = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = SystemColors.Control };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(240, 13), Size = new Size(80, 27) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(330, 13), Size = new Size(80, 27) };
            buttonPanel.Controls.AddRange(new Control[] { ok, cancel });
            form.Controls.AddRange(new Control[] { icon, prompt, languages, buttonPanel });
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            languages.SelectedIndexChanged += delegate {
                prompt.Text = languages.SelectedIndex == 1 ? "Pilih bahasa yang digunakan selama instalasi." : "Select the language to use during installation.";
            };
            if (form.ShowDialog() != DialogResult.OK) return false;
            Indonesian = languages.SelectedIndex == 1;
            return true;
        }
    }

    /// <summary>
    /// removing is true only for the temp copy started with --uninstall-copy.
    /// </summary>
    static void ShowForm(bool removing) {
        if (!SelectLanguage()) return;
        using (InstallerWizard wizard = new InstallerWizard(removing)) Application.Run(wizard);
    }
    /// <summary>
    /// Pages run 0 welcome, 1 options, 2 ready, 3 progress and 4 finish. Uninstall skips page 1:
    /// Next from 0 jumps to 2, and Back from 2 returns to 0. While busy is set, navigation and
    /// closing are blocked.
    /// </summary>
    sealed class InstallerWizard : Form {
        readonly bool removing;
        int page;
        bool busy;
        readonly Image logo;
        readonly Label heading, subtitle;
        readonly Panel body;
        readonly Button back, next, cancel;
        /// <summary>
        /// These checkboxes are created once and re-added by Render, so their checked state
        /// survives Back and Next. Because Render detaches them, Dispose frees them explicitly.
        /// </summary>
        readonly CheckBox desktop, launch, recording;
        /// <summary>
        /// Written by the worker thread and read after the await; null means the check was skipped,
        /// and the finish page shows the default text.
        /// </summary>
        string recordingResult;
        /// <summary>
        /// Replaced each time page 3 renders; the report callback in Execute writes to whichever
        /// instances are current.
        /// </summary>
        ProgressBar progress;
        Label progressText;

        public InstallerWizard(bool uninstall) {
            removing = uninstall;
            Text = T("Setup", "Instalasi") + " - EVSABEX Game Optimizer 0.6.0";
            ClientSize = new Size(650, 460);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.White;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            logo = BrandImage();
            Panel header = new Panel { Location = new Point(0, 0), Size = new Size(650, 83), BackColor = Color.White };
            heading = new Label { Font = new Font("Segoe UI", 11F, FontStyle.Bold), Location = new Point(24, 15), Size = new Size(475, 25) };
            subtitle = new Label { Location = new Point(24, 44), Size = new Size(475, 34), ForeColor = Color.FromArgb(70, 70, 70) };
            PictureBox icon = new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(17, 20, 27), Location = new Point(520, 14), Size = new Size(108, 55) };
            header.Controls.AddRange(new Control[] { heading, subtitle, icon });
            body = new Panel { Location = new Point(0, 84), Size = new Size(650, 317), BackColor = Color.White };
            Label divider = new Label { Location = new Point(0, 82), Size = new Size(650, 1), BackColor = Color.FromArgb(215, 215, 215) };
            Panel footer = new Panel { Location = new Point(0, 402), Size = new Size(650, 58), BackColor = SystemColors.Control };
            footer.Controls.Add(new Label { Location = new Point(0, 0), Size = new Size(650, 1), BackColor = SystemColors.ControlDark });
            back = new Button { Text = T("< Back", "< Kembali"), Location = new Point(345, 16), Size = new Size(88, 28) };
            next = new Button { Location = new Point(438, 16), Size = new Size(88, 28) };
            cancel = new Button { Text = T("Cancel", "Batal"), Location = new Point(539, 16), Size = new Size(88, 28) };
            footer.Controls.AddRange(new Control[] { back, next, cancel });
            Controls.AddRange(new Control[] { header, divider, body, footer });
            desktop = new CheckBox { Text = T("Create a desktop shortcut", "Buat shortcut Desktop"), Location = new Point(30, 85), AutoSize = true };
            recording = new CheckBox { Text = T("Check FPS recording access (Windows may ask for Administrator)", "Cek akses recording FPS (Windows bisa meminta Administrator)"), Location = new Point(30, 112), AutoSize = true, Checked = true };
            launch = new CheckBox { Text = T("Launch EVSABEX Game Optimizer", "Buka EVSABEX Game Optimizer"), Location = new Point(30, 241), AutoSize = true, Checked = true };
            AcceptButton = next; CancelButton = cancel;
            back.Click += delegate { if (!busy && page > 0) { page = removing ? 0 : page - 1; Render(); } };
            cancel.Click += delegate { Close(); };
            // Page 4 opens the app when requested, shows only a message if that fails, then closes
            // without the exit prompt. Page 2 runs the work; any other page advances, jumping to
            // page 2 when removing.
            next.Click += async delegate { if (page == 4) { if (!removing && launch.Checked) { try { Process.Start(new ProcessStartInfo(Path.Combine(InstallDir, "EvriTra.exe")) { UseShellExecute = true }); } catch (Exception exception) { MessageBox.Show(this, T("Installed, but the app could not be opened. You can launch it from Start Menu.\r\n\r\n", "Sudah terpasang, tetapi aplikasi belum bisa dibuka. Coba buka dari Start Menu.\r\n\r\n") + exception.Message, Text); } } Close(); return; } if (page == 2) await Execute(); else { page = removing ? 2 : page + 1; Render(); } };
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                // Also blocks the title-bar close while work runs. On any page other than page 4,
                // closing asks for confirmation.
                if (busy) { e.Cancel = true; return; }
                if (page != 4 && MessageBox.Show(this, T("Exit Setup? Installation is not complete.", "Keluar dari instalasi? Pemasangan belum selesai."), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) e.Cancel = true;
            };
            Render();
        }

        /// <summary>
        /// Returns the label so page 3 can keep it as the progress text.
        /// </summary>
        Label Paragraph(string text, int y, int height) {
            Label label = new Label { Text = text, Location = new Point(30, y), Size = new Size(588, height) };
            body.Controls.Add(label); return label;
        }
        /// <summary>
        /// Detaches the reusable checkboxes first, so the loop below does not dispose them. Each
        /// Dispose removes Controls[0] from body, which is why the loop ends.
        /// </summary>
        void Render() {
            body.Controls.Remove(desktop); body.Controls.Remove(launch); body.Controls.Remove(recording);
            while (body.Controls.Count > 0) body.Controls[0].Dispose();
            // Back is hidden on pages 3 and 4 and never shows for uninstall except on page 2,
            // since page 1 is skipped.
            back.Visible = page > 0 && page < 3; back.Enabled = page > 0 && !busy;
            cancel.Enabled = !busy; cancel.Visible = page != 4; next.Enabled = !busy;
            next.Text = page == 4 ? T("Finish", "Selesai") : page == 2 ? (removing ? T("Uninstall", "Hapus") : T("Install", "Pasang")) : T("Next >", "Lanjut >");
            if (page == 0) {
                heading.Text = removing ? T("Uninstall EVSABEX Game Optimizer", "Hapus EVSABEX Game Optimizer") : T("Welcome to EVSABEX Setup", "Selamat datang di EVSABEX Setup");
                subtitle.Text = T("Game Optimizer · Community Preview 0.6.0", "Game Optimizer · Community Preview 0.6.0");
                Paragraph(removing ? T("This wizard removes EVSABEX Game Optimizer from this Windows account.", "Wizard ini menghapus EVSABEX Game Optimizer dari akun Windows ini.") : T("This wizard installs EVSABEX Game Optimizer on your computer.", "Wizard ini memasang EVSABEX Game Optimizer di komputer kamu."), 23, 40);
                Paragraph(removing ? T("Your game settings, backups, and preferences will be kept. Restore your settings in the app first if you want to undo previous changes.", "Config game, backup, dan preferensi tetap disimpan. Lakukan Restore di aplikasi terlebih dahulu jika ingin mengembalikan perubahan sebelumnya.")
                    : T("PC scan, lighter game profiles, backup and restore, and Apply & Restart.\r\n\r\nWindows 10/11 x64 · .NET Framework 4.8\r\nInstalls for your Windows account. No administrator access required.", "PC scan, profil grafis, backup dan restore, serta Apply & Restart.\r\n\r\nWindows 10/11 x64 · .NET Framework 4.8\r\nDipasang untuk akun Windows kamu. Tidak membutuhkan administrator."), 77, 120);
                Paragraph(T("Close EVSABEX Game Optimizer before continuing.\r\n\r\nClick Next to continue, or Cancel to exit Setup.", "Tutup EVSABEX Game Optimizer sebelum melanjutkan.\r\n\r\nKlik Lanjut untuk melanjutkan atau Batal untuk keluar."), 224, 70);
            } else if (page == 1) {
                heading.Text = T("Additional Tasks", "Pilihan tambahan");
                subtitle.Text = T("Choose shortcuts and the optional recording check.", "Pilih shortcut dan pemeriksaan akses recording.");
                Paragraph(T("A Start Menu shortcut is included.", "Shortcut Start Menu akan dibuat."), 25, 35);
                body.Controls.Add(desktop);
                body.Controls.Add(recording);
                Paragraph(T("Install location (current Windows account):", "Lokasi instalasi (akun Windows saat ini):"), 155, 25);
                body.Controls.Add(new TextBox { ReadOnly = true, Text = InstallDir, Location = new Point(30, 187), Size = new Size(588, 32) });
                Paragraph(T("The recording check starts a one-second local trace. It does not change drivers or Windows permissions. Windows may request approval again for future recordings.", "Pemeriksaan menjalankan trace lokal satu detik. Driver dan izin Windows tidak diubah. Windows bisa meminta persetujuan lagi saat recording berikutnya."), 232, 72);
            } else if (page == 2) {
                heading.Text = removing ? T("Ready to Uninstall", "Siap menghapus") : T("Ready to Install", "Siap memasang");
                subtitle.Text = removing ? T("Review the details before continuing.", "Periksa detail berikut sebelum melanjutkan.") : T("Setup is ready to install EVSABEX Game Optimizer.", "Setup siap memasang EVSABEX Game Optimizer.");
                Paragraph(removing ? T("Click Uninstall to remove the application.", "Klik Hapus untuk menghapus aplikasi.") : T("Click Install to continue, or Back to review your choices.", "Klik Pasang untuk melanjutkan, atau Kembali untuk mengubah pilihan."), 20, 40);
                // The summary reads the checkbox state at render time, so changes made after going
                // Back show up here.
                body.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(248, 248, 248), Location = new Point(30, 75), Size = new Size(588, 185), Text = T("Application", "Aplikasi") + ": EVSABEX Game Optimizer 0.6.0\r\n\r\n" + T("Destination", "Lokasi") + ":\r\n" + InstallDir + "\r\n\r\n" + (removing ? T("Game settings and backup files will be kept.", "Config game dan backup tetap disimpan.") : T("Shortcuts: Start Menu", "Shortcut: Start Menu") + (desktop.Checked ? T(" + Desktop", " + Desktop") : "") + "\r\n" + (recording.Checked ? T("FPS recording access check: Yes (may request Administrator)", "Cek akses recording FPS: Ya (bisa meminta Administrator)") : T("FPS recording access check: Skip", "Cek akses recording FPS: Lewati"))) });
            } else if (page == 3) {
                heading.Text = removing ? T("Uninstalling", "Menghapus") : T("Installing", "Memasang");
                subtitle.Text = T("Please wait while Setup finishes.", "Tunggu sampai proses selesai.");
                progressText = Paragraph(T("Preparing…", "Menyiapkan…"), 40, 55);
                progress = new ProgressBar { Location = new Point(30, 110), Size = new Size(588, 25), Minimum = 0, Maximum = 100 };
                body.Controls.Add(progress);
            } else {
                heading.Text = removing ? T("Uninstall Complete", "Selesai menghapus") : T("Setup Complete", "Instalasi selesai");
                subtitle.Text = T("EVSABEX Game Optimizer", "EVSABEX Game Optimizer");
                Paragraph(removing ? T("EVSABEX Game Optimizer has been removed. Your game settings, backups, and preferences were kept.", "EVSABEX Game Optimizer sudah dihapus. Config game, backup, dan preferensi tetap disimpan.") : T("EVSABEX Game Optimizer is installed. You can open it from the Start Menu.", "EVSABEX Game Optimizer sudah terpasang. Kamu bisa membukanya dari Start Menu."), 28, 75);
                if (!removing) Paragraph(recordingResult ?? T("Recording access check skipped. It is available when recording in the app.", "Pemeriksaan recording dilewati. Izin bisa diminta saat recording di aplikasi."), 103, 97);
                Paragraph(T("Click Finish to close Setup.", "Klik Selesai untuk menutup Setup."), 207, 30);
                if (!removing) body.Controls.Add(launch);
            }
            // Focusing Next makes Enter advance, matching AcceptButton.
            next.Focus();
        }
        /// <summary>
        /// Switches to page 3 and sets busy before the work starts. Checkbox values are read on the
        /// UI thread before Task.Run. report uses Invoke, so the worker waits until each UI update
        /// is applied. Success moves to page 4. Failure returns to page 2 with a message, so the
        /// user can retry.
        /// </summary>
        async Task Execute() {
            page = 3; busy = true; Render();
            bool desktopSelected = desktop.Checked;
            bool recordingSelected = recording.Checked;
            Action<int, string> report = (value, message) => Invoke(new Action(delegate { progress.Value = value; progressText.Text = message; }));
            try {
                await Task.Run(delegate {
                    if (removing) { report(10, T("Removing application files…", "Menghapus file aplikasi…")); Uninstall(); report(100, T("Complete", "Selesai")); }
                    else {
                        Install(desktopSelected, report);
                        if (recordingSelected) {
                            report(100, T("Checking recording access. Approve Windows UAC if prompted…", "Memeriksa akses recording. Setujui UAC Windows jika muncul…"));
                            recordingResult = CheckRecordingAccess();
                        }
                    }
                }); busy = false; page = 4; Render();
            } catch (Exception exception) { busy = false; page = 2; Render(); MessageBox.Show(this, T("Setup could not finish. You can retry after resolving this issue.\r\n\r\n", "Setup belum selesai. Atasi masalah berikut, lalu coba lagi.\r\n\r\n") + exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information); }
        }
        /// <summary>
        /// The checkboxes may be detached from the form when it closes, and the logo image is not a
        /// control, so they are disposed here along with the form.
        /// </summary>
        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            if (disposing) { desktop.Dispose(); launch.Dispose(); recording.Dispose(); logo.Dispose(); }
        }
    }
}
