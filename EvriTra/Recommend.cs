/*
 * Manages a reversible switch of the Windows power plan from Saver to Balanced, recorded in a
 * small journal file. It also gathers a hardware snapshot (GPUs through DXGI calls on raw function
 * tables, CPU and display through WMI) and turns it into a starting profile, FPS target and driver
 * guide text. It lowers quality, frame-rate and render-scale values in an Unreal
 * GameUserSettings.ini without reformatting the rest of the file. Preview returns a Plan with the
 * original bytes, their digest, the edited bytes and the list of changes. RestoreChanges later
 * takes the file's current bytes and that change list and puts back each Before value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace EvriTra {
/// <summary>
/// The journal always stores the same Saver → Balanced pair; only its State differs. Prepared and
/// Applied count as pending; Skipped, Restored and Superseded do not.
/// </summary>
public sealed class PowerSession {
    public static readonly Guid Saver=new Guid("a1841308-3541-4fab-bc81-f71556f20b4a");
    public static readonly Guid Balanced=new Guid("381b4222-f694-41f0-9685-ff5bb260df2e");
    readonly IPowerControl control;
    readonly string file;
    public PowerSession(IPowerControl control,string file){this.control=control;this.file=file;}
    /// <summary>
    /// Writes a uniquely named temp file, then swaps it in with File.Replace or File.Move, so the
    /// journal holds either the old or the new content. The finally removes a temp file left behind
    /// by a failed write or swap.
    /// </summary>
    void Save(string state){
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        string temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{var bytes=Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new PowerJournal{Before=Saver.ToString(),After=Balanced.ToString(),State=state}));
            // CreateNew fails instead of overwriting an existing temp file, and Flush(true) pushes
            // the bytes to disk before the swap.
            using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}
            if(File.Exists(file)) File.Replace(temp,file,null); else File.Move(temp,file);
        }finally{if(File.Exists(temp)) File.Delete(temp);}
    }
    /// <summary>
    /// A missing file means nothing is pending. A file over 4096 bytes, one that deserializes to
    /// null, or one whose GUIDs differ from the fixed pair throws instead of counting as absent.
    /// </summary>
    public bool Pending(){if(!File.Exists(file))return false;var info=new FileInfo(file);if(info.Length>4096)throw new IOException("Power backup tidak valid.");var j=new JavaScriptSerializer().Deserialize<PowerJournal>(File.ReadAllText(file));
        if(j==null||j.Before!=Saver.ToString()||j.After!=Balanced.ToString())throw new IOException("Power backup tidak cocok.");
        return j.State=="Prepared"||j.State=="Applied";
    }
    /// <summary>
    /// The checks run in a fixed order: an earlier pending switch is not stacked, then power source
    /// and current plan are checked. Prepared is written before Set, so a failure after that point
    /// leaves a journal that Pending and Restore still act on.
    /// </summary>
    public string Apply(){
        if(Pending())return "Windows power: perubahan sesi sebelumnya masih tersimpan; tidak ditumpuk.";
        if(!control.OnAc())return "Windows power: tetap (baterai, battery saver, atau sumber daya tidak terbaca).";
        if(control.Active()!=Saver)return "Windows power: tetap. Tidak sedang memakai Power saver; custom/OEM plan dipertahankan.";
        Save("Prepared");
        // The source or plan may have changed while the journal was written; Skipped clears the
        // pending state before returning.
        if(!control.OnAc()||control.Active()!=Saver){Save("Skipped");return "Windows power: kondisi berubah, dilewati.";}
        // A failed verification throws with the journal still at Prepared, so a later Restore can
        // undo it.
        control.Set(Balanced);if(control.Active()!=Balanced)throw new IOException("Windows power: verifikasi gagal. Backup power tersimpan.");Save("Applied");
        return "Windows power applied & verified: Power saver → Balanced. Kembali saat Undo, mencabut charger, atau menutup optimizer.";
    }
    /// <summary>
    /// If the plan is Balanced it is set back to Saver and checked again. If it is already Saver,
    /// for example after a failure between Prepared and Set, only the journal is marked Restored.
    /// Any other plan is kept as the user's choice and marked Superseded.
    /// </summary>
    public string Restore(){
        if(!Pending())return "Windows power: tidak ada perubahan sesi yang perlu dikembalikan.";
        var now=control.Active();
        if(now==Balanced){control.Set(Saver);if(control.Active()!=Saver)throw new IOException("Windows power Restore belum terverifikasi.");}
        else if(now!=Saver){Save("Superseded");return "Windows power: pilihan baru pengguna dipertahankan.";}
        Save("Restored");return "Windows power restored.";
    }
    /// <summary>
    /// Returns null when nothing is pending or the machine still counts as on AC; callers must
    /// handle null. OnAc is also false when battery saver is on or the status can't be read.
    /// </summary>
    public string RestoreOnBattery(){if(!Pending()||control.OnAc())return null;return Restore();}
}
public sealed class GraphicsDevice {
    public string Name;public uint Vendor;public ulong DedicatedBytes,SharedBytes;
    /// <summary>
    /// Vendor ids not listed give "Other GPU", which makes DriverGuide fall back to its generic
    /// text.
    /// </summary>
    public string Brand{get{switch(Vendor){case 0x10DE:return "NVIDIA";case 0x1002:return "AMD";case 0x8086:return "Intel";default:return "Other GPU";}}}
    /// <summary>
    /// Bytes are divided by 1073741824; for example 4294967296 dedicated bytes prints "4.0 GB
    /// dedicated". The shared part is left out when it is zero.
    /// </summary>
    public override string ToString(){return Name+" · "+(DedicatedBytes/1073741824.0).ToString("0.0")+" GB dedicated"+(SharedBytes>0?" · "+(SharedBytes/1073741824.0).ToString("0.0")+" GB shared limit":"");}
}
/// <summary>
/// Zero values mean the value was not read; Build treats zero RAM, cores or refresh rate as
/// unknown, not as low.
/// </summary>
public sealed class PcSnapshot{public double RamGb;public int Cores;public int Width,Height,Refresh;public string Cpu;public List<GraphicsDevice> Gpus=new List<GraphicsDevice>();}
public sealed class Recommendation{public string Profile,Reason,Steps;public int Fps;public override string ToString(){return Profile+" · "+Fps+" FPS target\n\n"+Reason+"\n\n"+Steps+"\n\nProfil awal EVSABEX, bukan hasil benchmark. FPS target bukan jaminan FPS yang dicapai.";}}
public static class Recommend {
    [DllImport("dxgi.dll")]static extern int CreateDXGIFactory1(ref Guid iid,out IntPtr factory);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]delegate int EnumAdapter(IntPtr self,uint index,out IntPtr adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]delegate int GetDesc(IntPtr self,out AdapterDesc description);
    /// <summary>
    /// Field order and sizes must match the native descriptor for GetDesc to fill it; the UIntPtr
    /// memory fields take the process's pointer size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]struct AdapterDesc{[MarshalAs(UnmanagedType.ByValTStr,SizeConst=128)]public string Description;public uint VendorId,DeviceId,SubSysId,Revision;public UIntPtr DedicatedVideoMemory,DedicatedSystemMemory,SharedSystemMemory;public uint LuidLow;public int LuidHigh;public uint Flags;}
    /// <summary>
    /// Reads the object's first pointer to reach its function table, then the entry at slot ×
    /// pointer size, and wraps it as delegate T. On a 64-bit process slot 12 reads offset 96.
    /// </summary>
    static T Method<T>(IntPtr obj,int slot)where T:class{return Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj),slot*IntPtr.Size),typeof(T)) as T;}
    /// <summary>
    /// Never throws: a failure in the DXGI part or in the WMI part leaves the affected fields at
    /// their defaults. RAM comes from Hardware.Ram.
    /// </summary>
    public static PcSnapshot Scan(){
        var r=new PcSnapshot{RamGb=Hardware.Ram().Total/1073741824.0};IntPtr f=IntPtr.Zero;
        try{var iid=new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
            if(CreateDXGIFactory1(ref iid,out f)==0){
                // Tries at most 16 adapter indexes and stops at the first nonzero result. Each
                // adapter is released in the finally, and adapters whose Flags include bit 2 are
                // not added.
                for(uint i=0;i<16;i++){IntPtr a;if(Method<EnumAdapter>(f,12)(f,i,out a)!=0)break;try{AdapterDesc d;if(Method<GetDesc>(a,10)(a,out d)==0&&(d.Flags&2)==0)r.Gpus.Add(new GraphicsDevice{Name=d.Description,Vendor=d.VendorId,DedicatedBytes=d.DedicatedVideoMemory.ToUInt64(),SharedBytes=d.SharedSystemMemory.ToUInt64()});}finally{Marshal.Release(a);}}
            }
        }catch{}finally{if(f!=IntPtr.Zero)Marshal.Release(f);}
        // Cores are summed over every processor row while Cpu keeps the name from the last row.
        // Both queries share one try, so a failing CPU query also skips the display query.
        try{using(var s=new ManagementObjectSearcher("SELECT Name,NumberOfCores FROM Win32_Processor")){s.Options.Timeout=TimeSpan.FromSeconds(8);using(var items=s.Get()){foreach(ManagementObject o in items)using(o){r.Cpu=Convert.ToString(o["Name"]);r.Cores+=Convert.ToInt32(o["NumberOfCores"]);}}}
        // Only the first controller that reports a horizontal resolution fills Width, Height and
        // Refresh.
        using(var s=new ManagementObjectSearcher("SELECT CurrentHorizontalResolution,CurrentVerticalResolution,CurrentRefreshRate FROM Win32_VideoController")){s.Options.Timeout=TimeSpan.FromSeconds(8);using(var items=s.Get()){foreach(ManagementObject o in items)using(o){if(r.Width==0&&o["CurrentHorizontalResolution"]!=null){r.Width=Convert.ToInt32(o["CurrentHorizontalResolution"]);r.Height=Convert.ToInt32(o["CurrentVerticalResolution"]);r.Refresh=Convert.ToInt32(o["CurrentRefreshRate"]);}}}}
        }catch{}
        return r;
    }
    public static Recommendation Build(PcSnapshot pc,GraphicsDevice gpu,string goal){
        if(pc==null)throw new InvalidOperationException("Scan hardware dulu.");
        if(goal!="Balanced"&&goal!="Higher FPS"&&goal!="Keep image quality")throw new ArgumentException("Goal tidak dikenal.");
        var details=new List<string>();
        // Zero RAM or cores is ignored here. A machine reporting 7.8 GB and 4 cores is not low;
        // 7.4 GB or 2 cores is.
        bool lowCapacity=(pc.RamGb>0&&pc.RamGb<7.5)||(pc.Cores>0&&pc.Cores<4);
        // Applies only to dedicated memory from 1 byte up to 3 × 1073741824 bytes; zero gets its
        // own note below.
        bool sharedMemoryDevice=gpu!=null&&gpu.DedicatedBytes>0&&gpu.DedicatedBytes<3221225472UL;
        string profile=goal=="Higher FPS"?"High FPS":"Balanced";
        // Example: "Higher FPS" on a low-capacity PC gives Low Spec at 30 FPS, while "Keep image
        // quality" there gives Balanced at 30.
        if(lowCapacity)profile=goal=="Keep image quality"?"Balanced":"Low Spec";
        int fps=lowCapacity?30:60;
        // A display below 60 Hz caps the target at 30; a refresh of 0 or 1 is treated as unread
        // and ignored.
        if(pc.Refresh>1&&pc.Refresh<60)fps=30;
        if(lowCapacity)details.Add("RAM di bawah 8 GB atau CPU kurang dari 4 core: mulai dengan target 30 FPS untuk pengujian.");
        if(sharedMemoryDevice)details.Add("Memori GPU dedicated di bawah 3 GB. Ini belum membuktikan GPU lambat: iGPU/APU dapat memakai memori bersama. Periksa stutter dan penggunaan memori sebelum menurunkan texture; target FPS tidak diturunkan hanya dari angka ini.");
        if(gpu!=null&&gpu.SharedBytes>0)details.Add("Shared memory limit "+(gpu.SharedBytes/1073741824.0).ToString("0.0")+" GB adalah batas penggunaan RAM oleh GPU, bukan VRAM tambahan atau RAM yang pasti tersedia.");
        if(gpu!=null&&gpu.DedicatedBytes==0)details.Add("Dedicated memory terbaca 0. Jangan menafsirkan ini sebagai GPU tanpa memori atau otomatis memilih Low Spec.");
        if(!lowCapacity)details.Add("Mulai dari 60 FPS sebagai target percobaan. Kapasitas memori dan jumlah core tidak menentukan kecepatan GPU/CPU; cek hasil benchmark sebelum mengubah target.");
        if(gpu==null)details.Add("GPU belum dipilih atau tidak terbaca. Saran grafis bersifat umum.");
        // The product is widened to long before comparing. 3840 × 2160 = 8294400 adds the note;
        // 2560 × 1440 = 3686400 is not greater and does not.
        if(pc.Width*(long)pc.Height>3686400)details.Add("Layar terdeteksi di atas 1440p. Jika GPU menjadi batasnya, uji render scale lebih rendah atau upscaling dari game.");
        if(pc.Gpus.Count>1)details.Add("Ada beberapa GPU. Pilih GPU yang dipakai game; deteksi ini belum membuktikan GPU aktif per game.");
        if(goal=="Keep image quality")details.Add("Pertahankan resolusi dan texture dulu. Preset Balanced hanya mengurangi opsi yang didukung adapter; bukan preset Ultra.");
        return new Recommendation{Profile=profile,Fps=fps,Reason=string.Join("\n",details),
            Steps="1. Rekam Before di area yang biasanya lag.\n2. Terapkan profil jika game mendukung Auto Apply. Untuk game lain, buka Graphics dan uji shadows/reflections lebih rendah.\n3. Pertahankan efek penanda serangan. Turunkan texture hanya jika pemakaian memori memang bermasalah.\n4. Rekam After di rute dan kondisi yang sama. Jika hasil memburuk, gunakan Undo."};
    }
    /// <summary>
    /// Chooses the text by Brand; only NVIDIA and AMD get vendor-specific steps.
    /// </summary>
    public static string DriverGuide(GraphicsDevice gpu){
        if(gpu==null)return "Pilih GPU yang dipakai game. Driver settings belum diubah oleh aplikasi ini.";
        var text=gpu.Brand+" · Guided setup\nDriver tidak diubah otomatis pada rilis ini. Gunakan profil per-game agar aplikasi lain tetap memakai pengaturan semula.\n\n";
        if(gpu.Brand=="NVIDIA")
            return text+"NVIDIA App → Graphics → Program Settings → pilih game.\n\n• Mulai dari driver default. Gunakan satu FPS limiter (di game atau driver).\n• Jika game menyediakan Reflex, gunakan pengaturan itu; uji respons dan frame time.\n• DLSS dan frame generation hanya dipakai jika game serta GPU mendukung. Jangan menilai FPS benchmark dengan frame generation yang berbeda.\n• Power Management tidak perlu selalu Maximum Performance; uji per-game jika clock turun bersamaan dengan stutter.\n• Pengaturan OpenGL bukan solusi umum untuk game DirectX.\n\nEVSABEX tidak mengganti preset DLSS, DLL game, atau pengaturan global.";
        if(gpu.Brand=="AMD")
            return text+"AMD Software: Adrenalin Edition → Gaming → Games → pilih game (Add Game jika belum ada).\n\n• Mulai dari profil Default, lalu ubah satu opsi per tes.\n• Gunakan FPS limiter dalam game dulu. Radeon Chill adalah alternatif jika tersedia; sesuaikan rentangnya.\n• FSR dalam game dan Radeon Super Resolution adalah fitur berbeda. Gunakan upscaling bawaan game dulu jika tersedia; jangan menumpuk keduanya.\n• Anti-Lag, HYPR-RX, dan AFMF bergantung pada GPU, driver, dan game. Jangan menganggap semuanya tersedia.\n• Saat membandingkan Before/After, gunakan kondisi frame generation yang sama (disarankan off).\n\nTidak ada overclock, undervolt, atau edit registry driver otomatis.";
        return text+"Buka aplikasi grafis resmi dari vendor GPU. Mulai dari default dan gunakan FPS cap serta upscaling yang tersedia di game. Ubah satu opsi lalu bandingkan frame time. Fitur AMD/NVIDIA tidak ditawarkan pada GPU ini.";
    }
}
public static class VampirConfig {
    const string Engine="/Script/Engine.GameUserSettings";
    static readonly string[] Quality=new[]{"sg.ShadowQuality","sg.GlobalIlluminationQuality","sg.ReflectionQuality","sg.PostProcessQuality","sg.ShadingQuality","sg.ViewDistanceQuality","sg.FoliageQuality"};
    public static bool IsPath(string path){return String.Equals(Path.GetFileName(path),"GameUserSettings.ini",StringComparison.OrdinalIgnoreCase);}
    /// <summary>
    /// For AION 2 the root is three folders above the file's directory. Otherwise the name checks
    /// on Windows, Config and Saved are case-sensitive, and the matching client must exist under
    /// Binaries\Win64.
    /// </summary>
    public static string Project(string path){
        var parent=new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path)));
        if(Game(path)=="AION 2")return parent.Parent.Parent.Parent.FullName;
        if(parent.Name!="Windows"||parent.Parent==null||parent.Parent.Name!="Config"||parent.Parent.Parent==null||parent.Parent.Parent.Name!="Saved"||parent.Parent.Parent.Parent==null||(!parent.Parent.Parent.Parent.Name.Equals("ProjectRED",StringComparison.OrdinalIgnoreCase)&&!parent.Parent.Parent.Parent.Name.Equals("ProjectRF",StringComparison.OrdinalIgnoreCase)))throw new IOException("Lokasi config Unreal belum didukung.");
        var root=parent.Parent.Parent.Parent.FullName;
        var client=Game(path)=="VAMPIR"?"ProjectRed-Win64-Shipping.exe":"ProjectRF-Win64-Shipping.exe";
        if(!File.Exists(Path.Combine(root,"Binaries","Win64",client)))throw new IOException("Client tidak ditemukan di instalasi config ini.");
        return root;
    }
    /// <summary>
    /// Only the two fixed AION2 paths under LocalApplicationData match AION 2. Other games are
    /// judged by the folder three levels above the file's directory, and anything else throws.
    /// </summary>
    public static string Game(string path){
        var full=Path.GetFullPath(path);
        foreach(var name in new[]{"Saved","Saved_Steam"})
            if(Lifecycle.EqualPath(full,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AION2",name,"Config","Windows","GameUserSettings.ini")))return "AION 2";
        var parent=new DirectoryInfo(Path.GetDirectoryName(full));var root=parent.Parent==null||parent.Parent.Parent==null?null:parent.Parent.Parent.Parent;
        if(root!=null&&root.Name.Equals("ProjectRED",StringComparison.OrdinalIgnoreCase))return "VAMPIR";
        if(root!=null&&root.Name.Equals("ProjectRF",StringComparison.OrdinalIgnoreCase))return "RF Online Next";
        throw new IOException("Game belum memiliki adapter config Unreal.");
    }
    /// <summary>
    /// Start is an offset into the whole decoded text and Length covers only the value, without
    /// trailing spaces or a comment.
    /// </summary>
    sealed class Value{public string Key,Text;public int Start,Length;}
    static List<Value> Read(string text){
        // Lines before any header have an empty section, so a known key found there fails the
        // section check and throws.
        var result=new List<Value>();var section="";var sections=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(Match m in Regex.Matches(text,@"[^\r\n]+")){
            var trimmed=m.Value.Trim();
            if(trimmed.StartsWith("[")){
                if(!trimmed.EndsWith("]"))throw new IOException("Header config tidak dikenali.");
                section=trimmed.Substring(1,trimmed.Length-2);
                if(!sections.Add(section))throw new IOException("Section config ganda: "+section);
                continue;
            }
            // The value stops before a semicolon and trailing spaces; in "sg.ShadowQuality=3 ;
            // note" the value is "3".
            var match=Regex.Match(m.Value,@"^\s*(?<key>[A-Za-z0-9_.]+)\s*=\s*(?<value>[^;\r\n]*?)(?<end>\s*(?:;.*)?)$");
            if(!match.Success)continue;
            var key=match.Groups["key"].Value;
            var known=Array.Exists(Quality,q=>q.Equals(key,StringComparison.OrdinalIgnoreCase))||key.Equals("FrameRateLimit",StringComparison.OrdinalIgnoreCase)||key.Equals("sg.ResolutionQuality",StringComparison.OrdinalIgnoreCase);
            if(!known)continue;
            // Known keys in DefaultScalabilityGroups are skipped, not edited.
            if(section.Equals("DefaultScalabilityGroups",StringComparison.OrdinalIgnoreCase))continue;
            // FrameRateLimit must be under the Engine section and every other known key under
            // ScalabilityGroups; anything else throws.
            if(!section.Equals(key.Equals("FrameRateLimit",StringComparison.OrdinalIgnoreCase)?Engine:"ScalabilityGroups",StringComparison.OrdinalIgnoreCase))throw new IOException("Setting berada di section yang tidak didukung: "+key);
            if(result.Exists(v=>v.Key.Equals(key,StringComparison.OrdinalIgnoreCase)))throw new IOException("Key config ganda: "+key);
            var value=match.Groups["value"];result.Add(new Value{Key=key,Text=value.Value,Start=m.Index+value.Index,Length=value.Length});
        }
        // Both sections and at least one editable key must exist, or the file is refused.
        if(!sections.Contains(Engine)||!sections.Contains("ScalabilityGroups")||result.Count==0)throw new IOException("Format GameUserSettings VAMPIR belum didukung.");
        return result;
    }
    public static Plan Preview(string path,string profile,int fps,bool preserveScale=false){
        Config.ValidatePath(path);
        if(Array.IndexOf(new[]{"Balanced","High FPS","Low Spec"},profile)<0||Array.IndexOf(new[]{30,45,60,90,120},fps)<0)throw new ArgumentException("Profil atau target FPS tidak valid.");
        var result=new Plan{Path=Path.GetFullPath(path),Original=File.ReadAllBytes(path)};result.Hash=Config.Digest(result.Original);
        // Decode returns the encoding and the preamble length. Text containing a NUL char is
        // refused, and the preamble bytes are put back unchanged when Result is built.
        int start;var encoding=Config.Decode(result.Original,out start);string text=encoding.GetString(result.Original,start,result.Original.Length-start);if(text.Contains("\0"))throw new IOException("Config bukan teks valid.");
        // Edits go from the highest offset down, so replacing one value never moves the offsets of
        // those still to edit; Insert(0) puts Changes back in file order.
        foreach(var item in Read(text).OrderByDescending(v=>v.Start)){
            bool isFps=item.Key.Equals("FrameRateLimit",StringComparison.OrdinalIgnoreCase);
            bool isScale=item.Key.Equals("sg.ResolutionQuality",StringComparison.OrdinalIgnoreCase);
            // Quality values must be whole numbers from 0 to 4, the scale from 0 to 100, and the
            // FPS limit any finite value of at least 0.
            double current;if(!Double.TryParse(item.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out current)||Double.IsNaN(current)||Double.IsInfinity(current)||current<0||((!isFps&&!isScale&&(current>4||current!=Math.Floor(current)))||(isScale&&current>100)))throw new IOException("Nilai setting tidak dikenali: "+item.Key);
            // A scale of 0, or any scale when preserveScale is set, is listed as skipped and left
            // unchanged.
            if(isScale&&(current==0||preserveScale)){result.Skipped.Add(item.Key+" — engine default / render scale dipertahankan.");continue;}
            double desired=isFps?fps:isScale?(profile=="Low Spec"?75:profile=="High FPS"?85:100):(profile=="Balanced"?1:0);
            // Values are only lowered, except an FPS limit of 0, which means no cap and takes the
            // target. With a target of 60, 144 becomes 60, 30 stays 30 and 0 becomes 60. Shadow 3
            // on Balanced becomes 1.
            if(!isFps||current!=0)desired=Math.Min(current,desired);
            // Values that are already at the target produce no Change. The "0.######" format
            // writes whole numbers without a decimal point, so 75 is written as "75".
            if(current!=desired){var replacement=desired.ToString("0.######",CultureInfo.InvariantCulture);text=text.Remove(item.Start,item.Length).Insert(item.Start,replacement);result.Changes.Insert(0,new Change{Key=item.Key,Before=item.Text,After=replacement,Reason=isFps?"Batas frame rate, bukan FPS yang dijanjikan.":isScale?"Kurangi resolusi internal; gambar lebih ringan tetapi kurang tajam.":"Turunkan kualitas visual untuk mengurangi beban rendering."});}
        }
        result.Result=result.Original.Take(start).Concat(encoding.GetBytes(text)).ToArray();return result;
    }
    /// <summary>
    /// Checks every change before writing anything: each key must still hold its Before or After
    /// text, or the whole restore throws. Keys not in the change list are left as they are.
    /// </summary>
    public static byte[] RestoreChanges(byte[] current,List<Change> changes){
        int start;var encoding=Config.Decode(current,out start);var text=encoding.GetString(current,start,current.Length-start);var values=Read(text);
        foreach(var change in changes){var value=values.SingleOrDefault(v=>v.Key.Equals(change.Key,StringComparison.OrdinalIgnoreCase));if(value==null||(value.Text!=change.Before&&value.Text!=change.After))throw new IOException("Setting berubah setelah Apply: "+change.Key+". Restore dibatalkan agar perubahan baru tidak tertimpa.");}
        // Writes back from the highest offset down so earlier offsets stay valid, and puts the
        // original preamble back in front.
        foreach(var value in values.OrderByDescending(v=>v.Start)){var change=changes.FirstOrDefault(c=>c.Key.Equals(value.Key,StringComparison.OrdinalIgnoreCase));if(change!=null)text=text.Remove(value.Start,value.Length).Insert(value.Start,change.Before);}return current.Take(start).Concat(encoding.GetBytes(text)).ToArray();
    }
}
}
