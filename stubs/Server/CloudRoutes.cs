// Stand-in for the app's own backend, not the real service: the cloud routes of CloudService and
// AdminService, served from memory (plans and driver links from data/*.json). Signed in (Bearer):
//   POST /api/history {type,title,detail,value}      GET /api/history
//   GET|POST /api/tickets {subject,message}          POST /api/tickets/{id}/reply {text}
//   POST /api/benchmarks {deviceId,deviceName,appVersion,cpuMulti,cpuSingle,ramGBps,diskRead,diskWrite,gpuGflops,gpu,cpu}
//   GET /api/benchmarks  GET /api/benchmarks/balance  GET /api/benchmarks/compare
//   GET|POST /api/profile {username,isPublic}        GET /api/referral   GET /api/billing/portal
//   POST /api/giftcards/redeem {code}                GET|POST /api/health {score}
// Public: GET /api/leaderboard?metric=gpu|cpu, GET /api/plans, GET /api/drivers, GET /download/drivers/{file}.
// Admin only (403 otherwise): GET /api/admin/tickets, POST /api/admin/tickets/{id}/reply {text},
//   POST /api/admin/tickets/{id}/status {status}, GET /api/admin/history, GET /api/admin/stats,
//   GET /api/admin/users, DELETE /api/admin/users/{id}, POST /api/admin/users/{id}/tier {tier},
//   GET /api/admin/payments, GET|POST /api/admin/giftcards {tier,days,quantity}, DELETE /api/admin/giftcards/{code}.
// Referral figures stay at zero: sign-ups through a referral link are not part of this stand-in.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace LansaNex.Stubs;

/// <summary>
/// Maps the history, ticket, benchmark, leaderboard, profile, gift-card, plan, driver and health
/// routes, then the admin group, onto the app, all sharing one Store. Signed resolves the bearer
/// account through store.From and runs the handler only when there is one; otherwise it answers
/// 401. The admin group repeats that check in an endpoint filter and adds the IsAdmin test. The
/// handlers take store.Lock around their reads and writes of the Store's shared lists. Balance and
/// compare rank the caller's newest benchmark, with Percentile, against LatestPerDevice, which
/// keeps one newest entry per DeviceId; with fewer than MinPeers of those PCs they answer
/// "not-enough".
/// </summary>
public static class CloudRoutes
{
    public record HistoryBody(string? Type, string? Title, string? Detail, double? Value);
    public record TicketBody(string? Subject, string? Message);
    public record TextBody(string? Text);
    public record StatusBody(string? Status);
    public record BenchBody(string? DeviceId, string? DeviceName, string? AppVersion, double CpuMulti, double CpuSingle,
        double RamGBps, double DiskRead, double DiskWrite, double GpuGflops, string? Gpu, string? Cpu);
    public record ProfileBody(string? Username, bool IsPublic);
    public record CodeBody(string? Code);
    public record ScoreBody(int Score);
    public record TierBody(string? Tier);
    public record GiftBatchBody(string? Tier, int Days, int Quantity);

    /// <summary>Fewer PCs than this in the base gives "not-enough" for balance and comparison.</summary>
    const int MinPeers = 5;

    static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
    static IResult Ok() => Results.Json(new { ok = true });
    static IResult Signed(Store store, HttpRequest req, Func<Store.Account, IResult> f) =>
        store.From(req) is { } a ? f(a) : Error(401, "Session expirée : reconnectez-vous.");

