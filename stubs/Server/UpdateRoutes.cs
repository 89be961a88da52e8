// Stand-in for the app's own backend, not the real service: the update announcement (latest version,
// installer URL, SHA-256, notes, mandatory flag) and the installer download. It announces what
// Store.Announced holds: by default the app's own version, so no update.
namespace LansaNex.Stubs;

public static class UpdateRoutes
{
    public static void MapUpdate(this WebApplication app, Store store)
    {
        app.MapGet("/api/update", (HttpRequest req) =>
        {
            var u = store.Announced;
            return Results.Json(new
            {
                version = u.Version,
                url = u.Installer == null ? "" : $"{req.Scheme}://{req.Host}/download/{u.FileName}",
                sha256 = u.Sha256, notes = u.Notes, mandatory = u.Mandatory
            });
        });

        app.MapGet("/download/{name}", (string name) =>
        {
            var u = store.Announced;
            return u.Installer != null && name == u.FileName
                ? Results.File(u.Installer, "application/octet-stream", name)
                : Results.NotFound();
        });
    }
}
