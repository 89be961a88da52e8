/*
 * Lists the ready fixed drives with a media kind taken from the WMI Storage classes. It then runs
 * Windows defrag on one volume, using a switch chosen from that kind, and streams each output line
 * to a progress sink. GetVolumes depends on MediaByLetter joining physical disks to lettered
 * partitions, and OptimizeAsync depends on the IsSsd and Known flags that GetVolumes sets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LansaNex.Services;

/// <summary>Volume fixe avec lettre : type de support (SSD/HDD, Known = type lu) et espace.</summary>
public class DiskVolume
{
    public string Letter { get; set; } = "";
    public string? Label { get; set; }
    public string MediaType { get; set; } = "Inconnu";
    public bool IsSsd { get; set; }
    /// <summary>
    /// False when no media kind was found for the letter; OptimizeAsync then asks defrag for /O.
    /// </summary>
    public bool Known { get; set; }
    public double FreeGb { get; set; }
    public double TotalGb { get; set; }
}

/// <summary>
/// TRIM des SSD et défragmentation des HDD par l'outil Windows « defrag » (droits administrateur).
/// </summary>
public static class DiskOptimizeService
{
    public static List<DiskVolume> GetVolumes()
    {
        // On any WMI failure the map comes back empty, so every volume gets Known false.
        var media = MediaByLetter();
        var list = new List<DiskVolume>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    // For example, "C:\" becomes "C", which is also the key looked up in the media
                    // map.
                    var letter = d.Name.Substring(0, 1).ToUpperInvariant();
                    media.TryGetValue(letter[0], out var kind);
                    list.Add(new DiskVolume
                    {
                        Letter = letter,
                        Label = d.VolumeLabel,
                        IsSsd = kind == "SSD",
                        Known = kind != null,
                        MediaType = kind ?? "Inconnu",
                        FreeGb = d.TotalFreeSpace / 1073741824.0,
                        TotalGb = d.TotalSize / 1073741824.0
                    });
                }
                catch { }
            }
        }
        catch { }
        return list;
    }

    /// <summary>Lettre → « SSD » / « HDD » via MSFT_Partition et MSFT_PhysicalDisk (WMI Storage).</summary>
    internal static Dictionary<char, string> MediaByLetter()
    {
        var map = new Dictionary<char, string>();
        try
        {
            // The map is keyed by the disk's DeviceId as text and later matched against a
            // partition's DiskNumber as text, for example "0" against "0".
            var byDisk = new Dictionary<string, string>();
            using (var s = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT DeviceId, MediaType, BusType FROM MSFT_PhysicalDisk"))
                foreach (ManagementObject m in s.Get())
                {
                    // MediaType : 3 = HDD, 4 = SSD ; BusType 17 = NVMe (toujours SSD).
                    int mt = Convert.ToInt32(m["MediaType"] ?? 0), bus = Convert.ToInt32(m["BusType"] ?? 0);
                    // Media types other than 3 or 4 on a non-NVMe bus are not recorded, so their
                    // letters stay unknown.
                    string? kind = mt == 4 || bus == 17 ? "SSD" : mt == 3 ? "HDD" : null;
                    if (kind != null) byDisk[Convert.ToString(m["DeviceId"]) ?? ""] = kind;
                }
            using (var s = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT DriveLetter, DiskNumber FROM MSFT_Partition"))
                foreach (ManagementObject m in s.Get())
                {
                    // A partition with no drive letter reads as '\0' and is skipped.
                    char letter = Convert.ToChar(m["DriveLetter"] ?? '\0');
                    if (letter == '\0') continue;
                    if (byDisk.TryGetValue(Convert.ToString(m["DiskNumber"]) ?? "", out var kind))
                        map[char.ToUpperInvariant(letter)] = kind;
                }
        }
        catch { }
        return map;
    }

    /// <summary>
    /// SSD : retrim (defrag /L) ; HDD : défragmentation (/D) ; type inconnu : optimisation adaptée
    /// par Windows (/O). Chaque ligne de sortie est remontée ; l'annulation tue le processus.
    /// Ne lève jamais.
    /// </summary>
    public static async Task OptimizeAsync(DiskVolume volume, IProgress<string> progress, CancellationToken ct)
    {
        // SSD uses retrim, a known non-SSD uses defragmentation, and an unknown kind uses /O.
        string mode = volume.IsSsd ? "/L" : volume.Known ? "/D" : "/O";
        try
        {
            // defrag écrit dans la page de code OEM de la console (accents français).
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Registering the provider makes OEM code pages available on .NET, so the decoded
            // accents come out right.
            var oem = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            using var p = new Process
            {
                StartInfo = new ProcessStartInfo("defrag", volume.Letter + ": " + mode + " /U /V")
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = oem, StandardErrorEncoding = oem
                }
            };
            // These handlers run on background threads; a null Data marks the end of the stream.
            p.OutputDataReceived += (_, e) => { if (e.Data != null) progress?.Report(e.Data.Trim()); };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) progress?.Report(e.Data.Trim()); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // Cancellation works by killing the process tree, which ends the wait. Disposing the
            // registration after exit means a late cancel cannot kill anything, and any exception
            // is reported as a "⚠" line.
            using (ct.Register(() => { try { p.Kill(entireProcessTree: true); } catch { } }))
                await p.WaitForExitAsync(CancellationToken.None);
        }
        catch (Exception ex) { progress?.Report("⚠ " + ex.Message); }
    }
}
