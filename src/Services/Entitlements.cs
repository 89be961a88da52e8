namespace LansaNex.Services;

/// <summary>Accès aux sections selon le palier. Les pages ouvertes à tous vérifient elles-mêmes leurs
/// options payantes.</summary>
public static class Entitlements
{
    public static bool Allowed(string key) => key switch
    {
        "Admin" => Session.IsAdmin,
        "Ai" or "Advanced" => Session.IsPro,
        _ => true
    };

    public static string RequiredLabel(string key) => key switch
    {
        "Admin" => "Admin",
        "Ai" or "Advanced" => "Pro",
        _ => "Gratuit"
    };

    public static string TierLabel => Session.IsGuest ? "Invité"
        : Session.IsPremium ? "Premium" : Session.IsPro ? "Pro" : "Gratuit";

    public static bool CanAggressive => Session.IsPremium;
}
