using System.IO;
using Microsoft.Win32;

namespace LansaNex.Services;

/// <summary>
/// Navigateurs Chromium (Chrome, Edge, Brave) : correctif des figements à la réduction /
/// restauration de fenêtre (drapeau ajouté aux raccourcis) et optimisation de Chrome pour les
/// graphiques en temps réel (trading) par stratégies de registre.
/// </summary>
public static class ChromeOptimizerService
{
    // Le calcul d'occlusion native de Windows fige la fenêtre du navigateur quand on la réduit
    // puis la restaure sur certaines configurations.
    const string Feature = "CalculateNativeWinOcclusion";
    const string Flag = "--disable-features=" + Feature;
    const string ChromePolicyKey = @"Software\Policies\Google\Chrome";
    static readonly string[] Browsers = { "chrome.exe", "msedge.exe", "brave.exe" };

    /// <summary>Nombre de raccourcis de navigateur qui portent déjà le correctif.</summary>
    public static Task<int> CountFixedAsync() => Task.Run(() =>
    {
        int n = 0;
        ForEachBrowserShortcut(lnk => { if (((string)lnk.Arguments).Contains(Feature)) n++; return false; });
        return n;
    });

    public static Task<string> FixFreezesAsync() => Task.Run(FixFreezes);

    public static Task<string> UndoFixFreezesAsync() => Task.Run(() =>
    {
        int changed = ForEachBrowserShortcut(lnk =>
        {
            string args = lnk.Arguments;
            if (!args.Contains(Feature)) return false;
            lnk.Arguments = string.Join(" ", args.Replace(Feature + ",", "").Replace("," + Feature, "").Replace(Flag, "")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries));
            return true;
        });
        return changed > 0
            ? $"✓ Correctif retiré de {changed} raccourci(s). Relancez le navigateur."
            : "Aucun raccourci ne porte le correctif.";
    });

    /// <summary>
    /// Chrome pour le trading : minuteries des onglets en arrière-plan non bridées, onglets jamais
    /// déchargés, accélération matérielle, pas d'économiseur de batterie ; plus le correctif des figements.
    /// </summary>
    public static Task<string> OptimizeAsync() => Task.Run(() =>
    {
        if (!IsChromeInstalled()) return "Google Chrome n'est pas installé sur ce PC.";
        var lines = new List<string>();
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(ChromePolicyKey, true);
            k.SetValue("IntensiveWakeUpThrottlingEnabled", 0, RegistryValueKind.DWord);
            k.SetValue("HighEfficiencyModeEnabled", 0, RegistryValueKind.DWord);
            k.SetValue("BatterySaverModeAvailability", 0, RegistryValueKind.DWord);
            k.SetValue("HardwareAccelerationModeEnabled", 1, RegistryValueKind.DWord);
            lines.Add("✓ Graphiques en arrière-plan jamais ralentis ni déchargés");
            lines.Add("✓ Accélération matérielle activée, économiseur de batterie désactivé");
        }
        catch (Exception ex) { lines.Add("⚠ Stratégies Chrome non écrites : " + ex.Message); }
        lines.Add(FixFreezes());
        lines.Add("Fermez complètement Chrome puis relancez-le pour appliquer.");
        return string.Join("\n", lines);
    });

    static string FixFreezes()
    {
        int already = 0;
        int changed = ForEachBrowserShortcut(lnk =>
        {
            string args = lnk.Arguments;
            if (args.Contains(Feature)) { already++; return false; }
            // Chrome ne lit qu'un seul --disable-features : on complète celui qui existe.
            lnk.Arguments = args.Contains("--disable-features=")
                ? args.Replace("--disable-features=", "--disable-features=" + Feature + ",")
                : (args + " " + Flag).Trim();
            return true;
        });
        if (changed > 0) return $"✓ Correctif appliqué à {changed} raccourci(s). Fermez puis relancez le navigateur.";
        if (already > 0) return $"✓ Correctif déjà actif sur {already} raccourci(s).";
        return "Aucun raccourci de Chrome, Edge ou Brave trouvé (Bureau, menu Démarrer, barre des tâches).";
    }

    static bool IsChromeInstalled()
    {
        const string appPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe";
        try
        {
            using var a = Registry.LocalMachine.OpenSubKey(appPath);
            using var b = Registry.CurrentUser.OpenSubKey(appPath);
            return a != null || b != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Passe chaque raccourci .lnk qui lance un navigateur Chromium (Bureau, menu Démarrer, barre des
    /// tâches) à <paramref name="edit"/> ; s'il renvoie true, le raccourci est enregistré. Renvoie le
    /// nombre de raccourcis enregistrés. Un raccourci protégé (dossiers communs sans droits admin) est ignoré.
    /// </summary>
    static int ForEachBrowserShortcut(Func<dynamic, bool> edit)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell");
        if (type == null) return 0;
        dynamic shell = Activator.CreateInstance(type)!;
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var folders = new (string Dir, SearchOption Depth)[]
        {
            (Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), SearchOption.TopDirectoryOnly),
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), SearchOption.TopDirectoryOnly),
            (Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), SearchOption.AllDirectories),
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), SearchOption.AllDirectories),
            (Path.Combine(appData, @"Microsoft\Internet Explorer\Quick Launch"), SearchOption.AllDirectories),
        };
        int saved = 0;
        foreach (var (dir, depth) in folders)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(dir, "*.lnk", depth).ToList(); } catch { continue; }
            foreach (var file in files)
            {
                try
                {
                    dynamic lnk = shell.CreateShortcut(file);
                    string target = lnk.TargetPath ?? "";
                    if (!Browsers.Contains(Path.GetFileName(target), StringComparer.OrdinalIgnoreCase)) continue;
                    if (edit(lnk)) { lnk.Save(); saved++; }
                }
                catch { }
            }
        }
        return saved;
    }
}
