/*
 * Drives UpdateService against the in-process stub backend shared by the "stub" collection. Each
 * test first has the stub's Store announce a version, and optionally an installer, and then checks
 * what the app reads, downloads or refuses. The installed version these cases compare against is
 * 1.4.0. ChangelogTests separately checks when the what's-new notes appear, using a seen-version
 * file under the application data folder.
 */
using System.Security.Cryptography;
using LansaNex.Services;

namespace LansaNex.Tests;

[Collection("stub")]
public class UpdateTests(StubFixture stub)
{
    /// <summary>
    /// The downloaded installer goes into this folder, and it must be empty after a rejected
    /// download.
    /// </summary>
    static readonly string UpdatesDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LansaNex", "updates");

    sealed class Recorder : IProgress<double>
    {
        public readonly List<double> Values = new();
        /// <summary>
        /// The lock keeps Values whole if Report is called from a thread other than the test's.
        /// </summary>
        public void Report(double value) { lock (Values) Values.Add(value); }
    }

    [Theory]
    [InlineData("1.4.0")]      // the installed version itself
    [InlineData("1.4.0.0")]    // same version, written longer
    [InlineData("1.3.9")]      // older
    public async Task No_update_when_the_announced_version_is_not_newer(string announced)
    {
        stub.Store.AnnounceUpdate(announced, null);

        var info = await UpdateService.CheckAsync();

        Assert.False(info.Available);
        Assert.Equal(announced, info.Latest);
    }

    [Fact]
    public async Task A_higher_version_is_found_with_its_fields()
    {
        var installer = RandomNumberGenerator.GetBytes(4096);
        stub.Store.AnnounceUpdate("1.10.0", installer, "Corrige le tableau de bord.", mandatory: true);

        var info = await UpdateService.CheckAsync();

        Assert.True(info.Available);   // 1.10.0 > 1.4.0 numerically, not as text
        Assert.True(info.Mandatory);
        Assert.Equal("1.10.0", info.Latest);
        Assert.Equal("Corrige le tableau de bord.", info.Notes);
        Assert.EndsWith(".exe", info.Url);
        // The announced installer's hash must match the one published, and the comparison ignores
        // hex case.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(installer)), info.Sha256, ignoreCase: true);
    }

    [Fact]
    public async Task A_download_whose_sha256_differs_is_refused_and_never_started()
    {
        stub.Store.AnnounceUpdate("1.5.0", RandomNumberGenerator.GetBytes(200_000));
        var info = await UpdateService.CheckAsync();
        var progress = new Recorder();

        // Sixty-four zeros is a well-formed SHA-256 hex string that the random installer's hash
        // won't match.
        var ok = await UpdateService.DownloadAndInstallAsync(info.Url, progress, new string('0', 64));

        Assert.False(ok);
        Assert.Contains("SHA-256", UpdateService.LastError);
        Assert.NotEmpty(progress.Values);
        // Progress is reported as a fraction between 0 and 1, not as a percentage.
        Assert.All(progress.Values, p => Assert.InRange(p, 0.0, 1.0));
        // The rejected file is gone, so neither the silent start nor the fallbacks can run it.
        Assert.Empty(Directory.Exists(UpdatesDir) ? Directory.GetFiles(UpdatesDir) : []);
        Assert.False(UpdateService.LaunchInstallerVisible());
        Assert.False(UpdateService.OpenInstallerFolder());
    }

    [Fact]
    public async Task Failures_come_back_as_false_with_a_reason_never_as_exceptions()
    {
        stub.Store.AnnounceUpdate("1.5.1", RandomNumberGenerator.GetBytes(100));
        var info = await UpdateService.CheckAsync();

        // Changing the version in the URL asks the stub for a file it doesn't have.
        Assert.False(await UpdateService.DownloadAndInstallAsync(info.Url.Replace("1.5.1", "9.9.9"), new Recorder(), info.Sha256));
        Assert.Contains("404", UpdateService.LastError);

        var saved = Session.ServerUrl;
        Session.ServerUrl = "http://127.0.0.1:1";   // nothing listens there
        try { Assert.False((await UpdateService.CheckAsync()).Available); }
        finally { Session.ServerUrl = saved; }
    }
}

public class ChangelogTests
{
    static readonly string SeenFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LansaNex", "whatsnew_seen.txt");

    [Fact]
    public void The_notes_show_once_after_a_version_change_and_not_on_a_first_run()
    {
        // The newest changelog entry must be for the running version and must list at least one
        // addition.
        Assert.Equal(AppVersion.Current, Changelog.Latest?.Version);
        Assert.NotEmpty(Changelog.Latest!.Added);

        if (File.Exists(SeenFile)) File.Delete(SeenFile);
        Assert.False(Changelog.ShouldShowWhatsNew());   // fresh install: nothing was seen before

        Directory.CreateDirectory(Path.GetDirectoryName(SeenFile)!);
        // An older recorded version makes the notes due once, and MarkSeen then stops them.
        File.WriteAllText(SeenFile, "1.3.0");           // the previous version's notes were seen
        Assert.True(Changelog.ShouldShowWhatsNew());

        Changelog.MarkSeen();
        Assert.False(Changelog.ShouldShowWhatsNew());
    }
}
