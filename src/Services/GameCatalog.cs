using System.Net.Http.Json;
using System.Text.Json;

namespace LansaNex.Services;

/// <summary>Catalogue des jeux partagé, servi par le serveur (GET /api/games) ; à défaut, la liste
/// intégrée de GameOptimizerService.</summary>
public static class GameCatalog
{
    /// <summary>Dernière liste reçue du serveur ; null tant qu'aucune n'a été chargée.</summary>
    public static List<GameProfile>? Games { get; private set; }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Ne lève jamais : serveur injoignable ou réponse invalide donnent la dernière liste
    /// reçue, sinon la liste intégrée.</summary>
    public static async Task<List<GameProfile>> LoadAsync()
    {
        try
        {
            using var http = AuthService.CreateClient();
            var list = await http.GetFromJsonAsync<List<GameProfile>>("/api/games", Json);
            list?.RemoveAll(g => string.IsNullOrWhiteSpace(g.Id) || string.IsNullOrWhiteSpace(g.Name));
            if (list is { Count: > 0 })
            {
                Games = list;
                return list;
            }
        }
        catch { }
        return Games ?? GameOptimizerService.GetGames();
    }

    /// <summary>Adresses des logos du catalogue (pour le préchargement au démarrage).</summary>
    public static IEnumerable<string> LogoUrls() =>
        (Games ?? new List<GameProfile>()).Select(g => g.Logo).OfType<string>()
            .Where(u => u.StartsWith("http", StringComparison.OrdinalIgnoreCase)).Distinct();
}
