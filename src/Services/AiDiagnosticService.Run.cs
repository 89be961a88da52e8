using System.IO;
using System.Text.Json.Nodes;

namespace LansaNex.Services;

public static partial class AiDiagnosticService
{
    /// <summary>
    /// Mesure le PC avec les services de l'application (matériel, RAM, disques, bilan de santé,
    /// benchmark rapide CPU/GPU, OBS), fait rédiger le rapport par le serveur et enregistre son
    /// score dans l'historique (diag_score, lu par la courbe d'évolution). Sans réponse de l'IA, le
    /// bilan de santé local donne le score et les actions. Annulé : rapport vide, que la vue ignore.
    /// </summary>
    public static async Task<AiDiagnosticResult> RunAsync(IProgress<string> progress, CancellationToken ct)
    {
        var res = new AiDiagnosticResult();
        try
        {
            progress?.Report("Matériel (processeur, carte graphique)…");
            var spec = await Task.Run(() => SystemInfoService.Get(), ct);
            res.CpuName = spec.CpuName;
            res.GpuName = spec.GpuName;

            progress?.Report("Mémoire RAM et disques…");
            try { var m = MemoryService.GetStatus(); res.RamTotalGb = m.TotalGB; res.RamUsedGb = m.UsedGB; } catch { }
            res.Drives = Drives();
            ct.ThrowIfCancellationRequested();

            var health = await HealthService.AnalyzeAsync(progress);
            ct.ThrowIfCancellationRequested();

            // Benchmark rapide : CPU, RAM, disque puis GPU (ILGPU) ; GpuOk faux sans carte mesurable.
            var bench = await BenchmarkService.RunAsync(false, progress);
            // Une itération du test CPU = une multiplication + une addition, soit 2 opérations flottantes.
            res.CpuMflops = bench.CpuMulti * 2;
            res.GpuGflops = bench.GpuOk ? bench.GpuGFlops : 0;
            ct.ThrowIfCancellationRequested();

            progress?.Report("OBS Studio…");
            var obs = ObsAnalyzerService.Collect();

            progress?.Report("Analyse par l'IA…");
            var more = new JsonObject
            {
                ["cores"] = spec.Cores,
                ["threads"] = spec.Threads,
                ["os"] = spec.OsName,
                ["health"] = new JsonObject
                {
                    ["overall"] = health.Overall,
                    ["items"] = new JsonArray(health.Items.Select(i => (JsonNode)new JsonObject
                    {
                        ["category"] = i.Category, ["title"] = i.Title, ["status"] = i.Status,
                        ["detail"] = i.Detail, ["score"] = i.Score, ["action"] = i.Action
                    }).ToArray()),
                },
                ["bench"] = new JsonObject
                {
                    ["cpuSingle"] = bench.CpuSingle, ["ramGBps"] = bench.RamGBps,
                    ["diskReadMBps"] = bench.DiskReadMBps, ["diskWriteMBps"] = bench.DiskWriteMBps,
                    ["gpuOk"] = bench.GpuOk, ["gpuDevice"] = bench.GpuDevice,
                },
                ["obs"] = new JsonObject(obs.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
            };

            if (await AskServerAsync(res, more, ct))
                _ = CloudService.LogHistoryAsync("diag_score", "Diagnostic IA", $"Score de santé : {res.HealthScore}/100", value: res.HealthScore);
            else
            {
                res.HealthScore = health.Overall;
                res.Actions = health.Items.Select(i => i.Action).Where(a => a.Length > 0).Distinct().ToList();
            }
            return res;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new AiDiagnosticResult();
        }
    }

    /// <summary>Disques fixes prêts, ex. « C: » 312 / 476 Go, 34 % libre.</summary>
    static List<AiDrive> Drives()
    {
        var list = new List<AiDrive>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    if (!d.IsReady || d.DriveType != DriveType.Fixed || d.TotalSize <= 0) continue;
                    double total = d.TotalSize / 1073741824.0, free = d.TotalFreeSpace / 1073741824.0;
                    list.Add(new AiDrive { Name = d.Name.TrimEnd('\\'), TotalGb = total, UsedGb = total - free, FreePct = free / total * 100 });
                }
                catch { }
            }
        }
        catch { }
        return list;
    }
}
