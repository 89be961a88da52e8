/*
 * Finds installed catalogue games and works out how to start them. Installs gathers candidate
 * folders from Steam manifests, Epic manifests, uninstall registry entries and fixed folders,
 * dropping duplicates. DetectAll searches those folders for executables named in the catalogue and
 * records each hit, with its launcher URL, in the shared _found cache. Resolve reads that cache,
 * runs a one-game detection when the entry is missing or its file is gone, and picks a launcher
 * URL, the Riot client or the executable. Launch and LaunchRaw then start the result through the
 * shell.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LansaNex.Services;

/// <summary>Ce qui lance un jeu : une URL de lanceur (Steam, Epic, Riot) ou son exécutable.</summary>
public class LaunchTarget
{
    /// <summary>
    /// Ok stays false by default, and Resolve then sets Error instead. When IsUrl is true, File
    /// holds a launcher URL rather than a file path.
    /// </summary>
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public string File { get; init; } = "";
    public string Args { get; init; } = "";
    public bool IsUrl { get; init; }
}

/// <summary>
/// Jeux installés (bibliothèques Steam, manifestes Epic, entrées de désinstallation, dossiers de
/// jeux courants) et lancement par leur lanceur ou leur exécutable.
/// </summary>
public static class GameLauncherService
{
    /// <summary>Un dossier d'installation et, s'il est connu, l'URL du lanceur qui le démarre.</summary>
    private record Install(string Folder, string? LaunchUrl);

    /// <summary>
    /// Executable found by DetectAll, plus the launcher URL of the install folder it was found in.
    /// </summary>
    private record Found(string Exe, string? LaunchUrl);

    /// <summary>Dernière détection (id → trouvaille), réutilisée par Resolve.</summary>
    private static readonly Dictionary<string, Found> _found = new();

    /// <summary>
    /// Recursion stops seven levels below an install folder, and folders that deny access are
    /// skipped instead of aborting the enumeration.
    /// </summary>
    private static readonly EnumerationOptions Deep = new() { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 7 };

    /// <summary>Id du jeu → chemin de son exécutable, pour les jeux du catalogue installés.</summary>
    public static Dictionary<string, string> DetectAll(List<GameProfile> catalog)
    {
        // The index is keyed by executable file name, ignoring case. It holds a list because
        // several games may share one executable name, and PathNamesGame then tells them apart.
        var result = new Dictionary<string, string>();
        var byExe = new Dictionary<string, List<GameProfile>>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in catalog)
            foreach (var exe in g.ExeNames)
            {
                if (!byExe.TryGetValue(exe, out var l)) byExe[exe] = l = new List<GameProfile>();
                l.Add(g);
            }

        foreach (var inst in Installs(catalog))
        {
            // Stops early once every catalogue game has a path. With the one-game list from
            // Resolve, this ends the search after the first hit.
            if (result.Count == catalog.Count) break;
            IEnumerable<string> files;
            // Enumeration is lazy, so errors can also appear while iterating. The second try
            // abandons the rest of that folder and moves on to the next one.
            try { files = Directory.EnumerateFiles(inst.Folder, "*.exe", Deep); } catch { continue; }
            try
            {
                foreach (var f in files)
                {
                    if (!byExe.TryGetValue(Path.GetFileName(f), out var games)) continue;
                    foreach (var g in games)
                    {
                        // The first match for a game wins. Folders come in Installs order (Steam,
                        // Epic, uninstall entries, fixed folders), so earlier sources take
                        // priority.
                        if (result.ContainsKey(g.Id) || !PathNamesGame(f, g)) continue;
                        result[g.Id] = f;
                        // _found is never cleared, so entries from earlier detections stay
                        // available to Resolve.
                        lock (_found) _found[g.Id] = new Found(f, inst.LaunchUrl);
                    }
                }
            }
            catch { }
        }
        return result;
    }

    /// <summary>Comment lancer le jeu : par son lanceur si on le connaît, sinon par son exécutable.</summary>
    public static LaunchTarget Resolve(GameProfile game)
    {
        Found? f;
        lock (_found) _found.TryGetValue(game.Id, out f);
        // A missing entry, or one whose executable no longer exists, triggers a detection for this
        // game alone.
        if (f == null || !System.IO.File.Exists(f.Exe))
        {
            DetectAll(new List<GameProfile> { game });
            lock (_found) _found.TryGetValue(game.Id, out f);
        }
        // Error is returned only when no entry was ever recorded for this id.
        if (f == null) return new LaunchTarget { Error = game.Name + " est introuvable sur ce PC — ajoute-le avec « + Ajouter un jeu »." };
        if (f.LaunchUrl != null) return new LaunchTarget { Ok = true, File = f.LaunchUrl, IsUrl = true };
        // When the Riot client cannot be located, the game falls through to its own executable.
        if (RiotProducts.TryGetValue(game.Id, out var product) && RiotClient() is string riot)
            return new LaunchTarget { Ok = true, File = riot, Args = $"--launch-product={product} --launch-patchline=live" };
        return new LaunchTarget { Ok = true, File = f.Exe };
    }

    /// <summary>
    /// A target that is not Ok returns false without starting anything.
    /// </summary>
    public static bool Launch(LaunchTarget target) => target.Ok && LaunchRaw(target.File, target.Args, target.IsUrl);

    /// <summary>Lance une URL (lanceur), un raccourci ou un exécutable. Renvoie false en cas d'échec.</summary>
    public static bool LaunchRaw(string path, string args, bool isUrl)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // A URL is handed to the shell, which opens it with its registered handler. True is
            // returned once the start call succeeds.
            if (isUrl) { using var u = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); return true; }
            if (!System.IO.File.Exists(path)) return false;
            // The working directory is the executable's folder, so relative paths resolve against
            // the game's own folder.
            using var p = Process.Start(new ProcessStartInfo(path, args ?? "")
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(path) ?? ""
            });
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Le chemin (ou nom) doit nommer le jeu (id ou premier mot du nom) : un javaw.exe quelconque
    /// n'est pas Minecraft.
    /// </summary>
    private static bool PathNamesGame(string path, GameProfile g)
    {
        // The word is the part of the name before the first space or '/', and it must be at least
        // three characters. For a name "Apex Legends", the word is "Apex", so a path containing
        // "apex" in any case matches. The id alone also matches.
        var word = new string(g.Name.TakeWhile(c => c != ' ' && c != '/').ToArray());
        return path.Contains(g.Id, StringComparison.OrdinalIgnoreCase)
            || (word.Length >= 3 && path.Contains(word, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Les jeux Riot ne démarrent que par le Riot Client (RiotClientServices.exe).</summary>
    private static readonly Dictionary<string, string> RiotProducts = new() { ["valorant"] = "valorant", ["lol"] = "league_of_legends" };

    /// <summary>
    /// Reads rc_default from the installs JSON in ProgramData and falls back to the default install
    /// path. Returns null when neither file exists.
    /// </summary>
    private static string? RiotClient()
    {
        try
        {
            var json = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Riot Games", "RiotClientInstalls.json");
            if (System.IO.File.Exists(json))
            {
                using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(json));
                if (doc.RootElement.TryGetProperty("rc_default", out var rc) && rc.GetString() is string p && System.IO.File.Exists(p)) return p;
            }
        }
        catch { }
        var def = @"C:\Riot Games\Riot Client\RiotClientServices.exe";
        return System.IO.File.Exists(def) ? def : null;
    }

    /// <summary>
    /// Folders are compared ignoring case and trailing backslashes, so the same folder from two
    /// sources is searched once. Folders that do not exist are dropped here.
    /// </summary>
    private static IEnumerable<Install> Installs(List<GameProfile> catalog)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var i in SteamInstalls().Concat(EpicInstalls()).Concat(UninstallEntries(catalog)).Concat(CommonFolders()))
            if (Directory.Exists(i.Folder) && seen.Add(i.Folder.TrimEnd('\\')))
                yield return i;
    }

    /// <summary>Bibliothèques de libraryfolders.vdf, puis installdir de chaque appmanifest.</summary>
    private static IEnumerable<Install> SteamInstalls()
    {
        // The outer catch keeps whatever was gathered before a failure.
        var list = new List<Install>();
        try
        {
            string? steam = null;
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                steam = (k?.GetValue("SteamPath") as string)?.Replace('/', '\\');
            if (string.IsNullOrEmpty(steam)) steam = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
            // The Steam folder itself is always a library, even when libraryfolders.vdf is absent.
            var libs = new List<string> { steam };
            var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            if (System.IO.File.Exists(vdf))
                foreach (Match m in Regex.Matches(System.IO.File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                    libs.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
            foreach (var lib in libs.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var apps = Path.Combine(lib, "steamapps");
                if (!Directory.Exists(apps)) continue;
                foreach (var acf in Directory.GetFiles(apps, "appmanifest_*.acf"))
                {
                    try
                    {
                        var txt = System.IO.File.ReadAllText(acf);
                        var id = Regex.Match(txt, "\"appid\"\\s+\"(\\d+)\"").Groups[1].Value;
                        var dir = Regex.Match(txt, "\"installdir\"\\s+\"([^\"]+)\"").Groups[1].Value;
                        if (id.Length > 0 && dir.Length > 0)
                            list.Add(new Install(Path.Combine(apps, "common", dir), "steam://rungameid/" + id));
                    }
                    catch { }
                }
            }
        }
        catch { }
        return list;
    }

    /// <summary>Manifestes *.item du lanceur Epic (ProgramData).</summary>
    private static IEnumerable<Install> EpicInstalls()
    {
        var list = new List<Install>();
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Epic", "EpicGamesLauncher", "Data", "Manifests");
            if (!Directory.Exists(dir)) return list;
            foreach (var item in Directory.GetFiles(dir, "*.item"))
            {
                try
                {
                    using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(item));
                    var r = doc.RootElement;
                    // S returns an empty string for a missing or non-string property, so the
                    // checks below only test lengths.
                    string S(string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
                    if (S("InstallLocation").Length == 0) continue;
                    // The launch URL joins namespace, catalogue item id and app name with "%3A",
                    // an encoded colon, each part escaped. Without an AppName, no URL is built and
                    // the game is started by its executable.
                    string? url = S("AppName").Length == 0 ? null
                        : $"com.epicgames.launcher://apps/{Uri.EscapeDataString(S("CatalogNamespace"))}%3A{Uri.EscapeDataString(S("CatalogItemId"))}%3A{Uri.EscapeDataString(S("AppName"))}?action=launch&silent=true";
                    list.Add(new Install(S("InstallLocation"), url));
                }
                catch { }
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// InstallLocation des programmes installés (HKLM 64/32 bits, HKCU) dont le nom évoque un jeu
    /// du catalogue : les autres dossiers ne sont pas parcourus.
    /// </summary>
    private static IEnumerable<Install> UninstallEntries(List<GameProfile> catalog)
    {
        var list = new List<Install>();
        const string path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        // Both 64-bit and 32-bit machine-wide views are read, plus the current user's entries.
        foreach (var (hive, view) in new[] { (RegistryHive.LocalMachine, RegistryView.Registry64), (RegistryHive.LocalMachine, RegistryView.Registry32), (RegistryHive.CurrentUser, RegistryView.Default) })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(path);
                if (root == null) continue;
                foreach (var name in root.GetSubKeyNames())
                {
                    try
                    {
                        using var k = root.OpenSubKey(name);
                        // The location is trimmed of spaces and quotes and must be longer than
                        // three characters, so a bare drive root such as "C:\" is rejected. The
                        // DisplayName must name a catalogue game under the same rule used for
                        // paths.
                        if (k?.GetValue("InstallLocation") is string loc && loc.Trim().Trim('"') is { Length: > 3 } dir
                            && k.GetValue("DisplayName") is string shown && catalog.Any(g => PathNamesGame(shown, g)))
                            list.Add(new Install(dir, null));
                    }
                    catch { }
                }
            }
            catch { }
        }
        return list;
    }

    /// <summary>
    /// Fixed folders are yielded without any existence check, because Installs drops the ones that
    /// are absent.
    /// </summary>
    private static IEnumerable<Install> CommonFolders()
    {
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        foreach (var d in new[]
        {
            @"C:\Riot Games", Path.Combine(pf, "Epic Games"), Path.Combine(pf, "Rockstar Games"), Path.Combine(pf86, "Overwatch"),
            Path.Combine(pf86, "Call of Duty"), Path.Combine(pf, "Call of Duty"), @"C:\XboxGames",
            Path.Combine(local, "Roblox", "Versions"), Path.Combine(roaming, ".minecraft")
        })
            yield return new Install(d, null);
    }
}
