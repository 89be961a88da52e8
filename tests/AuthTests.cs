/*
 * Checks sign-in, session restore, logout, checkout, tier tampering and crash reporting through
 * AuthService and related helpers against the in-memory backend. The server side is read straight
 * from stub.Store. RulesTests sits outside the stub collection and covers local rules that need no
 * server: entitlements, server address choice, busy-state nesting and process running. The static
 * Session fields are shared by every test in the process, which is why several tests set them
 * first or put them back at the end.
 */
using System.Net;
using System.Net.Http.Headers;
using LansaNex.Services;

namespace LansaNex.Tests;

[Collection("stub")]
public class AuthTests(StubFixture stub)
{
    [Fact]
    public async Task Register_then_login_with_that_password()
    {
        // SignUpAsync returns the generated address; logging out first makes the login below the
        // only source of the session.
        var email = await stub.SignUpAsync("s3cret-pass");
        await AuthService.LogoutAsync();

        var res = await AuthService.LoginAsync(email, "s3cret-pass");

        Assert.True(res.Ok, res.Error);
        Assert.Equal(email, Session.Email);
        // Free is the tier every new Store account starts with.
        Assert.Equal("Free", Session.Tier);
        Assert.False(string.IsNullOrEmpty(Session.Token));
    }

    [Fact]
    public async Task Wrong_password_gets_the_servers_message_and_no_session()
    {
        var email = await stub.SignUpAsync();
        await AuthService.LogoutAsync();

        var res = await AuthService.LoginAsync(email, "pas-le-bon");

        Assert.False(res.Ok);
        // The error text is the server's message passed through unchanged, and a failed login
        // leaves no token.
        Assert.Equal("Identifiant ou mot de passe incorrect.", res.Error);
        Assert.Null(Session.Token);
    }

    [Fact]
    public async Task A_saved_session_is_restored_at_start()
    {
        var email = await stub.SignUpAsync();
        // Username is set on the Store account after sign-up, so the restored session can only
        // have it from the server's answer.
        stub.Store.Find(email)!.Username = "joueur";
        // Clearing the in-memory session leaves only what SessionStore saved, which
        // TryRestoreSessionAsync reads to rebuild it.
        Session.Token = null; Session.Email = null; Session.Username = null;

        Assert.True(await AuthService.TryRestoreSessionAsync());

        Assert.Equal(email, Session.Email);
        Assert.Equal("joueur", Session.Username);
        Assert.False(string.IsNullOrEmpty(Session.Token));
    }

    [Fact]
    public async Task A_session_whose_token_the_server_rejects_is_cleared()
    {
        // The Store never issued this token, so the server finds no account and the restore must
        // wipe both the memory and the saved copy.
        SessionStore.Save("jeton-inconnu", "x@test.local");

        Assert.False(await AuthService.TryRestoreSessionAsync());

        Assert.Null(Session.Token);
        Assert.Null(SessionStore.Load().token);
    }

    [Fact]
    public async Task Logout_clears_the_session_and_the_server_forgets_the_token()
    {
        await stub.SignUpAsync();
        var token = Session.Token;

        await AuthService.LogoutAsync();

        Assert.Null(Session.Token);
        Assert.Null(SessionStore.Load().token);
        // A fresh client carrying the old token shows the server side: after logout that token no
        // longer maps to an account, so /api/me answers 401.
        using var http = AuthService.CreateClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/me")).StatusCode);
    }

    [Fact]
    public async Task Checkout_answers_unpaid_and_the_tier_stays_Free()
    {
        await stub.SignUpAsync();

        // Checkout must fail outright: an error, no URL and no simulated success; SetTierAsync may
        // not raise the tier either.
        var checkout = await AuthService.CheckoutAsync("Pro");
        Assert.NotNull(checkout.Error);
        Assert.Null(checkout.Url);
        Assert.False(checkout.Simulated);

        Assert.False(await AuthService.SetTierAsync("Premium"));
        // Clearing the local tier before RefreshMeAsync makes the Free read back come from the
        // server's answer, not from a leftover value.
        Session.Tier = null;
        await AuthService.RefreshMeAsync();
        Assert.Equal("Free", Session.Tier);
    }

    [Fact]
    public async Task LicenseGuard_flags_a_tier_the_server_does_not_grant()
    {
        var email = await stub.SignUpAsync();
        // BeginAsync compares the session's tier with the server's; while both say Free nothing is
        // flagged.
        await LicenseGuard.BeginAsync();
        Assert.False(LicenseGuard.Tampered);

        // Raising only the local tier to a level the server does not grant flags tampering and
        // turns on ShouldSabotage.
        Session.Tier = "Premium";
        await LicenseGuard.BeginAsync();
        Assert.True(LicenseGuard.Tampered);
        Assert.True(LicenseGuard.ShouldSabotage);

        // Once the server grants it, the same tier is no longer flagged.
        stub.Store.Find(email)!.Tier = "Premium";
        await LicenseGuard.BeginAsync();
        Assert.False(LicenseGuard.Tampered);
        // Puts the shared static tier back for the tests that follow.
        Session.Tier = "Free";
    }

