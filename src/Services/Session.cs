namespace LansaNex.Services;

/// <summary>État de la session en cours : serveur, compte, palier et abonnement.</summary>
public static class Session
{
    public static string ServerUrl { get; set; } = ServerConfig.Resolve();
    public static string? Token { get; set; }
    public static string? Email { get; set; }
    public static string? Username { get; set; }
    /// <summary>"Free", "Pro" ou "Premium".</summary>
    public static string? Tier { get; set; } = "Free";
    public static bool IsAdmin { get; set; }
    public static bool IsGuest { get; set; }

    /// <summary>Premium inclut tout ce que Pro donne.</summary>
    public static bool IsPro => Tier is "Pro" or "Premium";
    public static bool IsPremium => Tier == "Premium";

    public static bool SubActive { get; set; }
    public static bool SubCancelAtPeriodEnd { get; set; }
    /// <summary>Fin de période de l'abonnement, en secondes Unix.</summary>
    public static long SubPeriodEnd { get; set; }

    /// <summary>Peut être déclenché hors du thread UI.</summary>
    public static event Action? TierChanged;
    public static void RaiseTierChanged() => TierChanged?.Invoke();
}

/// <summary>Connexion persistante (« rester connecté ») : seuls le jeton et l'e-mail sont conservés.</summary>
public static class SessionStore
{
    private const string FileName = "session.json";

    public static void Save(string? token, string? email) => SettingsFile.Write(FileName, new { token, email });

    public static (string? token, string? email) Load()
    {
        string? token = null, email = null;
        SettingsFile.Read(FileName, el =>
        {
            if (el.TryGetProperty("token", out var t)) token = t.GetString();
            if (el.TryGetProperty("email", out var e)) email = e.GetString();
        });
        return (token, email);
    }

    public static void Clear() => SettingsFile.Delete(FileName);
}
