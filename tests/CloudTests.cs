/*
 * Exercises the app's cloud client classes (CloudService, AdminService, AuthService and Session)
 * end to end against a shared stub backend. The tests also read and edit the backend's in-memory
 * Store directly, to seed data or to check results. Each test signs up fresh accounts through
 * NewAccount, which leaves the newest account signed in. Switching between user and admin is done
 * by signing up an admin, or by writing a saved token back to Session.Token. Checks cover both the
 * client's return values and the server-side state, and the last tests cover signed-out and
 * unreachable-server behavior and the local undo log.
 */
using System.Net;
using System.Net.Http.Headers;
using LansaNex.Services;

namespace LansaNex.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, and these tests change the static
/// Session token, tier and server URL, so they share the "stub" collection and its StubFixture.
/// </summary>
[Collection("stub")]
public class CloudTests(StubFixture stub)
{
    /// <summary>Signs up a fresh account (admin if asked) and leaves it signed in; gives its e-mail and token.</summary>
    async Task<(string Email, string Token)> NewAccount(bool admin = false)
    {
        // The token returned below is read from Session right after sign-up, so it belongs to this
        // new account.
        var email = await stub.SignUpAsync();
        // Admin rights are granted by editing the store record after sign-up, so admin calls are
        // then made with the token the account already holds.
        if (admin) stub.Store.Find(email)!.IsAdmin = true;
        return (email, Session.Token!);
    }

    /// <summary>
    /// Builds an upload with fixed RAM and disk figures; CpuSingle is an eighth of the multi-core
    /// score and a null GPU name marks the GPU as not working, e.g. Bench(52000, 31000, name) gives
    /// CpuSingle 6500 and GpuOk true.
    /// </summary>
    static BenchResult Bench(double cpu, double gpu, string? gpuName) =>
        new() { CpuMulti = cpu, CpuSingle = cpu / 8, RamGBps = 20, DiskReadMBps = 500, DiskWriteMBps = 400, GpuGFlops = gpu, GpuOk = gpuName != null, GpuDevice = gpuName };

    [Fact]
    public async Task A_ticket_is_opened_listed_answered_and_closed_by_an_admin()
    {
        // user keeps this account's token so the test can switch back after acting as admin.
        var (email, user) = await NewAccount();
        Assert.True(await CloudService.CreateTicketAsync("Écran noir", "Le PC redémarre en jeu."));
        // Assert.Single holds because a fresh account has only the ticket just opened.
        var mine = Assert.Single(await CloudService.GetMyTicketsAsync());
        Assert.Equal("open", mine.Status);

        // Signing up the admin replaces the session, so the admin calls below act as that account.
        await NewAccount(admin: true);
        var (tickets, open) = await CloudService.GetAdminTicketsAsync();
        // The admin list holds every account's tickets, including those from other tests, so the
        // ticket is picked by id.
        var t = Assert.Single(tickets, x => x.Id == mine.Id);
        Assert.Equal(email, t.Email);
        await CloudService.AdminReplyTicketAsync(t.Id, "Mettez à jour le pilote graphique.");
        await CloudService.AdminSetTicketStatusAsync(t.Id, "closed");
        // The count is compared with the one read before closing, since its absolute value depends
        // on tickets left by other tests.
        Assert.Equal(open - 1, (await CloudService.GetAdminTicketsAsync()).OpenCount);

        // Puts the user's saved token back, so the reply and the read below are made as the
        // ticket's owner.
        Session.Token = user;
        await CloudService.ReplyTicketAsync(mine.Id, "Merci, c'est réglé.");
        mine = Assert.Single(await CloudService.GetMyTicketsAsync());
        Assert.Equal("closed", mine.Status);
        // In order: the opening message, the admin reply and the user's reply; replying to a
        // closed ticket leaves it closed, as checked just above.
        Assert.Equal([false, true, false], mine.Messages.Select(m => m.FromAdmin));
        Assert.Equal("Mettez à jour le pilote graphique.", mine.Messages[1].Text);
    }

