// Stand-in for the app's own backend, not the real service: the in-memory state of the cloud routes
// (activity history, support tickets, benchmarks, public profiles, health scores, gift cards and the
// tier each redeemed card grants until its end).
using System.Security.Cryptography;

namespace LansaNex.Stubs;

public partial class Store
{
    public record HistoryEntry(string AccountId, string Email, string Type, string Title, string Detail, double? Value, DateTime CreatedAt);
    public record TicketMessage(bool FromAdmin, string Text, DateTime CreatedAt);

    public class Ticket
    {
        public string Id { get; } = Guid.NewGuid().ToString("N")[..12];
        public required string AccountId { get; init; }
        public required string Email { get; init; }
        public required string Subject { get; init; }
        public string Status { get; set; } = "open";
        public DateTime CreatedAt { get; } = DateTime.UtcNow;
        public List<TicketMessage> Messages { get; } = new();
    }

    public record Bench(string AccountId, string DeviceId, string DeviceName, string AppVersion, DateTime CreatedAt,
        double CpuMulti, double CpuSingle, double RamGBps, double DiskRead, double DiskWrite, double GpuGflops, string Gpu, string Cpu);

    public class GiftCard
    {
        public required string Code { get; init; }
        public required string Tier { get; init; }
        public required int Days { get; init; }
        /// <summary>"active" or "redeemed".</summary>
        public string Status { get; set; } = "active";
        public string RedeemedEmail { get; set; } = "";
        public DateTime CreatedAt { get; } = DateTime.UtcNow;
    }

    public readonly List<HistoryEntry> History = new();
    public readonly List<Ticket> Tickets = new();
    public readonly List<Bench> Benches = new();
    public readonly List<GiftCard> GiftCards = new();
    public readonly List<(string AccountId, DateTime When, int Score)> HealthScores = new();
    /// <summary>Accounts that take part in the leaderboard.</summary>
    public readonly HashSet<string> PublicProfiles = new();
    /// <summary>Tier granted by a gift card, per account, and when that grant ends.</summary>
    public readonly Dictionary<string, (string Tier, DateTime Until)> Grants = new();

    public static int Rank(string? tier) => tier switch { "Premium" => 2, "Pro" => 1, _ => 0 };

    /// <summary>A gift-card grant that has run out takes its tier back.</summary>
    public void ExpireGrant(Account a)
    {
        lock (Lock)
        {
            if (!Grants.TryGetValue(a.Id, out var g) || g.Until > DateTime.UtcNow) return;
            Grants.Remove(a.Id);
            if (a.Tier == g.Tier) a.Tier = "Free";
        }
    }

    /// <summary>Codes like LNX-7QK2-M9TD, without look-alike characters.</summary>
    public string NewGiftCode()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        lock (Lock)
            while (true)
            {
                var c = new string(RandomNumberGenerator.GetItems<char>(alphabet, 8));
                var code = $"LNX-{c[..4]}-{c[4..]}";
                if (!GiftCards.Any(g => g.Code == code)) return code;
            }
    }

    /// <summary>Removes the account, its sessions and everything stored for it.</summary>
    public void DeleteAccount(Account a)
    {
        lock (Lock)
        {
            Accounts.Remove(a);
            foreach (var t in _tokens.Where(kv => kv.Value == a).Select(kv => kv.Key).ToList()) _tokens.Remove(t);
            History.RemoveAll(h => h.AccountId == a.Id);
            Tickets.RemoveAll(t => t.AccountId == a.Id);
            Benches.RemoveAll(b => b.AccountId == a.Id);
            HealthScores.RemoveAll(h => h.AccountId == a.Id);
            PublicProfiles.Remove(a.Id);
            Grants.Remove(a.Id);
        }
    }
}
