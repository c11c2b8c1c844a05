/*
 * Holds whole-PC load figures from one recording and turns them into a report. Describe marks CPU
 * figures unavailable when their own sample count is zero and appends advice lines when RAM or
 * per-core thresholds are crossed.
 */
using System.Management;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Forms = System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;

namespace EvriTra {
  public sealed class LoadSummary {
    /// <summary>
    /// Samples counts all readings; CpuSamples and CoreSamples are separate counts, each gating
    /// whether its average is shown.
    /// </summary>
    public int Samples, CpuSamples, CoreSamples; public double CpuAverage, BusiestCoreAverage, RamPeak, AvailableRamMinGb;
    public string Describe() {
      if (Samples == 0) return "System sampling unavailable. FPS tetap dihitung dari capture.";
      string text = "SYSTEM LOAD · " + Samples + " samples\nCPU average: " + (CpuSamples == 0 ? "unavailable" : CpuAverage.ToString("0") + "%") + "\nBusiest logical CPU average: " + (CoreSamples == 0 ? "unavailable" : BusiestCoreAverage.ToString("0") + "%") + "\nRAM peak: " + RamPeak.ToString("0") + "% · minimum available: " + AvailableRamMinGb.ToString("0.0") + " GB";
      // Either a peak of 90% or more, or under 1 GB available at the low point, counts as
      // pressure.
      if (RamPeak >= 90 || AvailableRamMinGb < 1) text += "\nRAM pressure teramati. Coba tutup aplikasi yang tidak dipakai, lalu ulangi tes.";
      // At least 10 core samples are needed: 12 samples averaging 88% add this line, 5 at 95% do
      // not.
      if (CoreSamples >= 10 && BusiestCoreAverage >= 85) text += "\nLogical CPU sering sibuk. Coba kurangi view distance/jumlah karakter atau addon sebelum menurunkan render scale.";
      text += "\nBeban ini untuk seluruh PC selama proses recording, termasuk persiapan/UAC. Bukan bukti bottleneck game. GPU load, suhu, dan thermal throttling belum diukur.";
      return text;
    }
  }

}