    [Fact]
    public async Task Logged_actions_are_read_back_from_the_history_and_by_the_admin()
    {
        var (email, _) = await NewAccount();
        await CloudService.LogHistoryAsync("health", "Bilan santé : 80/100", "2 point(s) à surveiller", 80);
        // The action's record reaches the cloud history without being awaited here, which is why
        // the history is polled below.
        ActivityLog.Record("Télémétrie désactivée", () => { });

        List<CloudService.HistoryItem> items = new();
        // Polls up to 50 times at 100 ms, about five seconds, stopping as soon as two items are
        // listed.
        for (int i = 0; i < 50 && items.Count < 2; i++) { await Task.Delay(100); items = await CloudService.GetActivityHistoryAsync(); }

        Assert.Contains(items, h => h.Type == "action" && h.Title == "Télémétrie désactivée");
        var health = Assert.Single(items, h => h.Type == "health");
        Assert.Equal(("Bilan santé : 80/100", "2 point(s) à surveiller", 80.0), (health.Title, health.Detail, health.Value));
        // CreatedAt is a date string; parsed and turned to UTC it must fall within the last
        // minute.
        Assert.True(DateTime.Parse(health.CreatedAt).ToUniversalTime() > DateTime.UtcNow.AddMinutes(-1));

        await NewAccount(admin: true);
        // The admin history spans all accounts, each item carrying its owner's e-mail.
        Assert.Contains(await CloudService.AdminGetHistoryAsync(), h => h.Email == email && h.Type == "health");
    }

    [Fact]
    public async Task An_uploaded_benchmark_is_in_my_history_and_with_a_public_profile_on_the_leaderboard()
    {
        await NewAccount();
        Assert.True(await CloudService.UploadBenchmarkAsync(Bench(52000, 31000, "NVIDIA GeForce RTX 4070")));

        var h = await CloudService.GetHistoryAsync();
        var b = Assert.Single(h.Benchmarks);
        // The upload is tagged with this machine's device id, and the account lists exactly one
        // device.
        Assert.Equal(DeviceService.GetDeviceId(), b.DeviceId);
        Assert.Equal((52000.0, 31000.0, 500.0, 400.0), (b.CpuMulti, b.GpuGflops, b.DiskRead, b.DiskWrite));
        Assert.Single(h.Devices);
        // Without a public profile the account's score is left off the leaderboard.
        Assert.DoesNotContain(await CloudService.GetLeaderboardAsync("gpu"), e => e.IsMe);

        // Six hex characters from a new GUID keep the name unique across runs.
        var name = "joueur" + Guid.NewGuid().ToString("N")[..6];
        // A null result means the profile was saved; a refusal comes back as a message, as the
        // next test shows.
        Assert.Null(await CloudService.SetProfileAsync(name, true));
        Assert.Equal((name, true), await CloudService.GetMyProfileAsync());

        var gpu = await CloudService.GetLeaderboardAsync("gpu");
        var me = Assert.Single(gpu, e => e.IsMe);
        Assert.Equal((name, 31000.0, "NVIDIA GeForce RTX 4070"), (me.Username, me.Score, me.Gpu));
        // Ranks run 1 to n with no gap and scores are in descending order, so rank 1 holds the
        // highest score.
        Assert.Equal(Enumerable.Range(1, gpu.Count), gpu.Select(e => e.Rank));
        Assert.Equal(gpu.OrderByDescending(e => e.Score).Select(e => e.Score), gpu.Select(e => e.Score));
        var cpu = Assert.Single(await CloudService.GetLeaderboardAsync("cpu"), e => e.IsMe);
        // The CPU board shows this machine's CPU name from SystemInfoService next to the
        // multi-core score.
        Assert.Equal((52000.0, SystemInfoService.Get().CpuName), (cpu.Score, cpu.Cpu));
    }

