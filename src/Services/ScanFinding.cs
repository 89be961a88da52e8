using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Win32;

namespace LansaNex.Services;

/// <summary>
/// Public fields with defaults, so a finding is never null in any of them; Severity starts as
/// "info".
/// </summary>
public class ScanFinding
{
    public string Severity = "info";
    public string Title = "";
    public string Detail = "";
    public string Path = "";
}

/// <summary>
/// Analyse Valvovel des zones sensibles : ce qui se lance au démarrage (clés Run, dossiers
/// Démarrage) et les exécutables ou scripts déposés dans les dossiers temporaires. Lecture seule :
/// rien n'est modifié, chaque constat renvoie vers Defender ou l'onglet Démarrage.
/// </summary>
public static class ValvovelScanService
{
    static readonly HashSet<string> ScriptExt = new(StringComparer.OrdinalIgnoreCase)
        { ".vbs", ".vbe", ".js", ".jse", ".wsf", ".ps1", ".bat", ".cmd", ".hta" };
    static readonly HashSet<string> ExeExt = new(StringComparer.OrdinalIgnoreCase) { ".exe", ".scr", ".com", ".pif" };
    // Extensions de documents qu'un exécutable imite (« facture.pdf.exe »).
    static readonly HashSet<string> DocExt = new(StringComparer.OrdinalIgnoreCase)
        { ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".txt", ".jpg", ".jpeg", ".png", ".mp4", ".mp3", ".zip", ".rar" };
    // Hôtes qui exécutent une commande ou un script passé en argument, et ceux qui chargent une DLL.
    static readonly HashSet<string> ScriptHosts = new(StringComparer.OrdinalIgnoreCase)
        { "wscript", "cscript", "mshta", "powershell", "pwsh", "cmd" };
    static readonly HashSet<string> DllHosts = new(StringComparer.OrdinalIgnoreCase) { "rundll32", "regsvr32" };

    const int MaxTempFindings = 20;

    /// <summary>Ne lève jamais : une zone illisible est simplement ignorée. Tri : danger, warn, info.</summary>
    public static Task<List<ScanFinding>> ScanAsync() => Task.Run(() =>
    {
        var list = new List<ScanFinding>();
        try { ScanStartup(list); } catch { }
        try { ScanTemp(list); } catch { }
        return list.OrderBy(f => f.Severity == "danger" ? 0 : f.Severity == "warn" ? 1 : 2).ToList();
    });

    // ---------- démarrage ----------

    static void ScanStartup(List<ScanFinding> list)
    {
        List<StartupEntry> entries;
        try { entries = StartupService.GetEntries(); } catch { return; }   // registre absent (hors Windows)
        var shortcuts = ResolveShortcuts(entries.Where(e => e.Enabled && e.Source == "StartupFolder"
            && e.Location.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)).Select(e => e.Location).ToList());

