/*
 * Checks that GameCatalog loads games from the backend and keeps them in GameCatalog.Games, and
 * that with the backend unreachable it returns GameOptimizerService's built-in list without
 * keeping it.
 */
using System.Net;
using System.Net.Sockets;
using LansaNex.Services;

namespace LansaNex.Tests;

[Collection("stub")]
public class GameCatalogTests
{
    [Fact]
    public async Task The_catalogue_comes_from_the_backend_and_falls_back_to_the_built_in_list()
    {
        var url = Session.ServerUrl;
        // Binding port 0 and then stopping the listener gives a loopback port with nothing
        // listening, so connections to it are refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        try
        {
            Session.ServerUrl = $"http://127.0.0.1:{port}";
            var offline = await GameCatalog.LoadAsync();
            Assert.Equal(GameOptimizerService.GetGames().Select(g => g.Id), offline.Select(g => g.Id));
            Assert.Null(GameCatalog.Games);
        }
        finally { Session.ServerUrl = url; }

        var online = await GameCatalog.LoadAsync();
        Assert.Same(online, GameCatalog.Games);
        Assert.Contains(online, g => g.Id == "cs2" && g.ExeNames.Contains("cs2.exe") && g.Logo!.Contains("steamstatic"));
        Assert.Contains(GameCatalog.LogoUrls(), u => u.Contains("/730/"));
    }
}
