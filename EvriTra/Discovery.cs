/*
 * Finds installed game clients on local disks and pairs each one with its settings file and a
 * launcher. Scan collects candidate folders from Steam manifests, saved preferences, running
 * processes, uninstall registry entries and common install paths. It passes them to Search, a
 * bounded breadth-first walk that calls Inspect on every known executable name it finds. Inspect
 * validates the client and attaches the config path for that game. GameLibrary holds the known
 * games, their executable names, name normalization and the Steam manifest reader. Label and
 * Describe turn a plan's setting changes into readable text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace EvriTra
{
    public static class Discovery {
        /// <summary>
        /// Builds one GameInstall from an executable path. It throws IOException when the file
        /// name, without extension, is not one of the game's known executables, so callers can
        /// treat that exception as "not this game". Config stays unset when the expected settings
        /// file does not exist.
        /// </summary>
        public static GameInstall Inspect(string game, string exe){
            Lifecycle.LocalFile(exe,".exe");
            if(!GameLibrary.Matches(game,Path.GetFileNameWithoutExtension(exe)))throw new IOException("Client tidak cocok dengan game.");
            // This first validation runs with no config path, so the client itself is checked
            // before any settings file is attached.
            if(GameLibrary.CanOptimize(game))Lifecycle.ValidateGame(game,exe,null);
            var install=new GameInstall{Game=game,Client=Path.GetFullPath(exe),Folder=Path.GetDirectoryName(Path.GetFullPath(exe)),Source="Local scan"};
            if(game=="WoW Forever"){
                var cfg=Path.Combine(Path.GetDirectoryName(exe),"WTF","Config.wtf");
                if(File.Exists(cfg)){Lifecycle.ValidateGame(game,exe,cfg);install.Config=cfg;}
            } else if(game=="AION 2"){
                // A client under a Steam library, for example
                // D:\SteamLibrary\steamapps\common\AION2\AION2.exe, uses the Saved_Steam folder
                // under LocalApplicationData\AION2. Any other install path uses Saved.
                var saved=exe.IndexOf("\\steamapps\\common\\",StringComparison.OrdinalIgnoreCase)>=0 ? "Saved_Steam" : "Saved";
                var cfg=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AION2",saved,"Config","Windows","GameUserSettings.ini");
                if(File.Exists(cfg)){Lifecycle.ValidateGame(game,exe,cfg);install.Config=cfg;}
            } else if(Path.GetFileName(exe).Equals("ProjectRed-Win64-Shipping.exe",StringComparison.OrdinalIgnoreCase)||Path.GetFileName(exe).Equals("ProjectRF-Win64-Shipping.exe",StringComparison.OrdinalIgnoreCase)){
                // Goes two levels above the exe folder.
                // X\ProjectRED\Binaries\Win64\ProjectRed-Win64-Shipping.exe gives root
                // X\ProjectRED, so the config is read from
                // X\ProjectRED\Saved\Config\Windows\GameUserSettings.ini.
                var root=Directory.GetParent(Path.GetDirectoryName(exe)).Parent;
                var cfg=Path.Combine(root.FullName,"Saved","Config","Windows","GameUserSettings.ini");
                if(File.Exists(cfg)){Lifecycle.ValidateGame(game,exe,cfg);install.Config=cfg;}
            }
            return install;
        }
        /// <summary>
        /// Walks folders breadth-first from the given roots and returns a deduplicated list of
        /// clients that pass Inspect. The seen set both prevents revisits and counts visited
        /// folders against maxFolders.
        /// </summary>
        public static List<GameInstall> Search(string game, IEnumerable<string> roots, int maxFolders){
            var result=new List<GameInstall>();
            var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var queue=new Queue<Tuple<string,int>>();
            foreach(var r in roots)if(!String.IsNullOrWhiteSpace(r))queue.Enqueue(Tuple.Create(r,0));
            var names=GameLibrary.Names(game);
            // The loop stops once maxFolders distinct folders have been visited, even if the queue
            // still holds entries.
            while(queue.Count>0&&seen.Count<maxFolders){
                var item=queue.Dequeue();
                try{
                    var folder=Path.GetFullPath(item.Item1);
                    // Network paths that start with two backslashes, missing folders, folders
                    // already visited and reparse points such as junctions are all skipped before
                    // any work is done on them.
                    if(folder.StartsWith("\\\\")||!Directory.Exists(folder)||!seen.Add(folder)||(File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0)continue;
                    foreach(var name in names){
                        string file=Path.Combine(folder,name);
                        if(File.Exists(file)){
                            // IOException from Inspect only drops that candidate. Other exception
                            // types reach the outer catches, which also skip the rest of this
                            // folder's children.
                            try{var candidate=Inspect(game,file);if(!result.Any(x=>Lifecycle.EqualPath(x.Client,file)))result.Add(candidate);}catch(IOException){}
                        }
                    }
                    // Roots enter at depth 0, and children are only queued from depths below 6, so
                    // the deepest folder examined is six levels below a root.
                    if(item.Item2<6)foreach(var child in Directory.EnumerateDirectories(folder)){
                        // Queued plus visited folders together stay under maxFolders, which keeps
                        // the queue itself bounded.
                        if(queue.Count+seen.Count>=maxFolders)break;
                        queue.Enqueue(Tuple.Create(child,item.Item2+1));
                    }
                }catch(IOException){}catch(UnauthorizedAccessException){}catch(System.Security.SecurityException){}
            }
            // Drops Vampir.exe when the shipping client was also found at its expected place below
            // it. For example, X\Vampir.exe is removed if
            // X\ProjectRED\Binaries\Win64\ProjectRed-Win64-Shipping.exe is in the results.
            if(game=="VAMPIR")result.RemoveAll(item=>Path.GetFileName(item.Client).Equals("Vampir.exe",StringComparison.OrdinalIgnoreCase)&&result.Any(other=>Lifecycle.EqualPath(other.Client,Path.Combine(Path.GetDirectoryName(item.Client),"ProjectRED","Binaries","Win64","ProjectRed-Win64-Shipping.exe"))));
            // Drops ProjectRF.exe when a ProjectRF-Win64-Shipping.exe was found anywhere beneath
            // ProjectRF.exe's folder.
            if(game=="RF Online Next")result.RemoveAll(item=>Path.GetFileName(item.Client).Equals("ProjectRF.exe",StringComparison.OrdinalIgnoreCase)&&result.Any(other=>other.Client.StartsWith(Path.GetDirectoryName(item.Client)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)&&Path.GetFileName(other.Client).Equals("ProjectRF-Win64-Shipping.exe",StringComparison.OrdinalIgnoreCase)));
            return result;
        }
        /// <summary>
        /// Returns the installs of one game, with running clients first. With GameLibrary.All it
        /// merges the results for every known game. When selectedFolder is given, only that folder
        /// is searched; processes, preferences and the registry then only supply the running state
        /// and the launcher.
        /// </summary>
        public static List<GameInstall> Scan(string game, string selectedFolder = null){
            var steam=GameLibrary.Steam(GameLibrary.SteamRoots());
            if(game==GameLibrary.All){
                var all=GameLibrary.Known.SelectMany(g=>Scan(g,selectedFolder)).ToList();
                // Steam entries whose folder contains no detected client are added as-is, so games
                // found only through Steam still appear. This happens only in a full scan with no
                // selected folder.
                if(selectedFolder==null)foreach(var entry in steam)if(!all.Any(x=>x.Client!=null&&x.Client.StartsWith(entry.Folder+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)))all.Add(entry);
                return all.OrderByDescending(x=>x.Running).ThenBy(x=>x.Game).ThenBy(x=>x.Folder).ToList();
            }
            var names=GameLibrary.Names(game);
            var folders=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The saved preferences are reused twice: as a search hint and as the preferred
            // launcher for the exe they name.
            var runningExes=new HashSet<string>(StringComparer.OrdinalIgnoreCase);string launcher=null;var prefs=Lifecycle.Load();
            if(selectedFolder!=null)folders.Add(selectedFolder);
            foreach(var entry in steam.Where(x=>x.Game==game))folders.Add(entry.Folder);
            if(prefs.Game==game&&File.Exists(prefs.Exe))folders.Add(Path.GetDirectoryName(prefs.Exe));

            // A process named after one of the game's executables adds its folder and marks its
            // path as running. A process named after that game's launcher becomes the default
            // launcher, and the last match wins. Errors from any single process are ignored.
            foreach(var p in Process.GetProcesses()){using(p){try{if(GameLibrary.Matches(game,p.ProcessName)){var path=Lifecycle.ProcessPath(p);folders.Add(Path.GetDirectoryName(path));runningExes.Add(path);}if((game=="WoW Forever"&&p.ProcessName.Equals("Battle.net",StringComparison.OrdinalIgnoreCase))||((game=="VAMPIR"||game=="RF Online Next")&&p.ProcessName.Equals("Netmarble Launcher",StringComparison.OrdinalIgnoreCase))||(game=="AION 2"&&p.ProcessName.Equals("purple",StringComparison.OrdinalIgnoreCase)))launcher=Lifecycle.ProcessPath(p);}catch{}}}
            // Both hives and both registry views are read, because an uninstall entry can live in
            // either of them. A failure in one combination only skips that one.
            foreach(var root in new[]{RegistryHive.CurrentUser,RegistryHive.LocalMachine})foreach(var view in new[]{RegistryView.Registry32,RegistryView.Registry64})try{
                using(var hk=RegistryKey.OpenBaseKey(root,view))using(var k=hk.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall")){if(k==null)continue;
                    foreach(var n in k.GetSubKeyNames())using(var sub=k.OpenSubKey(n)){if(sub==null)continue;string displayName=Convert.ToString(sub.GetValue("DisplayName",""));bool match=(GameLibrary.Identify(displayName)==game)||(game=="WoW Forever"&&displayName.IndexOf("Warcraft",StringComparison.OrdinalIgnoreCase)>=0);if(match){string p=Convert.ToString(sub.GetValue("InstallLocation","")).Trim('"');if(Directory.Exists(p))folders.Add(p);}}
                }
            }catch{}
            // These guessed folders may not exist. Search drops missing ones before walking them.
            foreach(var d in DriveInfo.GetDrives().Where(d=>d.DriveType==DriveType.Fixed&&d.IsReady)){
                foreach(var r in new[]{"World of Warcraft","WoW Forever","Vampir","AION2","AION 2","Games","Battle.net","Netmarble Game","Netmarble Games","NCSOFT","NC","Program Files\\NCSOFT","Program Files (x86)\\NCSOFT"})folders.Add(Path.Combine(d.RootDirectory.FullName,r));
            }
            // For WoW Forever, Battle.net.exe under Program Files becomes the launcher only if no
            // launcher process was found earlier.
            foreach(var pf in new[]{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)}){folders.Add(Path.Combine(pf,"World of Warcraft"));folders.Add(Path.Combine(pf,"Netmarble"));folders.Add(Path.Combine(pf,"NCSOFT"));folders.Add(Path.Combine(pf,"NC"));if(game=="WoW Forever"&&launcher==null&&File.Exists(Path.Combine(pf,"Battle.net","Battle.net.exe")))launcher=Path.Combine(pf,"Battle.net","Battle.net.exe");}
            var result=Search(game,selectedFolder==null?(IEnumerable<string>)folders:new[]{selectedFolder},5000);
            // Launcher precedence: the saved launcher when the preferences name this exact client
            // and that launcher file still exists; otherwise the launcher found while scanning.
            foreach(var item in result){item.Running=runningExes.Contains(item.Client);if(prefs.Game==game&&!String.IsNullOrEmpty(prefs.Exe)&&Lifecycle.EqualPath(prefs.Exe,item.Client)&&File.Exists(prefs.Launcher))item.Launcher=prefs.Launcher;else item.Launcher=launcher;
                var steamInstall=steam.FirstOrDefault(x=>x.Game==game&&item.Client.StartsWith(x.Folder+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase));
                // A client inside a Steam install folder of this game launches through the first
                // steam.exe found among the Steam roots, and takes that install's SteamId. If no
                // steam.exe exists, the earlier launcher is kept.
                if(steamInstall!=null){var steamLauncher=GameLibrary.SteamRoots().Where(x=>!String.IsNullOrWhiteSpace(x)).Select(x=>Path.Combine(x,"steam.exe")).FirstOrDefault(File.Exists);if(steamLauncher!=null){item.Launcher=steamLauncher;item.SteamId=steamInstall.SteamId;}}
                // WoW Forever falls back to starting the client directly.
                if(item.Launcher==null&&game=="WoW Forever")item.Launcher=item.Client;
                // A launcher that fails validation is cleared rather than rejecting the whole
                // install.
                if(item.Launcher!=null){try{Lifecycle.ValidateLauncher(item.Launcher);}catch{item.Launcher=null;}}
            }
            return result.OrderByDescending(x=>x.Running).ThenBy(x=>x.Client).ToList();
        }
        /// <summary>
        /// Maps a settings key to a display name, ignoring case. Keys not listed are returned
        /// unchanged.
        /// </summary>
        public static string Label(string key){switch(key.ToLowerInvariant()){case "maxfps":return "FPS cap";case "maxfpsbk":return "Background FPS cap";case "usemaxfps":return "Enable FPS cap";case "usemaxfpsbk":return "Enable background cap";case "shadowmode":return "Shadow quality";case "ssao":return "Ambient occlusion";case "renderscale":return "Render scale";case "frameratelimit":return "FPS cap";case "sg.shadowquality":return "Shadow quality";case "sg.globalilluminationquality":return "Global illumination";case "sg.reflectionquality":return "Reflection quality";case "sg.postprocessquality":return "Post-processing";case "sg.shadingquality":return "Shading quality";case "sg.viewdistancequality":return "View distance";case "sg.foliagequality":return "Foliage quality";case "sg.resolutionquality":return "Render scale (%)";default:return key;}}
        /// <summary>
        /// Writes one line per change, such as "FPS cap   60 → 144" for a maxfps change from 60 to
        /// 144.
        /// </summary>
        public static string Describe(Plan plan){return String.Join("\n",plan.Changes.Select(c=>Label(c.Key)+"   "+c.Before+" → "+c.After));}
    }

    public static class GameLibrary {
        /// <summary>
        /// The order of this array is the order in which a full Scan visits the games, before the
        /// results are sorted.
        /// </summary>
        public static readonly string[] Known=new[]{"VAMPIR","WoW Forever","AION 2","RF Online Next"};
        public const string All="All detected games";
        public static bool CanOptimize(string game){return Known.Contains(game);}
        /// <summary>
        /// Any game not listed here throws IOException. Scan, Search and Inspect all rely on this
        /// list.
        /// </summary>
        public static string[] Names(string game){switch(game){case "WoW Forever":return new[]{"Wow.exe","WowClassic.exe","WowB.exe","WowT.exe"};case "VAMPIR":return new[]{"ProjectRed-Win64-Shipping.exe","Vampir.exe"};case "AION 2":return new[]{"AION2.exe","Aion2-Win64-Shipping.exe"};case "RF Online Next":return new[]{"ProjectRF-Win64-Shipping.exe","ProjectRF.exe"};}throw new IOException("Game belum ada di daftar deteksi.");}
        /// <summary>
        /// Compares against executable names with their extension removed, so the process name
        /// "wowclassic" matches WowClassic.exe.
        /// </summary>
        public static bool Matches(string game,string processName){return Names(game).Any(n=>Path.GetFileNameWithoutExtension(n).Equals(processName,StringComparison.OrdinalIgnoreCase));}
        /// <summary>
        /// Strips every character that is not a letter or digit and lowercases the rest. For
        /// example, "World of Warcraft" becomes "worldofwarcraft", which maps to WoW Forever. Any
        /// other name returns null.
        /// </summary>
        public static string Identify(string name){var key=System.Text.RegularExpressions.Regex.Replace(name??"","[^a-zA-Z0-9]","").ToLowerInvariant();if(key=="aion2")return "AION 2";if(key=="vampir")return "VAMPIR";if(key=="rfonlinenext")return "RF Online Next";if(key=="worldofwarcraft"||key=="wowforever")return "WoW Forever";return null;}
        /// <summary>
        /// Manifests larger than 2097152 bytes (2 MiB) are refused with IOException, which the
        /// Steam reader's catches skip.
        /// </summary>
        static string Read(string path){Lifecycle.LocalFile(path,Path.GetExtension(path));if(new FileInfo(path).Length>2097152)throw new IOException("Manifest terlalu besar.");return File.ReadAllText(path);}
        /// <summary>
        /// Reads a quoted "key" "value" pair, such as "installdir" "Vampir", and turns doubled
        /// backslashes back into single ones. It returns an empty string when the key is absent.
        /// </summary>
        static string Value(string text,string key){var match=System.Text.RegularExpressions.Regex.Match(text,"\""+key+"\"\\s*\"([^\"\\r\\n]*)\"",System.Text.RegularExpressions.RegexOptions.IgnoreCase);return match.Success?match.Groups[1].Value.Replace("\\\\","\\"):"";}
        /// <summary>
        /// Lists Steam games from app manifests under each library root. Extra libraries named in
        /// each seed's libraryfolders.vdf are added as roots. Unreadable files and folders are
        /// skipped.
        /// </summary>
        public static List<GameInstall> Steam(IEnumerable<string> seeds){
            var roots=new HashSet<string>(seeds.Where(x=>!String.IsNullOrWhiteSpace(x)),StringComparer.OrdinalIgnoreCase);
            // The loop runs over a copy, so the paths added during it do not change the set that
            // is being iterated.
            foreach(var root in roots.ToArray())try{var file=Path.Combine(root,"steamapps","libraryfolders.vdf");var text=Read(file);foreach(System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text,"\"path\"\\s*\"([^\"\\r\\n]+)\""))roots.Add(m.Groups[1].Value.Replace("\\\\","\\"));}catch(IOException){}catch(UnauthorizedAccessException){}
            var result=new List<GameInstall>();
            // At most 64 roots and 2000 manifests per root are read.
            foreach(var root in roots.Take(64))try{
                var steamapps=Path.Combine(root,"steamapps");
                if(!Directory.Exists(steamapps))continue;
                foreach(var manifest in Directory.EnumerateFiles(steamapps,"appmanifest_*.acf").Take(2000))try{
                    var text=Read(manifest);string name=Value(text,"name"),installdir=Value(text,"installdir"),appid=Value(text,"appid");
                    // Rejects non-numeric app ids, app id 228980, empty names and installdir
                    // values such as "." or ".." or ones containing invalid file name characters.
                    // This keeps the folder built below directly inside steamapps\common.
                    if(!System.Text.RegularExpressions.Regex.IsMatch(appid,"^[0-9]+$")||appid=="228980"||String.IsNullOrWhiteSpace(name)||String.IsNullOrWhiteSpace(installdir)||installdir=="."||installdir==".."||installdir.IndexOfAny(Path.GetInvalidFileNameChars())>=0)continue;
                    var folder=Path.GetFullPath(Path.Combine(steamapps,"common",installdir));
                    if(!Directory.Exists(folder)||(File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0)continue;
                    // The first manifest wins for a folder. The game name is normalized when
                    // Identify knows it, otherwise the raw Steam name is kept.
                    if(!result.Any(x=>Lifecycle.EqualPath(x.Folder,folder)))result.Add(new GameInstall{Game=Identify(name)??name,Folder=folder,Source="Steam",SteamId=appid});
                }catch(IOException){}catch(UnauthorizedAccessException){}catch(ArgumentException){}
            }catch(IOException){}catch(UnauthorizedAccessException){}catch(ArgumentException){}
            return result;
        }
        /// <summary>
        /// Seed roots are Steam under both Program Files folders, the SteamPath registry value and
        /// SteamLibrary on each ready fixed drive. Some of them may not exist, and Steam checks
        /// each one before use.
        /// </summary>
        public static IEnumerable<string> SteamRoots(){var roots=new List<string>();foreach(var name in new[]{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)})roots.Add(Path.Combine(name,"Steam"));try{using(var key=Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))if(key!=null)roots.Add(Convert.ToString(key.GetValue("SteamPath","")));}catch{}foreach(var drive in DriveInfo.GetDrives().Where(d=>d.DriveType==DriveType.Fixed&&d.IsReady))roots.Add(Path.Combine(drive.RootDirectory.FullName,"SteamLibrary"));return roots;}
    }
}
