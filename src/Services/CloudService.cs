using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace LansaNex.Services;

/// <summary>Lien « pilote rapide » administré depuis le site.</summary>
public class DriverLink
{
    public string Name { get; set; } = "";
    public string? Brand { get; set; }
    /// <summary>Morceau du nom du GPU (ex. « RTX 40 ») auquel ce lien s'applique.</summary>
    public string? Match { get; set; }
    public string? Version { get; set; }
    public string? Notes { get; set; }
    public string Url { get; set; } = "";
}

/// <summary>Ligne du classement public.</summary>
public class LeaderboardEntry
{
    public int Rank { get; set; }
    public string Username { get; set; } = "";
    public string Device { get; set; } = "";
    public string Cpu { get; set; } = "";
    public string Gpu { get; set; } = "";
    /// <summary>Image en data-URL (data:image/png;base64,…).</summary>
    public string? Avatar { get; set; }
    public double Score { get; set; }
    public bool IsMe { get; set; }
}

/// <summary>Benchmark enregistré sur le compte.</summary>
public class CloudBench
{
    public string? DeviceId { get; set; }
    public string? DeviceName { get; set; }
    public string? AppVersion { get; set; }
    public DateTime CreatedAt { get; set; }
    public double CpuMulti { get; set; }
    public double GpuGflops { get; set; }
    public double RamGBps { get; set; }
    public double DiskRead { get; set; }
    public double DiskWrite { get; set; }
}

/// <summary>
/// Client du serveur pour tout ce qui n'est pas connexion/abonnement (AuthService) : historique,
/// support, benchmarks, classement, profil, parrainage, cartes cadeaux, offres, pilotes, santé.
/// Ne lève jamais d'exception : hors-ligne ou déconnecté, chaque appel rend le résultat vide attendu.
/// </summary>
public static class CloudService
{
    public class TicketMessage
    {
        public bool FromAdmin { get; set; }
        public string Text { get; set; } = "";
    }

    public class Ticket
    {
        public string Id { get; set; } = "";
        public string Subject { get; set; } = "";
        public string? Email { get; set; }
        /// <summary>"open" ou "closed".</summary>
        public string Status { get; set; } = "open";
        public List<TicketMessage> Messages { get; set; } = new();
    }

    public class HistoryItem
    {
        public string Type { get; set; } = "";
        public string Title { get; set; } = "";
        public string? Detail { get; set; }
        /// <summary>Date ISO 8601 (UTC).</summary>
        public string CreatedAt { get; set; } = "";
        public double? Value { get; set; }
        /// <summary>Renseigné seulement dans l'historique admin (tous les comptes).</summary>
        public string? Email { get; set; }
    }

    public class PlanInfo
    {
        public string? Id { get; set; }
        public string Price { get; set; } = "";
        public string? Period { get; set; }
        public string[]? Features { get; set; }
    }

    public class ReferralInfo
    {
        public string Link { get; set; } = "";
        public int Filleuls { get; set; }
        public int BonusDays { get; set; }
        public double MoneySaved { get; set; }
        public bool BonusActive { get; set; }
        /// <summary>Fin du bonus Pro, en millisecondes Unix.</summary>
        public double BonusProUntil { get; set; }
    }

    public class GiftRedeemResult
    {
        public bool Ok { get; set; }
        public int Days { get; set; }
        public string? Tier { get; set; }
        public string? Error { get; set; }
    }

    public class BenchHistory
    {
        /// <summary>Identifiants des PC du compte.</summary>
        public List<string> Devices { get; set; } = new();
        public List<CloudBench> Benchmarks { get; set; } = new();
    }

    /// <summary>Équilibre CPU/GPU. Reason quand !Ready : "no-benchmark", "not-enough", "offline".</summary>
    public class BalanceResult
    {
        public bool Ready { get; set; }
        public string? Reason { get; set; }
        public int Count { get; set; }
        /// <summary>"cpu" (le processeur bride), "gpu" (la carte graphique bride) ou "balanced".</summary>
        public string? Verdict { get; set; }
        public int GpuPercentile { get; set; }
        public int CpuPercentile { get; set; }
    }

