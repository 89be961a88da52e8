/*
 * Tests EpicFriendsService, the app's client for Epic's account and friends APIs, against an Epic
 * stub server started for each test on its own EpicStore. Each test first turns an authorization
 * code read from the stub's redirect page into a session. It then reads or edits the friend,
 * request and block lists. The last test checks that each failure comes back as a French message
 * rather than an exception.
 */
using System.Net.Http.Json;
using System.Text.Json;
using LansaNex.Services;
using LansaNex.Stubs.Epic;
using Microsoft.AspNetCore.Builder;

namespace LansaNex.Tests;

/// <summary>Amis Fortnite: the app's Epic client against a fresh Epic stand-in per test.</summary>
public sealed class FriendsTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own store from
    /// data/epic-friends.json and never sees another test's edits.
    /// </summary>
    private readonly EpicStore _epic = new(Path.Combine(AppContext.BaseDirectory, "data", "epic-friends.json"));
    private WebApplication? _app;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port, read back from Urls.
        _app = EpicStub.Create(0, _epic);
        await _app.StartAsync();
        // The three service URLs are static, so each test points them at its own stub; this also
        // undoes the AccountUrl change made by the failure test.
        EpicFriendsService.WebUrl = EpicFriendsService.AccountUrl = EpicFriendsService.FriendsUrl = _app.Urls.First();
    }

    public async Task DisposeAsync() { if (_app != null) await _app.DisposeAsync(); }

    /// <summary>What EpicLoginWindow reads: the authorizationCode of the page at RedirectUrl.</summary>
    private static async Task<string> CodeAsync()
    {
        using var http = new HttpClient();
        var page = await http.GetFromJsonAsync<JsonElement>(EpicFriendsService.RedirectUrl);
        return page.GetProperty("authorizationCode").GetString()!;
    }

    private static async Task<EpicFriendLists> ConnectAndReadAsync()
    {
        // ConnectAsync returns null on success and a message on failure.
        Assert.Null(await EpicFriendsService.ConnectAsync(await CodeAsync()));
        var (lists, err) = await EpicFriendsService.GetListsAsync();
        Assert.Null(err);
        return lists!;
    }

    private static string[] Names(IEnumerable<EpicFriend> list, FriendSort sort) =>
        EpicFriendsService.Sort(list, sort).Select(f => f.DisplayName).ToArray();

    [Fact]
    public async Task A_code_is_exchanged_and_the_three_lists_read_with_names_sorted_as_the_page_sorts()
    {
        var lists = await ConnectAndReadAsync();

        Assert.True(EpicFriendsService.IsConnected);
        Assert.Equal("MoiFN", EpicFriendsService.DisplayName);
        // The account without an Epic display name keeps its id.
        Assert.Equal(new[] { "4f1c8b5a6e3d4c9b2a7f0e5d6c1b3a84", "Alpha", "bravo_tv", "Élodie", "zoé" }, Names(lists.Friends, FriendSort.Name));
        // Newest is the exact reverse of Oldest for this data, and the Name order puts Élodie
        // between bravo_tv and zoé rather than after z.
        Assert.Equal(new[] { "zoé", "Élodie", "bravo_tv", "Alpha", "4f1c8b5a6e3d4c9b2a7f0e5d6c1b3a84" }, Names(lists.Friends, FriendSort.Newest));
        Assert.Equal(new[] { "4f1c8b5a6e3d4c9b2a7f0e5d6c1b3a84", "Alpha", "bravo_tv", "Élodie", "zoé" }, Names(lists.Friends, FriendSort.Oldest));
        Assert.Equal(new[] { "Kevin" }, Names(lists.Incoming, FriendSort.Name));
        Assert.Equal(new[] { "MaxBuild" }, Names(lists.Outgoing, FriendSort.Name));
        Assert.Equal(new[] { "N00b", "Troll42" }, Names(lists.Blocked, FriendSort.Name));
    }

    [Fact]
    public async Task Removed_friends_and_requests_and_an_unblocked_player_are_gone_from_the_next_read()
    {
        var lists = await ConnectAndReadAsync();
        var alpha = lists.Friends.Single(f => f.DisplayName == "Alpha");

        // A friend, an incoming request and an outgoing request are all removed through the same
        // call, each returning null on success.
        Assert.Null(await EpicFriendsService.RemoveAsync(alpha.AccountId));
        Assert.Null(await EpicFriendsService.RemoveAsync(lists.Incoming[0].AccountId));
        Assert.Null(await EpicFriendsService.RemoveAsync(lists.Outgoing[0].AccountId));
        Assert.Null(await EpicFriendsService.UnblockAsync(lists.Blocked.Single(f => f.DisplayName == "Troll42").AccountId));

        var (next, err) = await EpicFriendsService.GetListsAsync();
        Assert.Null(err);
        Assert.Equal(new[] { "4f1c8b5a6e3d4c9b2a7f0e5d6c1b3a84", "bravo_tv", "Élodie", "zoé" }, Names(next!.Friends, FriendSort.Name));
        Assert.Empty(next.Incoming);
        Assert.Empty(next.Outgoing);
        Assert.Equal(new[] { "N00b" }, Names(next.Blocked, FriendSort.Name));

        // Already gone: Epic's refusal comes back as a message.
        Assert.StartsWith("Epic a refusé la demande", await EpicFriendsService.RemoveAsync(alpha.AccountId));
    }

    [Fact]
    public async Task An_invalid_code_an_expired_session_and_an_unreachable_Epic_come_back_as_messages()
    {
        Assert.Equal("Code Epic invalide ou expiré : reconnectez-vous.", await EpicFriendsService.ConnectAsync("pas-un-code-epic"));
        // A code is good once.
        var code = await CodeAsync();
        Assert.Null(await EpicFriendsService.ConnectAsync(code));
        Assert.Equal("Code Epic invalide ou expiré : reconnectez-vous.", await EpicFriendsService.ConnectAsync(code));

        // Clearing the stub's tokens under its lock ends the app's session on the server side.
        lock (_epic.Lock) _epic.Tokens.Clear();
        Assert.Equal("Session Epic expirée : reconnectez-vous.", (await EpicFriendsService.GetListsAsync()).Error);
        // The expired session also drops the local connection, so later calls are refused before
        // reaching Epic.
        Assert.False(EpicFriendsService.IsConnected);
        Assert.Equal("Connectez-vous d'abord avec votre compte Epic.", await EpicFriendsService.UnblockAsync("x"));

        // Port 1 on loopback has no listener, so the code exchange cannot connect.
        EpicFriendsService.AccountUrl = "http://127.0.0.1:1";
        Assert.Equal("Impossible de joindre Epic (vérifiez votre connexion).", await EpicFriendsService.ConnectAsync(await CodeAsync()));
    }
}
