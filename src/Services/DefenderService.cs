/*
 * Controls Microsoft Defender and Windows Firewall by running PowerShell, MpCmdRun.exe and
 * schtasks as child processes and parsing what they print. Ps sends each script Base64-encoded, so
 * command-line quoting never applies to it. ExtractJson cuts the JSON out of noisy output, and the
 * GetBool, GetStr and GetLong helpers read it leniently. GetStatus combines a main status query, a
 * fallback based on the service and the registry, and a firewall profile count into one
 * DefenderStatus, which it keeps in LastStatus. The async wrappers run the blocking calls on the
 * thread pool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LansaNex.Helpers;

namespace LansaNex.Services;

/// <summary>
/// Defaults mean unknown: "—" for text and false or zero for the rest; FirewallKnown separates
/// "zero profiles enabled" from "count could not be read".
/// </summary>
public class DefenderStatus
{
    public bool Available;
    public bool RealTime;
    public bool Antivirus;
    public bool TamperProtected;
    public string SignatureVersion = "—";
    public string SignatureUpdated = "—";
    public int FirewallProfilesOn;
    public bool FirewallKnown;
}

public class ThreatItem
{
    /// <summary>
    /// Name falls back to "Menace" when a detection has no matching threat name.
    /// </summary>
    public string Name = "Menace", Time = "", Files = "";
}

/// <summary>
/// Intégration directe de Microsoft Defender : état temps réel, signatures, analyses, exclusions,
/// historique des menaces, planification — comme le gestionnaire de sécurité Windows, en mieux.
/// </summary>
public static class DefenderService
{
    /// <summary>
    /// Returns the PowerShell exit code and its captured output.
    /// </summary>
    static (int, string) Ps(string script, int timeoutMs = 30000)
    {
        // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
        // produces.
        var b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        return ProcessRunner.Run("powershell", "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + b64, timeoutMs);
    }
    /// <summary>Extrait le JSON d'une sortie PowerShell (ignore les avertissements qui la polluent).</summary>
    static string ExtractJson(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Takes everything from the first opening brace or bracket to the last closing one; for
        // example, "WARNING: x\n{\"ok\":true}" yields {"ok":true}.
        int a = s.IndexOfAny(new[] { '{', '[' }), b = s.LastIndexOfAny(new[] { '}', ']' });
        return a < 0 || b <= a ? "" : s.Substring(a, b - a + 1);
    }

    /// <summary>
    /// Null until GetStatus has completed at least once.
    /// </summary>
    public static DefenderStatus LastStatus { get; private set; }
    public static bool IsAdmin()
    {
        // Any failure while checking the role counts as not administrator.
        try { using var id = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }
        catch { return false; }
    }

    // ---------- État ----------

    const string TaskName = "ValvovelQuickScan";

    /// <summary>
    /// Runs three PowerShell queries one after another, with timeouts of up to 45 s, 15 s and 12 s,
    /// so the call can block for more than a minute.
    /// </summary>
    public static DefenderStatus GetStatus()
    {
        var d = new DefenderStatus();
        try
        {
            // The signature time is sent as int64 ticks rather than as a date string, so no
            // locale-dependent date parsing is needed; it stays 0 when the property cannot be
            // read.
            var (_, txt) = Ps("$ErrorActionPreference='SilentlyContinue'\n" +
                "$s = Get-CimInstance -Namespace root/Microsoft/Windows/Defender -ClassName MSFT_MpComputerStatus -ErrorAction SilentlyContinue\n" +
                "if (-not $s) { $s = Get-MpComputerStatus }\n" +
                "if ($s) {\n" +
                "  $o = [ordered]@{ ok=$true; rt=[bool]$s.RealTimeProtectionEnabled; av=[bool]$s.AntivirusEnabled; tp=[bool]$s.IsTamperProtected; sv=\"$($s.AntivirusSignatureVersion)\"; su=[int64]0 }\n" +
                "  try { $o.su = [int64]$s.AntivirusSignatureLastUpdated.Ticks } catch {}\n" +
                "  $o | ConvertTo-Json -Compress\n" +
                "} else { '{\"ok\":false}' }", 45000);
            var json = ExtractJson(txt);
            if (json.Length > 0)
            {
                using var doc = JsonDocument.Parse(json);
                var r = doc.RootElement;
                // ok is true only when one of the two status commands returned an object.
                if (GetBool(r, "ok"))
                {
                    d.Available = true;
                    d.RealTime = GetBool(r, "rt");
                    d.Antivirus = GetBool(r, "av");
                    d.TamperProtected = GetBool(r, "tp");
                    var v = GetStr(r, "sv");
                    d.SignatureVersion = string.IsNullOrWhiteSpace(v) ? "—" : v;
                    long ticks = GetLong(r, "su");
                    // Rebuilds the date from ticks, for example 638000000000000000 gives
                    // 04/09/2022 00:53, and formats it day first.
                    d.SignatureUpdated = ticks > 0 ? new DateTime(ticks).ToString("dd/MM/yyyy HH:mm") : "—";
                }
            }
        }
        catch { }
        // Repli : le service Defender est-il actif ?
        if (!d.Available)
        {
            try
            {
                // Runs only when the main query failed or returned ok false. A running WinDefend
                // service sets Available, Antivirus and RealTime all to true, which is inferred
                // from the service state rather than read from Defender.
                var (_, t2) = Ps("$ErrorActionPreference='SilentlyContinue'\n$run = (Get-Service WinDefend).Status\n$r = Get-ItemProperty 'HKLM:\\SOFTWARE\\Microsoft\\Windows Defender\\Signature Updates'\n[ordered]@{ run=\"$run\"; sv=\"$($r.AVSignatureVersion)\" } | ConvertTo-Json -Compress", 15000);
                var j = ExtractJson(t2);
                if (j.Length > 0) using (var doc = JsonDocument.Parse(j))
                {
                    var r = doc.RootElement;
                    if (GetStr(r, "run").IndexOf("Running", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        d.Available = true; d.Antivirus = true; d.RealTime = true;
                        var v = GetStr(r, "sv");
                        if (!string.IsNullOrWhiteSpace(v)) d.SignatureVersion = v;
                    }
                }
            }
            catch { }
        }
        // Pare-feu Windows : nombre de profils actifs
        try
        {
            // @() forces an array, so Count gives 0 or 1 instead of null when one profile or none
            // is enabled.
            var (_, o) = Ps("@(Get-NetFirewallProfile -ErrorAction SilentlyContinue | Where-Object {$_.Enabled -eq $true}).Count", 12000);
            // Takes the first run of digits in the output; for example, "3\r\n" gives 3 and sets
            // FirewallKnown.
            var m = Regex.Match(o ?? "", @"\d+");
            if (m.Success) { d.FirewallProfilesOn = int.Parse(m.Value); d.FirewallKnown = true; }
        }
        catch { }
        LastStatus = d;
        return d;
    }

    /// <summary>
    /// Accepts JSON true or a non-zero integer; a string such as "true" reads as false.
    /// </summary>
    static bool GetBool(JsonElement r, string k) => r.TryGetProperty(k, out var e) &&
        (e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n) && n != 0);
    /// <summary>
    /// Non-string values come back as their raw JSON text, while null or a missing key returns def.
    /// </summary>
    static string GetStr(JsonElement r, string k, string def = "") => r.TryGetProperty(k, out var e) ? (e.ValueKind == JsonValueKind.String ? e.GetString() ?? def : e.ValueKind == JsonValueKind.Null ? def : e.ToString()) : def;
    static long GetLong(JsonElement r, string k) => r.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var n) ? n : 0;

    public static Task<DefenderStatus> GetStatusAsync() => Task.Run(GetStatus);

    /// <summary>
    /// True when PowerShell exits with 0.
    /// </summary>
    public static Task<bool> UpdateSignaturesAsync() => Task.Run(() => Ps("Update-MpSignature -ErrorAction SilentlyContinue", 120000).Item1 == 0);

    /// <summary>Chemin de MpCmdRun.exe (interface en ligne de commande de Defender).</summary>
    static string MpCmdRunPath()
    {
        try
        {
            // The Platform folder holds one subfolder per installed version. The name that sorts
            // highest by ordinal comparison is used; for example, "4.18.24090.11-0" beats
            // "4.18.23110.3-0" at the seventh character, because '4' is greater than '3'.
            var platform = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows Defender", "Platform");
            if (Directory.Exists(platform))
            {
                string? best = null;
                foreach (var dir in Directory.GetDirectories(platform))
                    if (best == null || string.CompareOrdinal(dir, best) > 0) best = dir;
                if (best != null)
                {
                    var exe = Path.Combine(best, "MpCmdRun.exe");
                    if (File.Exists(exe)) return exe;
                }
            }
        }
        catch { }
        var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender", "MpCmdRun.exe");
        // As a last resort, returns the bare file name, which Process.Start resolves through the
        // search path.
        return File.Exists(p) ? p : "MpCmdRun.exe";
    }

    // ---------- Analyses ----------

    public class ScanResult
    {
        public bool Canceled;
        /// <summary>
        /// Stays -1 when the process cannot start, when starting it throws, or when the scan is
        /// cancelled.
        /// </summary>
        public int Code = -1;
    }

    /// <summary>
    /// Starts MpCmdRun, forwards each non-blank output line to progress, and checks every 300 ms
    /// whether the process has exited or cancellation was requested.
    /// </summary>
    public static async Task<ScanResult> RunScanAsync(string type, string? path, IProgress<string>? progress, CancellationToken ct)
    {
        var res = new ScanResult();
        // ScanType 1 is quick, 2 full and 3 a custom path; any unrecognised type runs a quick
        // scan. A trailing backslash (a drive root such as C:\) is doubled so it does not escape
        // the closing quote.
        string args = type == "Full" ? "-Scan -ScanType 2"
            : type == "Folder" ? "-Scan -ScanType 3 -File \"" + path + (path?.EndsWith('\\') == true ? "\\" : "") + "\""
            : "-Scan -ScanType 1";
        try
        {
            var psi = new ProcessStartInfo(MpCmdRunPath(), args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var p = Process.Start(psi);
            if (p == null) { res.Code = -1; return res; }
            p.OutputDataReceived += (s, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) progress?.Report(e.Data.Trim()); };
            // The handler is empty, but reading stderr asynchronously keeps that pipe drained so
            // the child cannot stall on a full buffer.
            p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            while (!p.HasExited)
            {
                if (ct.IsCancellationRequested)
                {
                    // Kill(true) ends the whole process tree, not just MpCmdRun itself.
                    try { p.Kill(true); } catch { }
                    res.Canceled = true;
                    break;
                }
                await Task.Delay(300);
            }
            // ExitCode is read only after a normal exit; for a cancelled scan, Code stays -1.
            if (!res.Canceled) { try { res.Code = p.ExitCode; } catch { res.Code = -1; } }
        }
        catch { res.Code = -1; }
        return res;
    }

    // ---------- Menaces ----------

    public static Task<List<ThreatItem>> GetThreatsAsync() => Task.Run(() =>
    {
        var list = new List<ThreatItem>();
        try
        {
            // Builds a map from ThreatID to name using Get-MpThreat, because detections carry only
            // the ID, then reads the 25 newest detections with their resources joined by "; ".
            var (_, txt) = Ps("$ErrorActionPreference='SilentlyContinue';$n=@{};Get-MpThreat | ForEach-Object {$n[[string]$_.ThreatID]=$_.ThreatName};" +
                "Get-MpThreatDetection | Sort-Object InitialDetectionTime -Descending | Select-Object -First 25 | " +
                "ForEach-Object {[pscustomobject]@{name=$n[[string]$_.ThreatID];time=$_.InitialDetectionTime.ToString('dd/MM/yyyy HH:mm');files=($_.Resources -join '; ')}} | ConvertTo-Json", 30000);
            var json = ExtractJson(txt);
            if (json.Length == 0) return list;
            // ConvertTo-Json writes a single object rather than an array when there is only one
            // item, so that object is wrapped in brackets before it is enumerated.
            if (json[0] == '{') json = "[" + json + "]";
            using var doc = JsonDocument.Parse(json);
            foreach (var e in doc.RootElement.EnumerateArray())
                list.Add(new ThreatItem { Name = GetStr(e, "name", "Menace"), Time = GetStr(e, "time"), Files = GetStr(e, "files") });
        }
        catch { }
        return list;
    });

    // ---------- Exclusions ----------

    public static Task<List<string>> GetExclusionsAsync() => Task.Run(() =>
    {
        var list = new List<string>();
        try
        {
            // Each path is wrapped as {"p": path} so the output is always an object or an array of
            // objects; a single exclusion is wrapped into an array at the next check.
            string script = "$ErrorActionPreference='SilentlyContinue';@((Get-MpPreference).ExclusionPath) | Where-Object {$_} | ForEach-Object {[pscustomobject]@{p=$_}} | ConvertTo-Json";
            var (_, txt) = Ps(script, 20000);
            var json = ExtractJson(txt);
            if (json.Length == 0) return list;
            if (json[0] == '{') json = "[" + json + "]";
            using var doc = JsonDocument.Parse(json);
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                var s = GetStr(e, "p");
                if (!string.IsNullOrWhiteSpace(s)) list.Add(s);
            }
        }
        catch { }
        return list;
    });

    /// <summary>
    /// Single quotes are doubled for a PowerShell single-quoted literal; for example, C:\it's
    /// becomes 'C:\it''s'.
    /// </summary>
    public static Task<bool> AddExclusionAsync(string path) => Task.Run(() =>
        Ps("Add-MpPreference -ExclusionPath '" + (path ?? "").Replace("'", "''") + "' -ErrorAction SilentlyContinue", 20000).Item1 == 0);

    public static Task<bool> RemoveExclusionAsync(string path) => Task.Run(() =>
        Ps("Remove-MpPreference -ExclusionPath '" + (path ?? "").Replace("'", "''") + "' -ErrorAction SilentlyContinue", 20000).Item1 == 0);

    // ---------- Planification ----------

    public static Task<bool> IsScheduledAsync() => Task.Run(() => ProcessRunner.Run("schtasks", "/Query /TN \"" + TaskName + "\"", 10000).ExitCode == 0);

    /// <summary>
    /// Returns false without calling schtasks unless the time looks like H:MM or HH:MM; /F replaces
    /// any existing task with the same name.
    /// </summary>
    public static Task<bool> EnableScheduleAsync(string hhmm) => Task.Run(() =>
        Regex.IsMatch(hhmm ?? "", @"^\d{1,2}:\d{2}$") &&
        ProcessRunner.Run("schtasks", "/Create /SC DAILY /TN \"" + TaskName + "\" /TR \"powershell -NoProfile -WindowStyle Hidden -Command Start-MpScan -ScanType QuickScan\" /ST " + hhmm + " /F", 15000).ExitCode == 0);

    /// <summary>
    /// True only when schtasks exits with 0, which means the task was deleted.
    /// </summary>
    public static Task<bool> DisableScheduleAsync() => Task.Run(() => ProcessRunner.Run("schtasks", "/Delete /TN \"" + TaskName + "\" /F", 10000).ExitCode == 0);
}
