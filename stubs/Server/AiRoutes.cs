// Stand-in for the backend's AI, not the real service (no language model): the diagnostic report and
// the chat answers are worked out by plain rules from what the app sends. The diagnostic reads the
// figures (RAM, drives, health checks, benchmark, OBS) and writes a Markdown report in the form
// AiView parses ([CRITIQUE]/[ALERTE]/[MINEUR]/[INFO] lines, "(Impact …)" lines, a last "ACTIONS:"
// line), a score and the actions; the chat answers with the context lines that match the question.
// Both need a signed-in Pro or Premium account, like the app's "Ai" page.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace LansaNex.Stubs;

public static class AiRoutes
{
    public record ChatBody(string? Question, string? Context);
    record Finding(string Severity, string Text, string? Action);

    static readonly string[] Severities = { "CRITIQUE", "ALERTE", "MINEUR", "INFO" };
    static readonly int[] Penalty = { 15, 8, 3, 0 };

    // Keys AiView turns into buttons, with the advice written for each.
    static readonly Dictionary<string, string> Advice = new()
    {
        ["Memory"] = "Libérez la RAM et fermez les programmes inutiles en arrière-plan.",
        ["Cleanup"] = "Nettoyez les fichiers temporaires et inutiles pour récupérer de l'espace disque.",
        ["Disk"] = "Analysez le disque pour repérer les dossiers les plus volumineux.",
        ["Startup"] = "Désactivez les programmes inutiles au démarrage de Windows.",
        ["Protection"] = "Réactivez la protection de Microsoft Defender et le pare-feu.",
        ["Network"] = "Stabilisez la connexion (DNS plus rapide, réglages TCP) ou baissez le débit d'OBS.",
        ["Optimize"] = "Appliquez l'optimisation pour alléger la charge du système.",
        ["Drivers"] = "Mettez à jour les pilotes, en particulier celui de la carte graphique.",
    };

    static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    static IResult? Gate(Store store, HttpRequest req)
    {
        var a = store.From(req);
        if (a == null) return Error(401, "Session expirée : reconnectez-vous.");
        return a.Tier is "Pro" or "Premium" ? null : Error(403, "Le diagnostic IA est réservé aux abonnés Pro.");
    }

    public static void MapAi(this WebApplication app, Store store)
    {
        app.MapPost("/api/ai/diagnostic", async (HttpRequest req) =>
        {
            if (Gate(store, req) is { } denied) return denied;
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject figures) return Error(400, "Données du diagnostic manquantes.");
            var (report, score, actions) = Diagnose(figures);
            return Results.Json(new { report, score, actions });
        });

