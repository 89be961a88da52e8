using System.Management;
using System.Runtime.InteropServices;

namespace LansaNex.Services;

/// <summary>Résumé matériel du PC.</summary>
public class SystemSpec
{
    public string CpuName { get; init; } = "Inconnu";
    public int Cores { get; init; }
    public int Threads { get; init; }
    public string GpuName { get; init; } = "Inconnu";
    public double RamGb { get; init; }
    public string OsName { get; init; } = "Windows";
}

/// <summary>Processeur, carte graphique, RAM et Windows (WMI), lus une fois puis gardés en cache :
/// le splash amorce le cache, les pages le relisent.</summary>
public static class SystemInfoService
{
    private static readonly Lazy<SystemSpec> Cached = new(Read);

    [DllImport("kernel32.dll")]
    static extern bool GetPhysicallyInstalledSystemMemory(out ulong totalKb);

    public static SystemSpec Get() => Cached.Value;

    private static SystemSpec Read()
    {
        string cpu = "Inconnu", gpu = "Inconnu", os = "Windows";
        int cores = 0;
        try
        {
            foreach (var o in Query("SELECT Name, NumberOfCores FROM Win32_Processor"))
            {
                cpu = (o["Name"] as string ?? cpu).Trim();
                cores += Convert.ToInt32(o["NumberOfCores"]);
            }
        }
        catch { }
        try
        {
            // La première carte réelle (l'adaptateur d'affichage de base / les écrans virtuels passent après).
            var names = Query("SELECT Name FROM Win32_VideoController").Select(o => o["Name"] as string)
                .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n!.Trim()).ToList();
            gpu = names.FirstOrDefault(n => !n.Contains("Basic", StringComparison.OrdinalIgnoreCase)
                                         && !n.Contains("Virtual", StringComparison.OrdinalIgnoreCase))
                  ?? names.FirstOrDefault() ?? gpu;
        }
        catch { }
        try
        {
            foreach (var o in Query("SELECT Caption FROM Win32_OperatingSystem"))
                os = (o["Caption"] as string ?? os).Replace("Microsoft ", "").Trim();
        }
        catch { }
        return new SystemSpec
        {
            CpuName = cpu, Cores = cores, Threads = Environment.ProcessorCount, GpuName = gpu, OsName = os,
            RamGb = InstalledRamGb()
        };
    }

    /// <summary>RAM installée (16 Go, et non les 15,9 Go visibles par Windows) ; à défaut la RAM visible.</summary>
    private static double InstalledRamGb()
    {
        try { if (GetPhysicallyInstalledSystemMemory(out var kb) && kb > 0) return kb / 1048576.0; } catch { }
        return MemoryService.GetStatus().TotalGB;
    }

    private static List<ManagementBaseObject> Query(string wql)
    {
        using var s = new ManagementObjectSearcher(wql);
        return s.Get().Cast<ManagementBaseObject>().ToList();
    }
}
