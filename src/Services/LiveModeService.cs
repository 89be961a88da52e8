using System.Diagnostics;

namespace LansaNex.Services;

/// <summary>
/// Mode Live (page Stream) : prépare le PC pour un direct — session de jeu (plan Hautes
/// performances, Mode Jeu, notifications coupées, restaurable depuis Boost FPS), OBS en priorité
/// supérieure, puis un bilan de la configuration OBS.
/// </summary>
public static class LiveModeService
{
    /// <summary>Renvoie le compte rendu, une ligne par point.</summary>
    public static async Task<string> ActivateAsync(IProgress<string> progress)
    {
        var log = new List<string> { await GameModeService.StartAsync(false, progress), "Pour tout remettre : Boost FPS › Mode jeu › Restaurer." };

        progress.Report("Priorité d'OBS…");
        int raised = await Task.Run(() =>
        {
            int n = 0;
            foreach (var name in new[] { "obs64", "obs32", "obs" })
                foreach (var p in Process.GetProcessesByName(name))
                {
                    try { p.PriorityClass = ProcessPriorityClass.AboveNormal; n++; } catch { }
                    finally { p.Dispose(); }
                }
            return n;
        });
        if (raised > 0) log.Add("✓ OBS passé en priorité « Supérieure à la normale ».");

        progress.Report("Analyse de la configuration OBS…");
        log.AddRange(Advice(await Task.Run(ObsAnalyzerService.Collect)));
        return string.Join("\n", log);
    }

    /// <summary>Conseils tirés de la config et du dernier journal d'OBS.</summary>
    private static IEnumerable<string> Advice(Dictionary<string, string> obs)
    {
        if (obs.Count == 0) { yield return "OBS Studio non détecté : installe-le (ou lance-le) pour analyser ta config de stream."; yield break; }
        if (obs.TryGetValue("Encodeur", out var enc))
            yield return enc.Contains("x264")
                ? "⚠ Encodeur " + enc + " : choisis NVENC, AMF ou QuickSync pour libérer le processeur en jeu."
                : "✓ Encodeur " + enc + ".";
        if (obs.TryGetValue("Bitrate_kbps", out var b) && int.TryParse(b, out int kbps))
            yield return kbps > 6000
                ? $"⚠ Bitrate {kbps} kb/s : Twitch plafonne à 6000 kb/s, baisse-le pour éviter les coupures."
                : $"✓ Bitrate {kbps} kb/s.";
        if (obs.TryGetValue("Resolution_Sortie", out var res))
            yield return "Sortie : " + res + (obs.TryGetValue("FPS", out var fps) ? " à " + fps + " i/s." : ".");
        if (obs.TryGetValue("Frames_Perdues_Reseau", out var net))
            yield return "⚠ Images perdues (réseau) au dernier live : " + net + " — baisse le bitrate ou passe en Ethernet.";
        if (obs.TryGetValue("Frames_Sautees_Encodeur", out var lag))
            yield return "⚠ Images sautées à l'encodage : " + lag + " — encodeur matériel ou préréglage plus rapide.";
    }
}
