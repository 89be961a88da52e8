using System.IO;
using System.Text.Json;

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
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LansaNex", "session.json");

    public static void Save(string? token, string? email)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new { token, email }));
        }
        catch { }
    }

    public static (string? token, string? email) Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return (null, null);
            var root = JsonDocument.Parse(File.ReadAllText(FilePath)).RootElement;
            return (root.TryGetProperty("token", out var t) ? t.GetString() : null,
                    root.TryGetProperty("email", out var e) ? e.GetString() : null);
        }
        catch { return (null, null); }
    }

    public static void Clear()
    {
        try { File.Delete(FilePath); } catch { }
    }
}
