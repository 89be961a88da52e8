namespace LansaNex.Services;

/// <summary>Jeu du catalogue : exécutables, options de lancement, conseils, logo.</summary>
public class GameProfile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Emoji { get; set; } = "";
    public string[] ExeNames { get; set; } = Array.Empty<string>();
    public string? LaunchOptions { get; set; }
    public string[] Tips { get; set; } = Array.Empty<string>();
    /// <summary>URL de l'image (bannière Steam ou logo transparent).</summary>
    public string? Logo { get; set; }
}

/// <summary>Résultat de GameOptimizerService.OptimizeAsync.</summary>
public class GameOptimizeResult
{
    public List<string> Applied { get; } = new();
    /// <summary>Null quand l'exécutable du jeu n'a pas été trouvé.</summary>
    public string? ExePath { get; set; }
    public bool Detected => !string.IsNullOrEmpty(ExePath);
    public bool Ok { get; set; }
    public bool RebootHint { get; set; }
    public Action? Revert { get; set; }
}
