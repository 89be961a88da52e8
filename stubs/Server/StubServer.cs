// Stand-in for the app's own backend, not the real service: builds the loopback web app and maps
// every route group. Tests call Create(0, store) in-process and read the bound address from Urls.
namespace LansaNex.Stubs;

public static class StubServer
{
    public static WebApplication Create(int port, Store? store = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        store ??= new Store();
        app.MapAuth(store);
        app.MapAi(store);
        app.MapUpdate(store);
        app.MapCloud(store);
        app.MapGames(store);
        return app;
    }
}
