/*
 * Writes one of three reports to the file given as the second argument, or otherwise starts the
 * WPF window. Each report mode needs exactly a flag and an output path, and exits with 0. Failures
 * return 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace EvriTra
{
    public static class Program
    {
        /// <summary>
        /// WPF requires the UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                if (args.Length == 2 && args[0] == "--diagnose")
                {
                    File.WriteAllText(args[1], EvriTra.Hardware.Scan());
                    return 0;
                }
                if (args.Length == 2 && args[0] == "--recommend-report")
                {
                    File.WriteAllText(args[1], new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(EvriTra.Recommend.Scan()));
                    return 0;
                }
                if (args.Length == 2 && args[0] == "--scan-games")
                {
                    var games = EvriTra.Discovery.Scan(GameLibrary.All, null);
                    // Only these five properties of each discovered game are serialized into the
                    // JSON array.
                    File.WriteAllText(args[1], new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(games.Select(x => new { x.Game, x.Client, x.Folder, x.Running, x.Optimizable })));
                    return 0;
                }

                bool created;
                // The Local\\ prefix scopes the mutex to the current login session; created is
                // false when another process there already holds it, so a second launch only shows
                // a notice.
                using (var mutex = new Mutex(true, "Local\\EvsabexGameOptimizer", out created))
                {
                    if (!created)
                    {
                        MessageBox.Show("EVSABEX Game Optimizer sudah terbuka.");
                        return 0;
                    }
                    var app = new Application();
                    var window = new EvriTra.Studio().Window;
                    app.Run(window);
                }

                return 0;
            }
            catch (Exception ex)
            {
                // The message box appears only for a launch without arguments, so a failing report
                // mode gives just exit code 1.
                if (args.Length == 0) MessageBox.Show(ex.Message, "EVSABEX Game Optimizer");
                return 1;
            }
        }
    }
}
