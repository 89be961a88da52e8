using System.IO;
using System.Windows.Threading;

namespace LansaNex.Services;

/// <summary>
/// Surveillance de fond : RAM, espace libre du disque système, températures CPU / GPU. Une
/// notification (zone de notification) quand une mesure franchit sa limite, une seule fois par
/// épisode : l'alerte se réarme quand la mesure repasse nettement sous la limite.
/// </summary>
public static class AlertService
{
    const double RamLimit = 90, DiskUsedLimit = 95, CpuTempLimit = 90, GpuTempLimit = 85, Margin = 5;

    static DispatcherTimer? _timer;
    static bool _checking;
    static readonly HashSet<string> Active = new();

    public static void Start()
    {
        if (_timer != null) return;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _timer.Tick += async (_, _) =>
        {
            if (_checking) return;
            _checking = true;
            try
            {
                // nvidia-smi et WMI peuvent prendre quelques secondes : mesures hors du thread UI.
                var (ram, disk, cpuT, gpuT) = await Task.Run(() =>
                {
                    var gpu = HardwareMonitor.GetGpuStats();
                    return ((double)MemoryService.GetStatus().LoadPercent,
                            SystemMonitor.GetDisk(Path.GetPathRoot(Environment.SystemDirectory)!).UsedPercent,
                            HardwareMonitor.GetCpuTemp(), gpu.Available ? gpu.GpuTemp : -1.0);
                });
                Check("ram", ram, RamLimit, "Mémoire presque pleine",
                    $"La RAM est utilisée à {ram:0} %. Un nettoyage peut aider (page « Mémoire RAM »).");
                Check("disk", disk, DiskUsedLimit, "Disque système presque plein",
                    $"Le disque système est rempli à {disk:0} %. Pense au nettoyage des fichiers.");
                Check("cpu", cpuT, CpuTempLimit, "Processeur très chaud", $"Le processeur atteint {cpuT:0} °C.");
                Check("gpu", gpuT, GpuTempLimit, "Carte graphique très chaude", $"La carte graphique atteint {gpuT:0} °C.");
            }
            catch { }
            finally { _checking = false; }
        };
        _timer.Start();
    }

    /// <summary>Notifie au franchissement ; l'épisode se termine sous (limite − marge). Une mesure
    /// indisponible (≤ 0) ne fait rien.</summary>
    private static void Check(string key, double value, double limit, string title, string text)
    {
        if (value <= 0) return;
        if (value >= limit)
        {
            if (Active.Add(key)) TrayService.Notify(title, text);
        }
        else if (value < limit - Margin) Active.Remove(key);
    }
}