    /// <summary>Comparaison avec les PC du même GPU. Reason quand !Ready : "no-benchmark", "unknown-gpu", "not-enough", "offline".</summary>
    public class ComparisonResult
    {
        public bool Ready { get; set; }
        public string? Reason { get; set; }
        public string Gpu { get; set; } = "";
        public int Count { get; set; }
        public double MyGpu { get; set; }
        public int AvgGpu { get; set; }
        public int MaxGpu { get; set; }
        public int GpuPercentile { get; set; }
        public double MyCpu { get; set; }
        public int AvgCpu { get; set; }
        public int MaxCpu { get; set; }
        public int CpuPercentile { get; set; }
    }

    public class HealthPoint
    {
        /// <summary>Heure locale.</summary>
        public DateTime When { get; set; }
        public int Score { get; set; }
    }

    private class TicketPage { public List<Ticket> Tickets { get; set; } = new(); public int Open { get; set; } }

    // ── Accès HTTP commun (aussi utilisé par AdminService) ─────────────────

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { IncludeFields = true };

    private const string Offline = "Serveur injoignable. Vérifiez votre connexion internet et réessayez.";

    private static bool SignedIn => !string.IsNullOrEmpty(Session.Token);

    /// <summary>
    /// Requête avec le jeton de la session. En cas de refus : Ok=false et le message "error" du
    /// serveur (sinon « Erreur NNN ») ; serveur injoignable : Ok=false, Body non défini.
    /// </summary>
    internal static async Task<(bool Ok, string Error, JsonElement Body)> SendAsync(HttpMethod method, string path, object? body = null)
    {
        try
        {
            using var http = AuthService.CreateClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Session.Token);
            using var req = new HttpRequestMessage(method, path);
            if (body != null) req.Content = JsonContent.Create(body);
            using var resp = await http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            JsonElement root = default;
            try { using var doc = JsonDocument.Parse(text); root = doc.RootElement.Clone(); } catch { }
            if (resp.IsSuccessStatusCode) return (true, "", root);
            string err = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString()! : "Erreur " + (int)resp.StatusCode;
            return (false, err, root);
        }
        catch { return (false, Offline, default); }
    }

    /// <summary>GET désérialisé ; default si refusé, injoignable ou illisible.</summary>
    internal static async Task<T?> GetAsync<T>(string path)
    {
        var (ok, _, body) = await SendAsync(HttpMethod.Get, path);
        if (!ok || body.ValueKind == JsonValueKind.Undefined) return default;
        try { return body.Deserialize<T>(Json); } catch { return default; }
    }

    internal static async Task<bool> PostAsync(string path, object body) => (await SendAsync(HttpMethod.Post, path, body)).Ok;

    internal static string Id(string id) => Uri.EscapeDataString(id);

    private static string? Str(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // ── Historique d'activité ───────────────────────────────────────────────

    /// <summary>Ajoute une entrée à l'historique du compte (silencieux hors-ligne ou sans compte).</summary>
    public static async Task LogHistoryAsync(string type, string title, string detail = "", double? value = null)
    {
        if (!SignedIn) return;
        await SendAsync(HttpMethod.Post, "/api/history", new { type, title, detail, value });
    }

    public static async Task<List<HistoryItem>> GetActivityHistoryAsync() =>
        SignedIn ? await GetAsync<List<HistoryItem>>("/api/history") ?? new() : new();

    /// <summary>Admin : historique de tous les comptes (avec leur e-mail).</summary>
    public static async Task<List<HistoryItem>> AdminGetHistoryAsync() =>
        SignedIn ? await GetAsync<List<HistoryItem>>("/api/admin/history") ?? new() : new();

    // ── Support ─────────────────────────────────────────────────────────────

    public static async Task<bool> CreateTicketAsync(string subject, string message) =>
        SignedIn && await PostAsync("/api/tickets", new { subject, message });

    public static async Task<List<Ticket>> GetMyTicketsAsync() =>
        SignedIn ? await GetAsync<List<Ticket>>("/api/tickets") ?? new() : new();

    public static async Task<bool> ReplyTicketAsync(string ticketId, string text)
    {
        return SignedIn && await PostAsync($"/api/tickets/{Id(ticketId)}/reply", new { text });
    }

    /// <summary>Admin : tous les tickets et le nombre de tickets ouverts.</summary>
    public static async Task<(List<Ticket> Tickets, int OpenCount)> GetAdminTicketsAsync()
    {
        var page = SignedIn ? await GetAsync<TicketPage>("/api/admin/tickets") : null;
        return page is null ? (new List<Ticket>(), 0) : (page.Tickets, page.Open);
    }

    public static async Task<bool> AdminReplyTicketAsync(string ticketId, string text)
    {
        return SignedIn && await PostAsync($"/api/admin/tickets/{Id(ticketId)}/reply", new { text });
    }

    /// <summary>status : "open" ou "closed".</summary>
    public static async Task AdminSetTicketStatusAsync(string ticketId, string status)
    {
        if (SignedIn) await PostAsync($"/api/admin/tickets/{Id(ticketId)}/status", new { status });
    }

    // ── Assistant IA ────────────────────────────────────────────────────────

    /// <summary>Réponse de l'IA à la question, avec le fil de la conversation en contexte.</summary>
    public static async Task<string> AiChatAsync(string question, string context)
    {
        var (ok, err, body) = await SendAsync(HttpMethod.Post, "/api/ai/chat", new { question, context });
        if (ok) return Str(body, "answer") ?? "";
        return body.ValueKind == JsonValueKind.Object
            ? "⚠ " + err
            : "⚠ L'assistant IA est injoignable pour le moment. Vérifiez votre connexion et réessayez.";
    }

    // ── Benchmarks, comparaison, classement ─────────────────────────────────

    /// <summary>Enregistre le résultat sur le compte, étiqueté avec ce PC.</summary>
    public static async Task<bool> UploadBenchmarkAsync(BenchResult result) =>
        SignedIn && await PostAsync("/api/benchmarks", new
        {
            deviceId = DeviceService.GetDeviceId(),
            deviceName = Environment.MachineName,
            appVersion = AppVersion.Current,
            cpuMulti = result.CpuMulti,
            cpuSingle = result.CpuSingle,
            ramGBps = result.RamGBps,
            diskRead = result.DiskReadMBps,
            diskWrite = result.DiskWriteMBps,
            gpuGflops = result.GpuOk ? result.GpuGFlops : 0,
            gpu = result.GpuOk ? result.GpuDevice : null,
            cpu = SystemInfoService.Get().CpuName
        });

    /// <summary>Benchmarks du compte (tous PC confondus, du plus récent au plus ancien).</summary>
    public static async Task<BenchHistory> GetHistoryAsync() =>
        SignedIn ? await GetAsync<BenchHistory>("/api/benchmarks") ?? new() : new();

    public static async Task<BalanceResult> GetBalanceAsync() =>
        (SignedIn ? await GetAsync<BalanceResult>("/api/benchmarks/balance") : null) ?? new() { Reason = "offline" };

    public static async Task<ComparisonResult> GetComparisonAsync() =>
        (SignedIn ? await GetAsync<ComparisonResult>("/api/benchmarks/compare") : null) ?? new() { Reason = "offline" };

    /// <summary>metric : "gpu" ou "cpu".</summary>
    public static async Task<List<LeaderboardEntry>> GetLeaderboardAsync(string metric) =>
        await GetAsync<List<LeaderboardEntry>>("/api/leaderboard?metric=" + Uri.EscapeDataString(metric)) ?? new();

    // ── Compte : offres, parrainage, cartes cadeaux, profil ─────────────────

    /// <summary>Null si le serveur est injoignable.</summary>
    public static Task<List<PlanInfo>?> GetPlansAsync() => GetAsync<List<PlanInfo>>("/api/plans");

    /// <summary>Null sans compte ou hors-ligne.</summary>
    public static async Task<ReferralInfo?> GetReferralAsync() =>
        SignedIn ? await GetAsync<ReferralInfo>("/api/referral") : null;

    /// <summary>Le code est à usage unique ; en cas de succès le palier de la session devient celui du compte.</summary>
    public static async Task<GiftRedeemResult> RedeemGiftCardAsync(string code)
    {
        if (!SignedIn) return new GiftRedeemResult { Error = "Connectez-vous à votre compte pour utiliser une carte cadeau." };
        var (ok, err, body) = await SendAsync(HttpMethod.Post, "/api/giftcards/redeem", new { code });
        if (!ok) return new GiftRedeemResult { Error = err };
        GiftRedeemResult res;
        try { res = body.Deserialize<GiftRedeemResult>(Json) ?? new(); } catch { res = new(); }
        res.Ok = true;
        SetTier(Str(body, "accountTier") ?? res.Tier);
        return res;
    }

    /// <summary>Page de gestion du compte sur le site (repli : l'adresse du site).</summary>
    public static async Task<string> GetManageUrlAsync()
    {
        var (ok, _, body) = SignedIn ? await SendAsync(HttpMethod.Get, "/api/billing/portal") : (false, "", default);
        return (ok ? Str(body, "url") : null) ?? Session.ServerUrl;
    }

    /// <summary>
    /// Profil public (pseudo, participation au classement). Rafraîchit aussi le palier de la session
    /// depuis le serveur et déclenche TierChanged s'il a changé (revalidation d'IntegrityService).
    /// </summary>
    public static async Task<(string? Username, bool IsPublic)> GetMyProfileAsync()
    {
        if (!SignedIn) return (null, false);
        var (ok, _, body) = await SendAsync(HttpMethod.Get, "/api/profile");
        if (!ok || body.ValueKind != JsonValueKind.Object) return (null, false);
        SetTier(Str(body, "tier"));
        return (Str(body, "username"),
                body.TryGetProperty("isPublic", out var p) && p.ValueKind == JsonValueKind.True);
    }

    /// <summary>Null si enregistré, sinon le message d'erreur.</summary>
    public static async Task<string?> SetProfileAsync(string username, bool isPublic)
    {
        if (!SignedIn) return "Connectez-vous à votre compte.";
        var (ok, err, _) = await SendAsync(HttpMethod.Post, "/api/profile", new { username, isPublic });
        if (!ok) return err;
        Session.Username = string.IsNullOrWhiteSpace(username) ? null : username;
        return null;
    }

    private static void SetTier(string? tier)
    {
        if (string.IsNullOrEmpty(tier) || tier == Session.Tier) return;
        Session.Tier = tier;
        Session.RaiseTierChanged();
    }

    // ── Pilotes rapides, santé ──────────────────────────────────────────────

    public static async Task<List<DriverLink>> GetDriversAsync() =>
        await GetAsync<List<DriverLink>>("/api/drivers") ?? new();

    /// <summary>Scores santé des 30 derniers jours, en heure locale.</summary>
    public static async Task<List<HealthPoint>> GetHealthHistoryAsync()
    {
        var list = SignedIn ? await GetAsync<List<HealthPoint>>("/api/health") ?? new() : new();
        foreach (var p in list) p.When = p.When.ToLocalTime();
        return list;
    }

    public static async Task SendHealthScoreAsync(int score)
    {
        if (SignedIn) await PostAsync("/api/health", new { score });
    }
}