    [Fact]
    public async Task A_profile_name_must_be_valid_and_free_and_a_public_profile_needs_one()
    {
        await NewAccount();
        var taken = "pris" + Guid.NewGuid().ToString("N")[..6];
        // The first account takes the name with a private profile, which still reserves it.
        Assert.Null(await CloudService.SetProfileAsync(taken, false));
        // A second account becomes the session, so the calls below are made for it.
        await NewAccount();

        Assert.Equal("Ce pseudo est déjà pris.", await CloudService.SetProfileAsync(taken, true));
        // A name with a space is refused; any non-null result is an error message.
        Assert.NotNull(await CloudService.SetProfileAsync("a b", false));
        // An empty name cannot be made public.
        Assert.NotNull(await CloudService.SetProfileAsync("", true));
        // None of the refused calls saved anything, so the second account has no name and a
        // private profile.
        Assert.Equal((null, false), await CloudService.GetMyProfileAsync());
    }

    [Fact]
    public async Task Comparison_and_balance_give_their_reasons_then_a_verdict()
    {
        await NewAccount();
        // With no upload yet, both reports give no-benchmark as their reason instead of a verdict.
        Assert.Equal("no-benchmark", (await CloudService.GetComparisonAsync()).Reason);
        Assert.Equal("no-benchmark", (await CloudService.GetBalanceAsync()).Reason);

        await CloudService.UploadBenchmarkAsync(Bench(40000, 0, null));
        // A benchmark without a GPU name cannot be compared, giving unknown-gpu.
        Assert.Equal("unknown-gpu", (await CloudService.GetComparisonAsync()).Reason);

        // A model name unique to this run keeps other tests' benchmarks out of the comparison.
        var model = "Radeon Test " + Guid.NewGuid().ToString("N")[..6];
        // A tiny CPU score with a huge GPU score puts this machine last for CPU and first for GPU.
        await CloudService.UploadBenchmarkAsync(Bench(0.001, 1e9, model));
        var c = await CloudService.GetComparisonAsync();
        // Count 1 shows only the newest upload is counted, and one benchmark of a model is not
        // enough.
        Assert.Equal((false, "not-enough", model, 1), (c.Ready, c.Reason, c.Gpu, c.Count));

        // Peers are written straight into the store under its lock, owned by the store's first
        // account, each with its own device id and CPU scores 1000 to 4000, matching the average
        // and maximum checked below.
        var owner = stub.Store.Accounts[0].Id;
        lock (stub.Store.Lock)
            for (int i = 0; i < 4; i++)
                stub.Store.Benches.Add(new(owner, "peer" + Guid.NewGuid(), "PC", "1.4.0", DateTime.UtcNow, 1000 * (i + 1), 100, 10, 100, 100, 100 * (i + 1), model, ""));

        c = await CloudService.GetComparisonAsync();
        Assert.True(c.Ready, c.Reason);
        // Worked: CPU scores 0.001, 1000, 2000, 3000 and 4000 average 2000 (10000.001 / 5) with a
        // maximum of 4000; this machine is lowest on CPU, giving 0, and highest on GPU, with four
        // of five below it, matching 80.
        Assert.Equal((5, 80, 0, 2000, 4000), (c.Count, c.GpuPercentile, c.CpuPercentile, c.AvgCpu, c.MaxCpu));
        var b = await CloudService.GetBalanceAsync();
        Assert.True(b.Ready, b.Reason);
        // With CPU at percentile 0 against GPU at 80, the verdict names the CPU as the side
        // lagging behind.
        Assert.Equal("cpu", b.Verdict);
        Assert.Equal(0, b.CpuPercentile);
    }

