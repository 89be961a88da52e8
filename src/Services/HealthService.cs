/*
 * Builds a computer health report off the UI thread by running a fixed series of checks: disk
 * space, RAM, temperatures, uptime, antivirus and firewall, physical disks, startup programs,
 * temporary files, last update, restore points and battery. Each check turns a measurement into a
 * HealthItem with a 0-100 score, a status and a weight. Every check sits in its own try block, so
 * a failing source only drops its own items. Several checks shell out through Ps, and the
 * temporary-files size comes from TempSize and the recursive DirSize, which share a file budget.
 * The overall score is the weighted mean of the items added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LansaNex.Helpers;

namespace LansaNex.Services;

/// <summary>
/// One indicator. Score and Weight feed the weighted overall score, and Action names the page to
/// suggest, or is empty when there is none.
/// </summary>
public class HealthItem
{
    public string Category = "";
    public string Title = "";
    public string Status = "info";   // good | warn | bad | info
    public string Detail = "";
    public int Score = 100;          // 0-100
    /// <summary>
    /// Relative weight in the overall mean: an item with weight 1.5 counts one and a half times as
    /// much as one with weight 1.0.
    /// </summary>
    public double Weight = 1.0;
    public string Action = "";       // page suggeree pour corriger
}

public class HealthReport
{
    /// <summary>
    /// Weighted mean of the item scores, rounded to an integer, or 100 when no item was produced.
    /// </summary>
    public int Overall;
    public List<HealthItem> Items = new();
}

/// <summary>
/// Bilan de sante de l'ordinateur. Tout passe par PowerShell / WMI / compteurs natifs —
/// aucun driver, aucun service externe. Chaque indicateur donne un etat (bon/attention/
/// critique) et, le cas echeant, la page a utiliser pour corriger.
/// </summary>
public static class HealthService
{
    public static Task<HealthReport> AnalyzeAsync(IProgress<string> progress)
    {
        // The whole analysis runs on a thread-pool thread, so progress.Report is called from that
        // thread; progress may be null.
        return Task.Run(() =>
        {
            var rep = new HealthReport();

            // ----- stockage -----
            progress?.Report("Espace disque…");
            try
            {
                // The inner try keeps one failing drive from skipping the others; the outer one
                // covers GetDrives itself.
                foreach (var d in DriveInfo.GetDrives())
                {
                    try
                    {
                        // Only ready fixed drives are rated; removable, network and optical drives
                        // are skipped.
                        if (!d.IsReady || d.DriveType != DriveType.Fixed) continue;
                        // A total size of zero counts as 100% free instead of causing a division
                        // by zero.
                        double freePct = d.TotalSize > 0 ? (double)d.TotalFreeSpace / d.TotalSize * 100 : 100;
                        // Score and status use different thresholds. Example: 12% free gives score
                        // 60 (below 15), status warn (below 20 but not below 10) and the Cleanup
                        // action (below 25).
                        int s = freePct < 5 ? 5 : freePct < 10 ? 35 : freePct < 15 ? 60 : freePct < 25 ? 85 : 100;
                        rep.Items.Add(new HealthItem
                        {
                            Category = "Stockage", Title = "Espace libre — " + d.Name,
                            Status = freePct < 10 ? "bad" : freePct < 20 ? "warn" : "good", Score = s, Weight = 1.5,
                            Detail = DiskAnalyzerService.FormatSize(d.TotalFreeSpace) + " libres sur "
                                   + DiskAnalyzerService.FormatSize(d.TotalSize) + "  (" + freePct.ToString("0") + "% libre)",
                            Action = freePct < 25 ? "Cleanup" : ""
                        });
                    }
                    catch { }
                }
            }
            catch { }

            // ----- memoire -----
            progress?.Report("Mémoire RAM…");
            try
            {
                var m = MemoryService.GetStatus();
                // A total of zero yields 0% used instead of a division by zero.
                double used = m.TotalBytes > 0 ? (double)m.UsedBytes / m.TotalBytes * 100 : 0;
                // Example: 88% used gives score 55 (above 85), status warn (above 80 but not above
                // 90) and the Memory action.
                int s = used > 92 ? 25 : used > 85 ? 55 : used > 75 ? 80 : 100;
                rep.Items.Add(new HealthItem
                {
                    Category = "Mémoire", Title = "Utilisation de la RAM",
                    Status = used > 90 ? "bad" : used > 80 ? "warn" : "good", Score = s, Weight = 1.2,
                    Detail = m.UsedGB.ToString("0.0") + " Go utilisés sur " + m.TotalGB.ToString("0.0") + " Go  (" + used.ToString("0") + "%)",
                    Action = used > 80 ? "Memory" : ""
                });
            }
            catch { }

            // ----- temperatures -----
            progress?.Report("Températures…");
            // GPU, CPU and disk temperatures share this try, so an exception partway through drops
            // only the temperature items not yet added.
            try
            {
                var g = HardwareMonitor.GetGpuStats();
                // No item is added when nvidia-smi fails or reports no positive temperature.
                if (g.Available && g.GpuTemp > 0)
                {
                    // Example: 83 °C gives warn and score 70; from 87 °C it becomes bad with score
                    // 40.
                    double t = g.GpuTemp;
                    rep.Items.Add(new HealthItem
                    {
                        Category = "Températures", Title = "Carte graphique",
                        Status = t >= 87 ? "bad" : t >= 80 ? "warn" : "good", Score = t >= 87 ? 40 : t >= 80 ? 70 : 100, Weight = 1.2,
                        Detail = t.ToString("0") + " °C" + (t >= 87 ? " — trop chaud : la carte se bride et vous perdez des FPS. Dépoussiérez le PC et vérifiez la ventilation."
                                                                     : t >= 80 ? " — température élevée. Surveillez la ventilation et l'empoussièrement."
                                                                     : " — température normale."),
                        Action = ""
                    });
                }
                // GetCpuTemp returns -1 when no thermal zone gives a value between 0 and 130 °C,
                // and this test filters that out.
                double cpu = HardwareMonitor.GetCpuTemp();
                if (cpu > 0)
                {
                    rep.Items.Add(new HealthItem
                    {
                        Category = "Températures", Title = "Processeur",
                        Status = cpu >= 90 ? "bad" : cpu >= 80 ? "warn" : "good", Score = cpu >= 90 ? 40 : cpu >= 80 ? 70 : 100, Weight = 1.2,
                        Detail = cpu.ToString("0") + " °C" + (cpu >= 90 ? " — surchauffe : le processeur se bride. Dépoussiérez le ventirad ; la pâte thermique est peut-être à refaire."
                                                                      : cpu >= 80 ? " — température élevée sous charge."
                                                                      : " — température normale."),
                        Action = ""
                    });
                }
                // disques (via DiskHealthService)
                foreach (var dk in DiskHealthService.Get())
                {
                    // Disks without a positive reported temperature produce no item.
                    if (dk.TemperatureC > 0)
                    {
                        // Disk thresholds are lower than the CPU and GPU ones: 55 °C gives warn
                        // and score 75, and 60 °C or more gives bad and score 45.
                        int dt = dk.TemperatureC;
                        rep.Items.Add(new HealthItem
                        {
                            Category = "Températures", Title = "Disque — " + (string.IsNullOrWhiteSpace(dk.Model) ? dk.MediaType : dk.Model),
                            Status = dt >= 60 ? "bad" : dt >= 50 ? "warn" : "good", Score = dt >= 60 ? 45 : dt >= 50 ? 75 : 100, Weight = 0.8,
                            Detail = dt + " °C" + (dt >= 60 ? " — trop chaud : la durée de vie du disque en souffre. Améliorez la ventilation du boîtier."
                                                          : dt >= 50 ? " — un peu chaud, à surveiller."
                                                          : " — température normale."),
                            Action = "DiskHealth"
                        });
                    }
                }
            }
            catch { }

            // ----- uptime -----
            progress?.Report("Temps de fonctionnement…");
            try
            {
                var up = SystemMonitor.GetUptime();
                double days = up.TotalDays;
                // Example: 9 days of uptime gives score 72 and status warn; under one day, the
                // detail shows hours and minutes instead of days and hours.
                int s = days > 14 ? 50 : days > 7 ? 72 : days > 3 ? 90 : 100;
                rep.Items.Add(new HealthItem
                {
                    Category = "Système", Title = "Temps depuis le dernier redémarrage",
                    Status = days > 7 ? "warn" : "good", Score = s, Weight = 0.7,
                    Detail = "Allumé depuis " + (days >= 1 ? (int)days + " j " + up.Hours + " h" : up.Hours + " h " + up.Minutes + " min")
                             + (days > 7 ? " — un redémarrage est conseillé." : "."),
                    Action = ""
                });
            }
            catch { }

            // ----- protection (Defender) -----
            progress?.Report("Protection…");
            try
            {
                var d = DefenderService.GetStatus();
                // When Defender cannot be read, the item is a warning rather than a failure.
                if (!d.Available)
                {
                    rep.Items.Add(new HealthItem { Category = "Sécurité", Title = "Antivirus", Status = "warn", Score = 70, Weight = 1.4,
                        Detail = "Microsoft Defender non lu — un autre antivirus est peut-être installé.", Action = "Protection" });
                }
                else
                {
                    rep.Items.Add(new HealthItem { Category = "Sécurité", Title = "Protection temps réel",
                        Status = d.RealTime ? "good" : "bad", Score = d.RealTime ? 100 : 20, Weight = 1.4,
                        Detail = d.RealTime ? "Antivirus actif et à jour." : "La protection en temps réel est désactivée !",
                        Action = "Protection" });
                    // The firewall item only appears when its state could be read; at least one
                    // active profile counts as good.
                    if (d.FirewallKnown)
                        rep.Items.Add(new HealthItem { Category = "Sécurité", Title = "Pare-feu", Status = d.FirewallProfilesOn > 0 ? "good" : "warn",
                            Score = d.FirewallProfilesOn > 0 ? 100 : 50, Weight = 1.0,
                            Detail = d.FirewallProfilesOn > 0 ? "Pare-feu Windows actif." : "Le pare-feu semble désactivé.",
                            Action = "Protection" });
                }
            }
            catch { }

            // ----- disques (sante physique via Get-PhysicalDisk) -----
            progress?.Report("Santé physique des disques (SMART)…");
            try
            {
                // Output is "Name=Status" pairs joined by '|'. Any entry whose status is not
                // "Healthy" (case-insensitive) marks the whole item bad.
                var hr = Ps("$ErrorActionPreference='SilentlyContinue'; (Get-PhysicalDisk | ForEach-Object { $_.FriendlyName + '=' + $_.HealthStatus }) -join '|'");
                // A null or empty result means no SMART item is added.
                hr = (hr ?? "").Trim();
                if (!string.IsNullOrEmpty(hr))
                {
                    bool allOk = true;
                    var parts = new List<string>();
                    foreach (var pv in hr.Split('|'))
                    {
                        var t = pv.Trim();
                        // Empty pieces, such as those left by stray separators, are ignored.
                        if (t.Length == 0) continue;
                        parts.Add(t);
                        // Example: "Disk A=Healthy|Disk B=Warning" marks the item bad with score
                        // 10, and the detail lists both entries, the healthy one included.
                        if (!t.EndsWith("=Healthy", StringComparison.OrdinalIgnoreCase)) allOk = false;
                    }
                    if (parts.Count > 0)
                        rep.Items.Add(new HealthItem { Category = "Stockage", Title = "Santé physique des disques (SMART)",
                            Status = allOk ? "good" : "bad", Score = allOk ? 100 : 10, Weight = 1.6,
                            Detail = allOk ? "Tous les disques sont sains." : "Un disque signale un problème : " + string.Join(", ", parts),
                            Action = "" });
                }
            }
            catch { }

            // ----- demarrage -----
            progress?.Report("Programmes au démarrage…");
            try
            {
                // Only enabled startup entries are counted.
                int n = StartupService.GetEntries().Count(e => e.Enabled);
                // Example: 9 entries give score 72 and the Startup action, but the status stays
                // good because warn starts only above 12.
                int s = n > 12 ? 50 : n > 7 ? 72 : n > 4 ? 90 : 100;
                rep.Items.Add(new HealthItem
                {
                    Category = "Démarrage", Title = "Programmes lancés au démarrage",
                    Status = n > 12 ? "warn" : "good", Score = s, Weight = 0.9,
                    Detail = n + " programme(s) se lancent avec Windows" + (n > 7 ? " — en désactiver allège le démarrage." : "."),
                    Action = n > 7 ? "Startup" : ""
                });
            }
            catch { }

            // ----- fichiers temporaires -----
            progress?.Report("Fichiers temporaires…");
            try
            {
                long tmp = TempSize();
                // Bytes are divided by 2^30. Example: 4 GB scores 80, stays good (warn starts
                // above 5), is described as "récupérables" and gets Cleanup, which starts above 1
                // GB.
                double gb = tmp / 1073741824.0;
                int s = gb > 8 ? 60 : gb > 3 ? 80 : 100;
                rep.Items.Add(new HealthItem
                {
                    Category = "Nettoyage", Title = "Fichiers temporaires",
                    Status = gb > 5 ? "warn" : "good", Score = s, Weight = 0.7,
                    Detail = DiskAnalyzerService.FormatSize(tmp) + " de fichiers temporaires" + (gb > 3 ? " récupérables." : "."),
                    Action = gb > 1 ? "Cleanup" : ""
                });
            }
            catch { }

            // ----- mises a jour -----
            progress?.Report("Mises à jour Windows…");
            try
            {
                // The script prints the newest InstalledOn date as yyyy-MM-dd, or nothing when no
                // hotfix has a date.
                var last = Ps("$ErrorActionPreference='SilentlyContinue'; $h=Get-HotFix | Where-Object {$_.InstalledOn} | Sort-Object InstalledOn -Descending | Select-Object -First 1; if($h){$h.InstalledOn.ToString('yyyy-MM-dd')}");
                // If the output does not parse as a date, no update item is added.
                if (DateTime.TryParse((last ?? "").Trim(), out var dt))
                {
                    double age = (DateTime.Now - dt).TotalDays;
                    // Example: a last update 100 days ago scores 75 and is a warning, since warn
                    // starts above 90 days.
                    int s = age > 120 ? 50 : age > 60 ? 75 : 100;
                    rep.Items.Add(new HealthItem
                    {
                        Category = "Système", Title = "Mises à jour Windows",
                        Status = age > 90 ? "warn" : "good", Score = s, Weight = 0.9,
                        Detail = "Dernière mise à jour installée le " + dt.ToString("dd/MM/yyyy") + " (" + (int)age + " j)"
                                 + (age > 60 ? " — pense à vérifier Windows Update." : "."),
                        Action = ""
                    });
                }
            }
            catch { }

            // ----- point de restauration -----
            progress?.Report("Point de restauration…");
            try
            {
                // Empty output is read as no restore point, and "off" does not contain "on".
                var r = Ps("$ErrorActionPreference='SilentlyContinue'; $r=Get-ComputerRestorePoint; if($r){'on'}else{'off'}", 15000);
                bool on = (r ?? "").Trim().ToLowerInvariant().Contains("on");
                rep.Items.Add(new HealthItem
                {
                    Category = "Système", Title = "Point de restauration",
                    Status = on ? "good" : "warn", Score = on ? 100 : 70, Weight = 0.5,
                    Detail = on ? "Au moins un point de restauration existe (filet de sécurité)."
                                : "Aucun point de restauration — Valvovel en crée un avant les changements sensibles.",
                    Action = ""
                });
            }
            catch { }

            // ----- batterie (PC portable) -----
            progress?.Report("Batterie…");
            try
            {
                var b = Ps("$b=Get-CimInstance Win32_Battery -ErrorAction SilentlyContinue; if($b){[string]$b.EstimatedChargeRemaining}else{'none'}", 12000);
                b = (b ?? "").Trim();
                // Only the first output line is parsed; a machine with no battery prints "none"
                // and gets no item.
                if (!b.Contains("none") && int.TryParse(b.Split('\n')[0].Trim(), out int pct))
                {
                    // The score is always 100 with a small weight, so this item mainly reports the
                    // charge.
                    rep.Items.Add(new HealthItem
                    {
                        Category = "Système", Title = "Batterie",
                        Status = "info", Score = 100, Weight = 0.3,
                        Detail = "Charge actuelle : " + pct + "%.",
                        Action = ""
                    });
                }
            }
            catch { }

            // ----- score global -----
            double sum = 0, wsum = 0;
            // Example: an item scored 100 with weight 1.5 and one scored 55 with weight 1.2 give
            // (150 + 66) / 2.7 = 80.
            foreach (var it in rep.Items) { sum += it.Score * it.Weight; wsum += it.Weight; }
            rep.Overall = wsum > 0 ? (int)Math.Round(sum / wsum) : 100;
            return rep;
        });
    }

    /// <summary>
    /// The script is sent as UTF-16LE base64 through -EncodedCommand, so its quotes, pipes and
    /// braces need no escaping; any exception or null output gives an empty string.
    /// </summary>
    static string Ps(string script, int timeoutMs = 20000)
    {
        try
        {
            var enc = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
            return ProcessRunner.Run("powershell", "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + enc, timeoutMs).Output ?? "";
        }
        catch { return ""; }
    }

    static long TempSize()
    {
        long total = 0;
        // The three folders can overlap; a path already seen, compared without regard to case, is
        // counted only once.
        var dirs = new[]
        {
            Environment.GetEnvironmentVariable("TEMP"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp"),
        };
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in dirs)
        {
            if (string.IsNullOrEmpty(d) || !seen.Add(d) || !Directory.Exists(d)) continue;
            // Each folder gets its own budget of 40,000 files, so a very large folder is
            // under-counted rather than scanned fully.
            int budget = 40000;
            total += DirSize(d, ref budget);
        }
        return total;
    }

    /// <summary>
    /// Adds the file sizes in dir, then recurses into subfolders while sharing budget by reference
    /// across the whole tree; when the budget runs out, the partial sum is returned. Unreadable
    /// files or folders count as zero.
    /// </summary>
    static long DirSize(string dir, ref int budget)
    {
        long n = 0;
        if (budget <= 0) return 0;
        try
        {
            foreach (var f in Directory.EnumerateFiles(dir))
            {
                // Post-decrement: with budget 1 the file is still counted and budget drops to 0,
                // so the next file stops the loop.
                if (budget-- <= 0) return n;
                try { n += new FileInfo(f).Length; } catch { }
            }
        }
        catch { }
        try
        {
            foreach (var sub in Directory.EnumerateDirectories(dir))
            {
                if (budget <= 0) return n;
                try
                {
                    // Junctions and symbolic links are skipped, so the walk neither loops nor
                    // leaves the folder; a subfolder whose attributes cannot be read is skipped
                    // too.
                    if ((new DirectoryInfo(sub).Attributes & FileAttributes.ReparsePoint) != 0) continue;
                }
                catch { continue; }
                n += DirSize(sub, ref budget);
            }
        }
        catch { }
        return n;
    }
}
