using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace LansaNex.Services;

/// <summary>Un compte Epic d'une des listes (ami, demande reçue ou envoyée, bloqué).</summary>
public class EpicFriend
{
    public string AccountId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>Date d'ajout de l'ami ou d'envoi de la demande (MinValue quand Epic ne la donne pas).</summary>
    public DateTime Created { get; set; }
}

/// <summary>Les listes du compte Epic connecté, lues en une fois.</summary>
public class EpicFriendLists
{
    public List<EpicFriend> Friends { get; } = new();
    public List<EpicFriend> Incoming { get; } = new();
    public List<EpicFriend> Outgoing { get; } = new();
    public List<EpicFriend> Blocked { get; } = new();
}

/// <summary>Tris proposés par la page Amis Fortnite.</summary>
public enum FriendSort { Name, Newest, Oldest }

/// <summary>
/// Amis Fortnite : client des services web publics d'Epic (compte et amis). Le code d'autorisation
/// donné par EpicLoginWindow est échangé contre un jeton ; ensuite lecture des amis, demandes et
/// bloqués (avec leurs pseudos), suppression et déblocage. Ne lève jamais : les erreurs reviennent
/// en messages. Adresses et client : valeurs publiques d'Epic, remplacées par les variables
/// d'environnement LANSANEX_EPIC_WWW / _ACCOUNT / _FRIENDS / _CLIENT (« id:secret »).
/// </summary>
public static class EpicFriendsService
{
    public static string WebUrl { get; set; } = Env("LANSANEX_EPIC_WWW", "https://www.epicgames.com");
    public static string AccountUrl { get; set; } = Env("LANSANEX_EPIC_ACCOUNT", "https://account-public-service-prod.ol.epicgames.com");
    public static string FriendsUrl { get; set; } = Env("LANSANEX_EPIC_FRIENDS", "https://friends-public-service-prod.ol.epicgames.com");
    /// <summary>Client OAuth « id:secret » (client public du jeu Fortnite).</summary>
    public static string Client { get; set; } = Environment.GetEnvironmentVariable("LANSANEX_EPIC_CLIENT")?.Trim() is { Length: > 0 } c
        ? c : "3446cd72694c4a4485d81b77adbb2141:9209d4a5e25a457fb9b07489d313b41a";

    /// <summary>Page Epic qui affiche le code d'autorisation (JSON « authorizationCode ») une fois connecté.</summary>
    public static string RedirectUrl => $"{WebUrl}/id/api/redirect?clientId={Client.Split(':')[0]}&responseType=code";

    public static string? AccountId { get; private set; }
    public static string? DisplayName { get; private set; }
    private static string? _token;
    public static bool IsConnected => _token != null;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static string Env(string name, string fallback)
    {
        var url = Environment.GetEnvironmentVariable(name)?.Trim().TrimEnd('/');
        return Uri.TryCreate(url, UriKind.Absolute, out _) ? url! : fallback;
    }