    [Fact]
    public async Task A_gift_card_generated_by_an_admin_is_redeemed_once_and_changes_the_tier()
    {
        await NewAccount(admin: true);
        // As admin, one Pro code for 30 days is made; Assert.Single checks exactly one came back.
        var code = Assert.Single(await AdminService.GenGiftcardsAsync("Pro", 30, 1));

        var (email, _) = await NewAccount();
        int changed = 0;
        Action onChange = () => changed++;
        // TierChanged is a static event, so the handler is removed in finally to keep it from
        // counting during other tests.
        Session.TierChanged += onChange;
        try
        {
            var res = await CloudService.RedeemGiftCardAsync(code);
            Assert.True(res.Ok, res.Error);
            Assert.Equal((30, "Pro"), (res.Days, res.Tier));
            Assert.Equal("Pro", Session.Tier);
            Assert.Equal("Pro", stub.Store.Find(email)!.Tier);
            Assert.Equal(1, changed);
        }
        finally { Session.TierChanged -= onChange; }

        // Using the same code again fails, even for the account that redeemed it.
        var again = await CloudService.RedeemGiftCardAsync(code);
        Assert.False(again.Ok);
        Assert.Equal("Cette carte cadeau a déjà été utilisée.", again.Error);

        await NewAccount(admin: true);
        // GetGiftcardsAsync returns a tuple whose first item is the code list.
        var (codes, _, _, _) = await AdminService.GetGiftcardsAsync();
        var g = Assert.Single(codes, x => x.Code == code);
        Assert.Equal(("redeemed", email, 30), (g.Status, g.RedeemedEmail, g.Days));
        await AdminService.DeleteGiftcardAsync(code);
        Assert.DoesNotContain((await AdminService.GetGiftcardsAsync()).Codes, x => x.Code == code);
    }

    [Fact]
    public async Task An_unknown_gift_code_gives_an_error_and_leaves_the_tier()
    {
        var (email, _) = await NewAccount();
        // A code that was never issued.
        var res = await CloudService.RedeemGiftCardAsync("LNX-0000-0000");
        Assert.False(res.Ok);
        Assert.Equal("Code de carte cadeau inconnu.", res.Error);
        // A failed redeem changes neither the session tier nor the stored one, both still at the
        // Free that new accounts start with.
        Assert.Equal("Free", Session.Tier);
        Assert.Equal("Free", stub.Store.Find(email)!.Tier);
    }

    [Fact]
    public async Task A_non_admin_is_refused_by_the_admin_routes()
    {
        var (_, token) = await NewAccount();
        // A raw HttpClient with the user's bearer token shows the server itself refuses, apart
        // from what AdminService returns.
        using var http = new HttpClient { BaseAddress = new Uri(stub.Url) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        foreach (var path in new[] { "/api/admin/users", "/api/admin/stats", "/api/admin/tickets", "/api/admin/giftcards", "/api/admin/history" })
            Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync(path)).StatusCode);

