/*
 * Runs a PowerShell script that lists the physical disks with their reliability counters as
 * compact JSON. Each array element is mapped into a DiskHealth, with French labels and -1 for
 * values that are missing or out of range. If anything throws, Get returns the disks parsed up to
 * that point.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using LansaNex.Helpers;

namespace LansaNex.Services;

/// <summary>
/// Santé d'un disque physique (SMART via Windows Storage). -1 = valeur non fournie par le disque.
/// HealthStatus : « Sain », « Attention », « Critique » ou « Inconnu ».
/// </summary>
public class DiskHealth
{
    public string? Model { get; set; }
    public string MediaType { get; set; } = "Inconnu";
    public string HealthStatus { get; set; } = "Inconnu";
    public bool IsSsd { get; set; }
    public int LifeRemainingPercent { get; set; } = -1;
    public int WearPercent { get; set; } = -1;
    public double SizeGb { get; set; }
    public int TemperatureC { get; set; } = -1;
    public long PowerOnHours { get; set; } = -1;
    public long ReadErrors { get; set; } = -1;
    public long WriteErrors { get; set; } = -1;
}

/// <summary>
/// Un élément par disque physique : Get-PhysicalDisk + Get-StorageReliabilityCounter
/// (classes MSFT_PhysicalDisk / MSFT_StorageReliabilityCounter de root\Microsoft\Windows\Storage).
/// </summary>
public static class DiskHealthService
{
    /// <summary>
    /// The @() and -InputObject keep the output a JSON array even with a single disk. Sorting by
    /// DeviceId keeps the order stable between calls. The short keys are the ones Str and Num read.
    /// </summary>
    const string Script =
        "$ErrorActionPreference='SilentlyContinue'\n" +
        "$l = @(Get-PhysicalDisk | Sort-Object DeviceId | ForEach-Object {\n" +
        "  $r = $_ | Get-StorageReliabilityCounter\n" +
        "  [ordered]@{ m=$_.FriendlyName; t=[string]$_.MediaType; b=[string]$_.BusType; h=[string]$_.HealthStatus; s=[int64]$_.Size;\n" +
        "    w=$r.Wear; c=$r.Temperature; p=$r.PowerOnHours; re=$r.ReadErrorsTotal; we=$r.WriteErrorsTotal }\n" +
        "})\n" +
        "ConvertTo-Json -InputObject $l -Compress";

    /// <summary>Liste vide si Windows ne répond pas (jamais d'exception).</summary>
    public static List<DiskHealth> Get()
    {
        var list = new List<DiskHealth>();
        try
        {
            // Encoding.Unicode gives the UTF-16LE bytes that -EncodedCommand expects in base64.
            var b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(Script));
            // Only the output text is used; the first tuple element is discarded.
            var (_, output) = ProcessRunner.Run("powershell", "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + b64, 45000);
            // Slicing from the first '[' to the last ']' drops any text PowerShell prints around
            // the array.
            int a = output.IndexOf('['), z = output.LastIndexOf(']');
            if (a < 0 || z <= a) return list;
            using var doc = JsonDocument.Parse(output.Substring(a, z - a + 1));
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                // Str yields "" for a missing or non-string value, so a media type such as
                // "Unspecified" falls through to the bus check.
                string media = Str(e, "t"), bus = Str(e, "b");
                // Les NVMe sont toujours des SSD, même quand Windows répond « Unspecified ».
                bool ssd = media.Equals("SSD", StringComparison.OrdinalIgnoreCase) || bus.Equals("NVMe", StringComparison.OrdinalIgnoreCase);
                // Num returns -1 when wear is absent, which the range checks below turn into -1
                // for both percentages.
                long wear = Num(e, "w");
                // For example, wear 7 gives WearPercent 7 and LifeRemainingPercent 93. A size of
                // 512110190592 bytes divided by 2^30 gives about 476.9 GiB, and Math.Max turns a
                // missing size (-1) into 0. Only temperatures from 1 to 149 are kept.
                var d = new DiskHealth
                {
                    Model = Str(e, "m").Trim(),
                    IsSsd = ssd,
                    MediaType = ssd ? (bus.Equals("NVMe", StringComparison.OrdinalIgnoreCase) ? "SSD NVMe" : "SSD")
                              : media.Equals("HDD", StringComparison.OrdinalIgnoreCase) ? "HDD" : "Inconnu",
                    HealthStatus = Str(e, "h") switch { "Healthy" => "Sain", "Warning" => "Attention", "Unhealthy" => "Critique", _ => "Inconnu" },
                    SizeGb = Math.Max(0, Num(e, "s")) / 1073741824.0,
                    WearPercent = wear is >= 0 and <= 100 ? (int)wear : -1,
                    LifeRemainingPercent = wear is >= 0 and <= 100 ? 100 - (int)wear : -1,
                    TemperatureC = Num(e, "c") is > 0 and < 150 and var t ? (int)t : -1,
                    PowerOnHours = Num(e, "p"),
                    ReadErrors = Num(e, "re"),
                    WriteErrors = Num(e, "we")
                };
                list.Add(d);
            }
        }
        catch { }
        return list;
    }

    static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>Nombre entier, ou -1 s'il est absent / null.</summary>
    static long Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : -1;
}
