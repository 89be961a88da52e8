// Stand-in for the app's own backend, not the real service: sign-in, account, subscription,
// checkout, crash reports and the server push. It answers unpaid: every account is Free, checkout
// always refuses, and set-tier grants a paid tier to admins only.
using System.Text.Json.Nodes;

namespace LansaNex.Stubs;

/// <summary>
/// Maps the sign-in, account, subscription, checkout, crash-report and event-stream routes onto the
/// app, all sharing the one Store passed to MapAuth. That Store resolves the bearer token of a
/// request to an account, issues and revokes tokens, and holds the tier and subscription flags the
/// handlers change in place. Register and login both answer through SessionOf, which calls
/// store.ExpireGrant on the account before issuing its token. Failures come back as a JSON object
/// with an error message and the matching status code. The events route keeps the response open as
/// a server-sent event stream, writing each channel message until the client disconnects, and then
/// unregisters that channel.
/// </summary>
public static class AuthRoutes
{
    public record RegisterBody(string? Email, string? Password, bool Consent, string? ConsentPolicyVersion, string? Username);
    public record LoginBody(string? Identifier, string? Password, string? Code);
    public record TierBody(string? Tier);

    static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
    static IResult Unauthorized() => Error(401, "Session expirée : reconnectez-vous.");

    static object SessionOf(Store store, Store.Account a)
    {
        store.ExpireGrant(a);
        return new { token = store.IssueToken(a), email = a.Email, tier = a.Tier, isAdmin = a.IsAdmin };
    }

    public static void MapAuth(this WebApplication app, Store store)
    {
        app.MapGet("/api/version", () => Results.Json(new { ok = true }));

        app.MapPost("/api/register", (RegisterBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Email) || !b.Email.Contains('@') || string.IsNullOrEmpty(b.Password))
                return Error(400, "Email ou mot de passe invalide.");
            if (b.Password.Length < 8) return Error(400, "Le mot de passe doit contenir au moins 8 caractères.");
            if (!b.Consent) return Error(400, "Le consentement à la politique de confidentialité est requis.");
            var acc = store.Register(b.Email.Trim(), b.Password, b.Username);
            return acc == null ? Error(409, "Un compte existe déjà avec cet email.") : Results.Json(SessionOf(store, acc));
        });

        app.MapPost("/api/login", (LoginBody b) =>
        {
            var acc = store.Login(b.Identifier?.Trim() ?? "", b.Password ?? "");
            return acc == null ? Error(401, "Identifiant ou mot de passe incorrect.") : Results.Json(SessionOf(store, acc));
        });

        app.MapPost("/api/logout", (HttpRequest req) =>
        {
            if (Store.BearerOf(req) is { } token) store.Revoke(token);
            return Results.Json(new { ok = true });
        });

        app.MapGet("/api/me", (HttpRequest req) =>
        {
            var a = store.From(req);
            if (a == null) return Unauthorized();
            return Results.Json(new
            {
                email = a.Email, tier = a.Tier, username = a.Username, isAdmin = a.IsAdmin,
                subscription = new { active = a.SubActive, cancelAtPeriodEnd = a.SubCancelAtPeriodEnd, periodEnd = a.SubPeriodEnd }
            });
        });

        app.MapPost("/api/set-tier", (HttpRequest req, TierBody b) =>
        {
            var a = store.From(req);
            if (a == null) return Unauthorized();
            if (b.Tier is not ("Free" or "Pro" or "Premium")) return Error(400, "Palier inconnu.");
            if (b.Tier != "Free" && !a.IsAdmin) return Error(403, "Un palier payant s'obtient par un paiement.");
            a.Tier = b.Tier;
            if (b.Tier == "Free") a.SubActive = a.SubCancelAtPeriodEnd = false;
            return Results.Json(new { tier = a.Tier });
        });

        app.MapPost("/api/subscription/cancel", (HttpRequest req) => SetCancel(store.From(req), true));
        app.MapPost("/api/subscription/resume", (HttpRequest req) => SetCancel(store.From(req), false));

        app.MapPost("/api/checkout", (HttpRequest req, TierBody b) =>
            store.From(req) == null ? Unauthorized() : Error(402, "Le paiement en ligne n'est pas disponible sur ce serveur."));

        app.MapPost("/api/crash", async (HttpRequest req) =>
        {
            var body = await JsonNode.ParseAsync(req.Body) as JsonObject;
            if (body == null) return Error(400, "Rapport invalide.");
            lock (store.Lock) store.Crashes.Add(body);
            return Results.Json(new { ok = true });
        });

        app.MapGet("/api/events", async (HttpContext ctx) =>
        {
            ctx.Response.ContentType = "text/event-stream";
            var ch = store.Listen();
            try
            {
                await ctx.Response.WriteAsync(": ok\n\n");
                await ctx.Response.Body.FlushAsync();
                await foreach (var evt in ch.Reader.ReadAllAsync(ctx.RequestAborted))
                {
                    await ctx.Response.WriteAsync($"event: {evt}\ndata: now\n\n");
                    await ctx.Response.Body.FlushAsync();
                }
            }
            catch (OperationCanceledException) { }
            finally { store.Unlisten(ch); }
        });
    }

    static IResult SetCancel(Store.Account? a, bool cancel)
    {
        if (a == null) return Unauthorized();
        if (!a.SubActive) return Error(400, "Aucun abonnement actif.");
        if (!cancel && !a.SubCancelAtPeriodEnd) return Error(400, "L'abonnement n'est pas résilié.");
        a.SubCancelAtPeriodEnd = cancel;
        return Results.Json(new { cancelAtPeriodEnd = a.SubCancelAtPeriodEnd, periodEnd = a.SubPeriodEnd });
    }
}