    static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);
    static JsonArray DriverLinks() => JsonNode.Parse(File.ReadAllText(DataFile("drivers.json")))!.AsArray();

    static object TicketJson(Store.Ticket t) => new
    {
        id = t.Id, subject = t.Subject, email = t.Email, status = t.Status, createdAt = t.CreatedAt,
        messages = t.Messages.Select(m => new { fromAdmin = m.FromAdmin, text = m.Text, createdAt = m.CreatedAt })
    };

    static object HistoryJson(Store.HistoryEntry h, bool withEmail) => new
    {
        type = h.Type, title = h.Title, detail = h.Detail, value = h.Value,
        createdAt = h.CreatedAt.ToString("o"), email = withEmail ? h.Email : null
    };

    /// <summary>Share of the values below x, in percent.</summary>
    static int Percentile(List<double> values, double x) =>
        values.Count == 0 ? 0 : (int)Math.Round(100.0 * values.Count(v => v < x) / values.Count);

    /// <summary>The latest benchmark of each PC.</summary>
    static List<Store.Bench> LatestPerDevice(Store store) =>
        store.Benches.GroupBy(b => b.DeviceId).Select(g => g.MaxBy(b => b.CreatedAt)!).ToList();

    public static void MapCloud(this WebApplication app, Store store)
    {
        // ── Activity history ──
        app.MapPost("/api/history", (HttpRequest req, HistoryBody b) => Signed(store, req, a =>
        {
            if (string.IsNullOrWhiteSpace(b.Type) || string.IsNullOrWhiteSpace(b.Title)) return Error(400, "Type et titre requis.");
            lock (store.Lock) store.History.Add(new(a.Id, a.Email, b.Type, b.Title, b.Detail ?? "", b.Value, DateTime.UtcNow));
            return Ok();
        }));
        app.MapGet("/api/history", (HttpRequest req) => Signed(store, req, a =>
        {
            lock (store.Lock)
                return Results.Json(store.History.Where(h => h.AccountId == a.Id).OrderByDescending(h => h.CreatedAt)
                    .Take(200).Select(h => HistoryJson(h, false)).ToList());
        }));

        // ── Support tickets ──
        app.MapGet("/api/tickets", (HttpRequest req) => Signed(store, req, a =>
        {
            lock (store.Lock)
                return Results.Json(store.Tickets.Where(t => t.AccountId == a.Id).OrderByDescending(t => t.CreatedAt).Select(TicketJson).ToList());
        }));
        app.MapPost("/api/tickets", (HttpRequest req, TicketBody b) => Signed(store, req, a =>
        {
            if (string.IsNullOrWhiteSpace(b.Subject) || string.IsNullOrWhiteSpace(b.Message)) return Error(400, "Sujet et message requis.");
            var t = new Store.Ticket { AccountId = a.Id, Email = a.Email, Subject = b.Subject.Trim() };
            t.Messages.Add(new(false, b.Message.Trim(), DateTime.UtcNow));
            lock (store.Lock) store.Tickets.Add(t);
            return Results.Json(new { id = t.Id });
        }));
        app.MapPost("/api/tickets/{id}/reply", (HttpRequest req, string id, TextBody b) => Signed(store, req, a =>
            Reply(store, id, b.Text, fromAdmin: false, owner: a.Id)));

        // ── Benchmarks ──
        app.MapPost("/api/benchmarks", (HttpRequest req, BenchBody b) => Signed(store, req, a =>
        {
            if (string.IsNullOrWhiteSpace(b.DeviceId)) return Error(400, "Identifiant du PC requis.");
            lock (store.Lock)
                store.Benches.Add(new(a.Id, b.DeviceId, b.DeviceName ?? "", b.AppVersion ?? "", DateTime.UtcNow, b.CpuMulti, b.CpuSingle,
                    b.RamGBps, b.DiskRead, b.DiskWrite, b.GpuGflops, (b.Gpu ?? "").Trim(), (b.Cpu ?? "").Trim()));
            return Ok();
        }));
        app.MapGet("/api/benchmarks", (HttpRequest req) => Signed(store, req, a =>
        {
            lock (store.Lock)
            {
                var mine = store.Benches.Where(x => x.AccountId == a.Id).OrderByDescending(x => x.CreatedAt).ToList();
                return Results.Json(new
                {
                    devices = mine.Select(x => x.DeviceId).Distinct().ToList(),
                    benchmarks = mine.Take(100).Select(x => new
                    {
                        deviceId = x.DeviceId, deviceName = x.DeviceName, appVersion = x.AppVersion, createdAt = x.CreatedAt,
                        cpuMulti = x.CpuMulti, gpuGflops = x.GpuGflops, ramGBps = x.RamGBps, diskRead = x.DiskRead, diskWrite = x.DiskWrite
                    })
                });
            }
        }));
        app.MapGet("/api/benchmarks/balance", (HttpRequest req) => Signed(store, req, a =>
        {
            lock (store.Lock)
            {
                var mine = store.Benches.Where(x => x.AccountId == a.Id && x.CpuMulti > 0 && x.GpuGflops > 0).MaxBy(x => x.CreatedAt);
                if (mine == null) return Results.Json(new { ready = false, reason = "no-benchmark" });
                var all = LatestPerDevice(store).Where(x => x.CpuMulti > 0 && x.GpuGflops > 0).ToList();
                if (all.Count < MinPeers) return Results.Json(new { ready = false, reason = "not-enough", count = all.Count });
                int gpuPct = Percentile(all.Select(x => x.GpuGflops).ToList(), mine.GpuGflops);
                int cpuPct = Percentile(all.Select(x => x.CpuMulti).ToList(), mine.CpuMulti);
                // A gap of 25 points or more between the two ranks names the part that holds the other back.
                string verdict = gpuPct - cpuPct >= 25 ? "cpu" : cpuPct - gpuPct >= 25 ? "gpu" : "balanced";
                return Results.Json(new { ready = true, count = all.Count, verdict, gpuPercentile = gpuPct, cpuPercentile = cpuPct });
            }
        }));
        app.MapGet("/api/benchmarks/compare", (HttpRequest req) => Signed(store, req, a =>
        {
            lock (store.Lock)
            {
                var mine = store.Benches.Where(x => x.AccountId == a.Id).MaxBy(x => x.CreatedAt);
                if (mine == null) return Results.Json(new { ready = false, reason = "no-benchmark" });
                if (mine.Gpu.Length == 0 || mine.GpuGflops <= 0) return Results.Json(new { ready = false, reason = "unknown-gpu" });
                var peers = LatestPerDevice(store).Where(x => x.GpuGflops > 0 && x.Gpu.Equals(mine.Gpu, StringComparison.OrdinalIgnoreCase)).ToList();
                if (peers.Count < MinPeers) return Results.Json(new { ready = false, reason = "not-enough", gpu = mine.Gpu, count = peers.Count });
                List<double> gpus = peers.Select(x => x.GpuGflops).ToList(), cpus = peers.Select(x => x.CpuMulti).ToList();
                return Results.Json(new
                {
                    ready = true, gpu = mine.Gpu, count = peers.Count,
                    myGpu = mine.GpuGflops, avgGpu = (int)Math.Round(gpus.Average()), maxGpu = (int)gpus.Max(), gpuPercentile = Percentile(gpus, mine.GpuGflops),
                    myCpu = mine.CpuMulti, avgCpu = (int)Math.Round(cpus.Average()), maxCpu = (int)cpus.Max(), cpuPercentile = Percentile(cpus, mine.CpuMulti)
                });
            }
        }));
        app.MapGet("/api/leaderboard", (HttpRequest req, string? metric) =>
        {
            var me = store.From(req);
            bool cpu = metric == "cpu";
            lock (store.Lock)
            {
                var rows = store.Accounts.Where(x => store.PublicProfiles.Contains(x.Id) && !string.IsNullOrWhiteSpace(x.Username))
                    .Select(x => (acc: x, best: store.Benches.Where(b => b.AccountId == x.Id && (cpu ? b.CpuMulti : b.GpuGflops) > 0)
                                                             .MaxBy(b => cpu ? b.CpuMulti : b.GpuGflops)))
                    .Where(r => r.best != null)
                    .OrderByDescending(r => cpu ? r.best!.CpuMulti : r.best!.GpuGflops).Take(100).ToList();
                return Results.Json(rows.Select((r, i) => new
                {
                    rank = i + 1, username = r.acc.Username, gpu = r.best!.Gpu, cpu = r.best.Cpu,
                    score = cpu ? r.best.CpuMulti : r.best.GpuGflops, isMe = r.acc == me
                }).ToList());
            }
        });

        // ── Account: profile, referral, gift cards, billing, plans ──
        app.MapGet("/api/profile", (HttpRequest req) => Signed(store, req, a =>
        {
            lock (store.Lock) return Results.Json(new { username = a.Username, isPublic = store.PublicProfiles.Contains(a.Id), tier = a.Tier });
        }));
        app.MapPost("/api/profile", (HttpRequest req, ProfileBody b) => Signed(store, req, a =>
        {
            var name = (b.Username ?? "").Trim();
            if (name.Length > 0 && !Regex.IsMatch(name, @"^[\p{L}\p{N}_.-]{3,20}$"))
                return Error(400, "Pseudo invalide : 3 à 20 lettres, chiffres, « _ », « - » ou « . ».");
            if (name.Length == 0 && b.IsPublic) return Error(400, "Choisissez un pseudo pour apparaître dans le classement.");
            lock (store.Lock)
            {
                if (name.Length > 0 && store.Find(name) is { } other && other != a) return Error(409, "Ce pseudo est déjà pris.");
                a.Username = name.Length == 0 ? null : name;
                if (b.IsPublic) store.PublicProfiles.Add(a.Id); else store.PublicProfiles.Remove(a.Id);
            }
            return Ok();
        }));
        app.MapGet("/api/referral", (HttpRequest req) => Signed(store, req, a => Results.Json(new
        {
            link = $"{req.Scheme}://{req.Host}/?ref={a.Id[..8].ToUpperInvariant()}",
            filleuls = 0, bonusDays = 0, moneySaved = 0, bonusActive = false, bonusProUntil = 0
        })));
        app.MapGet("/api/billing/portal", (HttpRequest req) => Signed(store, req, a => Results.Json(new { url = $"{req.Scheme}://{req.Host}/compte" })));
        app.MapPost("/api/giftcards/redeem", (HttpRequest req, CodeBody b) => Signed(store, req, a =>
        {
            var code = (b.Code ?? "").Trim().ToUpperInvariant();
            lock (store.Lock)
            {
                var g = store.GiftCards.FirstOrDefault(x => x.Code == code);
                if (g == null) return Error(404, "Code de carte cadeau inconnu.");
                if (g.Status != "active") return Error(409, "Cette carte cadeau a déjà été utilisée.");
                g.Status = "redeemed"; g.RedeemedEmail = a.Email;
                // The card's tier applies for its days, added to a running grant of the same tier;
                // an account already on a higher tier keeps it (an ended grant was ended by Signed).
                if (Store.Rank(g.Tier) >= Store.Rank(a.Tier))
                {
                    var from = store.Grants.TryGetValue(a.Id, out var cur) && cur.Tier == g.Tier ? cur.Until : DateTime.UtcNow;
                    store.Grants[a.Id] = (g.Tier, from.AddDays(g.Days));
                    a.Tier = g.Tier;
                }
                return Results.Json(new { ok = true, tier = g.Tier, days = g.Days, accountTier = a.Tier });
            }
        }));
        app.MapGet("/api/plans", () => Results.Text(File.ReadAllText(DataFile("plans.json")), "application/json"));
        // Each driver link names an installer file that this stand-in serves itself (placeholder bytes).
        app.MapGet("/api/drivers", (HttpRequest req) =>
        {
            var links = DriverLinks();
            foreach (var d in links) d!["url"] = $"{req.Scheme}://{req.Host}/download/drivers/{d["file"]}";
            return Results.Text(links.ToJsonString(), "application/json");
        });
        app.MapGet("/download/drivers/{name}", (string name) => DriverLinks().Any(d => (string?)d!["file"] == name)
            ? Results.File(Encoding.UTF8.GetBytes("Installeur de remplacement du serveur de test : " + name), "application/octet-stream", name)
            : Results.NotFound());

        // ── Health score ──
        app.MapPost("/api/health", (HttpRequest req, ScoreBody b) => Signed(store, req, a =>
        {
            if (b.Score is < 0 or > 100) return Error(400, "Score invalide.");
            lock (store.Lock) store.HealthScores.Add((a.Id, DateTime.UtcNow, b.Score));
            return Ok();
        }));
        app.MapGet("/api/health", (HttpRequest req) => Signed(store, req, a =>
        {
            var since = DateTime.UtcNow.AddDays(-30);
            lock (store.Lock)
                return Results.Json(store.HealthScores.Where(h => h.AccountId == a.Id && h.When >= since)
                    .Select(h => new { when = h.When, score = h.Score }).ToList());
        }));

        MapAdmin(app, store);
    }

    static IResult Reply(Store store, string id, string? text, bool fromAdmin, string? owner)
    {
        if (string.IsNullOrWhiteSpace(text)) return Error(400, "Message vide.");
        lock (store.Lock)
        {
            var t = store.Tickets.FirstOrDefault(x => x.Id == id && (owner == null || x.AccountId == owner));
            if (t == null) return Error(404, "Ticket introuvable.");
            t.Messages.Add(new(fromAdmin, text.Trim(), DateTime.UtcNow));
            return Ok();
        }
    }

    static void MapAdmin(WebApplication app, Store store)
    {
        var admin = app.MapGroup("/api/admin").AddEndpointFilter(async (ctx, next) =>
        {
            var a = store.From(ctx.HttpContext.Request);
            if (a == null) return Error(401, "Session expirée : reconnectez-vous.");
            if (!a.IsAdmin) return Error(403, "Réservé aux administrateurs.");
            return await next(ctx);
        });

        admin.MapGet("/tickets", () =>
        {
            lock (store.Lock)
                return Results.Json(new
                {
                    tickets = store.Tickets.OrderByDescending(t => t.CreatedAt).Select(TicketJson).ToList(),
                    open = store.Tickets.Count(t => t.Status == "open")
                });
        });
        admin.MapPost("/tickets/{id}/reply", (string id, TextBody b) => Reply(store, id, b.Text, fromAdmin: true, owner: null));
        admin.MapPost("/tickets/{id}/status", (string id, StatusBody b) =>
        {
            if (b.Status is not ("open" or "closed")) return Error(400, "Statut inconnu.");
            lock (store.Lock)
            {
                var t = store.Tickets.FirstOrDefault(x => x.Id == id);
                if (t == null) return Error(404, "Ticket introuvable.");
                t.Status = b.Status;
                return Ok();
            }
        });
        admin.MapGet("/history", () =>
        {
            lock (store.Lock)
                return Results.Json(store.History.OrderByDescending(h => h.CreatedAt).Take(500).Select(h => HistoryJson(h, true)).ToList());
        });
        admin.MapGet("/stats", () =>
        {
            lock (store.Lock)
                return Results.Json(new
                {
                    users = store.Accounts.Count, devices = store.Benches.Select(b => b.DeviceId).Distinct().Count(),
                    benchmarks = store.Benches.Count, paying = store.Accounts.Count(a => a.Tier != "Free"),
                    free = store.Accounts.Count(a => a.Tier == "Free"), pro = store.Accounts.Count(a => a.Tier == "Pro"),
                    premium = store.Accounts.Count(a => a.Tier == "Premium"), referrals = 0, referralsPaid = 0
                });
        });
        admin.MapGet("/users", () =>
        {
            lock (store.Lock)
                return Results.Json(store.Accounts.Select(a => new
                {
                    id = a.Id, email = a.Email, tier = a.Tier, isAdmin = a.IsAdmin, createdAt = a.CreatedAt.ToString("o"),
                    devices = store.Benches.Where(b => b.AccountId == a.Id).Select(b => b.DeviceId).Distinct().Count(),
                    benches = store.Benches.Count(b => b.AccountId == a.Id)
                }).ToList());
        });
        admin.MapDelete("/users/{id}", (string id) =>
        {
            lock (store.Lock)
            {
                var a = store.Accounts.FirstOrDefault(x => x.Id == id);
                if (a == null) return Error(404, "Compte introuvable.");
                if (a.IsAdmin) return Error(400, "Un compte administrateur ne peut pas être supprimé.");
                store.DeleteAccount(a);
                return Ok();
            }
        });
        admin.MapPost("/users/{id}/tier", (string id, TierBody b) =>
        {
            if (b.Tier is not ("Free" or "Pro" or "Premium")) return Error(400, "Palier inconnu.");
            lock (store.Lock)
            {
                var a = store.Accounts.FirstOrDefault(x => x.Id == id);
                if (a == null) return Error(404, "Compte introuvable.");
                a.Tier = b.Tier;
                store.Grants.Remove(a.Id);
                return Results.Json(new { tier = a.Tier });
            }
        });
        admin.MapGet("/payments", () =>
        {
            // Monthly price of each plan, from the same data file as /api/plans.
            var monthly = (JsonNode.Parse(File.ReadAllText(DataFile("plans.json"))) as JsonArray ?? new())
                .ToDictionary(p => (string?)p?["id"] ?? "", p => (double?)p?["monthly"] ?? 0, StringComparer.OrdinalIgnoreCase);
            lock (store.Lock)
            {
                var subs = store.Accounts.Where(a => a.SubActive && a.Tier != "Free").ToList();
                int pro = subs.Count(a => a.Tier == "Pro"), premium = subs.Count(a => a.Tier == "Premium");
                return Results.Json(new
                {
                    subs = subs.Select(a => new { email = a.Email, tier = a.Tier, createdAt = a.CreatedAt.ToString("o") }).ToList(), pro, premium,
                    mrr = pro * monthly.GetValueOrDefault("pro") + premium * monthly.GetValueOrDefault("premium")
                });
            }
        });
        admin.MapGet("/giftcards", () =>
        {
            lock (store.Lock)
                return Results.Json(new
                {
                    codes = store.GiftCards.OrderByDescending(g => g.CreatedAt).Select(g => new
                    {
                        code = g.Code, tier = g.Tier, days = g.Days, status = g.Status,
                        redeemedEmail = g.RedeemedEmail, createdAt = g.CreatedAt.ToString("o")
                    }).ToList(),
                    total = store.GiftCards.Count, active = store.GiftCards.Count(g => g.Status == "active"),
                    used = store.GiftCards.Count(g => g.Status == "redeemed")
                });
        });
        admin.MapPost("/giftcards", (GiftBatchBody b) =>
        {
            if (b.Tier is not ("Pro" or "Premium")) return Error(400, "Palier inconnu.");
            if (b.Days is < 1 or > 3650 || b.Quantity is < 1 or > 100) return Error(400, "Durée ou quantité invalide.");
            var codes = new List<string>();
            lock (store.Lock)
                for (int i = 0; i < b.Quantity; i++)
                {
                    var g = new Store.GiftCard { Code = store.NewGiftCode(), Tier = b.Tier, Days = b.Days };
                    store.GiftCards.Add(g);
                    codes.Add(g.Code);
                }
            return Results.Json(new { codes });
        });
        admin.MapDelete("/giftcards/{code}", (string code) =>
        {
            lock (store.Lock)
                return store.GiftCards.RemoveAll(g => g.Code == code) > 0 ? Ok() : Error(404, "Carte introuvable.");
        });
    }
}