    [Fact]
    public async Task CrashLog_writes_the_local_log_and_reaches_the_server()
    {
        var message = "panne-" + Guid.NewGuid().ToString("N");

        // The crash may reach the server after Write returns, so the local file is checked at once
        // while the Store's Crashes list is polled up to 50 times at 100 ms.
        CrashLog.Write("Tests", new InvalidOperationException(message));

        Assert.Contains(message, File.ReadAllText(CrashLog.LogPath));
        for (int i = 0; i < 50 && !Received(); i++) await Task.Delay(100);
        Assert.True(Received());

        bool Received()
        {
            // Read under the Store's own lock; a match needs the message, the source given to
            // Write and the app's current version.
            lock (stub.Store.Lock)
                return stub.Store.Crashes.Any(c => c["message"]?.ToString().Contains(message) == true
                                                && c["source"]?.ToString() == "Tests"
                                                && c["version"]?.ToString() == AppVersion.Current);
        }
    }
}

public class RulesTests
{
    [Fact]
    public void Entitlements_lock_Ai_for_a_Free_account_with_the_label_Pro()
    {
        // Entitlements reads the static Session fields, so each block sets them first. Free gets
        // the label "Gratuit", Premium unlocks Ai and aggressive mode, and a guest shows "Invité"
        // whatever the tier.
        Session.IsGuest = false; Session.IsAdmin = false; Session.Tier = "Free";
        Assert.False(Entitlements.Allowed("Ai"));
        Assert.Equal("Pro", Entitlements.RequiredLabel("Ai"));
        Assert.True(Entitlements.Allowed("Cleanup"));
        Assert.False(Entitlements.Allowed("Admin"));
        Assert.Equal("Gratuit", Entitlements.TierLabel);

        Session.Tier = "Premium";
        Assert.True(Entitlements.Allowed("Ai"));
        Assert.True(Entitlements.CanAggressive);
        Assert.Equal("Premium", Entitlements.TierLabel);

        Session.Tier = "Free"; Session.IsGuest = true;
        Assert.Equal("Invité", Entitlements.TierLabel);
        Session.IsGuest = false;
    }

    /// <summary>
    /// 172.20 lies inside the private 172.16–172.31 range, while 172.32 is just past it; a public
    /// name or an unparsable string is not local.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:5080", true)]
    [InlineData("https://localhost", true)]
    [InlineData("https://192.168.1.20:8443", true)]
    [InlineData("https://172.20.0.5", true)]
    [InlineData("https://172.32.0.5", false)]
    [InlineData("https://app.example", false)]
    [InlineData("pas une url", false)]
    public void ServerConfig_counts_only_loopback_and_private_hosts_as_local(string url, bool local)
        => Assert.Equal(local, ServerConfig.IsLocal(url));

    [Fact]
    public void ServerConfig_reads_the_setting_else_the_remote_default()
    {
        // The environment variable is process-wide, so its earlier value is saved here and
        // restored in finally whatever the asserts do.
        var before = Environment.GetEnvironmentVariable(ServerConfig.EnvVar);
        try
        {
            Environment.SetEnvironmentVariable(ServerConfig.EnvVar, "http://127.0.0.1:5099/");
            // The trailing slash is dropped from the setting; once the variable is unset, the
            // remote default applies.
            Assert.Equal("http://127.0.0.1:5099", ServerConfig.Resolve());
            Environment.SetEnvironmentVariable(ServerConfig.EnvVar, null);
            Assert.Equal(ServerConfig.RemoteUrl, ServerConfig.Resolve());
        }
        finally { Environment.SetEnvironmentVariable(ServerConfig.EnvVar, before); }
    }

    [Fact]
    public void BusyState_nests_and_reports_the_latest_label()
    {
        // Benchmark entered inside Nettoyage is the current label until its scope ends. Disposing
        // outer twice must still leave nothing busy.
        var outer = BusyState.Enter("Nettoyage");
        using (BusyState.Enter("Benchmark"))
            Assert.Equal("Benchmark", BusyState.CurrentLabel);
        Assert.Equal("Nettoyage", BusyState.CurrentLabel);
        outer.Dispose();
        outer.Dispose();
        Assert.False(BusyState.IsBusy);
    }

    [Fact]
    public void ProcessRunner_never_throws_and_reports_failure_as_minus_one()
    {
        // Success gives the exit code and output; a missing program and a run cut off by the 300
        // ms timeout both give -1 with empty output instead of throwing.
        Assert.Equal((0, "bonjour\n"), LansaNex.Helpers.ProcessRunner.Run("echo", "bonjour", 5000));
        Assert.Equal((-1, ""), LansaNex.Helpers.ProcessRunner.Run("programme-introuvable-xyz", "", 5000));
        Assert.Equal((-1, ""), LansaNex.Helpers.ProcessRunner.Run("sleep", "5", 300));
    }
}
