/*
 * Exposes the admin endpoints of the cloud API as typed async calls built on CloudService. Reads
 * go through GetAsync, and a null result is replaced by a freshly constructed empty object or
 * list. Changes go through SendAsync or PostAsync, and their reply tuple is not surfaced to
 * callers. Payment and gift card replies are first read into private page classes and then
 * unpacked into tuples. The public classes are plain field holders for the server's JSON.
 */
using System.Net.Http;
using System.Text.Json;

namespace LansaNex.Services;

/// <summary>Stats globales + utilisateur (vue admin).</summary>
public class AdminStats
{
    /// <summary>
    /// Every count stays at zero when GetStatsAsync falls back to a new instance.
    /// </summary>
    public int Users, Devices, Benchmarks, Paying, Free, Pro, Premium;
    public int Referrals, ReferralsPaid;
}
public class AdminUser
{
    /// <summary>
    /// Tier starts as "Free" and the strings start empty, so an instance built without those values
    /// shows the free plan and blank text rather than nulls.
    /// </summary>
    public string Id = "", Email = "", Tier = "Free", Country = "", CreatedAt = "";
    public bool IsAdmin;
    public int Devices, Benches;
}
public class AdminPayment { public string Email = "", Tier = "", CreatedAt = ""; }
public class AdminGift
{
    public string Code = "", Tier = "", Status = "", RedeemedEmail = "", CreatedAt = "";
    public int Days, ValueCents;
}

/// <summary>Client du back-office (menu Administration) ; le serveur refuse un compte non admin.
/// Ne lève jamais d'exception : en cas d'échec, résultat vide.</summary>
public static class AdminService
{
    /// <summary>
    /// These private classes mirror the reply shapes of the payments and gift card endpoints. Their
    /// lists start empty, so a reply that lacks the list still hands callers a non-null collection.
    /// </summary>
    private class PaymentPage { public List<AdminPayment> Subs { get; set; } = new(); public int Pro { get; set; } public int Premium { get; set; } public double Mrr { get; set; } }
    private class GiftPage { public List<AdminGift> Codes { get; set; } = new(); public int Total { get; set; } public int Active { get; set; } public int Used { get; set; } }
    private class GiftBatch { public List<string> Codes { get; set; } = new(); }

    public static async Task<AdminStats> GetStatsAsync() =>
        await CloudService.GetAsync<AdminStats>("/api/admin/stats") ?? new();

    public static async Task<List<AdminUser>> GetUsersAsync() =>
        await CloudService.GetAsync<List<AdminUser>>("/api/admin/users") ?? new();

    /// <summary>
    /// The task returned by SendAsync is exposed only as a plain Task, so callers can await the
    /// call but never see whether it succeeded.
    /// </summary>
    public static Task DeleteUserAsync(string userId) =>
        CloudService.SendAsync(HttpMethod.Delete, "/api/admin/users/" + CloudService.Id(userId));

    /// <summary>tier : "Free", "Pro" ou "Premium".</summary>
    public static Task SetTierAsync(string userId, string tier) =>
        CloudService.PostAsync($"/api/admin/users/{CloudService.Id(userId)}/tier", new { tier });

    /// <summary>Abonnés payants, nombre d'abonnés Pro / Premium et revenu mensuel estimé (€).</summary>
    public static async Task<(List<AdminPayment> Subs, int Pro, int Premium, double Mrr)> GetPaymentsAsync()
    {
        // A null reply becomes an empty page, giving an empty list, zero counts and an Mrr of 0.
        var p = await CloudService.GetAsync<PaymentPage>("/api/admin/payments") ?? new();
        return (p.Subs, p.Pro, p.Premium, p.Mrr);
    }

    public static async Task<(List<AdminGift> Codes, int Total, int Active, int Used)> GetGiftcardsAsync()
    {
        var g = await CloudService.GetAsync<GiftPage>("/api/admin/giftcards") ?? new();
        return (g.Codes, g.Total, g.Active, g.Used);
    }

    /// <summary>Génère un lot de cartes ; rend les codes créés (liste vide en cas d'échec).</summary>
    public static async Task<List<string>> GenGiftcardsAsync(string tier, int days, int quantity)
    {
        // Only the success flag and the body are used; the middle element of the reply tuple is
        // discarded.
        var (ok, _, body) = await CloudService.SendAsync(HttpMethod.Post, "/api/admin/giftcards", new { tier, days, quantity });
        if (!ok) return new();
        // A body that fails to parse, or that parses without a code list, gives an empty list
        // instead of an exception.
        try { return body.Deserialize<GiftBatch>(CloudService.Json)?.Codes ?? new(); } catch { return new(); }
    }

    public static Task DeleteGiftcardAsync(string code) =>
        CloudService.SendAsync(HttpMethod.Delete, "/api/admin/giftcards/" + CloudService.Id(code));
}
