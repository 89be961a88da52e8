using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace LansaNex.Services;

/// <summary>
/// Contrôle de licence : demande au serveur (/api/me) le palier réellement accordé au compte.
/// <see cref="Tampered"/> est vrai quand <see cref="Session.Tier"/> revendique davantage.
/// Sans compte, le palier accordé est Gratuit ; sans réponse du serveur, aucun verdict.
/// </summary>
public static class LicenseGuard
{
    private static string? _granted;       // palier accordé au dernier contrôle
    private static string? _checkedTier;   // palier local au moment de ce contrôle
    private static int _checking;

    public static async Task BeginAsync()
    {
        if (Interlocked.Exchange(ref _checking, 1) == 1) return;
        try
        {
            string? claimed = Session.Tier, token = Session.Token, granted = "Free";
            if (!string.IsNullOrEmpty(token))
            {
                using var http = AuthService.CreateClient();
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await http.GetAsync("/api/me");
                if (resp.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                    granted = doc.RootElement.TryGetProperty("tier", out var t) ? t.GetString() : "Free";
                }
                else if (resp.StatusCode is not (System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden))
                    return;
            }
            _granted = granted;
            _checkedTier = claimed;
        }
        catch { }
        finally { _checking = 0; }
    }

    public static bool Tampered
    {
        get
        {
            if (_granted == null) return false;
            // Le palier local a changé depuis le contrôle (achat, carte cadeau…) : on redemande au
            // serveur avant de juger.
            if (_checkedTier != Session.Tier) { _ = BeginAsync(); return false; }
            return Rank(Session.Tier) > Rank(_granted);
        }
    }

    public static bool ShouldSabotage => Tampered;

    private static int Rank(string? tier) => tier switch { "Premium" => 2, "Pro" => 1, _ => 0 };
}
