using System.Runtime.CompilerServices;
using LansaNex.Services;
using LansaNex.Stubs;
using Microsoft.AspNetCore.Builder;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LansaNex.Tests;

static class TestSetup
{
    /// <summary>The app keeps its files under the user's profile: every run gets a fresh one.</summary>
    [ModuleInitializer]
    internal static void IsolateProfile()
    {
        var home = Path.Combine(Path.GetTempPath(), "lansanex-tests-" + Guid.NewGuid().ToString("N"));
        // GetFolderPath answers "" for a folder that doesn't exist, so both are made here.
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, ".config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, ".local", "share")).FullName);
    }
}

/// <summary>The backend stand-in, started in-process on a free loopback port; the app points at it.</summary>
public sealed class StubFixture : IAsyncLifetime
{
    public Store Store { get; } = new();
    private WebApplication? _app;
    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _app = StubServer.Create(0, Store);
        await _app.StartAsync();
        Url = _app.Urls.First();
        Session.ServerUrl = Url;
    }

    public async Task DisposeAsync() { if (_app != null) await _app.DisposeAsync(); }

    /// <summary>A new account, signed in through the app's own client.</summary>
    public async Task<string> SignUpAsync(string password = "motdepasse1")
    {
        var email = "u" + Guid.NewGuid().ToString("N")[..10] + "@test.local";
#pragma warning disable CS0618
        var res = await AuthService.RegisterAsync(email, password, consent: true, consentPolicyVersion: null);
#pragma warning restore CS0618
        Assert.True(res.Ok, res.Error);
        return email;
    }
}

[CollectionDefinition("stub")]
public class StubCollection : ICollectionFixture<StubFixture> { }
