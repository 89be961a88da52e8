using System;
using LansaNex.Helpers;
using Microsoft.Win32;

namespace LansaNex.Services;

/// <summary>
/// Allege les acces disque en arriere-plan : services d'indexation / prechargement /
/// telemetrie, tache de compatibilite, date de dernier acces et Delivery Optimization.
///
/// Tout est reversible : « Undo » remet chaque reglage a son etat par defaut.
/// </summary>
public static class HddReliefService
{
    const string AppraiserTask = "\\Microsoft\\Windows\\Application Experience\\Microsoft Compatibility Appraiser";
    const string DoPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization";
    const string MarkerKey = @"Software\LansaNex";

    public static readonly string[] ServiceNames = { "SysMain", "WSearch", "DiagTrack" };

    /// <summary>
    /// Etat lu d'abord dans la marque du registre ; sans marque, on regarde si les
    /// services concernes sont tous desactives.
    /// </summary>
    public static bool IsApplied
    {
        // The HKCU marker takes precedence. Only without one are the services inspected, and
        // services that do not exist count as disabled. If none exist, the result is true.
        get
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(MarkerKey);
                var r = k?.GetValue("HddRelief");
                if (r != null) return Convert.ToInt32(r) == 1;
            }
            catch { }
            foreach (var n in ServiceNames)
                if (ServicesService.Exists(n) && !ServicesService.IsDisabled(n)) return false;
            return true;
        }
    }

    public static void Apply()
    {
        // Only services that are currently enabled are disabled. Those already disabled are left
        // alone, so calling Apply twice is harmless.
        foreach (var s in ServicesService.GetServices())
            if (Array.IndexOf(ServiceNames, s.Name) >= 0 && !s.IsDisabled) ServicesService.Disable(s);
        // l'appraiser se reveille seul avec les mises a jour : cout d'I/O constant
        ProcessRunner.Run("schtasks", "/Change /TN \"" + AppraiserTask + "\" /Disable", 20000);
        // plus de mise a jour de date d'acces sur les fichiers lus
        ProcessRunner.Run("fsutil", "behavior set disablelastaccess 1", 20000);
        // Delivery Optimization en HTTP seul : pas de partage pair a pair
        try
        {
            // Writing under HKLM\SOFTWARE\Policies needs elevation. A failure is swallowed, so the
            // remaining steps and the marker still apply.
            using var k = Registry.LocalMachine.CreateSubKey(DoPolicyKey);
            k.SetValue("DODownloadMode", 0, RegistryValueKind.DWord);
        }
        catch { }
        // The marker is written even if earlier steps failed, so IsApplied reflects the attempt,
        // not each setting.
        try { using var k = Registry.CurrentUser.CreateSubKey(MarkerKey); k.SetValue("HddRelief", 1); }
        catch { }
    }

    /// <summary>
    /// Undo re-enables every listed service that is disabled, including ones that were disabled
    /// before Apply ran. Last-access mode 2 is written, not the prior value.
    /// </summary>
    public static void Undo()
    {
        foreach (var s in ServicesService.GetServices())
            if (Array.IndexOf(ServiceNames, s.Name) >= 0 && s.IsDisabled) ServicesService.Enable(s);
        ProcessRunner.Run("schtasks", "/Change /TN \"" + AppraiserTask + "\" /Enable", 20000);
        ProcessRunner.Run("fsutil", "behavior set disablelastaccess 2", 20000);
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(DoPolicyKey, true);
            // The value is deleted rather than reset, so a missing key or value is not an error.
            k?.DeleteValue("DODownloadMode", false);
        }
        catch { }
        // Storing 0 rather than deleting the marker keeps IsApplied from falling back to the
        // service check.
        try { using var k = Registry.CurrentUser.CreateSubKey(MarkerKey); k.SetValue("HddRelief", 0); }
        catch { }
    }
}
