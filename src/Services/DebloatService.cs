/*
 * Lists a fixed set of preinstalled Windows Store (Appx) packages, marks which ones are present,
 * and removes or re-registers them through PowerShell. GetApps checks each entry's Pattern as a
 * case-insensitive substring against the package names that Get-AppxPackage returns. Remove
 * uninstalls the packages that match one pattern. ReinstallDefaults re-registers every package for
 * all users from its install folder. Both Remove and ReinstallDefaults hold a BusyState scope for
 * as long as they run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LansaNex.Helpers;

namespace LansaNex.Services;

/// <summary>
/// One catalog entry; Pattern is a fragment of an Appx package name, not a full package name.
/// </summary>
public class DebloatApp
{
    public string Title { get; set; }
    public string Pattern { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// GetApps sets this from the installed package list, and Remove clears it when the removal
    /// succeeds.
    /// </summary>
    public bool Installed { get; set; }
    public bool Selected { get; set; }
}

/// <summary>Désinstalle les applications préinstallées Windows (Appx). Sûr : ne touche pas aux composants système.</summary>
public static class DebloatService
{
    public static List<DebloatApp> GetApps()
    {
        var apps = new List<DebloatApp>
        {
            new() { Title = "Actualités (Bing News)", Pattern = "BingNews", Description = "Application d'actualités." },
            new() { Title = "Météo (Bing Weather)", Pattern = "BingWeather", Description = "Application météo." },
            new() { Title = "Cartes", Pattern = "WindowsMaps", Description = "Cartes hors ligne." },
            new() { Title = "Solitaire Collection", Pattern = "SolitaireCollection", Description = "Jeux de cartes Microsoft." },
            new() { Title = "Obtenir de l'aide", Pattern = "GetHelp", Description = "Assistance Windows." },
            new() { Title = "Conseils / Astuces", Pattern = "Getstarted", Description = "Application Conseils." },
            new() { Title = "Commentaires (Feedback Hub)", Pattern = "WindowsFeedbackHub", Description = "Envoi de commentaires à Microsoft." },
            new() { Title = "Your Phone / Mobile", Pattern = "YourPhone", Description = "Lien avec le téléphone." },
            new() { Title = "Skype", Pattern = "SkypeApp", Description = "Client Skype préinstallé." },
            new() { Title = "Films et TV", Pattern = "ZuneVideo", Description = "Lecteur vidéo Microsoft." },
            new() { Title = "Groove Musique", Pattern = "ZuneMusic", Description = "Lecteur de musique Microsoft." },
            new() { Title = "Paint 3D", Pattern = "MSPaint", Description = "Éditeur 3D (différent de Paint classique)." },
            new() { Title = "Visionneuse 3D", Pattern = "Microsoft3DViewer", Description = "Visualiseur de modèles 3D." },
            new() { Title = "Clipchamp", Pattern = "Clipchamp", Description = "Éditeur vidéo préinstallé." },
            new() { Title = "Mixed Reality Portal", Pattern = "MixedReality.Portal", Description = "Réalité mixte (inutile sans casque)." },
            new() { Title = "Xbox Game Bar", Pattern = "XboxGamingOverlay", Description = "Barre de jeu Xbox (overlay)." },
        };
        var installed = GetInstalledNames();
        // The match is a substring test, so "ZuneMusic" matches a package named
        // "Microsoft.ZuneMusic", and one pattern can match several packages.
        foreach (var a in apps) a.Installed = installed.Any(n => n.IndexOf(a.Pattern, StringComparison.OrdinalIgnoreCase) >= 0);
        return apps;
    }

    static List<string> GetInstalledNames()
    {
        var (code, output) = ProcessRunner.Run("powershell", "-NoProfile -Command \"Get-AppxPackage | Select-Object -ExpandProperty Name\"", 30000);
        // A non-zero exit or empty output gives an empty list, so every app then shows as not
        // installed.
        if (code != 0 || string.IsNullOrWhiteSpace(output)) return new List<string>();
        // Splits on LF only; Trim removes the CR left over from CRLF line endings and blank lines
        // are dropped.
        return output.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
    }

    public static void Remove(DebloatApp a)
    {
        // The busy scope ends when the method returns, whether or not the removal succeeded.
        using var busy = BusyState.Enter("Suppression d'une app Windows");
        // The pattern is reduced to word characters and dots before being wrapped in wildcards, so
        // it cannot break out of the PowerShell command.
        // Installed is cleared only when PowerShell exits with 0; a failed removal exits non-zero.
        if (ProcessRunner.Run("powershell", "-NoProfile -ExecutionPolicy Bypass -Command \"Get-AppxPackage *" + Regex.Replace(a.Pattern ?? "", @"[^\w.]", "") + "* | Remove-AppxPackage\"", 60000).ExitCode == 0)
            a.Installed = false;
    }

    /// <summary>
    /// Re-registers each package from its InstallLocation manifest; errors on a single package are
    /// silenced by SilentlyContinue, and the exit code is ignored, so the caller gets no result.
    /// </summary>
    public static void ReinstallDefaults()
    {
        using var busy = BusyState.Enter("Réinstallation des apps Windows");
        try
        {
            // The script goes into a temp file and runs with -File, so its quotes and $()
            // expressions need no escaping on the command line; the file is overwritten on each
            // call.
            var tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "valvovel_reinstall.ps1");
            System.IO.File.WriteAllText(tmp, "Get-AppxPackage -AllUsers | ForEach-Object { Add-AppxPackage -DisableDevelopmentMode -Register \"$($_.InstallLocation)\\AppXManifest.xml\" -ErrorAction SilentlyContinue }");
            // Allows up to two minutes, because re-registering all packages can take a long time.
            ProcessRunner.Run("powershell", "-NoProfile -ExecutionPolicy Bypass -File \"" + tmp + "\"", 120000);
        }
        catch { }
    }
}
