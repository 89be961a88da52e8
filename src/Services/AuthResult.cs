namespace LansaNex.Services;

/// <summary>Réponse de /api/login et /api/register.</summary>
public class AuthResult
{
    public bool Ok { get; set; }
    public bool NeedVerify { get; set; }
    public bool MfaRequired { get; set; }
    public string? Email { get; set; }
    public string? Error { get; set; }
}

/// <summary>État de la connexion au serveur (écran de démarrage).</summary>
public class ServerStatus
{
    public bool Reachable { get; set; }
    public bool Secure { get; set; }
    public bool Local { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>Réponse de /api/checkout : page de paiement, démo ou erreur.</summary>
public class CheckoutResult
{
    public string? Url { get; set; }
    public string? Error { get; set; }
    public bool Simulated { get; set; }
}
