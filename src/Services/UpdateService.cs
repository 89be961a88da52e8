using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace LansaNex.Services;

/// <summary>Résultat d'une vérification de mise à jour (GET /api/update).</summary>
public class UpdateInfo
{
    public bool Available { get; set; }
    public bool Mandatory { get; set; }
    public string? Latest { get; set; }
    public string Url { get; set; } = "";
    public string? Notes { get; set; }
    public string? Sha256 { get; set; }
}

/// <summary>Mise à jour automatique : le serveur annonce la dernière version ; l'installateur .exe est
/// téléchargé dans %LocalAppData%\LansaNex\updates, vérifié (SHA-256) puis lancé en mode silencieux.
/// Ne lève jamais d'exception vers l'appelant.</summary>
public static class UpdateService
{
    /// <summary>Installateur (Inno Setup) : sans fenêtre ni question, sans redémarrage de Windows.</summary>
    private const string SilentArgs = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";

    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LansaNex", "updates");

    /// <summary>Dernier installateur téléchargé et vérifié (pour les secours de la mise à jour obligatoire).</summary>
    private static string? _installer;

    /// <summary>Raison du dernier échec de DownloadAndInstallAsync.</summary>
    public static string? LastError { get; private set; }

    /// <summary>Dernière version annoncée par le serveur ; Available seulement si elle dépasse la version installée.
    /// Serveur injoignable : pas de mise à jour.</summary>
    public static async Task<UpdateInfo> CheckAsync()
    {
        try
        {
            using var http = AuthService.CreateClient();
            using var doc = JsonDocument.Parse(await http.GetStringAsync("/api/update"));
            var root = doc.RootElement;
            string? Str(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var latest = Str("version");
            return new UpdateInfo
            {
                Latest = latest,
                Available = IsNewer(latest, AppVersion.Current),
                Url = Str("url") ?? "",
                Sha256 = Str("sha256"),
                Notes = Str("notes"),
                Mandatory = root.TryGetProperty("mandatory", out var m) && m.ValueKind == JsonValueKind.True,
            };
        }
        catch { return new UpdateInfo(); }
    }

    /// <summary>Comparaison numérique (1.10.0 &gt; 1.9.2 ; 1.4 = 1.4.0.0) ; une version illisible n'est jamais plus récente.</summary>
    private static bool IsNewer(string? latest, string current)
    {
        static Version? Parse(string? s) => Version.TryParse(s?.Trim().TrimStart('v', 'V'), out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0)) : null;
        var l = Parse(latest);
        var c = Parse(current);
        return l != null && c != null && l > c;
    }

    /// <summary>Télécharge l'installateur (progression 0..1), refuse un fichier dont le SHA-256 diffère de
    /// celui annoncé, puis le lance en mode silencieux. Faux en cas d'échec, avec la raison dans LastError.</summary>
    public static async Task<bool> DownloadAndInstallAsync(string url, IProgress<double> progress, string? sha256)
    {
        LastError = null;
        _installer = null;
        string? path = null;
        try
        {
            using var http = AuthService.CreateClient();
            http.Timeout = TimeSpan.FromMinutes(30);   // gros fichier, connexion lente
            var uri = new Uri(http.BaseAddress!, url.Trim());
            var name = Path.GetFileName(uri.LocalPath);
            Directory.CreateDirectory(Folder);
            path = Path.Combine(Folder, string.IsNullOrWhiteSpace(name) ? "LansaNex-Setup.exe" : name);

            using var resp = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode)
            {
                LastError = $"téléchargement refusé par le serveur (HTTP {(int)resp.StatusCode})";
                return false;
            }
            long total = resp.Content.Headers.ContentLength ?? -1;
            string hash;
            using (var src = await resp.Content.ReadAsStreamAsync())
            using (var dst = File.Create(path))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[81920];
                long read = 0;
                int n;
                while ((n = await src.ReadAsync(buffer)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, n));
                    sha.AppendData(buffer, 0, n);
                    read += n;
                    if (total > 0) progress?.Report(Math.Min(1.0, (double)read / total));
                }
                hash = Convert.ToHexString(sha.GetHashAndReset());
            }

            // Fichier altéré ou incomplet : supprimé, jamais lancé.
            if (!string.IsNullOrWhiteSpace(sha256) && !hash.Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                LastError = "fichier téléchargé corrompu (empreinte SHA-256 différente de celle annoncée)";
                return false;
            }
            _installer = path;
            progress?.Report(1.0);

            try
            {
                Process.Start(new ProcessStartInfo(path, SilentArgs) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LastError = "Windows a refusé de lancer l'installateur (" + ex.Message + ")";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            LastError = "téléchargement impossible (" + ex.Message + ")";
            try { if (path != null) File.Delete(path); } catch { }   // fichier partiel
            return false;
        }
    }

    /// <summary>Secours : lance l'installateur téléchargé avec ses fenêtres habituelles.</summary>
    public static bool LaunchInstallerVisible()
    {
        try
        {
            if (_installer == null || !File.Exists(_installer)) return false;
            Process.Start(new ProcessStartInfo(_installer) { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    /// <summary>Secours : ouvre l'Explorateur sur l'installateur téléchargé.</summary>
    public static bool OpenInstallerFolder()
    {
        try
        {
            if (_installer == null || !File.Exists(_installer)) return false;
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _installer + "\"") { UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    /// <summary>Ouvre le lien de téléchargement dans le navigateur ; sans lien, le site du serveur.</summary>
    public static void OpenDownloadPage(string url)
    {
        try
        {
            var target = string.IsNullOrWhiteSpace(url) ? Session.ServerUrl : url.Trim();
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch { }
    }
}
