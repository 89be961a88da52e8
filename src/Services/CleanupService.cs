/*
 * Builds the list of cleanup categories and measures or empties their folders. GetTargets returns
 * one CleanTarget per category, and each holds closures: SizeFunc adds up file lengths through
 * SizeOf, and CleanFunc deletes through Empty. Both resolve their folders only when called,
 * through Known and Sub, and Existing drops any that are missing. The Recycle Bin goes through
 * shell32 instead, and the Windows Update cache stops and restarts its service around the delete.
 * Errors are swallowed per file or folder, so one locked item never stops the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using LansaNex.Helpers;
using Microsoft.Win32;

namespace LansaNex.Services;

/// <summary>
/// Une catégorie de fichiers inutiles : SizeFunc mesure (octets), CleanFunc vide.
/// Risky = perte de données possible : jamais cochée par défaut.
/// </summary>
public class CleanTarget
{
    public string Category { get; init; } = "";
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public bool Risky { get; init; }
    public bool Selected { get; set; }
    public long SizeBytes { get; set; }
    /// <summary>
    /// With these defaults, a target built without functions measures 0 bytes and cleans nothing.
    /// </summary>
    public Func<long> SizeFunc { get; init; } = () => 0;
    public Action CleanFunc { get; init; } = () => { };
}

/// <summary>
/// Nettoyage des fichiers inutiles : temporaires, caches, shaders, corbeille, Windows Update, journaux.
/// Les fichiers verrouillés sont ignorés ; aucune mesure ni aucun nettoyage ne lève d'exception.
/// </summary>
public static class CleanupService
{
    public static string FormatSize(long bytes) => DiskAnalyzerService.FormatSize(bytes);

    /// <summary>Liste fraîche à chaque appel ; les cibles d'une même catégorie se suivent.</summary>
    public static List<CleanTarget> GetTargets()
    {
        // A missing known folder gives null here; Sub passes the null on, and Existing later drops
        // every path built from it.
        string? local = Known(Environment.SpecialFolder.LocalApplicationData);
        string? roaming = Known(Environment.SpecialFolder.ApplicationData);
        string? win = Known(Environment.SpecialFolder.Windows);
        string? progData = Known(Environment.SpecialFolder.CommonApplicationData);
        string? profile = Known(Environment.SpecialFolder.UserProfile);
        // LocalLow is built from the user profile, so it is null whenever the profile folder is
        // unknown.
        string? localLow = Sub(profile, "AppData", "LocalLow");

        // Every target made by Folders starts selected; the Recycle Bin is Risky and unselected,
        // and Windows Update sets Selected itself.
        return new List<CleanTarget>
        {
            Folders("Fichiers temporaires", "Fichiers temporaires (utilisateur)",
                "Fichiers laissés par les programmes et les installations dans votre dossier Temp.",
                () => new[] { Path.GetTempPath() }),
            Folders("Fichiers temporaires", "Fichiers temporaires (Windows)",
                "Dossier Temp du système (droits administrateur requis).",
                () => new[] { Sub(win, "Temp") }),

            Folders("Caches", "Caches des navigateurs",
                "Cache web de Chrome, Edge, Brave et Firefox (vos mots de passe et l'historique sont conservés).",
                () => BrowserCaches(local)),
            Folders("Caches", "Miniatures", "Cache des aperçus de l'Explorateur, recréé au besoin.",
                () => new[] { Sub(local, "Microsoft", "Windows", "Explorer") }, "thumbcache_*.db"),
            Folders("Caches", "Cache Internet de Windows", "Fichiers Internet temporaires (INetCache).",
                () => new[] { Sub(local, "Microsoft", "Windows", "INetCache") }),

            Folders("Jeux et shaders", "Cache de shaders DirectX", "Shaders compilés par Windows, recompilés au prochain lancement.",
                () => new[] { Sub(local, "D3DSCache") }),
            Folders("Jeux et shaders", "Caches de shaders NVIDIA", "DXCache / GLCache du pilote NVIDIA.",
                () => new[] { Sub(local, "NVIDIA", "DXCache"), Sub(local, "NVIDIA", "GLCache"),
                              Sub(localLow, "NVIDIA", "PerDriverVersion", "DXCache"), Sub(progData, "NVIDIA Corporation", "NV_Cache") }),
            Folders("Jeux et shaders", "Caches de shaders AMD", "DxCache / GLCache / VkCache du pilote AMD.",
                () => new[] { Sub(local, "AMD", "DxCache"), Sub(local, "AMD", "DxcCache"), Sub(local, "AMD", "GLCache"), Sub(local, "AMD", "VkCache") }),
            Folders("Jeux et shaders", "Caches Steam", "Cache web et shaders des jeux Steam (recréés au lancement).",
                () => SteamCaches(local)),
            Folders("Jeux et shaders", "Caches Epic Games et Fortnite", "Cache web du launcher Epic, journaux et rapports de plantage de Fortnite.",
                () => EpicCaches(local)),

            new CleanTarget
            {
                Category = "Système", Title = "Corbeille", Risky = true,
                Description = "Supprime définitivement les fichiers de la corbeille.",
                SizeFunc = RecycleBinSize, CleanFunc = EmptyRecycleBin
            },
            new CleanTarget
            {
                Category = "Système", Title = "Cache Windows Update", Selected = true,
                Description = "Mises à jour déjà installées, gardées dans SoftwareDistribution\\Download.",
                SizeFunc = () => SizeOf(new[] { Sub(win, "SoftwareDistribution", "Download") }),
                CleanFunc = () =>
                {
                    // Le service garde ses fichiers ouverts : on l'arrête le temps du ménage.
                    ProcessRunner.Run("net", "stop wuauserv", 60000);
                    // Empty catches its own per-file and per-folder errors, so the service restart
                    // below still runs after failed deletes.
                    Empty(new[] { Sub(win, "SoftwareDistribution", "Download") });
                    ProcessRunner.Run("net", "start wuauserv", 60000);
                }
            },
            Folders("Système", "Journaux et rapports d'erreurs",
                "Journaux Windows, rapports d'erreurs (WER) et vidages de plantage.",
                () => new[] { Sub(win, "Logs"), Sub(progData, "Microsoft", "Windows", "WER", "ReportArchive"),
                              Sub(progData, "Microsoft", "Windows", "WER", "ReportQueue"), Sub(local, "CrashDumps") }),
        };
    }

    /// <summary>
    /// dirs is called again on every measure and clean, so a profile or cache folder that appears
    /// after GetTargets is still picked up. pattern limits which files count, e.g.
    /// "thumbcache_*.db" in the Explorer folder.
    /// </summary>
    static CleanTarget Folders(string category, string title, string description, Func<IEnumerable<string?>> dirs, string pattern = "*") => new()
    {
        Category = category, Title = title, Description = description, Selected = true,
        SizeFunc = () => SizeOf(dirs(), pattern),
        CleanFunc = () => Empty(dirs(), pattern)
    };

    /// <summary>Dossier système connu, ou null s'il n'existe pas sur ce poste.</summary>
    static string? Known(Environment.SpecialFolder f)
    {
        // GetFolderPath returns an empty string for a folder that does not exist on this machine,
        // and that becomes null here.
        var p = Environment.GetFolderPath(f);
        return string.IsNullOrEmpty(p) ? null : p;
    }

    /// <summary>
    /// Example: Sub(@"C:\Windows", "Temp") gives C:\Windows\Temp, while Sub(null, "Temp") gives
    /// null.
    /// </summary>
    static string? Sub(string? root, params string[] parts) => root == null ? null : Path.Combine(new[] { root }.Concat(parts).ToArray());

    // Ne descend jamais dans une jonction ou un lien symbolique.
    static readonly EnumerationOptions Walk = new()
    {
        RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint
    };

    /// <summary>Seuls les chemins absolus existants sont pris, dédoublonnés.</summary>
    static IEnumerable<string> Existing(IEnumerable<string?> dirs) =>
        dirs.Where(d => !string.IsNullOrEmpty(d) && Path.IsPathFullyQualified(d) && Directory.Exists(d))
            .Select(d => Path.TrimEndingDirectorySeparator(d!)).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Adds up file lengths under each existing folder, recursing through Walk. A file that
    /// vanishes or cannot be read adds nothing, and a failing folder is skipped. Missing folders
    /// give 0.
    /// </summary>
    static long SizeOf(IEnumerable<string?> dirs, string pattern = "*")
    {
        long total = 0;
        foreach (var d in Existing(dirs))
        {
            try
            {
                // Walk skips reparse points and inaccessible entries, so sizes behind junctions
                // are never added.
                foreach (var f in new DirectoryInfo(d).EnumerateFiles(pattern, Walk))
                    try { total += f.Length; } catch { }
            }
            catch { }
        }
        return total;
    }

    /// <summary>Supprime les fichiers puis les sous-dossiers vidés ; le dossier lui-même est gardé.</summary>
    static void Empty(IEnumerable<string?> dirs, string pattern = "*")
    {
        foreach (var d in Existing(dirs).ToList())
        {
            try
            {
                // ToList takes a snapshot before deleting, so the enumeration never runs over a
                // changing directory.
                foreach (var f in new DirectoryInfo(d).EnumerateFiles(pattern, Walk).ToList())
                {
                    // Resetting the attributes clears read-only, which would otherwise make Delete
                    // fail.
                    try { f.Attributes = FileAttributes.Normal; f.Delete(); } catch { } // verrouillé : ignoré
                }
                // With a narrow pattern, other files remain, so subfolders are kept and only the
                // matching files go.
                if (pattern != "*") continue;
                // Les plus profonds d'abord : un parent n'est vide qu'une fois ses enfants supprimés.
                foreach (var sub in Directory.EnumerateDirectories(d, "*", Walk).OrderByDescending(s => s.Length).ToList())
                {
                    // Directory.Delete without recursion fails on a folder that still holds a
                    // locked file, and that folder is kept.
                    try { Directory.Delete(sub); } catch { }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Lazy iterator, run again on each call. It yields candidate paths whether or not they exist,
    /// and Existing filters them afterwards.
    /// </summary>
    static IEnumerable<string?> BrowserCaches(string? local)
    {
        // Navigateurs Chromium : un dossier par profil (Default, Profile 1…).
        foreach (var userData in new[] { Sub(local, "Google", "Chrome", "User Data"), Sub(local, "Microsoft", "Edge", "User Data"),
                                         Sub(local, "BraveSoftware", "Brave-Browser", "User Data") })
        {
            // Every subfolder of User Data is treated as a possible profile; those with no Cache
            // folder are dropped by Existing.
            foreach (var prof in SubDirs(userData))
            {
                yield return Path.Combine(prof, "Cache");
                yield return Path.Combine(prof, "Code Cache");
                yield return Path.Combine(prof, "GPUCache");
            }
        }
        foreach (var prof in SubDirs(Sub(local, "Mozilla", "Firefox", "Profiles")))
            yield return Path.Combine(prof, "cache2");
    }

    /// <summary>
    /// SteamPath is read from the user's registry with forward slashes turned into backslashes.
    /// Without the key, steam stays null and only the htmlcache entry can remain.
    /// </summary>
    static IEnumerable<string?> SteamCaches(string? local)
    {
        string? steam = null;
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            steam = (k?.GetValue("SteamPath") as string)?.Replace('/', '\\');
        }
        catch { }
        return new[] { Sub(steam, "appcache", "httpcache"), Sub(steam, "steamapps", "shadercache"), Sub(local, "Steam", "htmlcache") };
    }

    static IEnumerable<string?> EpicCaches(string? local)
    {
        // webcache, webcache_4147, webcache_4430… selon la version du launcher
        var saved = Sub(local, "EpicGamesLauncher", "Saved");
        // Matching is by prefix, case-insensitive: webcache, webcache_4147 and WebCache_4430 all
        // qualify.
        foreach (var d in SubDirs(saved))
            if (Path.GetFileName(d).StartsWith("webcache", StringComparison.OrdinalIgnoreCase)) yield return d;
        yield return Sub(local, "FortniteGame", "Saved", "Logs");
        yield return Sub(local, "FortniteGame", "Saved", "Crashes");
    }

    /// <summary>
    /// Returns an empty array for null, missing or unreadable folders, so callers can loop without
    /// checks.
    /// </summary>
    static IEnumerable<string> SubDirs(string? dir)
    {
        try { return dir != null && Directory.Exists(dir) ? Directory.GetDirectories(dir) : Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
    }

    // ---------- Corbeille (shell32) ----------

    [StructLayout(LayoutKind.Sequential)]
    struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }

    /// <summary>
    /// A null root path queries the Recycle Bins of all drives together.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint dwFlags);

    /// <summary>
    /// Combined in EmptyRecycleBin so the bin empties with no dialog, progress window or sound.
    /// </summary>
    const uint SHERB_NOCONFIRMATION = 0x1, SHERB_NOPROGRESSUI = 0x2, SHERB_NOSOUND = 0x4;

    static long RecycleBinSize()
    {
        try
        {
            // cbSize must hold the structure size before the call, or the query is rejected.
            var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
            // Any result other than S_OK (0) is reported as an empty bin.
            return SHQueryRecycleBin(null, ref info) == 0 ? info.i64Size : 0;
        }
        catch { return 0; }
    }

    static void EmptyRecycleBin()
    {
        // IntPtr.Zero means no owner window, and the null root empties every drive's Recycle Bin.
        try { SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND); }
        catch { }
    }
}
