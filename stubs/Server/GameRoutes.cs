// Stand-in for the app's own backend, not the real service: the shared game catalogue
// (GET /api/games, public), read from data/games.json beside the server.
using System.Text.Json.Nodes;

namespace LansaNex.Stubs;

public partial class Store
{
    /// <summary>The catalogue the route serves.</summary>
    public JsonArray Games { get; } = LoadGames();

    static JsonArray LoadGames()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "data", "games.json");
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsArray() : new JsonArray();
    }
}

public static class GameRoutes
{
    public static void MapGames(this WebApplication app, Store store)
    {
        app.MapGet("/api/games", () => { lock (store.Lock) return Results.Text(store.Games.ToJsonString(), "application/json"); });
    }
}