        foreach (var e in entries.Where(e => e.Enabled))
        {
            string source = e.Source == "Registry" ? e.SourceLabel : "Dossier Démarrage • " + e.SourceLabel;
            string ext = Path.GetExtension(e.Location);
            string cmd;
            if (e.Source == "Registry") cmd = e.Command;
            else if (ext.Equals(".lnk", StringComparison.OrdinalIgnoreCase))
            {
                if (!shortcuts.TryGetValue(e.Location, out var target) || string.IsNullOrWhiteSpace(target)) continue;
                cmd = target;
            }
            else if (ScriptExt.Contains(ext) || ExeExt.Contains(ext)) cmd = "\"" + e.Location + "\"";
            else continue;   // desktop.ini, raccourcis Internet…
            if (Evaluate(e.Name, source, cmd) is { } f) list.Add(f);
        }
    }

    /// <summary>Constat pour une commande lancée au démarrage, ou null si rien à signaler.</summary>
    static ScanFinding? Evaluate(string name, string source, string cmd)
    {
        var (file, args) = SplitCommand(cmd);
        bool scriptHost = ScriptHosts.Contains(Path.GetFileNameWithoutExtension(file));
        if (scriptHost || DllHosts.Contains(Path.GetFileNameWithoutExtension(file)))
        {
            // Commande encodée ou téléchargée : l'astuce classique pour cacher ce qui s'exécute.
            if (Regex.IsMatch(args, @"(^|\s)[-/]e(nc|ncodedcommand)?\s", RegexOptions.IgnoreCase) || args.Contains("http", StringComparison.OrdinalIgnoreCase))
                return new ScanFinding { Severity = "danger", Title = "Commande cachée au démarrage : " + name,
                    Detail = source + " — " + Path.GetFileName(file) + " lance une commande encodée ou téléchargée depuis Internet, une technique courante des logiciels malveillants.",
                    Path = PayloadOf(args) ?? "" };
            // Le fichier réellement lancé est celui passé à l'hôte ; sans fichier, c'est une commande en ligne.
            var payload = PayloadOf(args);
            if (payload == null) return scriptHost ? Script(name, source, cmd, "") : null;
            file = payload;
        }
        if (!Path.IsPathRooted(file)) return null;   // nom seul (ex. ctfmon.exe) : résolu par Windows

        if (!File.Exists(file))
            return new ScanFinding { Severity = "info", Title = "Entrée de démarrage orpheline : " + name,
                Detail = source + " — le fichier « " + file + " » n'existe plus. Vous pouvez désactiver cette entrée dans l'onglet Démarrage." };
        if (InTemp(file))
            return new ScanFinding { Severity = "danger", Title = "Lancé au démarrage depuis un dossier temporaire : " + name,
                Detail = source + " — " + file + ". Un programme légitime ne s'exécute pas depuis les fichiers temporaires.", Path = file };
        if (DoubleExtension(file))
            return new ScanFinding { Severity = "danger", Title = "Extension trompeuse au démarrage : " + name,
                Detail = source + " — " + file + " se fait passer pour un document mais c'est un programme.", Path = file };
        if (scriptHost || ScriptExt.Contains(Path.GetExtension(file))) return Script(name, source, cmd, file);
        if (UserWritable(file) && !IsSigned(file))
            return new ScanFinding { Severity = "warn", Title = "Programme non signé au démarrage : " + name,
                Detail = source + " — " + file + " est installé hors de Program Files et sans signature numérique de l'éditeur.", Path = file };
        return null;
    }

    static ScanFinding Script(string name, string source, string cmd, string file) => new()
    {
        Severity = "warn", Title = "Script lancé au démarrage : " + name,
        Detail = source + " — " + cmd.Trim() + ". Vérifiez que vous savez d'où il vient.", Path = file
    };

    /// <summary>Sépare le programme de ses arguments : guillemets, hôte de script, sinon jusqu'à la première extension connue.</summary>
    static (string file, string args) SplitCommand(string cmd)
    {
        cmd = Environment.ExpandEnvironmentVariables(cmd ?? "").Trim();
        if (cmd.StartsWith('"'))
        {
            int end = cmd.IndexOf('"', 1);
            if (end > 0) return (cmd[1..end], cmd[(end + 1)..].Trim());
        }
        int sp = cmd.IndexOf(' ');
        var first = sp < 0 ? cmd : cmd[..sp];
        var stem = Path.GetFileNameWithoutExtension(first);
        if (ScriptHosts.Contains(stem) || DllHosts.Contains(stem)) return (first, sp < 0 ? "" : cmd[(sp + 1)..].Trim());
        var m = Regex.Match(cmd, @"^(.+?\.(exe|com|scr|pif|bat|cmd|vbs|vbe|js|jse|wsf|ps1|hta))(\s|,|$)", RegexOptions.IgnoreCase);
        if (m.Success) return (m.Groups[1].Value, cmd[m.Groups[1].Length..].Trim());
        return (first, sp < 0 ? "" : cmd[(sp + 1)..].Trim());
    }

    /// <summary>Premier fichier exécutable ou script nommé dans les arguments d'un hôte.</summary>
    static string? PayloadOf(string args)
    {
        var m = Regex.Match(Environment.ExpandEnvironmentVariables(args),
            @"""([^""]+\.(exe|scr|dll|bat|cmd|vbs|vbe|js|jse|wsf|ps1|hta))""|([^\s"",]+\.(exe|scr|dll|bat|cmd|vbs|vbe|js|jse|wsf|ps1|hta))\b", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        var p = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[3].Value;
        return Path.IsPathRooted(p) ? p : null;
    }

    /// <summary>Cible de chaque raccourci (.lnk) via WScript.Shell ; dictionnaire vide si PowerShell échoue.</summary>
    static Dictionary<string, string> ResolveShortcuts(List<string> links)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (links.Count == 0) return map;
        var ps = "$ProgressPreference='SilentlyContinue';$w=New-Object -ComObject WScript.Shell;@(" +
                 string.Join(",", links.Select(l => "'" + l.Replace("'", "''") + "'")) +
                 ") | ForEach-Object { $s=$w.CreateShortcut($_); [pscustomobject]@{Path=$_;Target=$s.TargetPath;Args=$s.Arguments} } | ConvertTo-Json -Compress";
        var b64 = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(ps));
        var (_, outp) = Helpers.ProcessRunner.Run("powershell", "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + b64, 30000);
        try
        {
            using var doc = JsonDocument.Parse(outp);
            // ConvertTo-Json rend un objet seul (pas un tableau) quand il n'y a qu'un raccourci.
            var items = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToList() : new List<JsonElement> { doc.RootElement };
            foreach (var it in items)
            {
                var target = it.GetProperty("Target").GetString() ?? "";
                var args = it.TryGetProperty("Args", out var a) ? a.GetString() ?? "" : "";
                if (target.Length > 0) map[it.GetProperty("Path").GetString() ?? ""] = "\"" + target + "\" " + args;
            }
        }
        catch { }
        return map;
    }

    // ---------- fichiers temporaires ----------

    static IEnumerable<string> TempRoots()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in new[]
        {
            Path.GetTempPath(),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp"),
        })
        {
            if (string.IsNullOrEmpty(d) || !Path.IsPathRooted(d)) continue;
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(d));
            if (Directory.Exists(full) && seen.Add(full)) yield return full;
        }
    }

    /// <summary>
    /// Dans un dossier temporaire : une fausse extension est dangereuse partout ; un script ou un
    /// exécutable non signé posé directement à la racine est à vérifier. Les sous-dossiers
    /// (installateurs décompressés) ne sont signalés que pour les fausses extensions.
    /// </summary>
    static void ScanTemp(List<ScanFinding> list)
    {
        int found = 0, more = 0;
        foreach (var root in TempRoots())
        {
            int budget = 20000;
            foreach (var (file, depth) in Files(root, 0, 2, () => budget-- > 0))
            {
                string ext = Path.GetExtension(file);
                bool script = ScriptExt.Contains(ext);
                if (!script && !ExeExt.Contains(ext)) continue;
                ScanFinding? f = null;
                if (DoubleExtension(file))
                    f = new ScanFinding { Severity = "danger", Title = "Extension trompeuse : " + Path.GetFileName(file),
                        Detail = "Fichier temporaire qui se fait passer pour un document mais c'est un programme. Ne l'ouvrez pas.", Path = file };
                else if (depth == 0 && script)
                    f = new ScanFinding { Severity = "warn", Title = "Script dans les fichiers temporaires : " + Path.GetFileName(file),
                        Detail = file + " — un script laissé à la racine des fichiers temporaires peut être relancé à votre insu.", Path = file };
                else if (depth == 0 && !IsSigned(file))
                    f = new ScanFinding { Severity = "warn", Title = "Exécutable non signé dans les fichiers temporaires : " + Path.GetFileName(file),
                        Detail = file + " — sans signature d'éditeur ; supprimez-le si vous ne l'avez pas téléchargé vous-même.", Path = file };
                if (f == null) continue;
                if (found < MaxTempFindings) { list.Add(f); found++; } else more++;
            }
        }
        if (more > 0)
            list.Add(new ScanFinding { Severity = "info", Title = more + " autre(s) fichier(s) temporaire(s) du même type",
                Detail = "Un nettoyage des fichiers temporaires (onglet Nettoyage) les supprime tous." });
    }

    /// <summary>Fichiers jusqu'à maxDepth sous dir, sans suivre les jonctions ; s'arrête quand budget() est faux.</summary>
    static IEnumerable<(string, int)> Files(string dir, int depth, int maxDepth, Func<bool> budget)
    {
        string[] files = Array.Empty<string>(), dirs = Array.Empty<string>();
        try { files = Directory.GetFiles(dir); } catch { }
        foreach (var f in files) { if (!budget()) yield break; yield return (f, depth); }
        if (depth >= maxDepth) yield break;
        try { dirs = Directory.GetDirectories(dir); } catch { }
        foreach (var d in dirs)
        {
            try { if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue; } catch { continue; }
            foreach (var x in Files(d, depth + 1, maxDepth, budget)) yield return x;
        }
    }

    // ---------- règles ----------

    static bool InTemp(string file) => TempRoots().Any(r => IsUnder(file, r));

    /// <summary>Dossiers où un programme s'installe sans droits administrateur (profil, Public, ProgramData).</summary>
    static bool UserWritable(string file) => new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        Environment.GetEnvironmentVariable("PUBLIC"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
    }.Any(r => !string.IsNullOrEmpty(r) && IsUnder(file, r));

    static bool IsUnder(string file, string dir)
    {
        try
        {
            var d = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(file).StartsWith(d, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>« facture.pdf.exe » : une extension de document suivie d'une extension exécutable.</summary>
    static bool DoubleExtension(string file)
    {
        var name = Path.GetFileName(file);
        var last = Path.GetExtension(name);
        return (ExeExt.Contains(last) || ScriptExt.Contains(last)) && DocExt.Contains(Path.GetExtension(Path.GetFileNameWithoutExtension(name)));
    }

    /// <summary>Signature Authenticode présente dans le fichier (non vérifiée jusqu'à la racine) ; false si absente ou illisible.</summary>
    static bool IsSigned(string file)
    {
        try
        {
            // Seul appel .NET qui lit la signature Authenticode d'un exécutable (Windows uniquement).
#pragma warning disable SYSLIB0057
            using var cert = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(file);
#pragma warning restore SYSLIB0057
            return true;
        }
        catch { return false; }
    }
}
