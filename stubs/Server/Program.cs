// Stand-in for the app's own backend, not the real service: everything lives in memory and is lost
// when it stops. Usage: dotnet run --project stubs/Server -- [port]   (default 5080, loopback only)
using LansaNex.Stubs;

int port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5080;
var app = StubServer.Create(port);
Console.WriteLine($"Stand-in backend on http://127.0.0.1:{port}  (LANSANEX_SERVER=http://127.0.0.1:{port})");
app.Run();
