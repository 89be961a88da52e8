/*
 * Gathers graphics-card and device-driver details from an external command-line GPU query, CIM
 * queries and PowerShell scripts, looks up newer drivers online, and installs them. Detection
 * results are cached in two static fields until a caller asks for a refresh. The catalog path runs
 * in a fixed order: DetectTargets lists devices, ReduceHwId turns each hardware ID into a search
 * key, QueryCatalogAsync scrapes candidate drivers, and InstallCatalogDriversAsync downloads,
 * signature-checks, extracts and installs the chosen ones. The Windows Update path runs a single
 * PowerShell script that uses the update COM API and prints marker lines. ParseInstall then reads
 * those lines back into a result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LansaNex.Helpers;

namespace LansaNex.Services
{
    /// <summary>
    /// Detects the GPU and drivers, checks the latest version from NVIDIA, and
    /// can install Windows Update drivers with one click. GPU/driver detection
    /// uses nvidia-smi with a CIM fallback so it always returns something.
    /// </summary>
    public static class DriverService
    {
        /// <summary>
        /// Holds the last GetGpu result. It is returned as-is until GetGpu is called with refresh
        /// set to true.
        /// </summary>
        static GpuDriverInfo _gpuCache;
        /// <summary>
        /// Holds the sorted list from the last GetKeyDrivers call. Callers get this same list
        /// instance back, not a copy, so changing it changes what later callers see.
        /// </summary>
        static List<DriverItem> _driversCache;

        /// <summary>Detects the GPU — never blocks the UI for long (nvidia-smi has a timeout).</summary>
        public static GpuDriverInfo GetGpu(bool refresh = false)
        {
            // A cached result is reused even when detection found nothing, because GetGpu stores
            // whatever it built on every call.
            if (!refresh && _gpuCache != null) return _gpuCache;
            var g = new GpuDriverInfo();

            try
            {
                // First source, with an 8-second limit. Only a zero exit code with non-blank
                // output is used; any exception here is swallowed so the CIM pass still runs.
                var (code, outp) = ProcessRunner.Run("nvidia-smi",
                    "--query-gpu=name,driver_version --format=csv,noheader", 8000);
                if (code == 0 && !string.IsNullOrWhiteSpace(outp))
                {
                    // Takes the first line containing a comma. For example, output "Some GPU,
                    // 123.45" gives the name "Some GPU" and the version "123.45".
                    var line = outp.Replace("\r", "").Split('\n')
                        .FirstOrDefault(l => l.Contains(","));
                    if (line != null)
                    {
                        // Because the chosen line is known to contain a comma, the split yields at
                        // least two parts, so indexing parts[1] is within range.
                        var parts = line.Split(',');
                        g.Name = parts[0].Trim();
                        g.DriverVersion = parts[1].Trim();
                        g.Vendor = "NVIDIA";
                    }
                }
            }
            catch { }

            // fallback / supplement: CIM — picks the adapter with most VRAM (discrete GPU)
            try
            {
                // The second pass runs even when the first one succeeded. It supplements the
                // result and always supplies the driver date.
                using var searcher = new ManagementObjectSearcher(
                    "SELECT Name, DriverVersion, DriverDate, AdapterRAM FROM Win32_VideoController");
                string bestName = null; long bestRam = -1; string bestVer = null; string bestDate = null;
                foreach (ManagementObject o in searcher.Get())
                {
                    var n = (o["Name"] as string)?.Trim();
                    if (string.IsNullOrWhiteSpace(n)) continue;
                    long ram = 0;
                    // If AdapterRAM is missing or cannot be converted, ram stays at 0, so such an
                    // adapter can still win when no adapter reports memory.
                    try { ram = Convert.ToInt64(o["AdapterRAM"]); } catch { }
                    // Because the test is >= rather than >, a later adapter with equal RAM
                    // replaces an earlier one. With two adapters at 0, the last one enumerated
                    // wins.
                    if (ram >= bestRam)
                    {
                        bestRam = ram; bestName = n;
                        bestVer = (o["DriverVersion"] as string)?.Trim();
                        bestDate = FormatWmiDate(o["DriverDate"] as string);
                    }
                }
                // Each CIM value fills a field only if the field still holds the literal compared
                // here, so details from the first pass take priority. The date is the exception
                // and is always taken from the CIM adapter.
                if (bestName != null)
                {
                    if (g.Name == "GPU inconnu") g.Name = bestName;
                    if (string.IsNullOrEmpty(g.Vendor)) g.Vendor = DetectVendor(bestName);
                    if (g.DriverVersion == "—") g.DriverVersion = bestVer ?? "—";
                    g.DriverDate = bestDate;
                }
            }
            catch { }

            // Last chance to set a vendor, derived from whatever name was finally chosen. It may
            // end up empty.
            if (string.IsNullOrEmpty(g.Vendor)) g.Vendor = DetectVendor(g.Name);
            // The result is stored even if both passes failed, so later non-refresh calls skip
            // detection entirely.
            _gpuCache = g;
            return g;
        }

        /// <summary>
        /// Checks lower-cased substrings in a fixed order and returns the first match. A name
        /// matching none of them gives an empty string, which OpenGpuTool and OpenDownloadPage
        /// treat as their default case.
        /// </summary>
        private static string DetectVendor(string name)
        {
            var n = (name ?? "").ToLowerInvariant();
            if (n.Contains("nvidia") || n.Contains("geforce") || n.Contains("rtx") || n.Contains("gtx")) return "NVIDIA";
            if (n.Contains("radeon") || n.Contains("amd")) return "AMD";
            if (n.Contains("intel")) return "Intel";
            return "";
        }

        /// <summary>Key drivers: video card, network/Wi-Fi, audio, chipset, storage, Bluetooth, USB.</summary>
        public static List<DriverItem> GetKeyDrivers(bool refresh = false)
        {
            // Returns the cached list instance when one exists and no refresh is requested.
            if (!refresh && _driversCache != null) return _driversCache;
            var list = new List<DriverItem>();

            // PnP class → readable category
            var classMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["DISPLAY"]      = "Carte graphique",
                ["NET"]          = "Réseau / Wi-Fi",
                ["MEDIA"]        = "Audio",
                ["SYSTEM"]       = "Chipset / Système",
                ["HDC"]          = "Stockage",
                ["SCSIADAPTER"]  = "Stockage",
                ["BLUETOOTH"]    = "Bluetooth",
                ["USB"]          = "USB",
            };

            // PnpDevice = ALL installed devices (HID peripherals included…) — unusable
            // in a driver tool. Win32_PnPSignedDriver lists exactly the devices driven.
            try
            {
                // Queries only devices that have a signed driver bound to them. The category
                // mapping above then filters this down to the classes of interest.
                using var searcher = new ManagementObjectSearcher(
                    "SELECT DeviceName, DriverVersion, DriverDate, DeviceClass, Manufacturer " +
                    "FROM Win32_PnPSignedDriver");
                var seen = new HashSet<string>();
                foreach (ManagementObject o in searcher.Get())
                {
                    var pnpClass = (o["DeviceClass"] as string) ?? "";
                    // Devices whose class has no entry in classMap are skipped. The lookup ignores
                    // case, so "Display" and "DISPLAY" both match.
                    if (!classMap.TryGetValue(pnpClass, out var category)) continue;

                    var name = (o["DeviceName"] as string)?.Trim();
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    var ver = (o["DriverVersion"] as string)?.Trim();
                    if (string.IsNullOrWhiteSpace(ver)) continue;  // no installed driver

                    // The same device name can appear in several driver rows. The
                    // category-plus-name key keeps only the first row seen for each pair.
                    var key = category + "|" + name;
                    if (!seen.Add(key)) continue;

                    list.Add(new DriverItem
                    {
                        Device = name,
                        Category = category,
                        Version = ver,
                        Date = FormatWmiDate(o["DriverDate"] as string),
                        Provider = (o["Manufacturer"] as string)?.Trim() ?? ""
                    });
                }
            }
            catch { }

            var order = new List<string>
            {
                "Carte graphique", "Réseau / Wi-Fi", "Audio", "Chipset / Système",
                "Stockage", "Bluetooth", "USB"
            };
            // Sorts by the category's position in the order list, then by device name. A category
            // missing from the list would get 99 and sort last.
            _driversCache = list.OrderBy(d =>
            {
                var i = order.IndexOf(d.Category);
                return i < 0 ? 99 : i;
            }).ThenBy(d => d.Device).ToList();
            return _driversCache;
        }

        /// <summary>
        /// Reads the first eight characters of a CIM datetime as year, month and day. For example,
        /// "20240312000000.000000+000" becomes "12/03/2024". Blank input, or input shorter than
        /// eight characters, gives "—".
        /// </summary>
        private static string FormatWmiDate(string wmi)
        {
            if (string.IsNullOrWhiteSpace(wmi) || wmi.Length < 8) return "—";
            try { return $"{wmi.Substring(6, 2)}/{wmi.Substring(4, 2)}/{wmi.Substring(0, 4)}"; }
            catch { return "—"; }
        }

        /// <summary>Titles of drivers Windows Update offers for this machine (may be slow / empty if offline).</summary>
        public static Task<List<string>> SearchWindowsUpdateDriversAsync()
        {
            // Runs on the thread pool because the search can take up to the 120-second limit
            // passed below.
            return Task.Run(() =>
            {
                var titles = new List<string>();
                var psCmd =
                    "$ProgressPreference='SilentlyContinue';$ErrorActionPreference='Stop';" +
                    "$s = New-Object -ComObject Microsoft.Update.Session;" +
                    "$sr = $s.CreateUpdateSearcher();" +
                    "$r = $sr.Search(\"IsInstalled=0 and Type='Driver'\");" +
                    "foreach ($u in $r.Updates) { Write-Output ('BRAOXDRV:' + $u.Title) }";
                // The exit code is ignored. A failed search, for example offline, produces no
                // marker lines, so the list comes back empty rather than throwing.
                var (code, outp) = RunPowerShell(psCmd, 120000);
                if (!string.IsNullOrWhiteSpace(outp))
                    foreach (var l in outp.Replace("\r", "").Split('\n'))
                    {
                        // The marker may appear anywhere in a line. Only the text after it is
                        // kept, and blank titles are dropped.
                        var i = l.IndexOf("BRAOXDRV:", StringComparison.Ordinal);
                        if (i >= 0)
                        {
                            var t = l.Substring(i + "BRAOXDRV:".Length).Trim();
                            if (t.Length > 0) titles.Add(t);
                        }
                    }
                return titles;
            });
        }

        /// <summary>Downloads + installs all pending driver updates via the Windows Update COM API.</summary>
        public static Task<DriverInstallResult> InstallWindowsUpdateDriversAsync()
        {
            // Keeps the BusyState scope open for the whole download-and-install run, up to a
            // 300-second limit. Only the output text (Item2) reaches ParseInstall; the exit code
            // is discarded. The script prints one of three outcomes: a marker for nothing pending,
            // a marker for no update downloaded, or a line with CODE, REBOOT and N values.
            return Task.Run(() => { using var _busy = BusyState.Enter("Installation de pilotes"); return ParseInstall(RunPowerShell("$ProgressPreference='SilentlyContinue';$ErrorActionPreference='Stop';" +
                    "$s = New-Object -ComObject Microsoft.Update.Session;" +
                    "$sr = $s.CreateUpdateSearcher();" +
                    "$r = $sr.Search(\"IsInstalled=0 and Type='Driver'\");" +
                    "if ($r.Updates.Count -eq 0) { Write-Output 'AUCUN' }" +
                    "else {" +
                    "  $toDl = New-Object -ComObject Microsoft.Update.UpdateColl;" +
                    "  foreach ($u in $r.Updates) { $null = $toDl.Add($u) }" +
                    "  $dl = $s.CreateUpdateDownloader(); $dl.Updates = $toDl; $null = $dl.Download();" +
                    "  $col = New-Object -ComObject Microsoft.Update.UpdateColl;" +
                    "  foreach ($u in $r.Updates) { if ($u.IsDownloaded) { $null = $col.Add($u) } }" +
                    "  if ($col.Count -eq 0) { Write-Output 'DL_ECHEC' }" +
                    "  else {" +
                    "    $ins = $s.CreateUpdateInstaller(); $ins.Updates = $col; $res = $ins.Install();" +
                    "    Write-Output ('CODE=' + $res.ResultCode + ';REBOOT=' + $res.RebootRequired + ';N=' + $col.Count)" +
                    "  }}", 300000).Item2); });
        }

        /// <summary>
        /// Turns the install script's output into a result. Markers are checked before the CODE
        /// line. Anything it cannot read gives Ok false with the raw output appended to the
        /// message.
        /// </summary>
        private static DriverInstallResult ParseInstall(string outp)
        {
            var res = new DriverInstallResult();
            outp = (outp ?? "").Trim();
            // This substring test runs against the whole trimmed output, so it wins even if other
            // text is also present.
            if (outp.Contains("AUCUN"))
            {
                res.Ok = true;
                res.Message = "Aucun pilote en attente sur Windows Update — tout est déjà à jour de ce côté.";
                return res;
            }
            if (outp.Contains("DL_ECHEC"))
            {
                res.Message = "Le téléchargement des pilotes a échoué (connexion ou droits administrateur ?).";
                return res;
            }
            // Only the first line containing "CODE=" is used. Any other lines are ignored.
            var line = outp.Replace("\r", "").Split('\n').FirstOrDefault(l => l.Contains("CODE="));
            if (line == null)
            {
                res.Message = "Réponse inattendue de Windows Update :\n" + outp;
                return res;
            }
            try
            {
                // Splits on ';' and then on '='. Pieces without exactly one '=' are dropped. For
                // example, "CODE=2;REBOOT=True;N=3" gives Ok true, Count 3 and RebootRequired
                // true.
                var kv = line.Split(';').Select(p => p.Split('='))
                    .Where(a => a.Length == 2)
                    .ToDictionary(a => a[0].Trim(), a => a[1].Trim(), StringComparer.OrdinalIgnoreCase);
                // A missing CODE counts as 0 and is reported as a failure. A non-numeric CODE
                // makes int.Parse throw, which the catch below turns into the unexpected-response
                // message.
                int code = kv.TryGetValue("CODE", out var cstr) ? int.Parse(cstr) : 0;
                res.RebootRequired = kv.TryGetValue("REBOOT", out var rb) && rb.Equals("True", StringComparison.OrdinalIgnoreCase);
                res.Count = kv.TryGetValue("N", out var ns) && int.TryParse(ns, out var n) ? n : 0;
                res.Ok = (code == 2 || code == 3); // 2 = succeeded, 3 = succeeded w/ errors
                res.Message = res.Ok
                    ? $"✓ {res.Count} pilote(s) installé(s) via Windows Update." +
                      (res.RebootRequired ? " Un redémarrage est nécessaire." : "") +
                      (code == 3 ? " (certains avec des avertissements)" : "")
                    : $"L'installation a échoué (code {code}).";
            }
            catch { res.Message = "Réponse inattendue de Windows Update :\n" + outp; }
            return res;
        }

        // ---------------------------------------------------------------- tools

        /// <summary>Opens Device Manager (to check driver status / devices).</summary>
        public static void OpenDeviceManager() => Open("devmgmt.msc");

        /// <summary>Opens the Windows Update page.</summary>
        public static void OpenWindowsUpdate() => Open("ms-settings:windowsupdate");

        /// <summary>Rescans PnP devices — surfaces missing/broken drivers.</summary>
        public static void ScanForHardwareChanges()
        {
            // Waits up to 20 seconds. The outcome is not reported, and any exception is swallowed.
            try { ProcessRunner.Run("pnputil", "/scan-devices", 20000); } catch { }
        }

        /// <summary>Opens the GPU vendor's own driver tool, or the official page.</summary>
        public static void OpenGpuTool(string vendor)
        {
            // Tries the vendor's installed executables by name, in order, and stops at the first
            // that starts. If none start, it opens the vendor page. Any other vendor label,
            // including an empty one, goes to the Windows Update settings page.
            switch (vendor)
            {
                case "NVIDIA":
                    if (!TryStart("nvidia-app.exe") && !TryStart("NVIDIA App.exe") && !TryStart("NVIDIA GeForce Experience.exe"))
                        Open("https://www.nvidia.com/fr-fr/software/nvidia-app/");
                    break;
                case "AMD":
                    if (!TryStart("RadeonSoftware.exe")) Open("https://www.amd.com/fr/support/download/drivers.html");
                    break;
                default:
                    OpenWindowsUpdate(); break;
            }
        }

        /// <summary>
        /// Any vendor label not matched by a case, including an empty one, falls to the default
        /// page.
        /// </summary>
        public static void OpenDownloadPage(string vendor)
        {
            switch (vendor)
            {
                case "AMD": Open("https://www.amd.com/fr/support/download/drivers.html"); break;
                case "Intel": Open("https://www.intel.fr/content/www/fr/fr/download-center/home.html"); break;
                default: Open("https://www.nvidia.com/download/index.aspx?lang=fr"); break;
            }
        }

        /// <summary>
        /// Latest NVIDIA GeForce driver, queried from NVIDIA's public driver lookup service.
        /// Returns the available version (e.g. "596.49"). Tried against the specific GPU series
        /// first, then the generic "series 131" PSID.
        /// </summary>
        public static async Task<OnlineDriverResult> GetLatestNvidiaAsync(string gpuName)
        {
            // Each attempt is tried until one returns a non-blank version. Error keeps only the
            // message of the last exception thrown.
            var res = new OnlineDriverResult();
            int psid = NvidiaSeriesPsid(gpuName);
            // Distinct collapses the two ids into one request when the series id is already 131,
            // so at most two requests are made.
            foreach (var id in new[] { psid, 131 }.Distinct())
            {
                try
                {
                    var url = "https://gfwsl.geforce.com/services_toolkit/services/com/nvidia/services/AjaxDriverService.php" +
                              $"?func=DriverManualLookup&psid={id}&osID=57&languageCode=1033" +
                              "&beta=0&isWHQL=1&dltype=-1&dch=1&upCRD=0&sort1=0&numberOfResults=1";
                    // Uses the shared 25-second client. A timeout or an HTTP failure surfaces here
                    // as an exception and moves the loop on to the next id.
                    using var req = new HttpRequestMessage(HttpMethod.Get, url);
                    req.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0");
                    using var resp = await _http.SendAsync(req);
                    using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                    // Expects a root object with a non-empty "IDS" array whose first element holds
                    // "downloadInfo". Any other shape is skipped without setting Error.
                    if (doc.RootElement.TryGetProperty("IDS", out var ids) &&
                        ids.ValueKind == JsonValueKind.Array && ids.GetArrayLength() > 0 &&
                        ids[0].TryGetProperty("downloadInfo", out var info))
                    {
                        res.LatestVersion = info.TryGetProperty("Version", out var v) ? (v.GetString() ?? "") : "";
                        res.DownloadUrl   = info.TryGetProperty("DownloadURL", out var u) ? (u.GetString() ?? "") : "";
                        // A blank version does not count as success. DownloadUrl may already be
                        // set at that point, yet the loop still continues to the next id.
                        if (!string.IsNullOrWhiteSpace(res.LatestVersion)) { res.Ok = true; return res; }
                    }
                }
                catch (Exception e) { res.Error = e.Message; }
            }
            // Reached when every attempt failed. If none of them threw, a fixed message is
            // supplied so Error is never empty on failure.
            if (string.IsNullOrEmpty(res.Error)) res.Error = "réponse inattendue";
            return res;
        }

        /// <summary>True if latest (e.g. 596.49) is strictly newer than installed (e.g. 576.88).</summary>
        public static bool IsNewerVersion(string latest, string installed)
            => double.TryParse(latest, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var l)
               && double.TryParse(installed, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var i)
               && l > i + 0.001;

        /// <summary>True if the string looks like a dotted version number (not a date).</summary>
        public static bool LooksLikeVersion(string v)
            => !string.IsNullOrWhiteSpace(v)
               && v.Count(c => c == '.') <= 1
               && double.TryParse(v, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _);

        /// <summary>Maps a GeForce GPU name to NVIDIA's driver-lookup series id.</summary>
        private static int NvidiaSeriesPsid(string name)
        {
            // Lower-cases the name and returns the id of the first pattern that matches. \s*
            // accepts the model number with or without a space, so "RTX 4070" and "rtx4070" match
            // alike.
            var n = (name ?? "").ToLowerInvariant();
            if (Regex.IsMatch(n, @"rtx\s*5\d{3}")) return 131; // 50 series
            if (Regex.IsMatch(n, @"rtx\s*4\d{3}")) return 129; // 40 series
            if (Regex.IsMatch(n, @"rtx\s*3\d{3}")) return 120; // 30 series
            if (Regex.IsMatch(n, @"rtx\s*2\d{3}")) return 107; // 20 series
            if (Regex.IsMatch(n, @"gtx\s*16\d{2}")) return 113; // 16 series
            if (Regex.IsMatch(n, @"gtx\s*10\d{2}")) return 101; // 10 series
            return 131; // default: current high-end series (GeForce 50)
        }

        // ------------------------------------------------------- download

        /// <summary>Opens a URL in the default browser.</summary>
        public static void OpenLink(string url) => Open(url);

        /// <summary>Downloads a driver installer to the Downloads folder, reporting progress 0-100.</summary>
        public static async Task<string> DownloadFileAsync(string url, IProgress<double> progress, System.Threading.CancellationToken ct)
        {
            // The file goes into the Downloads folder under the user profile, which is created if
            // absent. An existing file with the same name is overwritten (FileMode.Create).
            var downloads = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            System.IO.Directory.CreateDirectory(downloads);
            var dest = System.IO.Path.Combine(downloads, FileNameFromUrl(url));

            // Uses a separate client with no timeout, because large installers can outlast the
            // shared client's 25-second limit. The cancellation token is the only way to stop a
            // slow download.
            using var http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0");
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            // ContentLength is null when the server omits the header. It is then -1, and no
            // progress is reported at all.
            long total = resp.Content.Headers.ContentLength ?? -1L;

            using var src = await resp.Content.ReadAsStreamAsync();
            using var fs = new System.IO.FileStream(dest, System.IO.FileMode.Create,
                System.IO.FileAccess.Write, System.IO.FileShare.None, 65536, true);

            var buffer = new byte[65536];
            long read = 0;
            int n;
            // Copies in 64 KB chunks. Cancellation is checked on every read and write, and a
            // cancellation may leave a partial file at dest.
            while ((n = await src.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
            {
                await fs.WriteAsync(buffer, 0, n, ct);
                read += n;
                // Percentage of bytes read so far. For example, 50,000,000 of 200,000,000 bytes
                // reports 25.
                if (total > 0) progress?.Report(read * 100.0 / total);
            }
            return dest;
        }

        private static string FileNameFromUrl(string url)
        {
            // Takes the last path segment of the URL. A segment without a dot, an empty segment,
            // or a URL that fails to parse all give the fixed fallback name.
            try { var name = System.IO.Path.GetFileName(new Uri(url).LocalPath);
                return string.IsNullOrWhiteSpace(name) || !name.Contains(".") ? "pilote-valvovel.exe" : name;
            }
            catch { return "pilote-valvovel.exe"; }
        }

        /// <summary>Opens Explorer with the given file selected.</summary>
        public static void OpenContainingFolder(string path)
        {
            try
            {
                // Quotes the path so spaces survive, and selects the file in Explorer.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            }
            catch
            {
                // If Explorer cannot be started, the containing folder is opened instead. Errors
                // here are swallowed too.
                try { Process.Start(new ProcessStartInfo(System.IO.Path.GetDirectoryName(path)) { UseShellExecute = true }); } catch { }
            }
        }

        // ------------------------------------------- Microsoft Update Catalog

        /// <summary>
        /// Searches the Microsoft Update Catalog for a newer driver for each device
        /// currently installed on this machine (hardware IDs via PnP). Returns newer ones only.
        /// </summary>
        public static Task<List<CatalogDriver>> SearchCatalogDriversAsync()
        {
            // Runs on the thread pool because DetectTargets waits on PowerShell for up to 90
            // seconds before any catalog request is made.
            return Task.Run(async () =>
            {
                var results = new List<CatalogDriver>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int queries = 0, failed = 0;

                foreach (var t in DetectTargets())
                {
                    // Devices that share a reduced hardware ID are queried only once. IDs that
                    // cannot be reduced are skipped before they count toward the query limit.
                    var q = ReduceHwId(t.Hw);
                    if (q.Length == 0 || !seen.Add(q)) continue;
                    // The post-increment lets 25 queries through. The 26th distinct ID ends the
                    // loop, so later devices are never checked.
                    if (queries++ >= 25) break;
                    List<CatalogDriver> cand;
                    // Only exceptions count as failures. A non-success status or an empty results
                    // page returns an empty list, which means no candidate rather than a failure.
                    try { cand = await QueryCatalogAsync(q); } catch { failed++; continue; }
                    if (cand.Count == 0) continue;

                    // Picks the candidate with the latest parsed date, using the higher version to
                    // break a tie. Unparseable dates count as DateTime.MinValue, so they lose to
                    // any real date.
                    var best = cand[0];
                    foreach (var c in cand)
                        if (ParseDate(c.DateStr) > ParseDate(best.DateStr) ||
                            (ParseDate(c.DateStr) == ParseDate(best.DateStr) && CompareVersions(c.Version, best.Version) > 0))
                            best = c;

                    if (string.IsNullOrEmpty(best.Version) || string.IsNullOrEmpty(t.Ver) ||
                        CompareVersions(best.Version, t.Ver) > 0)
                    {
                        best.Device = t.Name;
                        best.HardwareId = q;
                        results.Add(best);
                    }
                }
                // Nothing found while catalogue queries failed (offline, catalogue down) is an
                // error, not "no newer driver".
                if (results.Count == 0 && failed > 0) throw new HttpRequestException(failed + " recherche(s) sans réponse");
                return results;
            });
        }

        /// <summary>Downloads and installs the selected catalog drivers using pnputil.</summary>
        public static Task<DriverInstallResult> InstallCatalogDriversAsync(List<CatalogDriver> drivers)
        {
            // Holds the BusyState scope for the whole batch. Each driver is handled independently,
            // and a failure is recorded before moving on to the next one.
            return Task.Run(async () =>
            {
                using var _busy = BusyState.Enter("Installation de pilotes");
                var res = new DriverInstallResult();
                // An empty or null selection counts as success with zero installed, and no work
                // folder is created.
                if (drivers == null || drivers.Count == 0) { res.Ok = true; res.Message = "Aucun pilote à installer."; return res; }
                // A fresh temp folder per run, named with a fixed prefix and the first 8 hex
                // characters of a new GUID, so separate runs do not share files.
                var work = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ValvovelDrivers_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                System.IO.Directory.CreateDirectory(work);
                int installed = 0; bool reboot = false; var errs = new List<string>();

                foreach (var d in drivers)
                {
                    try
                    {
                        // Only a .cab link is handled. Drivers offering only exe, msu or msi links
                        // are recorded as unsupported.
                        var urls = await GetDownloadUrlsAsync(d.UpdateId);
                        var cab = urls.FirstOrDefault(u => u.EndsWith(".cab", StringComparison.OrdinalIgnoreCase));
                        if (cab == null) { errs.Add(d.Device + " : format non géré"); continue; }
                        var cabPath = System.IO.Path.Combine(work, SafeName(d.Device) + ".cab");
                        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
                        {
                            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0");
                            System.IO.File.WriteAllBytes(cabPath, await http.GetByteArrayAsync(cab));
                        }
                        // The downloaded cab must pass an Authenticode check before anything is
                        // extracted. If it fails, the driver is skipped and the file is left for
                        // the cleanup step.
                        if (!HasValidSignature(cabPath)) { errs.Add(d.Device + " : signature invalide"); continue; }
                        var extractDir = System.IO.Path.Combine(work, SafeName(d.Device));
                        System.IO.Directory.CreateDirectory(extractDir);
                        // Extracts every file into a folder named after the device. A non-zero
                        // exit code from expand, or hitting its 120-second limit, skips the
                        // driver.
                        if (ProcessRunner.Run("expand", "\"" + cabPath + "\" -F:* \"" + extractDir + "\"", 120000).ExitCode != 0) { errs.Add(d.Device + " : extraction impossible"); continue; }
                        var (pcode, pout) = ProcessRunner.Run("pnputil", "/add-driver \"" + extractDir + "\\*.inf\" /install /subdirs", 180000);
                        // pnputil answers 0, or 3010 when a reboot is needed; any other code is a failure.
                        if (pcode != 0 && pcode != 3010) { errs.Add(d.Device + " : échec de pnputil (code " + pcode + ")"); continue; }
                        // A reboot is flagged from the output text, in English or French wording,
                        // rather than from the 3010 code alone.
                        if ((pout ?? "").IndexOf("reboot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            (pout ?? "").IndexOf("redémarr", StringComparison.OrdinalIgnoreCase) >= 0) reboot = true;
                        installed++;
                    }
                    catch (Exception e) { errs.Add(d.Device + " : " + e.Message); }
                }
                // Deletes the work folder and everything in it. A deletion failure is ignored so
                // the result is still returned.
                try { System.IO.Directory.Delete(work, true); } catch { }
                res.Count = installed; res.RebootRequired = reboot;
                // Ok means at least one driver installed, even if others failed. The message shows
                // the error count but only the first error's text.
                res.Ok = installed > 0;
                res.Message = installed > 0
                    ? $"✓ {installed} pilote(s) installé(s) depuis le catalogue Microsoft." + (reboot ? " Un redémarrage est recommandé." : "")
                      + (errs.Count > 0 ? $" ⚠ {errs.Count} échec(s) : " + errs[0] : "")
                    : "Aucun pilote n'a pu être installé." + (errs.Count > 0 ? " (" + errs[0] + ")" : "");
                return res;
            });
        }

        /// <summary>
        /// The OEM's own tool for the chipset / platform drivers — Intel DSA for Intel PCs.
        /// Returns (label, url).
        /// </summary>
        public static (string label, string url) GetPlatformTool()
        {
            // Reads the manufacturer of the first processor CIM returns. A query failure leaves it
            // empty, which leads to the default catalog entry.
            string mfg = "";
            try
            {
                using var s = new ManagementObjectSearcher("SELECT Manufacturer FROM Win32_Processor");
                foreach (ManagementObject o in s.Get()) { mfg = o["Manufacturer"]?.ToString() ?? ""; break; }
            }
            catch { }

            // A case-insensitive substring match, checked in order. Any other or empty
            // manufacturer string falls through to the last return.
            if (mfg.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0)
                return ("Intel Driver & Support Assistant", "https://dsadata.intel.com/installer");
            if (mfg.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0)
                return ("Pilotes AMD (chipset)", "https://www.amd.com/fr/support/download/drivers.html");
            return ("Catalogue Microsoft Update", "https://www.catalog.update.microsoft.com");
        }

        public static void OpenPlatformTool()
        {
            // Errors from the lookup are swallowed, and Open swallows its own errors as well.
            try { Open(GetPlatformTool().url); } catch { }
        }

        // ----------------------------------- internals: detection + catalog

        private class PnpTarget { public string Cls = "", Name = "", Hw = "", Ver = ""; }

        private static int CompareVersions(string a, string b)
        {
            var pa = (a ?? "").Split('.');
            var pb = (b ?? "").Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int x = i < pa.Length && int.TryParse(pa[i], out var xi) ? xi : 0;
                int y = i < pb.Length && int.TryParse(pb[i], out var yi) ? yi : 0;
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        /// <summary>
        /// Parses with invariant culture, so "3/12/2024" reads month first as March 12. Anything
        /// unparseable gives DateTime.MinValue.
        /// </summary>
        private static DateTime ParseDate(string s)
        {
            return DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d) ? d : DateTime.MinValue;
        }

        /// <summary>
        /// Replaces each run of characters outside letters, digits, '_' and '-' with one
        /// underscore. For example, "Wi-Fi 6 Adapter (x)" becomes "Wi-Fi_6_Adapter_x_", and null
        /// becomes "drv".
        /// </summary>
        private static string SafeName(string s) => Regex.Replace(s ?? "drv", "[^A-Za-z0-9_-]+", "_");

        /// <summary>
        /// Lists present PCI and USB devices in the classes named in the script. For each one with
        /// hardware IDs, it prints a marker line holding the class, friendly name, first hardware
        /// ID and driver version, separated by '|'.
        /// </summary>
        private static List<PnpTarget> DetectTargets()
        {
            var list = new List<PnpTarget>();
            var ps =
                "$ProgressPreference='SilentlyContinue';$ErrorActionPreference='SilentlyContinue';" +
                "$cls=@('Net','Bluetooth','MEDIA','System','HDC','SCSIAdapter','USB','Firmware','Image');" +
                "Get-PnpDevice -PresentOnly | Where-Object { ($cls -contains $_.Class) -and ($_.InstanceId -like 'PCI*' -or $_.InstanceId -like 'USB*') } | " +
                "ForEach-Object { " +
                "  $hw=(Get-PnpDeviceProperty -InstanceId $_.InstanceId -KeyName 'DEVPKEY_Device_HardwareIds' -EA SilentlyContinue).Data; " +
                "  $ver=(Get-PnpDeviceProperty -InstanceId $_.InstanceId -KeyName 'DEVPKEY_Device_DriverVersion' -EA SilentlyContinue).Data; " +
                "  if ($hw) { $h=@($hw)[0]; Write-Output ('BRAOXHW|'+$_.Class+'|'+$_.FriendlyName+'|'+$h+'|'+$ver) } }";
            // The exit code is ignored, and errors inside the script are silenced. A failed run
            // just yields fewer or no lines.
            var (c, o) = RunPowerShell(ps, 90000);
            foreach (var line in (o ?? "").Replace("\r", "").Split('\n'))
            {
                var i = line.IndexOf("BRAOXHW|", StringComparison.Ordinal);
                if (i < 0) continue;
                // Skips the 8-character marker, then splits the rest on '|'. The four fields are
                // class, name, hardware ID and version, in that order.
                var p = line.Substring(i + 8).Split('|');
                if (p.Length >= 4) list.Add(new PnpTarget { Cls = p[0], Name = p[1], Hw = p[2], Ver = p.Length > 3 ? p[3] : "" });
            }
            return list;
        }

        /// <summary>Reduces a PnP hardware ID to the most stable and specific form the catalog searches on.</summary>
        private static string ReduceHwId(string hw)
        {
            // Prefers a PCI vendor/device pair, then a USB vendor/product pair, each with exactly
            // four hex digits. For example, "PCI\VEN_1234&DEV_ABCD&SUBSYS_..." becomes
            // "VEN_1234&DEV_ABCD". Anything else gives "", which the caller skips.
            var pci = Regex.Match(hw ?? "", @"(VEN_[0-9A-Fa-f]{4}&DEV_[0-9A-Fa-f]{4})");
            if (pci.Success) return pci.Groups[1].Value;
            var usb = Regex.Match(hw ?? "", @"(VID_[0-9A-Fa-f]{4}&PID_[0-9A-Fa-f]{4})");
            if (usb.Success) return usb.Groups[1].Value;
            return "";
        }

        /// <summary>
        /// Scrapes the catalog search page using the shared 25-second client. Timeouts and network
        /// errors propagate to the caller, where they are counted as failures.
        /// </summary>
        private static async Task<List<CatalogDriver>> QueryCatalogAsync(string query)
        {
            var list = new List<CatalogDriver>();
            var url = "https://www.catalog.update.microsoft.com/Search.aspx?q=" + Uri.EscapeDataString(query);
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0");
            using var resp = await _http.SendAsync(req);
            // An error status or the page's no-match text returns an empty list instead of
            // throwing.
            if (!resp.IsSuccessStatusCode) return list;
            var html = await resp.Content.ReadAsStringAsync();
            if (html.IndexOf("No updates matched", StringComparison.OrdinalIgnoreCase) >= 0) return list;

            // Each result's title link has an id of the form "<36-char GUID>_link". The GUID
            // becomes the UpdateId, and the link text, with tags stripped and HTML decoded,
            // becomes the title.
            foreach (Match m in Regex.Matches(html, @"id=""([0-9a-fA-F-]{36})_link""[^>]*>(.*?)</a>", RegexOptions.Singleline))
            {
                var guid = m.Groups[1].Value;
                var title = System.Net.WebUtility.HtmlDecode(Regex.Replace(m.Groups[2].Value, "<.*?>", "")).Trim();
                if (title.Length == 0) continue;
                var version = ""; var date = "";
                // Finds the table row whose id starts with the same GUID followed by "_R" and
                // digits. If no row matches, the version and date stay empty.
                var rowM = Regex.Match(html, "id=\"" + Regex.Escape(guid) + "_R\\d+\"(.*?)</tr>", RegexOptions.Singleline);
                if (rowM.Success)
                {
                    var cells = Regex.Matches(rowM.Groups[1].Value, @"<td[^>]*>(.*?)</td>", RegexOptions.Singleline)
                        .Select(c => System.Net.WebUtility.HtmlDecode(Regex.Replace(c.Groups[1].Value, "<.*?>", "")).Trim())
                        .Where(s => s.Length > 0).ToList();
                    // Among the non-empty cells, the date is the first cell shaped like d/m/yyyy
                    // or m/d/yyyy, and the version is the first with at least three dot-separated
                    // numbers, such as "1.2.3".
                    date = cells.FirstOrDefault(c => Regex.IsMatch(c, @"^\d{1,2}/\d{1,2}/\d{4}$")) ?? "";
                    version = cells.FirstOrDefault(c => Regex.IsMatch(c, @"^\d+(\.\d+){2,}$")) ?? "";
                }
                list.Add(new CatalogDriver { Title = title, UpdateId = guid, Version = version, DateStr = date });
            }
            return list;
        }

        /// <summary>
        /// Asks the catalog download dialog for one update and collects every absolute link ending
        /// in cab, exe, msu or msi. Duplicates are removed, and page order is kept.
        /// </summary>
        private static async Task<List<string>> GetDownloadUrlsAsync(string guid)
        {
            var urls = new List<string>();
            // A form field holding a one-element JSON array, with the GUID as both uidInfo and
            // updateID. The whole array is URL-encoded.
            var body = "updateIDs=" + Uri.EscapeDataString("[{\"size\":0,\"languages\":\"\",\"uidInfo\":\"" + guid + "\",\"updateID\":\"" + guid + "\"}]");
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://www.catalog.update.microsoft.com/DownloadDialog.aspx");
            req.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0");
            req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
            using var resp = await _http.SendAsync(req);
            var html = await resp.Content.ReadAsStringAsync();
            // The match is lazy and stops at the first quote, so each link is cut at the end of
            // its file extension.
            foreach (Match m in Regex.Matches(html, @"(https?://[^'""]+?\.(?:cab|exe|msu|msi))", RegexOptions.IgnoreCase))
                if (!urls.Contains(m.Groups[1].Value)) urls.Add(m.Groups[1].Value);
            return urls;
        }

        /// <summary>
        /// Shared by the driver lookup, the catalog search and the download-dialog requests, each
        /// of which gives up after 25 seconds. The downloads use their own clients with longer
        /// limits.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };

        // ----------------------------------------------------------- helpers

        private static (int, string) RunPowerShell(string script, int timeoutMs)
        {
            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces.
            // Encoding also avoids quoting problems with the quotes inside the scripts. Returns
            // the exit code and output as given by ProcessRunner.Run.
            var b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            return ProcessRunner.Run("powershell", "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + b64, timeoutMs);
        }

        private static bool HasValidSignature(string path)
        {
            // Doubles single quotes so the path stays inside the PowerShell single-quoted literal.
            // Returns true only if the marker appears, so a timeout or error counts as invalid.
            var ps = "$ProgressPreference='SilentlyContinue';" +
                     "if ((Get-AuthenticodeSignature -LiteralPath '" + path.Replace("'", "''") + "').Status -eq 'Valid') { Write-Output 'SIG_OK' }";
            var (_, o) = RunPowerShell(ps, 60000);
            return (o ?? "").Contains("SIG_OK");
        }

        private static bool TryStart(string exe)
        {
            // Starts the target through the shell. It returns false, rather than throwing, when
            // the executable cannot be found or started.
            try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true }); return true; }
            catch { return false; }
        }

        private static void Open(string target)
        {
            // Starts a URL, settings URI, console or file through the shell. Failures are
            // swallowed, so callers get no feedback.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { }
        }
    }
}