        int before = stub.Store.GiftCards.Count;
        // Through AdminService a refused call comes back empty rather than throwing, and the store
        // gains no gift cards.
        Assert.Empty(await AdminService.GenGiftcardsAsync("Premium", 365, 5));
        Assert.Equal(before, stub.Store.GiftCards.Count);
        Assert.Empty(await AdminService.GetUsersAsync());
    }

    [Fact]
    public async Task An_admin_sets_a_users_tier_and_deletes_the_account()
    {
        var (email, token) = await NewAccount();
        // Gives the user a history entry so the deletion has something to remove.
        await CloudService.LogHistoryAsync("cleanup", "Nettoyage");
        var (adminEmail, _) = await NewAccount(admin: true);

        var users = await AdminService.GetUsersAsync();
        var u = Assert.Single(users, x => x.Email == email);
        Assert.True(Assert.Single(users, x => x.Email == adminEmail).IsAdmin);
        await AdminService.SetTierAsync(u.Id, "Premium");
        Assert.Equal("Premium", stub.Store.Find(email)!.Tier);
        // At least one, since accounts from other tests are counted too.
        Assert.True((await AdminService.GetStatsAsync()).Premium >= 1);

        await AdminService.DeleteUserAsync(u.Id);
        Assert.Null(stub.Store.Find(email));
        Assert.DoesNotContain(await CloudService.AdminGetHistoryAsync(), h => h.Email == email);
        // With the deleted account's old token back in the session, its activity history comes
        // back empty.
        Session.Token = token;
        Assert.Empty(await CloudService.GetActivityHistoryAsync());
    }

    [Fact]
    public async Task An_ended_gift_card_grant_answers_Free_to_the_profile_me_a_new_login_and_the_AI()
    {
        await NewAccount(admin: true);
        var code = Assert.Single(await AdminService.GenGiftcardsAsync("Premium", 7, 1));
        var (email, _) = await NewAccount();
        Assert.True((await CloudService.RedeemGiftCardAsync(code)).Ok);
        Assert.Equal("Premium", Session.Tier);
        // While Premium the AI answer has no warning prefix; once the account is Free it starts
        // with ⚠, as checked at the end.
        Assert.DoesNotContain("⚠", await CloudService.AiChatAsync("Pourquoi ma mémoire est pleine ?", ""));

        var acc = stub.Store.Find(email)!;
        // End leaves the account stale: the stored tier still says Premium but its grant ended a
        // minute ago; it is repeated before each check because each check turns the account Free.
        void End() { lock (stub.Store.Lock) { acc.Tier = "Premium"; stub.Store.Grants[acc.Id] = ("Premium", DateTime.UtcNow.AddMinutes(-1)); } }
        End();
        int changed = 0;
        Action onChange = () => changed++;
        Session.TierChanged += onChange;
        try
        {
            // A profile read notices the ended grant and drops both the session tier and the
            // stored tier to Free.
            await CloudService.GetMyProfileAsync();
            Assert.Equal("Free", Session.Tier);
            Assert.Equal("Free", acc.Tier);
            Assert.Equal(1, changed);
            await CloudService.GetMyProfileAsync();
            // A second read with the tier already Free raises no further TierChanged.
            Assert.Equal(1, changed);
        }
        finally { Session.TierChanged -= onChange; }

        // The same stale state is answered as Free by refreshing the signed-in user, by a new
        // login with the account's password, and by the AI chat.
        End();
        await AuthService.RefreshMeAsync();
        Assert.Equal("Free", Session.Tier);
        End();
        Assert.True((await AuthService.LoginAsync(email, "motdepasse1")).Ok);
        Assert.Equal("Free", Session.Tier);
        End();
        Assert.StartsWith("⚠", await CloudService.AiChatAsync("Pourquoi ma mémoire est pleine ?", ""));
    }

    [Fact]
    public async Task Health_scores_come_back_as_the_trend()
    {
        await NewAccount();
        await CloudService.SendHealthScoreAsync(64);
        await CloudService.SendHealthScoreAsync(71);
        var pts = await CloudService.GetHealthHistoryAsync();
        // Scores come back oldest first.
        Assert.Equal([64, 71], pts.Select(p => p.Score));
        // When is compared with local time, so it is returned converted to local time.
        Assert.True(Math.Abs((pts[1].When - DateTime.Now).TotalMinutes) < 1);
    }

    [Fact]
    public async Task The_account_page_gets_plans_and_the_referral_link()
    {
        await NewAccount();
        var plans = await CloudService.GetPlansAsync();
        Assert.NotNull(plans);
        // Plans come in this order, with lower-case ids.
        Assert.Equal(["free", "pro", "premium"], plans.Select(p => p.Id));
        Assert.All(plans, p => Assert.NotEmpty(p.Features!));
        var r = await CloudService.GetReferralAsync();
        // Both links point at the server the client is using.
        Assert.StartsWith(stub.Url, r!.Link);
        Assert.StartsWith(stub.Url, await CloudService.GetManageUrlAsync());
    }

    [Fact]
    public async Task Each_quick_driver_link_downloads_the_servers_file_under_its_own_name()
    {
        var links = await CloudService.GetDriversAsync();
        Assert.NotEmpty(links);
        foreach (var d in links)
        {
            // Each file must be saved under the last segment of its URL path, with the same bytes
            // as a direct download of that URL.
            var path = await DriverService.DownloadFileAsync(d.Url, new Progress<double>(), default);
            Assert.Equal(Path.GetFileName(new Uri(d.Url).LocalPath), Path.GetFileName(path));
            Assert.EndsWith(".exe", path);
            Assert.Equal(await new HttpClient().GetByteArrayAsync(d.Url), await File.ReadAllBytesAsync(path));
        }
    }

    [Fact]
    public async Task Signed_out_or_offline_every_call_returns_the_empty_result()
    {
        // Signed out, each call returns its empty or neutral value rather than throwing: null, an
        // offline reason, no profile, false or an error text.
        await AuthService.LogoutAsync();
        Assert.Null(await CloudService.GetReferralAsync());
        Assert.Equal("offline", (await CloudService.GetBalanceAsync()).Reason);
        Assert.Equal("offline", (await CloudService.GetComparisonAsync()).Reason);
        Assert.Equal((null, false), await CloudService.GetMyProfileAsync());
        Assert.False(await CloudService.CreateTicketAsync("Sujet", "Message"));
        Assert.NotNull((await CloudService.RedeemGiftCardAsync("LNX-AAAA-BBBB")).Error);

        await NewAccount();
        var url = Session.ServerUrl;
        // Nothing listens on port 1 of the loopback address, so every request fails to connect;
        // finally restores the real URL for the following tests.
        Session.ServerUrl = "http://127.0.0.1:1";
        try
        {
            // Must complete without throwing although the server cannot be reached.
            await CloudService.LogHistoryAsync("action", "hors-ligne");
            Assert.Null(await CloudService.GetPlansAsync());
            Assert.Empty(await CloudService.GetActivityHistoryAsync());
            Assert.Equal("offline", (await CloudService.GetBalanceAsync()).Reason);
            Assert.StartsWith("⚠", await CloudService.AiChatAsync("Pourquoi mon PC rame ?", ""));
            Assert.NotNull((await CloudService.RedeemGiftCardAsync("LNX-AAAA-BBBB")).Error);
            Assert.Equal("Free", Session.Tier);
        }
        finally { Session.ServerUrl = url; }
    }

    [Fact]
    public void ActivityLog_undoes_newest_first_and_each_change_once()
    {
        // The log is shared static state that other tests also record into, so it is cleared first
        // and last.
        ActivityLog.ClearHistory();
        var undone = new List<string>();
        // Each undo action appends its own name, so the list shows which changes were undone and
        // in what order.
        foreach (var n in new[] { "a", "b", "c", "d" }) ActivityLog.Record(n, () => undone.Add(n));

        // The newest change, d, is undone first, and Entries[0] is the newest entry.
        Assert.True(ActivityLog.UndoLast());
        Assert.True(ActivityLog.Entries[0].Undone);
        Assert.Equal(["d"], undone);
        // An undo that fails is reported, not counted, and its change stays listed as not undone.
        ActivityLog.Record("e", () => throw new InvalidOperationException());
        Assert.Throws<InvalidOperationException>(() => ActivityLog.UndoLast());
        Assert.False(ActivityLog.Entries[0].Undone);
        // UndoAll counts the three changes c, b and a; d is not undone a second time, and e stays
        // not undone.
        Assert.Equal(3, ActivityLog.UndoAll());
        Assert.Equal(["d", "c", "b", "a"], undone);
        Assert.Equal(["e"], ActivityLog.Entries.Where(e => !e.Undone).Select(e => e.Description));
        ActivityLog.ClearHistory();
    }
}