        app.MapPost("/api/ai/chat", (HttpRequest req, ChatBody b) =>
        {
            if (Gate(store, req) is { } denied) return denied;
            if (string.IsNullOrWhiteSpace(b.Question)) return Error(400, "Question vide.");
            return Results.Json(new { answer = Answer(b.Question, b.Context ?? "") });
        });
    }

    static double Num(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;
    static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>First percentage in an OBS figure such as "120 (2.5%)" or "30/4000 (0.8%)".</summary>
    static double Pct(string s)
    {
        var m = System.Text.RegularExpressions.Regex.Match(s, @"\(([\d.,]+)%\)");
        return m.Success && double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : 0;
    }

    static (string Report, int Score, List<string> Actions) Diagnose(JsonObject f)
    {
        var ci = CultureInfo.GetCultureInfo("fr-FR");
        var found = new List<Finding>();

        double total = Num(f["ramTotalGb"]), used = Num(f["ramUsedGb"]);
        if (total > 0)
        {
            double pct = used / total * 100;
            string load = string.Format(ci, "{0:0.0} / {1:0.0} Go utilisés ({2:0} %)", used, total, pct);
            if (pct >= 90) found.Add(new("CRITIQUE", "**Mémoire saturée** : " + load + " — Windows se rabat sur le disque et tout ralentit.", "Memory"));
            else if (pct >= 80) found.Add(new("ALERTE", "**Mémoire chargée** : " + load + ".", "Memory"));
            if (total < 8) found.Add(new("MINEUR", string.Format(ci, "**Peu de RAM** : {0:0.#} Go installés ; 16 Go sont conseillés pour jouer.", total), null));
        }

        foreach (var d in f["drives"] as JsonArray ?? new JsonArray())
        {
            double free = Num(d?["freePct"]);
            string text = string.Format(ci, "{0} n'a plus que {1:0} % d'espace libre ({2:0} / {3:0} Go utilisés).", Str(d?["name"]), free, Num(d?["usedGb"]), Num(d?["totalGb"]));
            if (free < 10) found.Add(new("CRITIQUE", "**Disque presque plein** — " + text, "Cleanup"));
            else if (free < 20) found.Add(new("ALERTE", "**Espace disque faible** — " + text, "Cleanup"));
        }

        // Health checks the figures above don't already cover (RAM, free space).
        foreach (var it in f["health"]?["items"] as JsonArray ?? new JsonArray())
        {
            string status = Str(it?["status"]), title = Str(it?["title"]), action = Str(it?["action"]);
            if (Str(it?["category"]) == "Mémoire" || title.StartsWith("Espace libre", StringComparison.Ordinal)) continue;
            string sev = status == "bad" ? "CRITIQUE" : status == "warn" ? "ALERTE" : "";
            if (sev.Length > 0) found.Add(new(sev, "**" + title + "** : " + Str(it?["detail"]), Advice.ContainsKey(action) ? action : null));
        }

        var bench = f["bench"];
        if (bench != null && bench["gpuOk"] is JsonValue ok && ok.TryGetValue<bool>(out var gpuOk) && !gpuOk)
            found.Add(new("INFO", "**GPU non mesuré** : " + Str(bench["gpuDevice"]) + ".", null));

        var obs = f["obs"];
        if (Str(obs?["Detecte"]) == "oui")
        {
            double net = Pct(Str(obs?["Frames_Perdues_Reseau"])), enc = Pct(Str(obs?["Frames_Sautees_Encodeur"]));
            if (net > 1) found.Add(new("ALERTE", string.Format(ci, "**OBS perd {0:0.#} % des images côté réseau** : connexion instable ou débit trop élevé.", net), "Network"));
            if (enc > 1) found.Add(new("ALERTE", string.Format(ci, "**OBS saute {0:0.#} % des images à l'encodage** : l'encodeur est surchargé.", enc), "Optimize"));
            if (Str(obs?["Encodeur"]).StartsWith("x264", StringComparison.Ordinal) && Num(f["gpuGflops"]) > 0)
                found.Add(new("MINEUR", "**OBS encode avec le processeur (x264)** : l'encodeur matériel de la carte graphique soulagerait le CPU.", null));
        }

        int Count(string sev) => found.Count(x => x.Severity == sev);
        int score = Math.Clamp(100 - found.Sum(x => Penalty[Array.IndexOf(Severities, x.Severity)]), 0, 100);
        var actions = found.Where(x => x.Action != null).Select(x => x.Action!).Distinct().ToList();

        var sb = new StringBuilder();
        sb.AppendLine("## Synthèse");
        sb.AppendLine($"Score de santé : **{score}/100** — {Count("CRITIQUE")} point(s) critique(s), {Count("ALERTE")} alerte(s), {Count("MINEUR")} point(s) mineur(s).");
        var config = new[] { Str(f["cpu"]), Str(f["gpu"]), total > 0 ? string.Format(ci, "{0:0.#} Go de RAM", total) : "" }.Where(s => s.Length > 0).ToList();
        if (config.Count > 0) sb.AppendLine("Configuration : " + string.Join(" · ", config) + ".");
        sb.AppendLine();
        sb.AppendLine("## Constats");
        if (found.Count == 0) sb.AppendLine("- [INFO] Aucun problème détecté : votre PC est en bonne santé.");
        foreach (var x in found.OrderBy(x => Array.IndexOf(Severities, x.Severity))) sb.AppendLine($"- [{x.Severity}] {x.Text}");
        if (actions.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## Réglages recommandés");
            foreach (var a in actions)
            {
                var worst = found.Where(x => x.Action == a).Min(x => Array.IndexOf(Severities, x.Severity));
                sb.AppendLine($"- (Impact {(worst == 0 ? "Élevé" : worst == 1 ? "Moyen" : "Faible")}) : {Advice[a]}");
            }
            sb.AppendLine();
            sb.Append("ACTIONS: " + string.Join(", ", actions));
        }
        return (sb.ToString().TrimEnd(), score, actions);
    }

    static string Fold(string s) => new string(s.Normalize(NormalizationForm.FormD)
        .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray()).ToLowerInvariant();

    static readonly HashSet<string> StopWords = new()
        { "les", "des", "est", "une", "que", "qui", "quoi", "pour", "mon", "mes", "son", "ses", "pas", "avec", "dans", "sur", "comment", "pourquoi", "quel", "quelle", "quels", "faire", "faut", "elle", "cet", "cette", "vous", "votre", "mais", "plus" };

    /// <summary>The context lines (report and PC figures) sharing the most words with the question.</summary>
    static string Answer(string question, string context)
    {
        var words = System.Text.RegularExpressions.Regex.Split(Fold(question), @"[^a-z0-9]+")
            .Where(w => w.Length >= 3 && !StopWords.Contains(w)).Select(w => w.Length > 5 ? w[..5] : w).Distinct().ToList();
        var lines = context.Replace("\r", "").Split('\n').Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith('#') && !l.StartsWith('[') && !l.StartsWith("ACTIONS", StringComparison.OrdinalIgnoreCase)).ToList();
        var hits = lines.Select((l, i) => (l, i, n: words.Count(w => Fold(l).Contains(w))))
            .Where(x => x.n > 0).OrderByDescending(x => x.n).ThenBy(x => x.i).Take(3).OrderBy(x => x.i).Select(x => x.l).ToList();
        if (hits.Count > 0) return "D'après votre diagnostic :\n" + string.Join("\n", hits.Select(h => "- " + h.TrimStart('-', '*', '•', ' ')));
        var summary = lines.FirstOrDefault(l => l.StartsWith("Score", StringComparison.Ordinal));
        return "Je ne trouve rien à ce sujet dans votre diagnostic." + (summary != null ? "\n" + summary : "");
    }
}