    /// <summary>Échange le code contre un jeton ; null si connecté, sinon le message d'erreur.</summary>
    public static async Task<string?> ConnectAsync(string code)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, AccountUrl + "/account/api/oauth/token")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                    { ["grant_type"] = "authorization_code", ["code"] = code.Trim() })
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(Client)));
            using var resp = await Http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode) return Error(resp.StatusCode, body);
            var root = JsonDocument.Parse(body).RootElement;
            _token = root.GetProperty("access_token").GetString();
            AccountId = root.GetProperty("account_id").GetString();
            DisplayName = root.TryGetProperty("displayName", out var dn) ? dn.GetString() : null;
            return null;
        }
        catch { return "Impossible de joindre Epic (vérifiez votre connexion)."; }
    }

    /// <summary>Amis, demandes reçues/envoyées et bloqués, avec leurs pseudos (ordre d'Epic).</summary>
    public static async Task<(EpicFriendLists? Lists, string? Error)> GetListsAsync()
    {
        if (!IsConnected) return (null, "Connectez-vous d'abord avec votre compte Epic.");
        try
        {
            var (summary, err) = await SendAsync(HttpMethod.Get, $"{FriendsUrl}/friends/api/v1/{AccountId}/summary");
            if (err != null) return (null, err);
            var root = JsonDocument.Parse(summary).RootElement;
            var lists = new EpicFriendLists();
            Read(root, "friends", lists.Friends);
            Read(root, "incoming", lists.Incoming);
            Read(root, "outgoing", lists.Outgoing);
            Read(root, "blocklist", lists.Blocked);

            // Pseudos : recherche de comptes par identifiants, 100 au plus par requête.
            var all = lists.Friends.Concat(lists.Incoming).Concat(lists.Outgoing).Concat(lists.Blocked).ToList();
            var names = new Dictionary<string, string>();
            foreach (var chunk in all.Select(f => f.AccountId).Distinct().Chunk(100))
            {
                var (json, lerr) = await SendAsync(HttpMethod.Get, AccountUrl + "/account/api/public/account?"
                    + string.Join("&", chunk.Select(id => "accountId=" + Uri.EscapeDataString(id))));
                if (lerr != null) return (null, lerr);
                foreach (var a in JsonDocument.Parse(json).RootElement.EnumerateArray())
                    if (a.TryGetProperty("displayName", out var n) && n.GetString() is { Length: > 0 } name)
                        names[a.GetProperty("id").GetString()!] = name;
            }
            // Un compte sans pseudo Epic (compte console) garde son identifiant.
            foreach (var f in all) f.DisplayName = names.TryGetValue(f.AccountId, out var n) ? n : f.AccountId;
            return (lists, null);
        }
        catch { return (null, "Impossible de joindre Epic (vérifiez votre connexion)."); }
    }

    private static void Read(JsonElement root, string key, List<EpicFriend> into)
    {
        if (!root.TryGetProperty(key, out var arr) || arr.ValueKind != JsonValueKind.Array) return;
        foreach (var e in arr.EnumerateArray())
            into.Add(new EpicFriend
            {
                AccountId = e.GetProperty("accountId").GetString() ?? "",
                Created = e.TryGetProperty("created", out var c) && c.TryGetDateTime(out var d) ? d : DateTime.MinValue
            });
    }

    /// <summary>Supprime un ami, ou refuse / annule une demande en attente ; null si fait, sinon le message.</summary>
    public static Task<string?> RemoveAsync(string accountId) => DeleteAsync("friends", accountId);

    /// <summary>Débloque un joueur ; null si fait, sinon le message.</summary>
    public static Task<string?> UnblockAsync(string accountId) => DeleteAsync("blocklist", accountId);

    private static async Task<string?> DeleteAsync(string list, string accountId)
    {
        if (!IsConnected) return "Connectez-vous d'abord avec votre compte Epic.";
        try
        {
            return (await SendAsync(HttpMethod.Delete,
                $"{FriendsUrl}/friends/api/v1/{AccountId}/{list}/{Uri.EscapeDataString(accountId)}")).Error;
        }
        catch { return "Impossible de joindre Epic (vérifiez votre connexion)."; }
    }

    /// <summary>Requête avec le jeton ; un jeton refusé (expiré) déconnecte.</summary>
    private static async Task<(string Body, string? Error)> SendAsync(HttpMethod method, string url)
    {
        using var req = new HttpRequestMessage(method, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        using var resp = await Http.SendAsync(req);
        var body = await resp.Content.ReadAsStringAsync();
        if (resp.IsSuccessStatusCode) return (body, null);
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            _token = null;
            return ("", "Session Epic expirée : reconnectez-vous.");
        }
        return ("", Error(resp.StatusCode, body));
    }

    /// <summary>Message d'une réponse d'erreur Epic (errorCode / errorMessage).</summary>
    private static string Error(HttpStatusCode status, string body)
    {
        string code = "", message = "";
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            code = root.TryGetProperty("errorCode", out var c) ? c.GetString() ?? "" : "";
            message = root.TryGetProperty("errorMessage", out var m) ? m.GetString() ?? "" : "";
        }
        catch { }
        if (code.EndsWith("authorization_code_not_found")) return "Code Epic invalide ou expiré : reconnectez-vous.";
        return "Epic a refusé la demande" + (message.Length > 0 ? " : " + message : $" (erreur {(int)status}).");
    }

    /// <summary>Ordre d'affichage de la page : par pseudo, ou par date (du plus récent ou du plus ancien).</summary>
    public static List<EpicFriend> Sort(IEnumerable<EpicFriend> list, FriendSort sort)
    {
        var byName = StringComparer.InvariantCultureIgnoreCase;
        return sort switch
        {
            FriendSort.Newest => list.OrderByDescending(f => f.Created).ThenBy(f => f.DisplayName, byName).ToList(),
            FriendSort.Oldest => list.OrderBy(f => f.Created).ThenBy(f => f.DisplayName, byName).ToList(),
            _ => list.OrderBy(f => f.DisplayName, byName).ToList()
        };
    }
}
