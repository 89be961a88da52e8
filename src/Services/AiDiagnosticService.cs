using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LansaNex.Services;

/// <summary>Disque vu par le diagnostic IA.</summary>
public class AiDrive
{
    public string Name { get; set; } = "";
    public double UsedGb { get; set; }
    public double TotalGb { get; set; }
    public double FreePct { get; set; }
}

/// <summary>
/// Diagnostic IA : rapport Markdown rédigé par le serveur (graduations [CRITIQUE]…[INFO], lignes
/// « Impact », dernière ligne « ACTIONS: »), score de santé 0-100, chiffres mesurés sur le PC et
/// actions conseillées.
/// </summary>
public class AiDiagnosticResult
{
    public string Report { get; set; } = "";
    public int HealthScore { get; set; }
    public string? CpuName { get; set; }
    public string? GpuName { get; set; }
    public double RamTotalGb { get; set; }
    public double RamUsedGb { get; set; }
    public double GpuGflops { get; set; }
    public double CpuMflops { get; set; }
    public List<AiDrive> Drives { get; set; } = new();
    public List<string> Actions { get; set; } = new();
}

public static partial class AiDiagnosticService
{
    /// <summary>
    /// Envoie au serveur (POST /api/ai/diagnostic) les chiffres de res complétés par more, puis
    /// remplit Report, HealthScore et Actions avec sa réponse. false, la raison dans Report, si le
    /// serveur refuse ou ne répond pas ; seule l'annulation lève.
    /// </summary>
    public static async Task<bool> AskServerAsync(AiDiagnosticResult res, JsonObject more, CancellationToken ct)
    {
        var figures = new JsonObject
        {
            ["cpu"] = res.CpuName,
            ["gpu"] = res.GpuName,
            ["ramTotalGb"] = Math.Round(res.RamTotalGb, 1),
            ["ramUsedGb"] = Math.Round(res.RamUsedGb, 1),
            ["cpuMflops"] = Math.Round(res.CpuMflops),
            ["gpuGflops"] = Math.Round(res.GpuGflops),
            ["drives"] = new JsonArray(res.Drives.Select(d => (JsonNode)new JsonObject
            {
                ["name"] = d.Name, ["totalGb"] = Math.Round(d.TotalGb), ["usedGb"] = Math.Round(d.UsedGb), ["freePct"] = Math.Round(d.FreePct)
            }).ToArray()),
        };
        foreach (var (k, v) in more) figures[k] = v?.DeepClone();

        try
        {
            using var http = AuthService.CreateClient();
            http.Timeout = TimeSpan.FromMinutes(5);   // la rédaction par l'IA peut prendre plusieurs minutes
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Session.Token);
            using var resp = await http.PostAsJsonAsync("/api/ai/diagnostic", figures, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                string e = "erreur " + (int)resp.StatusCode;
                // Un corps d'erreur qui n'est pas du JSON garde le message générique.
                try { if (JsonDocument.Parse(body).RootElement.TryGetProperty("error", out var ex)) e = ex.GetString() ?? e; } catch { }
                res.Report = "⚠ Analyse IA indisponible : " + e;
                return false;
            }
            var root = JsonDocument.Parse(body).RootElement;
            res.Report = root.GetProperty("report").GetString() ?? "";
            res.HealthScore = (int)Math.Round(root.GetProperty("score").GetDouble());
            res.Actions = root.TryGetProperty("actions", out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList()
                : new List<string>();
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            res.Report = "⚠ Serveur d'analyse IA injoignable : " + ex.Message;
            return false;
        }
    }
}
