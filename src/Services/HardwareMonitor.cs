using System;
using System.Management;
using LansaNex.Helpers;

namespace LansaNex.Services;

/// <summary>Températures CPU / GPU et charge GPU en direct. nvidia-smi pour les cartes
/// Nvidia, WMI pour le CPU — sans driver rajouté ni lib externe.</summary>
public static class HardwareMonitor
{
    /// <summary>
    /// Available is false on a non-zero exit, empty output, fewer than two fields or any exception.
    /// Usage and temperature are then 0.
    /// </summary>
    public static (double GpuUsage, double GpuTemp, bool Available) GetGpuStats()
    {
        try
        {
            var (c, o) = ProcessRunner.Run("nvidia-smi",
                "--query-gpu=utilization.gpu,temperature.gpu --format=csv,noheader,nounits", 5000);
            if (c != 0 || string.IsNullOrWhiteSpace(o)) return (0, 0, false);
            // « 42, 61 »
            var line = o.Trim().Replace("\r", "").Split('\n')[0];
            var parts = line.Split(',');
            if (parts.Length < 2) return (0, 0, false);
            return (ParseD(parts[0]), ParseD(parts[1]), true);
        }
        catch { return (0, 0, false); }
    }

    /// <summary>Température du CPU en °C, ou -1 si indisponible (beaucoup de cartes-mères ne l'exposent pas).</summary>
    public static double GetCpuTemp()
    {
        try
        {
            // MSAcpi_ThermalZoneTemperature : dixièmes de Kelvin
            using (var s = new ManagementObjectSearcher("root\\WMI",
                "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
            using (var zones = s.Get())
            {
                foreach (ManagementObject m in zones)
                {
                    using (m)
                    {
                        // The value is in tenths of a kelvin. For example 3132 / 10 − 273.15 = 40.05
                        // °C.
                        double t = Convert.ToDouble(m["CurrentTemperature"]) / 10.0 - 273.15;
                        // Readings outside 0–130 °C are skipped as implausible, and the next thermal
                        // zone is tried.
                        if (t > 0 && t < 130) return t;
                    }
                }
            }
        }
        catch { }
        // -1 means unavailable. Callers test for a value above 0.
        return -1;
    }

    /// <summary>
    /// Unparsable text yields 0, because TryParse leaves v at its default. The invariant culture
    /// keeps "61.5" readable on comma-decimal locales.
    /// </summary>
    private static double ParseD(string s)
    {
        double.TryParse(s.Trim(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var v);
        return v;
    }
}
