// Stand-in for Epic Games' public account and friends services (a game's server), not the real
// ones: one signed-in player whose friends, pending requests and block list come from
// data/epic-friends.json and live in memory. Routes (Epic's paths): the code page
// /id/api/redirect, the OAuth code exchange, the account lookup, the friends summary, removal of a
// friend or request, unblocking.
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace LansaNex.Stubs.Epic;

public class EpicStore
{
    public record Entry(string AccountId, string? Created);

    public readonly object Lock = new();
    public string Client { get; }
    public string Me { get; }
    /// <summary>Account id → display name (null for an account without an Epic display name).</summary>
    public Dictionary<string, string?> Accounts { get; } = new();
    public List<Entry> Friends { get; } = new();
    public List<Entry> Incoming { get; } = new();
    public List<Entry> Outgoing { get; } = new();
    public List<string> Blocked { get; } = new();
    /// <summary>Authorization codes handed out and not yet exchanged; tokens → account id.</summary>
    public HashSet<string> Codes { get; } = new();
    public Dictionary<string, string> Tokens { get; } = new();

    public EpicStore(string dataFile)
    {
        var d = JsonNode.Parse(File.ReadAllText(dataFile))!;
        Client = (string)d["client"]!;
        Me = (string)d["me"]!;
        foreach (var (id, name) in d["accounts"]!.AsObject()) Accounts[id] = (string?)name;
        foreach (var (key, list) in new[] { ("friends", Friends), ("incoming", Incoming), ("outgoing", Outgoing) })
            foreach (var e in d[key]!.AsArray()) list.Add(new Entry((string)e!["accountId"]!, (string?)e["created"]));
        foreach (var id in d["blocklist"]!.AsArray()) Blocked.Add((string)id!);
    }

    public string IssueCode()
    {
        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        lock (Lock) Codes.Add(code);
        return code;
    }

    /// <summary>A known code is used up and gives a token; null otherwise.</summary>
    public string? Exchange(string code)
    {
        lock (Lock)
        {
            // A code stays valid until it is exchanged, with no time limit, and the redirect route
            // gives one to any caller with the right client id. Epic's authorization codes expire
            // within minutes, and its redirect page needs a signed-in browser session.
            if (!Codes.Remove(code)) return null;
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            Tokens[token] = Me;
            return token;
        }
    }

    public string? From(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        lock (Lock) return Tokens.GetValueOrDefault(auth[7..].Trim());
    }
}

public static class EpicStub
{
    static IResult Error(int status, string code, string message) =>
        Results.Json(new { errorCode = code, errorMessage = message, numericErrorCode = status, originatingService = "stand-in" }, statusCode: status);

    static IResult InvalidToken() => Error(401, "errors.com.epicgames.common.authentication.token_verification_failed", "Sorry, your auth token is invalid.");

    /// <summary>A missing or unknown token, or another player's lists; null when allowed.</summary>
    static IResult? Deny(EpicStore store, HttpRequest req, string me) =>
        store.From(req) is not { } acc ? InvalidToken()
        : acc != me ? Error(403, "errors.com.epicgames.common.missing_permission", "Sorry your login does not posses the permissions required.")
        : null;

    public static WebApplication Create(int port, EpicStore? store = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        store ??= new EpicStore(Path.Combine(AppContext.BaseDirectory, "data", "epic-friends.json"));

        // The page Epic shows a signed-in user: its JSON carries a fresh authorization code.
        app.MapGet("/id/api/redirect", (string? clientId) =>
            clientId != store.Client.Split(':')[0]
                ? Error(400, "errors.com.epicgames.account.client_not_found", "Sorry, the client was not found.")
                : Results.Json(new { redirectUrl = "", authorizationCode = store.IssueCode(), exchangeCode = (string?)null, sid = (string?)null }));

        app.MapPost("/account/api/oauth/token", async (HttpRequest req) =>
        {
            if (!AuthenticationHeaderValue.TryParse(req.Headers.Authorization.ToString(), out var auth) ||
                !auth.Scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase) ||
                auth.Parameter != Convert.ToBase64String(Encoding.UTF8.GetBytes(store.Client)))
                return Error(401, "errors.com.epicgames.account.invalid_client_credentials", "Sorry the client credentials you are using are invalid");
            var form = await req.ReadFormAsync();
            if (form["grant_type"] != "authorization_code")
                return Error(400, "errors.com.epicgames.common.oauth.unsupported_grant_type", "Unsupported grant type: " + form["grant_type"]);
            var token = store.Exchange(form["code"].ToString());
            if (token == null)
                return Error(400, "errors.com.epicgames.account.oauth.authorization_code_not_found",
                    "Sorry the authorization code you supplied was not found. It is possible that it was no longer valid");
            // Tokens are kept until the stub stops, so the announced expires_in of 7200 seconds is
            // never enforced; Epic rejects a token once it has expired.
            return Results.Json(new { access_token = token, expires_in = 7200, token_type = "bearer", account_id = store.Me,
                client_id = store.Client.Split(':')[0], displayName = store.Accounts.GetValueOrDefault(store.Me) });
        });

        app.MapGet("/account/api/public/account", (HttpRequest req) =>
        {
            if (store.From(req) == null) return InvalidToken();
            var ids = req.Query["accountId"];
            if (ids.Count > 100) return Error(400, "errors.com.epicgames.account.too_many_accounts", "Sorry, too many accounts requested.");
            lock (store.Lock)
                return Results.Json(ids.Where(id => id != null && store.Accounts.ContainsKey(id)).Distinct().Select(id =>
                {
                    var o = new JsonObject { ["id"] = id };
                    if (store.Accounts[id!] is { } name) o["displayName"] = name;
                    return o;
                }).ToList());
        });

        var friends = app.MapGroup("/friends/api/v1/{me}");

        friends.MapGet("/summary", (HttpRequest req, string me) =>
        {
            if (Deny(store, req, me) is { } denied) return denied;
            lock (store.Lock)
                return Results.Json(new
                {
                    friends = store.Friends, incoming = store.Incoming, outgoing = store.Outgoing,
                    suggested = Array.Empty<object>(), blocklist = store.Blocked.Select(id => new { accountId = id }).ToList()
                });
        });

        // Removes a friend, or declines / cancels a pending request.
        friends.MapDelete("/friends/{id}", (HttpRequest req, string me, string id) =>
        {
            if (Deny(store, req, me) is { } denied) return denied;
            lock (store.Lock)
                return store.Friends.RemoveAll(e => e.AccountId == id) + store.Incoming.RemoveAll(e => e.AccountId == id)
                       + store.Outgoing.RemoveAll(e => e.AccountId == id) > 0
                    ? Results.NoContent()
                    : Error(404, "errors.com.epicgames.friends.friendship_not_found", $"Friendship between {me} and {id} does not exist");
        });

        friends.MapDelete("/blocklist/{id}", (HttpRequest req, string me, string id) =>
        {
            if (Deny(store, req, me) is { } denied) return denied;
            lock (store.Lock)
                return store.Blocked.Remove(id)
                    ? Results.NoContent()
                    : Error(404, "errors.com.epicgames.friends.account_not_blocked", $"Account {id} is not blocked by {me}");
        });

        return app;
    }
}
