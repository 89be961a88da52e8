// Stand-in for the app's own backend, not the real service: the in-memory state every route group
// shares (accounts, tokens, crash reports, event listeners). Other route groups add their own state
// to this partial class in their own files.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace LansaNex.Stubs;

public partial class Store
{
    public class Account
    {
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public required string Email { get; init; }
        public string? Username { get; set; }
        public required byte[] Salt { get; init; }
        public required byte[] PasswordHash { get; init; }
        // Every account starts Free; only a test's own call may set a paid tier, a subscription or admin.
        public string Tier { get; set; } = "Free";
        public bool IsAdmin { get; set; }
        public bool SubActive { get; set; }
        public bool SubCancelAtPeriodEnd { get; set; }
        public long SubPeriodEnd { get; set; }
        public DateTime CreatedAt { get; } = DateTime.UtcNow;
    }

    public readonly object Lock = new();
    public readonly List<Account> Accounts = new();
    public readonly List<JsonObject> Crashes = new();
    private readonly Dictionary<string, Account> _tokens = new();
    private readonly List<Channel<string>> _listeners = new();

    public Account? Find(string emailOrUsername)
    {
        lock (Lock)
            return Accounts.FirstOrDefault(a => a.Email.Equals(emailOrUsername, StringComparison.OrdinalIgnoreCase)
                || (a.Username != null && a.Username.Equals(emailOrUsername, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Null when the e-mail is already taken.</summary>
    public Account? Register(string email, string password, string? username)
    {
        lock (Lock)
        {
            if (Find(email) != null || (!string.IsNullOrWhiteSpace(username) && Find(username) != null)) return null;
            var salt = RandomNumberGenerator.GetBytes(16);
            var acc = new Account { Email = email, Username = string.IsNullOrWhiteSpace(username) ? null : username, Salt = salt, PasswordHash = Hash(password, salt) };
            Accounts.Add(acc);
            return acc;
        }
    }

    public Account? Login(string identifier, string password)
    {
        var acc = Find(identifier);
        return acc != null && CryptographicOperations.FixedTimeEquals(acc.PasswordHash, Hash(password, acc.Salt)) ? acc : null;
    }

    public string IssueToken(Account acc)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        lock (Lock) _tokens[token] = acc;
        return token;
    }

    public void Revoke(string token) { lock (Lock) _tokens.Remove(token); }

    /// <summary>The account behind the request's bearer token, if any, its ended gift-card grant ended.</summary>
    public Account? From(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        lock (Lock)
        {
            var a = _tokens.GetValueOrDefault(auth[7..].Trim());
            if (a != null) ExpireGrant(a);
            return a;
        }
    }

    public static string? BearerOf(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth[7..].Trim() : null;
    }

    /// <summary>Sends an SSE event (e.g. "update") to every open /api/events stream.</summary>
    public void Publish(string evt) { lock (_listeners) foreach (var c in _listeners) c.Writer.TryWrite(evt); }

    public Channel<string> Listen()
    {
        var ch = Channel.CreateUnbounded<string>();
        lock (_listeners) _listeners.Add(ch);
        return ch;
    }

    public void Unlisten(Channel<string> ch) { lock (_listeners) _listeners.Remove(ch); }

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
}
