namespace LansaNex.Models;

/// <summary>
/// Serveur DNS proposé (Réseau &amp; DNS). Classe ordinaire : NetworkView s'en sert comme clé
/// de dictionnaire et y écrit LatencyMs, l'égalité reste donc celle de l'instance.
/// </summary>
public class DnsProvider
{
    public string Name { get; set; } = "";
    public string Primary { get; set; } = "";
    public string Secondary { get; set; } = "";

    /// <summary>Ligne d'adresses affichée sous le nom, ex. « 1.1.1.1 / 1.0.0.1 ».</summary>
    public string Display => string.IsNullOrEmpty(Secondary) ? Primary : Primary + " / " + Secondary;

    /// <summary>Dernière latence mesurée (ms) ; 0 ou moins = pas de réponse.</summary>
    public double LatencyMs { get; set; }
}
