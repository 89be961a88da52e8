// Stand-in for Epic Games' account and friends services (a game's server), not the real ones:
// everything lives in memory and is lost when it stops.
// Usage: dotnet run --project stubs/Epic -- [port]   (default 5090, loopback only)
using LansaNex.Stubs.Epic;

int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5090;
var app = EpicStub.Create(port);
var url = $"http://127.0.0.1:{port}";
Console.WriteLine($"Stand-in Epic services on {url}  (LANSANEX_EPIC_WWW, LANSANEX_EPIC_ACCOUNT and LANSANEX_EPIC_FRIENDS={url})");
app.Run();
