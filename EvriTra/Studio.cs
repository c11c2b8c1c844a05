/*
 * Builds the desktop window from an embedded XAML resource and wires its named controls to
 * handlers. The handlers preview and back up game config files, write them, restart the game
 * client through its launcher, record and compare frame-time captures, and recommend settings from
 * a hardware scan. Controls are looked up by name on every use, so the XAML element names are the
 * contract between markup and code. Shared state (current plans, before/after results, chosen
 * client and launcher paths, busy flags) is read across tabs. The flags operation, scanning,
 * capturing and readingHardware stop long async flows from overlapping and block window closing.
 * Restart and optimize writes follow one order: preview, confirm, stop the client, check it
 * closed, preview again and compare, apply with a backup, relaunch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace EvriTra
{
    /// <summary>
    /// Owns the loaded Window and all UI state; every member runs on the dispatcher thread, and
    /// background work is pushed out through Task.Run and awaited back.
    /// </summary>
    public sealed class Studio
    {
        public Window Window;
        /// <summary>
        /// Preview for the Game Profiles tab; reset to null on every selection change and rebuilt
        /// only when a config preview succeeds, so Apply and ApplyRestart never act on a stale
        /// review.
        /// </summary>
        private Plan plan;
        /// <summary>
        /// Config.wtf chosen through Browse; cleared in UpdateProfile when VampirConfig.IsPath
        /// recognises it for the other game's format.
        /// </summary>
        private string configPath;
        /// <summary>
        /// ready stays false while the constructor sets initial combo indices, so the
        /// SelectionChanged handlers fired by those assignments do nothing; operation is true
        /// during a restart or an auto/quick flow, which blocks re-entry, rescans and closing.
        /// </summary>
        private bool ready, operation;
        /// <summary>
        /// Paths for the restart tab, persisted by SaveLaunch and both cleared when the RestartGame
        /// choice changes after startup.
        /// </summary>
        private string clientFile, launcherFile;
        /// <summary>
        /// Drives UpdateLoad every 2 seconds; the heavier checks inside it run every fifth call, so
        /// roughly every 10 seconds.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Last CPU time sample; Hardware.Cpu needs the previous and current samples to produce a
        /// percentage for the interval between them.
        /// </summary>
        private long[] previous;
        private int ticks;
        /// <summary>
        /// Filled by CSV import, manual recording or the auto flows; the chart and the comparison
        /// text read both, and the comparison is only built when both are set.
        /// </summary>
        private BenchmarkResult before, after;
        /// <summary>
        /// Null until ScanAdvice succeeds; Automatic triggers a scan when it is still null and
        /// gives up if the scan leaves it null.
        /// </summary>
        private PcSnapshot advicePc;
        private Recommendation advice;
        private bool readingHardware, capturing;
        /// <summary>
        /// Exists only while Record runs; the CaptureCancel button cancels it if present.
        /// </summary>
        private CancellationTokenSource captureCancel;
        /// <summary>
        /// Power changes are persisted to a JSON file in local application data, which lets a later
        /// start detect an unfinished session through Pending and restore it.
        /// </summary>
        private readonly PowerSession powerSession = new PowerSession(
            new WindowsPowerControl(),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvriTra", "power-session.json"));
        private bool autoBusy;
        /// <summary>
        /// Exists only while RecordSelected is recording; RecordSelected disposes it and sets it
        /// back to null in its finally block.
        /// </summary>
        private CancellationTokenSource autoCancel;
        /// <summary>
        /// Digest of the config right after the last auto or quick apply; an After recording is
        /// only attributed to that apply when its ConfigHash matches this value.
        /// </summary>
        private string autoAppliedHash;
        private string autoAppliedClient;
        private Plan quickPlan;
        /// <summary>
        /// Backup folder returned by the last apply shown in the Optimize tab; QuickRestore and
        /// Undo optimization restore from it, and a rescan clears it.
        /// </summary>
        private string quickBackup;
        private bool scanning;

        /// <summary>
        /// FindName returns null for an unknown name and the as cast returns null for a wrong type;
        /// callers dereference the result directly, so a renamed XAML element fails with a
        /// NullReferenceException at the call site.
        /// </summary>
        private T Get<T>(string name) where T : class { return Window.FindName(name) as T; }
        private void Text(string name, string text) { Get<TextBlock>(name).Text = text; }
        private void Status(string text) { Text("Status", text); }
        /// <summary>
        /// Wraps synchronous handlers so an exception ends as a status line and message box instead
        /// of escaping into the dispatcher.
        /// </summary>
        private void Click(string name, Action action)
        {
            Get<Button>(name).Click += delegate
            {
                try { action(); }
                catch (Exception ex) { Status(ex.Message); MessageBox.Show(Window, ex.Message, "EVSABEX", MessageBoxButton.OK, MessageBoxImage.Information); }
            };
        }
        /// <summary>
        /// Reads the Content of the selected ComboBoxItem as text; the cast throws when nothing is
        /// selected, which is why the constructor sets every index before the first read.
        /// </summary>
        private string Choice(string name) { return Convert.ToString(((ComboBoxItem)Get<ComboBox>(name).SelectedItem).Content); }

        /// <summary>
        /// Loads the window, sets defaults while ready is false, wires all handlers, then sets
        /// ready and runs the first previews, backup list and load reading.
        /// </summary>
        public Studio()
        {
            // The resource stream only has to live through XamlReader.Load, so it is disposed
            // right after the Window is built.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Main.xaml"))
                Window = (Window)XamlReader.Load(stream);
            using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
            {
                BitmapImage logo = new BitmapImage();
                logo.BeginInit();
                // OnLoad decodes the image during EndInit, so the stream can be disposed when the
                // using block ends; Freeze makes the bitmap read-only.
                logo.CacheOption = BitmapCacheOption.OnLoad;
                logo.StreamSource = icon;
                logo.EndInit();
                logo.Freeze();
                Get<Image>("Logo").Source = logo;
            }

            Text("Troubleshooting", "FPS rendah\nGerakan kamera tersendat terus: bandingkan pengaturan grafis dan frame time.\n\nStutter\nMacet singkat: periksa RAM, aplikasi lain, loading asset, dan addon. CPU total rendah tidak berarti tiap core masih lega.\n\nNetwork lag\nKarakter teleport atau skill terlambat padahal kamera halus: periksa koneksi/server. Menurunkan grafik tidak memperbaiki ping.\n\nMulai dari Balanced. Pilih Low Spec bila ingin mengorbankan ketajaman gambar. Model GPU, suhu, VRAM, dan kondisi game tetap memengaruhi hasil; scan ini belum menentukan bottleneck GPU.");
            // These assignments raise SelectionChanged, but the handlers are attached later and
            // also check ready, so no preview runs yet.
            Get<ComboBox>("Game").SelectedIndex = 0;
            Get<ComboBox>("Profile").SelectedIndex = 0;
            Get<ComboBox>("Fps").SelectedIndex = 2;
            LaunchPreferences saved = Lifecycle.Load();
            // Index 1 of RestartGame is the entry compared against "WoW Forever" elsewhere; any
            // other saved value selects index 0.
            Get<ComboBox>("RestartGame").SelectedIndex = saved.Game == "WoW Forever" ? 1 : 0;
            clientFile = saved.Exe;
            launcherFile = saved.Launcher;
            // The saved paths belong to the previously chosen game, so after startup a switch
            // drops them and also unticks ForceClose.
            Get<ComboBox>("RestartGame").SelectionChanged += delegate { if (ready) { clientFile = launcherFile = null; Get<CheckBox>("ForceClose").IsChecked = false; UpdateRestart(); } };
            Click("PickClient", PickClient);
            Click("PickLauncher", PickLauncher);
            Click("DetectClient", DetectClient);
            // The fingerprint is taken at the moment of the click and passed straight to Launch,
            // so there is no gap between review and launch here.
            Click("LaunchOnly", delegate { Lifecycle.Launch(launcherFile, Lifecycle.LaunchFingerprint(launcherFile)); Status("Launcher dibuka. Selesaikan login/update/Play jika diperlukan."); });
            // Click only accepts a synchronous Action, so the async restart handlers repeat its
            // error handling themselves.
            Get<Button>("ApplyRestart").Click += async delegate { try { await Restart(true); } catch (Exception ex) { Status(ex.Message); MessageBox.Show(Window, ex.Message, "EVSABEX", MessageBoxButton.OK, MessageBoxImage.Information); } };
            Get<Button>("RestartOnly").Click += async delegate { try { await Restart(false); } catch (Exception ex) { Status(ex.Message); MessageBox.Show(Window, ex.Message, "EVSABEX", MessageBoxButton.OK, MessageBoxImage.Information); } };
            foreach (string name in new[] { "Game", "Profile", "Fps" })
                Get<ComboBox>(name).SelectionChanged += delegate { if (ready) UpdateProfile(); };
            Get<CheckBox>("Consent").Checked += delegate { UpdateApply(); };
            Get<CheckBox>("Consent").Unchecked += delegate { UpdateApply(); };
            Click("Browse", Browse);
            Click("Apply", Apply);
            Click("CopyGuide", delegate { Clipboard.SetText(Get<TextBlock>("Guide").Text); Status("Settings copied. Panduan siap ditempel atau dibagikan."); });
            // Hardware.Scan runs on the thread pool; the button stays disabled until the scan
            // finishes or fails, which prevents overlapping scans.
            Get<Button>("Scan").Click += async delegate
            {
                Get<Button>("Scan").IsEnabled = false;
                Status("Membaca hardware…");
                try { Text("HardwareText", await Task.Run(Hardware.Scan)); Status("Scan selesai. Nama GPU terdeteksi tidak menjamin kompatibilitas game."); }
                catch (Exception ex) { Status(ex.Message); }
                finally { Get<Button>("Scan").IsEnabled = true; }
            };
            Click("Before", delegate { Import(false); });
            Click("After", delegate { Import(true); });
            Click("PresentMon", delegate { Process.Start("https://github.com/GameTechDev/PresentMon/releases"); });
            Click("RefreshBackups", RefreshBackups);
            // The backup folder is created first, so Explorer always receives a folder that
            // exists.
            Click("OpenBackups", delegate { Directory.CreateDirectory(Config.Storage); Process.Start("explorer.exe", "\"" + Config.Storage + "\""); });
            Click("Restore", Restore);
            // The three Initialize methods attach their handlers while ready is still false; their
            // Loaded handlers run later, after the constructor.
            InitializeQuick();
            InitializeAssistant();
            InitializeAuto();
            ready = true;
            // First real preview, now that ready is true and every combo has a selection.
            UpdateProfile();
            RefreshBackups();
            // Baseline sample for the first CPU delta; the UpdateLoad call below compares against
            // this almost immediate sample.
            previous = Hardware.Times();
            timer.Tick += delegate { UpdateLoad(); };
            timer.Start();
            UpdateLoad();
            Window.Closed += delegate { timer.Stop(); };
            // Closing is cancelled while a restart, auto flow or quick scan is running;
            // InitializeAssistant adds a second handler for capture and hardware scans.
            Window.Closing += delegate(object sender, CancelEventArgs e)
            {
                if (operation || scanning) { e.Cancel = true; Status("Tunggu proses yang sedang berjalan selesai sebelum menutup aplikasi."); }
            };
        }

        /// <summary>
        /// Shows a CPU percentage from the time delta and the RAM load, then picks one advice line:
        /// RAM at 85% or more wins over CPU, so RAM 90% with CPU 95% shows the RAM message, and RAM
        /// 40% with CPU 90% shows the CPU one.
        /// </summary>
        private void UpdateLoad()
        {
            try
            {
                long[] current = Hardware.Times();
                // Cpu may return null; the label then shows a dash instead of a number.
                double? cpu = Hardware.Cpu(previous, current);
                previous = current;
                Hardware.Memory ram = Hardware.Ram();
                Text("Load", "CPU " + (cpu == null ? "—" : cpu.Value.ToString("0") + "%") + "   /   RAM " + ram.Load + "%");
                Text("LoadAdvice",
                    ram.Load >= 85
                        ? "RAM sedang penuh. Simpan pekerjaan dan tutup aplikasi yang tidak dipakai sebelum tes."
                        : (cpu != null && cpu.Value >= 85
                            ? "Beban CPU tinggi saat ini. Bandingkan ketika game terbuka dan saat aplikasi lain ditutup."
                            : "Beban total CPU/RAM belum tinggi. Ini belum menunjukkan beban tiap core atau GPU. Periksa lagi saat game lag."));
                // ticks starts at 0, so the constructor's call runs this block, then calls 5, 10,
                // 15 and so on; with the 2-second timer that is about every 10 seconds.
                if ((ticks++ % 5) == 0)
                {
                    Text("Consumers", Hardware.MemoryConsumers());
                    try
                    {
                        // Returns a message only when it changed the power plan because the PC is
                        // not on charger power; null means nothing was done.
                        string changed = powerSession.RestoreOnBattery();
                        if (changed != null) Text("AutoState", changed + " Charger tidak aktif / battery saver aktif.");
                    }
                    catch { }
                }
            }
            catch { Text("Load", "Sensor tidak tersedia"); }
        }

        /// <summary>
        /// Apply needs a plan with at least one change, ticked consent and the "WoW Forever" game;
        /// UpdateProfile unticks consent on every change, so each new preview needs fresh consent.
        /// </summary>
        private void UpdateApply() { Get<Button>("Apply").IsEnabled = plan != null && plan.Changes.Count > 0 && Get<CheckBox>("Consent").IsChecked == true && Choice("Game") == "WoW Forever"; }

        /// <summary>
        /// Rebuilds the Game Profiles tab from the three combos: clears the plan and consent,
        /// writes the guide text and, when a config file is chosen for the config game, builds a
        /// new preview plan.
        /// </summary>
        private void UpdateProfile()
        {
            plan = null;
            Get<CheckBox>("Consent").IsChecked = false;
            string game = Choice("Game");
            bool wow = game == "WoW Forever";
            // A path VampirConfig recognises is not a Config.wtf for this game, so it is dropped
            // rather than previewed in the wrong format.
            if (wow && configPath != null && VampirConfig.IsPath(configPath)) configPath = null;
            Text("Guide", Profiles.Guide(game, Choice("Profile"), int.Parse(Choice("Fps"))));
            Text("ApplyInfo", wow ? "Experimental · pilih config dan periksa preview. Gunakan Launch & Restart jika game masih terbuka, atau tutup manual untuk Apply di sini." : "Guided setup · ikuti langkah di kiri melalui menu VAMPIR. Auto-apply tersedia di tab Optimize.");
            Get<Button>("Browse").IsEnabled = wow;
            Get<CheckBox>("Consent").Visibility = wow ? Visibility.Visible : Visibility.Collapsed;
            Text("ConfigPath", wow && configPath != null ? configPath : "");
            Get<TextBox>("Preview").Text = wow ? "Belum ada file dipilih." : "VAMPIR\n\nMulai dengan Effect Quality lebih rendah. Tes di lokasi yang sama sebelum menurunkan resolusi.\n\nBuka tab Optimize untuk auto-scan dan Apply config VAMPIR.";
            if (wow && configPath != null)
            {
                try
                {
                    // The last argument is passed false here, as in the other preview calls of
                    // this tab; only the auto flow passes a decision value.
                    plan = Config.Preview(configPath, Choice("Profile"), int.Parse(Choice("Fps")), false);
                    // Shows each change as key, old value, new value and reason, then the skipped
                    // keys; with no changes it says the settings are already equal or lighter.
                    Get<TextBox>("Preview").Text = (plan.Changes.Count == 0 ? "Setting sudah sama atau lebih ringan.\n" : string.Join("\n\n", plan.Changes.Select(c => c.Key + "   " + c.Before + " → " + c.After + "\n" + c.Reason).ToArray())) + "\n\nUNCHANGED\n" + string.Join("\n", plan.Skipped.ToArray()) + "\n\nKey lain, akun, addon, dan pengaturan raid tetap dipertahankan.";
                }
                catch (Exception ex) { Get<TextBox>("Preview").Text = ex.Message; Status("Preview gagal; tidak ada file diubah."); }
            }
            UpdateApply();
            // UpdateProfile runs once from the constructor only after ready is set; the check
            // keeps the restart tab out of any earlier call.
            if (ready) UpdateRestart();
        }

        /// <summary>
        /// Persists the restart choice and both paths so Lifecycle.Load in the next constructor can
        /// restore them.
        /// </summary>
        private void SaveLaunch() { Lifecycle.Save(new LaunchPreferences { Game = Choice("RestartGame"), Exe = clientFile, Launcher = launcherFile }); }

        /// <summary>
        /// Refreshes the restart tab: RestartOnly needs both paths, LaunchOnly only the launcher,
        /// and ApplyRestart also needs both combos on "WoW Forever" and a previewed plan with
        /// changes.
        /// </summary>
        private void UpdateRestart()
        {
            Text("ClientFile", "Client: " + (clientFile ?? "belum dipilih"));
            Text("LauncherFile", "Launch shortcut: " + (launcherFile ?? "belum dipilih"));
            bool complete = !string.IsNullOrEmpty(clientFile) && !string.IsNullOrEmpty(launcherFile);
            bool wow = Choice("RestartGame") == "WoW Forever";
            Text("ClientState", "Klik Check client untuk melihat proses yang cocok dengan file pilihanmu.");
            Text("RestartInfo", wow ? "Apply & Restart memakai config dan profil WoW yang dipilih di Game Profiles. Preview akan diperiksa lagi setelah game menyimpan config saat ditutup." : "VAMPIR: gunakan tab Optimize untuk scan config dan Apply otomatis. Tab ini menyediakan restart manual.");
            Get<Button>("RestartOnly").IsEnabled = complete;
            Get<Button>("LaunchOnly").IsEnabled = !string.IsNullOrEmpty(launcherFile);
            Get<Button>("ApplyRestart").IsEnabled = complete && wow && Choice("Game") == "WoW Forever" && plan != null && plan.Changes.Count > 0;
        }

        /// <summary>
        /// ValidateGame throws before the path is stored, so a rejected file leaves the saved
        /// client unchanged; the Click wrapper shows the message.
        /// </summary>
        private void PickClient()
        {
            OpenFileDialog dialog = new OpenFileDialog { Filter = "Game client (*.exe)|*.exe", Title = "Pilih client game, bukan launcher" };
            if (dialog.ShowDialog(Window) != true) return;
            Lifecycle.ValidateGame(Choice("RestartGame"), dialog.FileName, null);
            clientFile = dialog.FileName;
            SaveLaunch();
            UpdateRestart();
            // Detection runs after saving, so a client that fails ValidateSelection is still
            // stored and its error is reported.
            DetectClient();
        }

        private void PickLauncher()
        {
            // DereferenceLinks is false so a chosen .lnk keeps its own path rather than its
            // target.
            OpenFileDialog dialog = new OpenFileDialog { Filter = "Launch shortcut / launcher (*.lnk;*.exe)|*.lnk;*.exe", DereferenceLinks = false, Title = "Pilih shortcut resmi yang biasa dipakai membuka game" };
            if (dialog.ShowDialog(Window) != true) return;
            Lifecycle.ValidateLauncher(dialog.FileName);
            launcherFile = dialog.FileName;
            SaveLaunch();
            UpdateRestart();
        }

        /// <summary>
        /// The matching processes are shown before ValidateSelection runs, so the list stays
        /// visible even when validation throws.
        /// </summary>
        private void DetectClient()
        {
            List<CaptureTarget> found = Lifecycle.Find(Choice("RestartGame"), clientFile);
            Text("ClientState", found.Count == 0 ? "Client tidak sedang berjalan. Launcher dapat dibuka setelah Apply." : string.Join("\n", found.Select(x => x.ToString()).ToArray()));
            Lifecycle.ValidateSelection(found);
        }

        /// <summary>
        /// Closes the chosen client, optionally applies the reviewed plan with a backup, then
        /// relaunches and waits up to 20 seconds for the client to reappear. Every check that can
        /// fail runs before the confirmation dialog, and the config is written only after the
        /// client is confirmed gone and the preview still matches.
        /// </summary>
        private async Task Restart(bool apply)
        {
            // A second click while a restart or auto flow runs does nothing.
            if (operation) return;
            string game = Choice("RestartGame"), profile = Choice("Profile"), appliedBackup = null;
            int fps = int.Parse(Choice("Fps"));
            // The config path is validated only when applying; a plain restart never touches the
            // config.
            Lifecycle.ValidateGame(game, clientFile, apply ? configPath : null);
            // Taken before the dialog and reused for the relaunch, so the launcher that is started
            // is checked against the one reviewed here.
            string launcherFingerprint = Lifecycle.LaunchFingerprint(launcherFile);
            List<CaptureTarget> found = Lifecycle.Find(game, clientFile);
            Lifecycle.ValidateSelection(found);
            if (apply) Lifecycle.RequireNoOtherWow(found, game);
            // A fresh preview of the file on disk; if it no longer equals the plan the user saw,
            // the tab is refreshed and the restart is refused before anything is stopped.
            Plan reviewed = apply ? Config.Preview(configPath, profile, fps, false) : null;
            if (apply && (plan == null || !Lifecycle.SameChanges(plan, reviewed))) { UpdateProfile(); throw new IOException("Config berubah sejak preview. Periksa preview baru sebelum Apply & Restart."); }
            bool force = Get<CheckBox>("ForceClose").IsChecked == true;
            string gracefulText = "Penutupan normal. Jika belum tertutup setelah 20 detik, alur restart dibatalkan tanpa mengubah config.";
            if (MessageBox.Show(Window,
                "Game: " + game + "\nClient: " + clientFile + "\nProses: " + (found.Count == 0 ? "tidak berjalan" : found[0].ToString()) + "\nRelaunch: " + launcherFile + "\n\n" + (apply ? "Back up & apply: " + profile + " / cap " + fps + " FPS\n" : "Restart saja; config tidak diubah.\n") + (force ? "Force close diaktifkan jika belum tertutup setelah 20 detik. Perubahan/progres yang belum tersimpan bisa hilang." : gracefulText),
                apply ? "Apply & Restart" : "Restart game", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;

            // Set only after the user confirmed; the finally block below always clears it and
            // re-enables the tabs.
            operation = true;
            Get<TabControl>("Tabs").IsEnabled = false;
            try
            {
                // With no matching client there is nothing to stop, and the flow goes straight to
                // the config step.
                if (found.Count == 1)
                    await Lifecycle.Stop(found[0], force, new WindowsClientControl(), Status);
                // Searched again after stopping, since the client may still be running or may have
                // been started again meanwhile.
                found = Lifecycle.Find(game, clientFile);
                if (found.Count != 0) throw new IOException("Client masih berjalan atau terbuka kembali. Tidak ada config diubah.");
                if (apply)
                {
                    // The game can write its config while closing, so the file is checked and
                    // previewed once more before anything is written.
                    Config.EnsureGameClosed(configPath);
                    Plan actual = Config.Preview(configPath, profile, fps, false);
                    if (!Lifecycle.SameChanges(reviewed, actual))
                    {
                        string latest = string.Join("\n", actual.Changes.Select(c => c.Key + ": " + c.Before + " → " + c.After).ToArray());
                        // Cancelling here returns with appliedBackup still null; the config is
                        // untouched and the finally block restores the UI.
                        if (MessageBox.Show(Window, "Game menyimpan nilai baru saat ditutup. Periksa perubahan terbaru:\n\n" + (latest.Length == 0 ? "Tidak ada perubahan yang diperlukan." : latest) + "\n\nLanjut Apply dan buka launcher?", "Updated preview", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                        { Status("Dibatalkan setelah game ditutup. Config belum diubah. Gunakan Open launcher untuk membuka game kembali."); return; }
                    }
                    // appliedBackup receives the backup location Config.Apply returns, which the
                    // catch below reports. A non-null value means the config has already been
                    // written.
                    if (actual.Changes.Count > 0) { appliedBackup = Config.Apply(actual); ShowQuickApplied(actual, appliedBackup); Status("Config diterapkan dan backup tersimpan. Membuka launcher…"); }
                }
                // Runs for both modes; on a plain restart it is the only action after the client
                // closes.
                Lifecycle.Launch(launcherFile, launcherFingerprint);
                Text("QuickResult", Get<TextBlock>("QuickResult").Text + "\n\nLauncher dibuka. Login/update atau Play mungkin masih diperlukan.");
                Status("Launcher dibuka. Menunggu client hingga 20 detik…");
                bool detected = false;
                // Polls up to 40 times with 500 ms pauses, so at most about 20 seconds, and stops
                // as soon as a matching client appears.
                for (int i = 0; i < 40 && !detected; i++) { detected = Lifecycle.Find(game, clientFile).Count > 0; if (!detected) await Task.Delay(500); }
                Status((appliedBackup != null ? "Applied · " : "") + (detected ? "Client terdeteksi berjalan kembali. Login mungkin masih diperlukan." : "Launcher sudah dibuka; client belum terdeteksi. Selesaikan login/update atau klik Play di launcher."));
            }
            catch (Exception ex) { string message = (appliedBackup == null ? "Proses belum selesai. " : "Config sudah diterapkan; backup tersimpan di " + appliedBackup + ". ") + ex.Message; Text("QuickResult", message); Status(message); MessageBox.Show(Window, message, "EVSABEX", MessageBoxButton.OK, MessageBoxImage.Information); }
            finally { operation = false; Get<TabControl>("Tabs").IsEnabled = true; Get<CheckBox>("ForceClose").IsChecked = false; UpdateProfile(); RefreshBackups(); }
        }

        private void Browse()
        {
            OpenFileDialog dialog = new OpenFileDialog { Filter = "WoW config (Config.wtf)|Config.wtf", Title = "Pilih WTF\\Config.wtf dari client yang benar" };
            // Choosing a file rebuilds the preview at once; cancelling the dialog keeps the
            // previous path.
            if (dialog.ShowDialog(Window) == true) { configPath = dialog.FileName; UpdateProfile(); }
        }

        /// <summary>
        /// Writes the current plan through Config.Apply, which returns the backup location, then
        /// re-previews, lists backups and reports the backup path.
        /// </summary>
        private void Apply()
        {
            if (plan == null || Get<CheckBox>("Consent").IsChecked != true) return;
            string backup = Config.Apply(plan); UpdateProfile(); RefreshBackups(); Status("Applied · Backup tersimpan. Buka game dan uji di rute yang sama.");
            MessageBox.Show(Window, "Setting diterapkan.\n\nBackup: " + backup + "\n\nGunakan tab Backups untuk mengembalikan setting sebelum bermain jika hasilnya tidak cocok.", "EVSABEX", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Loads a PresentMon CSV into Before or After and redraws; the false and 0 arguments
        /// differ from the recording paths, which pass true and the captured process id.
        /// </summary>
        private void Import(bool isAfter)
        {
            OpenFileDialog dialog = new OpenFileDialog { Filter = "PresentMon CSV (*.csv)|*.csv" };
            if (dialog.ShowDialog(Window) != true) return;
            BenchmarkResult result = Benchmark.Read(dialog.FileName, false, 0);
            if (isAfter) after = result; else before = result;
            Text(isAfter ? "AfterResult" : "BeforeResult", result.ToString());
            // The comparison text appears only once both sides are loaded; importing one side
            // again keeps the other.
            if (before != null && after != null) Text("Comparison", Benchmark.Compare(before, after));
            DrawFrameChart();
            Status("CSV loaded · Angka memakai frame time capture, bukan sensor FPS live.");
        }

        /// <summary>
        /// Lists up to 100 backup folders ordered by folder name descending; each item keeps its
        /// folder in Tag for Restore.
        /// </summary>
        private void RefreshBackups()
        {
            ListBox list = Get<ListBox>("Backups");
            list.Items.Clear();
            if (Directory.Exists(Config.Storage))
            {
                foreach (string folder in Directory.GetDirectories(Config.Storage).OrderByDescending(x => x).Take(100))
                {
                    try
                    {
                        Backup backup = Config.ReadBackup(folder);
                        string state;
                        // A recovery-status failure still lists the backup with a warning, while
                        // unreadable metadata adds a disabled item with no Tag.
                        try { state = Config.RecoveryStatus(folder); }
                        catch { state = "Unavailable: config/backup needs review"; }
                        list.Items.Add(new ListBoxItem { Content = backup.Created + "   ·   " + state + "\n" + backup.Path, Tag = folder, Padding = new Thickness(10) });
                    }
                    catch { list.Items.Add(new ListBoxItem { Content = "Backup metadata unreadable: " + folder, IsEnabled = false }); }
                }
            }
            // The placeholder is disabled and carries no Tag, so Restore rejects it if it is
            // somehow selected.
            if (list.Items.Count == 0)
                list.Items.Add(new ListBoxItem { Content = "Belum ada backup. Backup dibuat saat kamu menekan Back up & apply.", IsEnabled = false });
        }

        /// <summary>
        /// Restores the selected backup folder, then refreshes the list and the profile preview,
        /// which is now built from the restored file.
        /// </summary>
        private void Restore()
        {
            ListBoxItem selected = Get<ListBox>("Backups").SelectedItem as ListBoxItem;
            if (selected == null || selected.Tag == null) { Status("Pilih backup dulu."); return; }
            Config.Restore((string)selected.Tag);
            RefreshBackups();
            UpdateProfile();
            Status("Restored · Setting yang diubah tool sudah dikembalikan.");
        }

        /// <summary>
        /// Null when no GPU is selected; ScanAdvice leaves the selection empty when more than one
        /// GPU is found.
        /// </summary>
        private GraphicsDevice AdviceGpu { get { return Get<ComboBox>("AdviceGpu").SelectedItem as GraphicsDevice; } }

        /// <summary>
        /// Draws the frame-time timeline of Before in gold and After in turquoise on one shared
        /// vertical scale; it returns early until the canvas has been laid out at 10 pixels wide or
        /// more.
        /// </summary>
        private void DrawFrameChart()
        {
            Canvas canvas = Get<Canvas>("FrameChart");
            canvas.Children.Clear();
            double width = canvas.ActualWidth, height = canvas.Height;
            if (width < 10) return;
            BenchmarkResult[] sessions = new[] { before, after }.Where(x => x != null && x.Timeline != null && x.Timeline.Length > 0).ToArray();
            if (sessions.Length == 0) return;
            // The scale is never below 50 ms: a run peaking at 33 ms is drawn against 50, while
            // one peaking at 120 ms sets the scale to 120 for both lines.
            double scale = Math.Max(50, sessions.Max(x => x.Timeline.Max()));
            Text("ChartScale", "Frame-time peaks · 0–" + scale.ToString("0.0") + " ms · Before: gold / After: teal. Sumbu X = urutan frame yang dinormalisasi, bukan waktu sejajar. Lebih rendah lebih baik.");
            foreach (BenchmarkResult s in sessions)
            {
                System.Windows.Shapes.Polyline line = new System.Windows.Shapes.Polyline { Stroke = ReferenceEquals(s, before) ? Brushes.Goldenrod : Brushes.Turquoise, StrokeThickness = 1.5 };
                for (int i = 0; i < s.Timeline.Length; i++)
                    line.Points.Add(new Point(i * (width - 2) / Math.Max(1, s.Timeline.Length - 1), height - 2 - (s.Timeline[i] / scale * (height - 4))));
                canvas.Children.Add(line);
            }
        }

        /// <summary>
        /// AutoNow analyses and applies without recording, AutoMeasure records Before first, and
        /// AutoAfter records After against the last apply; Undo and Cancel complete the Optimize
        /// tab.
        /// </summary>
        private void InitializeAuto()
        {
            Get<Button>("AutoNow").Click += async delegate { await Automatic(false, false); };
            Get<Button>("AutoMeasure").Click += async delegate { await Automatic(true, false); };
            Get<Button>("AutoAfter").Click += async delegate { await Automatic(true, true); };
            Get<Button>("AutoUndo").Click += async delegate { await UndoAutomatic(); };
            Click("AutoCancel", delegate { if (autoCancel != null) autoCancel.Cancel(); });
            Window.Loaded += delegate
            {
                // A power session left pending by an earlier run is restored when the window first
                // loads.
                try { if (powerSession.Pending()) Text("AutoState", powerSession.Restore() + " Sesi sebelumnya sudah dipulihkan."); }
                catch (Exception ex) { Text("AutoState", "Power recovery: " + ex.Message); }
            };
            // The power session is restored on close, and any error is ignored so closing is never
            // blocked.
            Window.Closed += delegate { try { powerSession.Restore(); } catch { } };
        }

        /// <summary>
        /// Shows the full text in the Optimize panel and only its first line in the status bar.
        /// </summary>
        private void AutoStatus(string text)
        {
            Text("AutoState", text);
            Status(text.Split('\n')[0]);
        }

        /// <summary>
        /// Sets autoBusy and operation together, so the close guard and the guards in Restart and
        /// ScanQuick also see the auto flow as running. All tabs except Optimize are locked, and
        /// the listed buttons and combos too.
        /// </summary>
        private void SetAutoBusy(bool value)
        {
            autoBusy = value;
            operation = value;
            foreach (TabItem tab in Get<TabControl>("Tabs").Items) if (tab.Header.ToString() != "Optimize") tab.IsEnabled = !value;
            foreach (string name in new[] { "AutoNow", "AutoMeasure", "AutoAfter", "AutoUndo", "QuickScan", "QuickFolder", "QuickApply", "QuickRestore", "RecommendScan", "UseRecommendation" })
                Get<Button>(name).IsEnabled = !value;
            foreach (string name in new[] { "QuickGame", "QuickInstalls", "QuickProfile", "QuickFps", "AdviceGpu", "AdviceGoal" })
                Get<ComboBox>(name).IsEnabled = !value;
            Get<CheckBox>("AutoPower").IsEnabled = !value;
            Get<TextBox>("AutoScene").IsEnabled = !value;
            // The config may have changed, so the quick preview, advice and backup list are
            // rebuilt once the flow ends.
            if (!value)
            {
                PreviewQuick();
                RefreshAdvice();
                RefreshBackups();
            }
        }

        /// <summary>
        /// Records 60 seconds from the single running client whose path equals the install's
        /// client. The config is hashed before and after, and ConfigHash is filled only when both
        /// hashes match, which ties the result to one unchanged config.
        /// </summary>
        private async Task<BenchmarkResult> RecordSelected(GameInstall item)
        {
            CaptureTarget[] targets = Capture.Targets().Where(x => Lifecycle.EqualPath(x.Path, item.Client)).ToArray();
            // Zero or several matches are both refused, so the capture never attaches to a
            // launcher or the wrong copy of the game.
            if (targets.Length != 1) throw new IOException("Buka satu client game terpilih dan masuk ke area bermain. Recording tidak dijalankan pada launcher atau client ganda.");
            string beforeHash = item.Config == null ? null : Config.Digest(File.ReadAllBytes(item.Config));
            // AutoCancel cancels this source; the finally block disposes it and sets it to null,
            // so a later click on Cancel does nothing.
            autoCancel = new CancellationTokenSource();
            Get<Button>("AutoCancel").IsEnabled = true;
            LoadSampler sampler = null;
            try
            {
                sampler = new LoadSampler();
                string csv = await Capture.Run(targets[0], 60, true, autoCancel.Token, new Progress<string>(AutoStatus));
                BenchmarkResult measured = await Task.Run(() => Benchmark.Read(csv, true, targets[0].Pid));
                // The load sampler ran for the whole capture; Finish returns what it collected
                // over that time.
                measured.Load = await sampler.Finish();
                measured.ClientPath = item.Client;
                measured.CapturedUtc = DateTime.UtcNow;
                string scene = Get<TextBox>("AutoScene").Text.Trim();
                measured.Context = scene.Length == 0 ? null : scene;
                if (item.Config != null && beforeHash == Config.Digest(File.ReadAllBytes(item.Config))) measured.ConfigHash = beforeHash;
                // The check runs after the capture, so a short run still cost its full duration;
                // nothing was changed.
                if (measured.Seconds < 30) throw new IOException("Frame terekam kurang dari 30 detik. Ulangi di area bermain; setting belum diubah oleh recording.");
                return measured;
            }
            finally
            {
                if (sampler != null) sampler.Dispose();
                Get<Button>("AutoCancel").IsEnabled = false;
                autoCancel.Dispose();
                autoCancel = null;
            }
        }

        /// <summary>
        /// Optional recording, then a tuning decision from hardware, goal and Before result, a
        /// preview, a confirmation, the apply, and optional power changes. With isAfter only the
        /// After recording and comparison run.
        /// </summary>
        private async Task Automatic(bool measure, bool isAfter)
        {
            if (autoBusy || operation || scanning || capturing || readingHardware) return;
            GameInstall item = SelectedInstall;
            if (item == null || item.Client == null) { AutoStatus("Pilih game dari hasil scan terlebih dahulu."); return; }
            // The Before or analyse path needs an optimizable install whose config file already
            // exists; the After path only needs a client.
            if (!isAfter && (!item.Optimizable || item.Config == null)) { AutoStatus("Auto config belum tersedia untuk instalasi ini. Game yang didukung: VAMPIR, WoW, AION 2, RF Online Next. Config harus sudah dibuat oleh game."); return; }
            // ScanAdvice returns early when another flow is busy or fails, and then advicePc stays
            // null and this flow ends.
            if (advicePc == null) await ScanAdvice();
            if (advicePc == null) return;
            SetAutoBusy(true);
            try
            {
                if (isAfter)
                {
                    // After is only meaningful against a Before and an apply from the same client,
                    // so both stored paths are checked against the selection.
                    if (before == null || string.IsNullOrEmpty(before.ClientPath) || !Lifecycle.EqualPath(before.ClientPath, item.Client) || autoAppliedClient == null || !Lifecycle.EqualPath(autoAppliedClient, item.Client))
                        throw new IOException("Belum ada Before dan Apply dari game ini. Gunakan Record & optimize terlebih dahulu.");
                    after = await RecordSelected(item);
                    Text("AfterResult", after.ToString());
                    string comparison = Benchmark.Compare(before, after);
                    // A different hash means the config changed after the apply, or during the
                    // recording, so the comparison is replaced by the plain After result.
                    if (after.ConfigHash != autoAppliedHash) comparison = "Setting berubah sejak Apply. Hasil ini tidak dapat diatribusikan ke preset terakhir.\n\n" + after.ToString();
                    Text("Comparison", comparison);
                    DrawFrameChart();
                    AutoStatus(comparison + "\n\nJika pengalaman bermain memburuk, klik Undo optimization untuk mengembalikan setting.");
                    return;
                }
                if (measure)
                {
                    before = await RecordSelected(item);
                    // A new Before makes any older After invalid, so it is cleared together with
                    // its text.
                    after = null;
                    Text("BeforeResult", before.ToString());
                    Text("AfterResult", "Belum diukur.");
                    Text("Comparison", "Menunggu After dari kondisi bermain yang sama.");
                    DrawFrameChart();
                }
                // before is passed whether or not this run recorded it.
                string hash = Config.Digest(File.ReadAllBytes(item.Config));
                AutoDecision decision = AutoTune.Decide(advicePc, AdviceGpu, Choice("AdviceGoal"), before, item.Client, hash, DateTime.UtcNow);
                Plan proposed = Config.Preview(item.Config, decision.Profile, decision.Fps, decision.PreserveScale);
                AutoStatus(decision + "\n\n" + (proposed.Changes.Count > 0 ? Discovery.Describe(proposed) : "Config sudah sama atau lebih ringan."));
                // Read before the dialog, so the dialog text and the later power step follow the
                // same choice.
                bool powerRequested = Get<CheckBox>("AutoPower").IsChecked == true;
                string question = item.Game + "\n\n" + decision + "\n\n" + Discovery.Describe(proposed) + (powerRequested ? "\n\nWindows: Power saver → Balanced hanya jika sedang tersambung listrik. Custom/OEM plan dipertahankan." : "") + "\n\nGame ditutup normal jika config perlu diubah. Backup dibuat otomatis, lalu launcher dibuka kembali jika tersedia.";
                if (MessageBox.Show(Window, question, "Optimize " + item.Game, MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) { AutoStatus("Dibatalkan. Config dan power plan belum diubah."); return; }
                // Power changes come only after the config step returned normally; a power failure
                // is reported in the text and does not undo the config.
                await ApplySelected(item, proposed, decision.Profile, decision.Fps, decision.PreserveScale);
                string power = "Windows power: tidak dipilih.";
                if (powerRequested)
                {
                    try { power = powerSession.Apply(); } catch (Exception ex) { power = "Windows power belum diterapkan: " + ex.Message; }
                }
                AutoStatus(Get<TextBlock>("QuickResult").Text + "\n\n" + power + "\n\n" + (decision.Measured ? "Masuk kembali ke area tes yang sama, lalu klik Check result untuk mengukur After." : "Analisis selesai. Belum ada pengukuran FPS sebelum/sesudah; kenaikan FPS belum diketahui."));
            }
            catch (OperationCanceledException) { AutoStatus("Recording dibatalkan; game tidak ditutup dan setting belum diubah."); }
            catch (Exception ex) { AutoStatus("Belum selesai: " + ex.Message + (quickBackup != null ? "\nBackup terakhir tetap tersedia melalui Undo / Backups." : "")); }
            finally { SetAutoBusy(false); }
        }

        /// <summary>
        /// Checks the file still matches the analysed hash, stops a running client gracefully,
        /// re-previews after close, asks again if the game rewrote values, applies with a backup
        /// and relaunches. The applied hash and client are recorded on both the change and
        /// no-change paths, which enables an After check.
        /// </summary>
        private async Task ApplySelected(GameInstall item, Plan proposed, string profile, int fps, bool preserveScale)
        {
            Lifecycle.ValidateGame(item.Game, item.Client, item.Config);
            // Plan.Hash is compared to the file's current digest, so any edit since the preview
            // aborts before the game is touched.
            if (proposed.Hash != Config.Digest(File.ReadAllBytes(item.Config))) throw new IOException("Config berubah sejak analisis. Jalankan Optimize lagi.");
            if (proposed.Changes.Count == 0) { autoAppliedHash = proposed.Hash; autoAppliedClient = item.Client; Text("QuickResult", "No config changes · Setting sudah sama atau lebih ringan."); return; }
            var found = Lifecycle.Find(item.Game, item.Client);
            Lifecycle.ValidateSelection(found);
            Lifecycle.RequireNoOtherWow(found, item.Game);
            string launchFingerprint = null;
            if (!string.IsNullOrEmpty(item.Launcher)) launchFingerprint = Lifecycle.LaunchFingerprint(item.Launcher);
            // A running client is only closed when there is a launcher to reopen it; otherwise the
            // user has to close it and run the flow again.
            if (found.Count > 0 && launchFingerprint == null) throw new IOException("Launcher belum ditemukan. Buka launcher lalu Scan again, atau tutup game sekali agar config dapat diterapkan tanpa restart otomatis.");
            if (found.Count == 1) await Lifecycle.Stop(found[0], false, new WindowsClientControl(), AutoStatus);
            Config.EnsureGameClosed(item.Config);
            Plan final = Config.Preview(item.Config, profile, fps, preserveScale);
            // A rewrite on close needs explicit approval; refusing throws, which the caller
            // reports, and the config stays unwritten.
            if (!Lifecycle.SameChanges(proposed, final) && MessageBox.Show(Window, "Game menyimpan pengaturan baru saat ditutup. Terapkan perubahan terbaru ini?\n\n" + Discovery.Describe(final), "Updated settings", MessageBoxButton.OKCancel) != MessageBoxResult.OK) throw new IOException("Apply dibatalkan setelah game ditutup. Config belum diubah.");
            if (final.Changes.Count > 0)
            {
                string backup = Config.Apply(final);
                ShowQuickApplied(final, backup);
                // Digest of the bytes just written, so a later After recording matches only if the
                // file is still exactly this result.
                autoAppliedHash = Config.Digest(final.Result);
                autoAppliedClient = item.Client;
            }
            else
            {
                autoAppliedHash = final.Hash;
                autoAppliedClient = item.Client;
                Text("QuickResult", "No config changes · Game sudah menyimpan setting yang sama atau lebih ringan.");
            }
            if (launchFingerprint != null)
            {
                // A launch failure is added to the result text and does not undo the written
                // config.
                try { LaunchDetected(item, launchFingerprint); Text("QuickResult", Get<TextBlock>("QuickResult").Text + "\n\nLauncher dibuka. Selesaikan login atau Play jika diperlukan."); }
                catch (Exception ex) { Text("QuickResult", Get<TextBlock>("QuickResult").Text + "\n\nConfig tersimpan, tetapi launcher belum terbuka: " + ex.Message); }
            }
        }

        /// <summary>
        /// Restores the last auto or quick backup, closing and relaunching a running client, then
        /// restores the power session. With no backup stored only the power restore runs.
        /// </summary>
        private async Task UndoAutomatic()
        {
            if (autoBusy || operation || scanning || capturing || readingHardware) return;
            GameInstall item = SelectedInstall;
            try
            {
                // The backup's recorded config path must equal the selected install's config; this
                // also makes sure item is non-null before the restore block uses it.
                if (quickBackup != null && (item == null || item.Config == null || !Lifecycle.EqualPath(Config.ReadBackup(quickBackup).Path, item.Config))) { AutoStatus("Pilih instalasi yang terakhir dioptimalkan, atau gunakan tab Backups."); return; }
            }
            catch (Exception ex) { AutoStatus("Backup belum dapat dibaca: " + ex.Message); return; }
            if (MessageBox.Show(Window, "Kembalikan perubahan optimasi terakhir? Jika game berjalan, client akan ditutup normal lalu launcher dibuka lagi.", "Undo optimization", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            SetAutoBusy(true);
            try
            {
                if (quickBackup != null)
                {
                    var running = Lifecycle.Find(item.Game, item.Client);
                    Lifecycle.ValidateSelection(running);
                    Lifecycle.RequireNoOtherWow(running, item.Game);
                    // As in ApplySelected, a running client is only closed when a launcher
                    // fingerprint exists to reopen it.
                    string launchFingerprint = string.IsNullOrEmpty(item.Launcher) ? null : Lifecycle.LaunchFingerprint(item.Launcher);
                    if (running.Count > 0 && launchFingerprint == null) throw new IOException("Tutup game dulu; launcher belum ditemukan untuk restart.");
                    if (running.Count == 1) await Lifecycle.Stop(running[0], false, new WindowsClientControl(), AutoStatus);
                    Config.Restore(quickBackup);
                    quickBackup = null;
                    autoAppliedHash = autoAppliedClient = null;
                    Text("QuickResult", "Restored · Config terakhir berhasil dikembalikan.");
                    Get<Button>("QuickRestore").Visibility = Visibility.Collapsed;
                    if (launchFingerprint != null) try { LaunchDetected(item, launchFingerprint); } catch (Exception ex) { Text("QuickResult", "Config restored. Launcher belum terbuka: " + ex.Message); }
                }
                autoAppliedHash = autoAppliedClient = null;
                // Runs with or without a config restore, so Undo always tries to restore the power
                // plan.
                AutoStatus(Get<TextBlock>("QuickResult").Text + "\n" + powerSession.Restore());
            }
            catch (Exception ex) { AutoStatus("Undo belum selesai: " + ex.Message); }
            finally { SetAutoBusy(false); }
        }

        /// <summary>
        /// Without a store id the install's launcher is started through Lifecycle.Launch. With one,
        /// the id must be 1 to 12 digits and the launcher file named steam.exe: "12345" passes,
        /// "12a" throws. The fingerprint is checked again before starting it with -applaunch.
        /// </summary>
        private static void LaunchDetected(GameInstall item, string fingerprint)
        {
            if (string.IsNullOrEmpty(item.SteamId)) { Lifecycle.Launch(item.Launcher, fingerprint); return; }
            if (!System.Text.RegularExpressions.Regex.IsMatch(item.SteamId, "^[0-9]{1,12}$") || !Path.GetFileName(item.Launcher).Equals("steam.exe", StringComparison.OrdinalIgnoreCase)) throw new IOException("Launch target Steam tidak valid.");
            if (Lifecycle.LaunchFingerprint(item.Launcher) != fingerprint) throw new IOException("Steam berubah sejak review.");
            Process.Start(new ProcessStartInfo(item.Launcher, "-applaunch " + item.SteamId) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(item.Launcher) });
        }

        /// <summary>
        /// Sets default choices and wires the hardware advice, GPU helpers, manual capture and
        /// report export; Loaded runs the first hardware scan and capture list.
        /// </summary>
        private void InitializeAssistant()
        {
            Get<ComboBox>("AdviceGoal").SelectedIndex = 0;
            Get<ComboBox>("CaptureDuration").SelectedIndex = 1;
            Get<ComboBox>("AdviceGoal").SelectionChanged += delegate { RefreshAdvice(); };
            Get<ComboBox>("AdviceGpu").SelectionChanged += delegate { RefreshAdvice(); };
            Get<Button>("RecommendScan").Click += async delegate { await ScanAdvice(); };
            Click("UseRecommendation", delegate
            {
                if (advice == null) return;
                // "Balanced" maps to index 0 and "High FPS" to 1; any other profile selects 2.
                Get<ComboBox>("QuickProfile").SelectedIndex = advice.Profile == "Balanced" ? 0 : (advice.Profile == "High FPS" ? 1 : 2);
                // The FPS index is the position in the fixed list, so 60 selects index 2 and 90
                // selects index 3.
                Get<ComboBox>("QuickFps").SelectedIndex = Array.IndexOf(new[] { 30, 45, 60, 90, 120 }, advice.Fps);
                PreviewQuick();
                Text("AdviceState", "Rekomendasi dipilih. Periksa perubahan di bawah lalu Apply. Belum ada setting yang ditulis.");
            });
            Click("WindowsGraphics", delegate { Process.Start("ms-settings:display-advancedgraphics"); });
            Click("GpuSoftware", OpenGpuSoftware);
            Click("CaptureRefresh", RefreshCaptureTargets);
            Get<Button>("CaptureBefore").Click += async delegate { await Record(false); };
            Get<Button>("CaptureAfter").Click += async delegate { await Record(true); };
            Click("CaptureCancel", delegate { if (captureCancel != null) captureCancel.Cancel(); });
            Click("ExportReport", delegate
            {
                SaveFileDialog dialog = new SaveFileDialog { Filter = "Text report (*.txt)|*.txt", FileName = "EVSABEX-benchmark-report.txt" };
                // The report is built from the latest hardware scan and both results, whichever of
                // them are set.
                if (dialog.ShowDialog(Window) == true) { File.WriteAllText(dialog.FileName, DiagnosticReport.Build(advicePc, before, after)); Status("Report saved. Periksa isi sebelum membagikannya."); }
            });
            // The chart reads ActualWidth, so it is redrawn whenever the canvas size changes.
            Get<Canvas>("FrameChart").SizeChanged += delegate { DrawFrameChart(); };
            Window.Loaded += async delegate
            {
                await ScanAdvice();
                RefreshCaptureTargets();
            };
            // Adds a second close guard for manual capture and the hardware scan, since those do
            // not set operation.
            Window.Closing += delegate(object sender, CancelEventArgs e) { if (capturing || readingHardware) { e.Cancel = true; Status("Tunggu scan/capture selesai, atau Cancel recording dahulu."); } };
        }

        /// <summary>
        /// Scans hardware on the thread pool and fills the GPU list; a single GPU is selected
        /// automatically, several leave the choice to the user.
        /// </summary>
        private async Task ScanAdvice()
        {
            if (readingHardware || operation || capturing) return;
            readingHardware = true;
            Get<Button>("RecommendScan").IsEnabled = false; Get<Button>("UseRecommendation").IsEnabled = false;
            Text("AdviceState", "Membaca GPU, dedicated memory, CPU, RAM, dan display…");
            try
            {
                advicePc = await Task.Run(Recommend.Scan);
                Get<ComboBox>("AdviceGpu").ItemsSource = advicePc.Gpus;
                Get<ComboBox>("AdviceGpu").SelectedIndex = advicePc.Gpus.Count == 1 ? 0 : -1;
                Text("AdviceHardware", (advicePc.Cpu ?? "CPU tidak terbaca") + " · " + advicePc.Cores + " cores · " + advicePc.RamGb.ToString("0.0") + " GB RAM\n" + (advicePc.Width > 0 ? "Display terdeteksi: " + advicePc.Width + " × " + advicePc.Height + " · " + advicePc.Refresh + " Hz" : "Display belum terbaca"));
                Text("AdviceState", advicePc.Gpus.Count > 1 ? "Pilih GPU yang dipakai game. Windows Graphics Settings bisa membantu memeriksa pilihan per-game." : "Hardware terbaca. Pilih tujuan, lalu Use recommendation.");
                RefreshAdvice();
            }
            catch (Exception ex) { Text("AdviceState", "Scan hardware belum selesai: " + ex.Message); }
            finally { readingHardware = false; Get<Button>("RecommendScan").IsEnabled = true; }
        }

        /// <summary>
        /// Rebuilds the recommendation for the current goal and GPU; UseRecommendation is enabled
        /// when there is at most one GPU or one has been picked.
        /// </summary>
        private void RefreshAdvice()
        {
            if (advicePc == null) return;
            advice = Recommend.Build(advicePc, AdviceGpu, Choice("AdviceGoal"));
            Text("AdviceText", advice.ToString());
            Text("DriverAdvice", Recommend.DriverGuide(AdviceGpu));
            Get<Button>("UseRecommendation").IsEnabled = advicePc.Gpus.Count <= 1 || AdviceGpu != null;
        }

        /// <summary>
        /// Picks a fixed install path under Program Files from the selected GPU's Brand value; an
        /// unknown brand or missing file only shows a status hint.
        /// </summary>
        private void OpenGpuSoftware()
        {
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string executable = AdviceGpu == null ? null : (AdviceGpu.Brand == "NVIDIA"
                ? Path.Combine(programs, "NVIDIA Corporation", "NVIDIA app", "CEF", "NVIDIA app.exe")
                : (AdviceGpu.Brand == "AMD" ? Path.Combine(programs, "AMD", "CNext", "CNext", "RadeonSoftware.exe") : null));
            if (executable == null || !File.Exists(executable))
            { Status("Aplikasi GPU belum ditemukan di lokasi standar. Buka dari Start Menu; panduan ada di GPU Setup."); return; }
            // The executable is passed through the same launcher check used for picked shortcuts
            // before it is started.
            Lifecycle.ValidateLauncher(executable);
            Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
        }

        /// <summary>
        /// Lists capture targets and preselects the one whose path equals the selected install's
        /// client, otherwise the only target if there is exactly one.
        /// </summary>
        private void RefreshCaptureTargets()
        {
            if (capturing) return;
            List<CaptureTarget> targets = Capture.Targets();
            ComboBox combo = Get<ComboBox>("CaptureGame");
            combo.ItemsSource = targets;
            GameInstall chosen = SelectedInstall;
            CaptureTarget[] matches = chosen == null || chosen.Client == null ? new CaptureTarget[0] : targets.Where(x => Lifecycle.EqualPath(x.Path, chosen.Client)).ToArray();
            if (matches.Length == 1) combo.SelectedItem = matches[0];
            else if (targets.Count == 1) combo.SelectedIndex = 0;
            Text("CaptureState", "Pilih proses game yang merender gambar. Aplikasi dengan jendela ditampilkan; daftar ini bukan daftar game yang mendukung Auto Apply.");
        }

        /// <summary>
        /// Records a capture of the chosen length from the selected process into Before or After,
        /// locking other tabs and capture controls until it ends; results under 10 seconds of
        /// frames are refused.
        /// </summary>
        private async Task Record(bool isAfter)
        {
            if (capturing || operation || scanning || readingHardware) return;
            CaptureTarget target = Get<ComboBox>("CaptureGame").SelectedItem as CaptureTarget;
            if (target == null) { Text("CaptureState", "Buka game, klik Refresh games, lalu pilih prosesnya."); return; }
            capturing = true; captureCancel = new CancellationTokenSource(); Get<Button>("CaptureCancel").IsEnabled = true;
            foreach (string name in new[] { "CaptureBefore", "CaptureAfter", "CaptureRefresh", "Before", "After", "QuickApply", "QuickScan", "QuickFolder", "RecommendScan", "UseRecommendation" }) Get<Button>(name).IsEnabled = false;
            Get<ComboBox>("CaptureGame").IsEnabled = Get<ComboBox>("QuickInstalls").IsEnabled = Get<ComboBox>("QuickGame").IsEnabled = false;
            TabControl tabs = Get<TabControl>("Tabs");
            foreach (TabItem tab in tabs.Items) if (tab.Header.ToString() != "Benchmark") tab.IsEnabled = false;
            LoadSampler sampler = null;
            // Read before the await, so later typing does not change the context stored with the
            // result.
            string conditions = Get<TextBox>("TestConditions").Text.Trim();
            try
            {
                int duration = int.Parse(Choice("CaptureDuration"));
                bool elevated = Get<CheckBox>("CaptureAdmin").IsChecked == true;
                sampler = new LoadSampler();
                string file = await Capture.Run(target, duration, elevated, captureCancel.Token, new Progress<string>(s => Text("CaptureState", s)));
                BenchmarkResult measured = await Task.Run(() => Benchmark.Read(file, true, target.Pid));
                measured.ClientPath = target.Path;
                measured.CapturedUtc = DateTime.UtcNow;
                measured.Load = await sampler.Finish();
                measured.Context = conditions.Length == 0 ? null : conditions;
                if (measured.Seconds < 10) throw new IOException("Frame terekam kurang dari 10 detik. Pastikan game aktif selama pengujian, lalu ulangi.");
                if (isAfter) after = measured; else before = measured;
                Text(isAfter ? "AfterResult" : "BeforeResult", measured.ToString());
                Text("CaptureState", "Capture selesai. CSV tersimpan:\n" + file);
                if (before != null && after != null) Text("Comparison", Benchmark.Compare(before, after));
                DrawFrameChart();
            }
            catch (OperationCanceledException) { Text("CaptureState", "Recording dibatalkan. Game tetap berjalan. Jika proses elevated belum berhenti, batas durasi akan mengakhirinya."); }
            catch (Exception ex) { Text("CaptureState", "Belum ada hasil baru: " + ex.Message); }
            finally
            {
                if (sampler != null) sampler.Dispose();
                capturing = false; captureCancel.Dispose(); captureCancel = null;
                foreach (TabItem tab in tabs.Items) tab.IsEnabled = true;
                // QuickApply and UseRecommendation are not re-enabled here; RefreshAdvice and
                // PreviewQuick below set them from the current state.
                foreach (string name in new[] { "CaptureBefore", "CaptureAfter", "CaptureRefresh", "Before", "After", "QuickScan", "QuickFolder", "RecommendScan" }) Get<Button>(name).IsEnabled = true;
                Get<ComboBox>("CaptureGame").IsEnabled = Get<ComboBox>("QuickInstalls").IsEnabled = Get<ComboBox>("QuickGame").IsEnabled = true;
                Get<Button>("CaptureCancel").IsEnabled = false;
                RefreshAdvice(); PreviewQuick();
            }
        }

        /// <summary>
        /// Null when nothing is selected, including while a scan has cleared the list.
        /// </summary>
        private GameInstall SelectedInstall { get { return Get<ComboBox>("QuickInstalls").SelectedItem as GameInstall; } }

        /// <summary>
        /// Sets the quick defaults and wires scan, apply, folder pick and restore; a game change
        /// triggers a rescan, other changes only a new preview, and Loaded runs the first scan.
        /// </summary>
        private void InitializeQuick()
        {
            Get<ComboBox>("QuickGame").SelectedIndex = 0;
            Get<ComboBox>("QuickProfile").SelectedIndex = 0;
            Get<ComboBox>("QuickFps").SelectedIndex = 2;
            Get<ComboBox>("QuickGame").SelectionChanged += async delegate { if (ready && !scanning) await ScanQuick(null); };
            Get<ComboBox>("QuickInstalls").SelectionChanged += delegate { if (!scanning) PreviewQuick(); };
            foreach (string name in new[] { "QuickProfile", "QuickFps" })
                Get<ComboBox>(name).SelectionChanged += delegate { if (ready && !scanning) PreviewQuick(); };
            Get<Button>("QuickScan").Click += async delegate { await ScanQuick(null); };
            Get<Button>("QuickApply").Click += async delegate { await ApplyQuick(); };
            // The folder dialog comes from Windows Forms; a chosen folder is passed to ScanQuick,
            // cancelling does nothing.
            Get<Button>("QuickFolder").Click += async delegate { using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Pilih folder instalasi game. Tool akan mencari client dan config di dalamnya.", ShowNewFolderButton = false })
            { if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) await ScanQuick(dialog.SelectedPath); } };
            Click("QuickRestore", delegate
            {
                // Restores the last quick backup and hides the button; quickBackup is kept, so
                // Undo optimization can still use it.
                if (quickBackup == null) return;
                Config.Restore(quickBackup);
                Text("QuickResult", "Restored · Setting dari Apply terakhir sudah dikembalikan. Perubahan lain tetap disimpan.");
                Get<Button>("QuickRestore").Visibility = Visibility.Collapsed;
                PreviewQuick();
                RefreshBackups();
            });
            Window.Loaded += async delegate { await ScanQuick(null); };
        }

        /// <summary>
        /// Clears the quick state, including quickBackup, then runs Discovery.Scan on the thread
        /// pool. folder is null from the game switch, the Scan button and startup, and is the
        /// picked path from the folder dialog.
        /// </summary>
        private async Task ScanQuick(string folder)
        {
            if (scanning || operation) return;
            scanning = true; quickPlan = null; quickBackup = null; Get<Button>("QuickRestore").Visibility = Visibility.Collapsed;
            Text("QuickResult", "Belum ada perubahan. Hasil Apply akan tampil di sini."); Get<Button>("QuickApply").IsEnabled = false;
            Get<Button>("QuickScan").IsEnabled = Get<Button>("QuickFolder").IsEnabled = Get<ComboBox>("QuickGame").IsEnabled = false;
            Get<ComboBox>("QuickInstalls").ItemsSource = null; Text("QuickLocation", ""); Text("QuickPreview", "Menunggu hasil scan…");
            Text("QuickState", "Mencari client yang berjalan dan folder instalasi…");
            string game = Choice("QuickGame");
            try
            {
                List<GameInstall> installations = await Task.Run(() => Discovery.Scan(game, folder));
                Get<ComboBox>("QuickInstalls").ItemsSource = installations;
                // The install list is shown only when there is a choice, and the folder button
                // only when nothing was found.
                Get<ComboBox>("QuickInstalls").Visibility = installations.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                Get<Button>("QuickFolder").Visibility = installations.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                if (installations.Count == 1) Get<ComboBox>("QuickInstalls").SelectedIndex = 0;
                Text("QuickState", installations.Count > 0 ? installations.Count + " instalasi ditemukan · " + installations.Count(x => x.Optimizable) + " punya profil config. Pilih game dari daftar." : "Belum ditemukan. Scan mencakup game yang dikenali dan library Steam. Buka game lalu Scan again, atau pilih folder game.");
            }
            catch (Exception ex) { Text("QuickState", "Scan belum selesai: " + ex.Message); Get<Button>("QuickFolder").Visibility = Visibility.Visible; }
            finally { scanning = false; Get<Button>("QuickScan").IsEnabled = Get<Button>("QuickFolder").IsEnabled = Get<ComboBox>("QuickGame").IsEnabled = true; PreviewQuick(); }
        }

        /// <summary>
        /// Clears the plan and disables Apply first, so every early return leaves nothing to apply;
        /// then previews the selected install with the quick profile and FPS.
        /// </summary>
        private void PreviewQuick()
        {
            quickPlan = null; Get<Button>("QuickApply").IsEnabled = false;
            GameInstall item = SelectedInstall;
            Get<ComboBox>("QuickProfile").IsEnabled = Get<ComboBox>("QuickFps").IsEnabled = item != null && item.Optimizable;
            if (item == null) { Text("QuickPreview", "Pilih hasil deteksi untuk melihat perubahan yang tersedia."); return; }
            Text("QuickLocation", (item.Client ?? item.Folder) + "\n" + item.Source);
            if (!item.Optimizable)
            { Text("QuickPreview", item.Game + " ditemukan. Profil optimasi otomatis untuk game ini belum tersedia.\n\nScan berhasil; Apply belum tersedia. Tidak ada setting atau proses game yang diubah. PC Scan dan Benchmark tetap bisa digunakan."); return; }
            try
            {
                if (item.Game == "VAMPIR" || item.Game == "WoW Forever")
                {
                    // Changing RestartGame fires the handler that clears clientFile and
                    // launcherFile once ready is true, so the index is set first, the detected
                    // paths are assigned after it and the restart tab is refreshed with them.
                    Get<ComboBox>("RestartGame").SelectedIndex = item.Game == "WoW Forever" ? 1 : 0;
                    clientFile = item.Client; launcherFile = item.Launcher; SaveLaunch(); UpdateRestart();
                }
                // A missing config stops the preview; no config is generated.
                if (item.Config == null) { Text("QuickPreview", "Config belum dibuat. Jalankan game sekali, simpan pengaturan grafis, lalu Scan again. Tool tidak membuat config tebakan."); return; }
                quickPlan = Config.Preview(item.Config, Choice("QuickProfile"), int.Parse(Choice("QuickFps")), false);
                Text("QuickPreview", (quickPlan.Changes.Count == 0 ? "Setting sudah sama atau lebih ringan. Tidak perlu Apply." : Discovery.Describe(quickPlan)) + "\n\n" + item.Game + " · Hanya setting yang sudah ada di config aktif diubah. Dukungan format config telah diuji; perubahan FPS perlu diuji di game.");
                // Apply is offered only for a plan with at least one change.
                Get<Button>("QuickApply").IsEnabled = quickPlan.Changes.Count > 0;
            }
            catch (Exception ex) { Text("QuickPreview", ex.Message); }
        }

        /// <summary>
        /// Stores the backup for Undo and checks that the file on disk still has the digest of the
        /// planned result; a mismatch is reported as changed again.
        /// </summary>
        private void ShowQuickApplied(Plan applied, string backup)
        {
            quickBackup = backup;
            bool verified = Config.Digest(File.ReadAllBytes(applied.Path)) == Config.Digest(applied.Result);
            Text("QuickResult", (verified ? "Applied & verified" : "Applied · file sudah berubah lagi, periksa config") + "\n" + applied.Changes.Count + " setting diubah. Backup tersimpan.\n\n" + Discovery.Describe(applied));
            Get<Button>("QuickRestore").Visibility = Visibility.Visible;
            Get<TextBlock>("QuickResult").BringIntoView();
        }

        /// <summary>
        /// Takes the selected install and plan before the dialog, then applies them through
        /// ApplySelected with the quick profile and FPS, under the same busy lock as the auto flow.
        /// </summary>
        private async Task ApplyQuick()
        {
            if (operation || capturing || readingHardware || scanning || quickPlan == null || SelectedInstall == null || !SelectedInstall.Optimizable) return;
            GameInstall item = SelectedInstall; Plan proposed = quickPlan;
            if (MessageBox.Show(Window, item.Game + "\n\n" + Discovery.Describe(proposed) + "\n\nBackup dibuat otomatis. Game ditutup normal bila berjalan, lalu launcher dibuka kembali jika tersedia.", "Apply optimizer", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            SetAutoBusy(true);
            try { await ApplySelected(item, proposed, Choice("QuickProfile"), int.Parse(Choice("QuickFps")), false); }
            catch (Exception ex) { Text("QuickResult", "Belum selesai: " + ex.Message); }
            finally { SetAutoBusy(false); }
        }
    }
}
