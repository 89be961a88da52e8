/*
 * Exercises the AI diagnostic and the AI chat through the app's own client against the in-memory
 * backend. Each test signs up a fresh account and, where the route needs it, raises that account
 * to Pro directly in the shared Store. It then calls AiDiagnosticService or CloudService and
 * checks the score, actions, report or answer that come back. All tests are in the "stub"
 * collection, so xUnit runs them one after another against a single server and Store.
 */
using System.Text.Json.Nodes;
using LansaNex.Services;

namespace LansaNex.Tests;

/// <summary>The diagnostic's exchange with the backend stand-in, through the app's own client.</summary>
[Collection("stub")]
public class AiDiagnosticTests(StubFixture stub)
{
    /// <summary>
    /// Store.Find returns the live Account object, so setting Tier on it changes what the server
    /// sees for that address at once. Every account registers as Free.
    /// </summary>
    async Task SignUpProAsync() => stub.Store.Find(await stub.SignUpAsync())!.Tier = "Pro";

    /// <summary>
    /// Builds the figures a scan would send, with RAM out of 16 GB and one 500 GB C: drive whose
    /// used space follows from the free percentage. For example, freePct 5 gives UsedGb 500 × 95 /
    /// 100 = 475, and ramUsed 15.2 is 95 % of 16.
    /// </summary>
    static AiDiagnosticResult Machine(double ramUsed, double freePct) => new()
    {
        CpuName = "Ryzen 5 5600", GpuName = "RTX 3060", RamTotalGb = 16, RamUsedGb = ramUsed, CpuMflops = 9000, GpuGflops = 4000,
        Drives = { new AiDrive { Name = "C:", TotalGb = 500, UsedGb = 500 * (100 - freePct) / 100, FreePct = freePct } },
    };

    /// <summary>
    /// Wraps local findings as a health object with a fixed overall of 80 and one item per tuple,
    /// all in one category with score 20; only status, title and action vary.
    /// </summary>
    static JsonObject Health(params (string status, string title, string action)[] items) => new()
    {
        ["health"] = new JsonObject
        {
            ["overall"] = 80,
            ["items"] = new JsonArray(items.Select(i => (JsonNode)new JsonObject
            { ["category"] = "Sécurité", ["title"] = i.title, ["status"] = i.status, ["detail"] = "…", ["score"] = 20, ["action"] = i.action }).ToArray()),
        },
    };

    [Fact]
    public async Task The_figures_sent_decide_the_score_findings_and_actions()
    {
        await SignUpProAsync();
        var healthy = Machine(ramUsed: 6, freePct: 60);
        var loaded = Machine(ramUsed: 15.2, freePct: 5);

        // AskServerAsync writes its outcome into the object it is given, which is why the asserts
        // below read healthy and loaded back; true here against false for a Free account below.
        Assert.True(await AiDiagnosticService.AskServerAsync(healthy, Health(("good", "Pare-feu", "Protection")), default));
        Assert.True(await AiDiagnosticService.AskServerAsync(loaded, Health(("bad", "Protection temps réel", "Protection")), default));

        // Healthy figures with a good finding score the full 100 with no actions. The loaded
        // machine, at 95 % RAM and 5 % free disk, scores lower and lists memory, cleanup, then the
        // bad protection finding.
        Assert.Equal(100, healthy.HealthScore);
        Assert.Empty(healthy.Actions);
        Assert.DoesNotContain("[CRITIQUE]", healthy.Report);

        Assert.True(loaded.HealthScore < healthy.HealthScore);
        Assert.Equal(new[] { "Memory", "Cleanup", "Protection" }, loaded.Actions);
        Assert.Contains("[CRITIQUE] **Mémoire saturée**", loaded.Report);
        Assert.Contains("(Impact Élevé)", loaded.Report);
        // AiView reads the actions from the report's last line.
        Assert.Equal("ACTIONS: Memory, Cleanup, Protection", loaded.Report.Split('\n')[^1]);
    }

    [Fact]
    public async Task A_free_account_gets_the_servers_refusal_as_the_report()
    {
        // No SignUpProAsync here, so the account keeps the Free tier it registered with.
        await stub.SignUpAsync();
        var res = Machine(ramUsed: 15.2, freePct: 5);

        Assert.False(await AiDiagnosticService.AskServerAsync(res, new JsonObject(), default));

        Assert.Equal("⚠ Analyse IA indisponible : Le diagnostic IA est réservé aux abonnés Pro.", res.Report);
        Assert.Empty(res.Actions);
    }

    [Fact]
    public async Task A_cancelled_request_throws_rather_than_reporting_an_error()
    {
        await SignUpProAsync();
        // Cancelled before the call starts; the exception must reach the caller instead of being
        // turned into a report as the Free refusal is.
        using var cts = new CancellationTokenSource();
        cts.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => AiDiagnosticService.AskServerAsync(Machine(6, 60), new JsonObject(), cts.Token));
    }

    [Fact]
    public async Task The_chat_answers_from_the_context_lines_that_match_the_question()
    {
        await SignUpProAsync();
        // The context holds a memory line, a disk line and a score; a question about memory must
        // draw only on the matching line.
        var context = "## Constats\n- [CRITIQUE] **Mémoire saturée** : 15,2 / 16,0 Go utilisés (95 %).\n"
                    + "- [ALERTE] **Espace disque faible** — C: n'a plus que 15 % d'espace libre.\n\n[Données PC]\nScore santé : 62/100";

        var answer = await CloudService.AiChatAsync("Pourquoi ma mémoire est pleine ?", context);

        Assert.Contains("Mémoire saturée", answer);
        Assert.DoesNotContain("disque", answer);
    }

    [Fact]
    public async Task A_diagnostic_measures_this_pc_gets_the_servers_report_and_logs_its_score()
    {
        await SignUpProAsync();
        // Steps records every progress message in order, so its last entry is the final stage
        // reached before the report came back.
        var steps = new List<string>();

        var res = await AiDiagnosticService.RunAsync(new Steps(steps), default);

        Assert.StartsWith("## Synthèse", res.Report);
        Assert.Contains($"**{res.HealthScore}/100**", res.Report);
        Assert.True(res.CpuMflops > 0);
        Assert.NotEmpty(res.Drives);
        Assert.Equal("Analyse par l'IA…", steps[^1]);
        // AiView's trend reads the score back from the history (logged without waiting).
        CloudService.HistoryItem? logged = null;
        // Polls up to 50 times, 100 ms apart, about five seconds, stopping at the first diag_score
        // entry; if none appears, logged stays null and the assert fails.
        for (int i = 0; i < 50 && logged == null; i++, await Task.Delay(100))
            logged = (await CloudService.GetActivityHistoryAsync()).FirstOrDefault(h => h.Type == "diag_score");
        Assert.Equal(res.HealthScore, logged?.Value);
    }

    [Fact]
    public async Task A_cancelled_diagnostic_returns_an_empty_report_so_the_view_shows_nothing()
    {
        // No sign-up is needed: cancelled before it starts, RunAsync still returns a result
        // instead of throwing, unlike AskServerAsync above.
        using var cts = new CancellationTokenSource();
        cts.Cancel();

        var res = await AiDiagnosticService.RunAsync(new Steps(new List<string>()), cts.Token);

        Assert.Equal("", res.Report);
    }
}

/// <summary>Keeps the progress steps a service reports, in order, without going through a dispatcher.</summary>
sealed class Steps(List<string> into) : IProgress<string> { public void Report(string v) { lock (into) into.Add(v); } }
