/*
 * Records exceptions in a local text log under the user's application-data folder and posts them
 * to the API's crash endpoint in the background. Write appends a timestamped entry under a shared
 * lock, then hands the exception to Report. Report drops repeats by message and source, using a
 * process-wide set guarded by the same lock, and starts an HTTP post that nobody awaits. Failures
 * in both stages are swallowed, so Write never throws to its caller.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace LansaNex.Services;

/// <summary>Journal local des erreurs + remontée automatique à l'API (alimente le panneau Erreurs de l'admin).</summary>
public static class CrashLog
{
    /// <summary>
    /// The path is fixed for the life of the process; Write creates its folder on every call
    /// because the folder may not exist yet.
    /// </summary>
    public static string LogPath { get; } = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "LansaNex", "logs", "crash.log");
    /// <summary>
    /// Serialises both the file appends and every read or write of _sent across threads.
    /// </summary>
    static readonly object _lock = new();
    /// <summary>
    /// Keys have the form "Type : message|source"; the set lasts for the whole process.
    /// </summary>
    static readonly HashSet<string> _sent = new(); // anti-spam : une erreur identique n'est envoyée qu'une fois par session

    /// <summary>Enregistre une exception : journal local + envoi cloud.</summary>
    public static void Write(string source, System.Exception? ex)
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(LogPath);
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            lock (_lock)
            {
                // Once the log passes about 1 MB it is deleted and started again rather than
                // rotated; a failed delete is ignored and the append still runs.
                try { if (System.IO.File.Exists(LogPath) && new System.IO.FileInfo(LogPath).Length > 1_000_000) System.IO.File.Delete(LogPath); } catch { }
                var line = $"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}] ({source}) v{Native.AppInfo.Version}\r\n";
                var body = ex != null ? ex.ToString() : "exception inconnue";
                System.IO.File.AppendAllText(LogPath, line + body + "\r\n\r\n");
            }
        }
        catch { }
        // Runs after the file step, so an exception still reaches the API when the local write
        // fails.
        try { Report(source, ex); } catch { }
    }

    /// <summary>Envoi en arrière-plan, dédupliqué, best-effort (un échec réseau est ignoré).</summary>
    static void Report(string source, System.Exception? ex)
    {
        // A null exception is written to the local log but never sent.
        if (ex == null) return;
        var type = ex.GetType().Name;
        var msg = (type + " : " + ex.Message).Trim();
        var key = msg + "|" + source;
        lock (_lock)
        {
            if (_sent.Contains(key)) return;
            // The count is checked before the add, so at most 21 distinct keys are sent per
            // process; once 21 are stored, the count is over 20 and later reports are dropped.
            if (_sent.Count > 20) return; // plafond par session pour limiter le bruit
            _sent.Add(key);
        }
        // The task is not awaited, so Write returns at once; the closure captures ex to build the
        // detail field later.
        Task.Run(async () =>
        {
            try
            {
                using var http = AuthService.CreateClient();
                http.Timeout = System.TimeSpan.FromSeconds(10);
                // A bearer token is attached only when a session token exists; otherwise the
                // report goes out without authorization.
                if (!string.IsNullOrEmpty(Session.Token))
                    http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Session.Token);
                await http.PostAsJsonAsync("/api/crash", new
                {
                    version = Native.AppInfo.Version,
                    source = source,
                    message = msg,
                    detail = ex.ToString(),
                    device = System.Environment.OSVersion.VersionString + " · " + (System.Environment.Is64BitOperatingSystem ? "x64" : "x86")
                });
            }
            catch { /* pas de réseau */ }
        });
    }
}
