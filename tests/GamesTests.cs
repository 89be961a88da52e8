/*
 * Tests the game services against real files placed in the user's folders. GameConfigService edits
 * each game's own config file and can revert it, and GameModeService restores a session left on
 * disk. CustomGamesService stores user-added games, while GameLauncherService and
 * GameOptimizerService find installed game executables. Each test builds the files at the paths
 * the services search and then checks results and file contents. The game mode and optimizer tests
 * rely on Unix file modes, a shell script and libc calls, the last one running as root.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using LansaNex.Services;

namespace LansaNex.Tests;

public class GameConfigTests
{
    static GameProfile Game(string id, string name) => new() { Id = id, Name = name };

    [Fact]
    public void Apply_sets_the_games_own_config_for_performance_and_undo_restores_it()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FortniteGame", "Saved", "Config", "WindowsClient");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "GameUserSettings.ini");
        // The original has CRLF line endings and a UTF-8 byte order mark, both of which the edit
        // must keep.
        var original = "[/Script/FortniteGame.FortGameUserSettings]\r\nbUseVSync=True\r\nbMotionBlur=True\r\nResolutionSizeX=1920\r\n"
                     + "[ScalabilityGroups]\r\nsg.ShadowQuality=3\r\nsg.EffectsQuality=0\r\nsg.TextureQuality=2\r\n";
        var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(original)).ToArray();
        File.WriteAllBytes(file, bytes);

        // VSync, motion blur and shadow quality are changed, as checked below, and the note
        // reports three settings.
        var res = GameConfigService.Apply(Game("fortnite", "Fortnite"));

        Assert.True(res.Changed);
        Assert.Contains(res.Applied, a => a.Contains("GameUserSettings.ini") && a.Contains("3 réglage"));
        var text = File.ReadAllText(file);
        Assert.Contains("bUseVSync=False\r\n", text);
        Assert.Contains("bMotionBlur=False\r\n", text);
        Assert.Contains("sg.ShadowQuality=0\r\n", text);
        Assert.Contains("ResolutionSizeX=1920\r\n", text);   // what the profile doesn't name stays
        Assert.Contains("sg.TextureQuality=2\r\n", text);
        // The first three bytes are the UTF-8 byte order mark, kept by the rewrite.
        Assert.Equal(Encoding.UTF8.GetPreamble(), File.ReadAllBytes(file)[..3]);

        // Already optimal: nothing written, and the note says so.
        var again = GameConfigService.Apply(Game("fortnite", "Fortnite"));
        Assert.False(again.Changed);
        Assert.Null(again.Revert);
        Assert.Contains("déjà optimisée", again.Note);

        // The Revert from the first apply still restores the exact original bytes, BOM and CRLF
        // included, after the second apply wrote nothing.
        res.Revert!();
        Assert.Equal(bytes, File.ReadAllBytes(file));
    }

    [Fact]
    public void Apply_edits_each_games_own_config_format()
    {
        var cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
        Directory.CreateDirectory(cfg);
        // Minecraft's options.txt uses key:value lines with LF endings.
        File.WriteAllText(Path.Combine(cfg, "options.txt"), "version:3465\nenableVsync:true\nmaxFps:120\nkey_key.attack:key.mouse.left\n");
        var apex = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Saved Games", "Respawn", "Apex", "local");
        Directory.CreateDirectory(apex);
        File.WriteAllText(Path.Combine(apex, "videoconfig.txt"), "\"VideoConfig\"\n{\n\t\"setting.csm_enabled\"\t\t\"1\"\n\t\"setting.fullscreen\"\t\t\"1\"\n}\n");

        Assert.True(GameConfigService.Apply(Game("minecraft", "Minecraft")).Changed);
        // Only enableVsync and maxFps (120 to 260) change; the version and key binding lines and
        // the LF endings stay.
        Assert.Equal("version:3465\nenableVsync:false\nmaxFps:260\nkey_key.attack:key.mouse.left\n", File.ReadAllText(Path.Combine(cfg, "options.txt")));
        Assert.True(GameConfigService.Apply(Game("apex", "Apex Legends")).Changed);
        // In Apex's quoted key/value file only csm_enabled goes from 1 to 0, while fullscreen and
        // the layout stay.
        Assert.Equal("\"VideoConfig\"\n{\n\t\"setting.csm_enabled\"\t\t\"0\"\n\t\"setting.fullscreen\"\t\t\"1\"\n}\n", File.ReadAllText(Path.Combine(apex, "videoconfig.txt")));
    }

    [Fact]
    public void Apply_without_the_config_file_or_support_changes_nothing_and_says_why()
    {
        // PUBG has no config file here, so the note says it was not found.
        var missing = GameConfigService.Apply(Game("pubg", "PUBG"));
        Assert.False(missing.Changed);
        Assert.Contains("introuvable", missing.Note);

        var unsupported = GameConfigService.Apply(Game("lol", "League of Legends"));
        Assert.False(unsupported.Changed);
        // A game without config support gets no note at all.
        Assert.Null(unsupported.Note);
    }
}

public class GameModeTests
{
    static string StatePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LansaNex", "gamemode.json");

    [Fact]
    public async Task A_session_left_pending_on_disk_is_restored_at_start()
    {
        var progress = new Progress<string>();
        // Starting writes the state file that marks a session as active.
        await GameModeService.StartAsync(false, progress);
        Assert.True(File.Exists(StatePath));           // written while the session is active

        // The app died during the session; one of the apps it closed must come back.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lansanex-gm-" + Guid.NewGuid().ToString("N"))).FullName;
        var marker = Path.Combine(dir, "relaunched");
        var app = Path.Combine(dir, "bgapp");
        // The script writes a marker file when launched, so the test can tell it was relaunched.
        File.WriteAllText(app, $"#!/bin/sh\necho ok > '{marker}'\n");
        File.SetUnixFileMode(app, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var state = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(StatePath))!;
        // Only ClosedApps is replaced; the other fields keep what StartAsync wrote.
        state["ClosedApps"] = JsonSerializer.SerializeToElement(new[] { app });
        File.WriteAllText(StatePath, JsonSerializer.Serialize(state));

        await GameModeService.RestoreIfPendingAsync();

        Assert.False(File.Exists(StatePath));
        // The relaunch is not awaited, so the marker is polled for up to about five seconds.
        for (int i = 0; i < 50 && !File.Exists(marker); i++) await Task.Delay(100);
        Assert.True(File.Exists(marker));
        // Restoring ended the session, so a stop finds none.
        Assert.Equal("Aucune session de jeu en cours.", await GameModeService.StopAsync(progress));
    }
}

public class CustomGamesTests
{
    [Fact]
    public void A_custom_game_is_added_listed_and_removed()
    {
        // Args passed as null is listed back as an empty string.
        var g = CustomGamesService.Add("Mon jeu", @"C:\Jeux\mon jeu.exe", null!);
        var listed = Assert.Single(CustomGamesService.List(), x => x.Id == g.Id);
        Assert.Equal(("Mon jeu", @"C:\Jeux\mon jeu.exe", ""), (listed.Name, listed.Path, listed.Args));

        CustomGamesService.Remove(g.Id);
        Assert.DoesNotContain(CustomGamesService.List(), x => x.Id == g.Id);
    }
}

public class GameLauncherTests
{
    [Fact]
    public void An_installed_catalogue_game_is_detected_and_resolved_to_its_exe()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Roblox", "Versions", "version-1a2b");
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, "RobloxPlayerBeta.exe");
        File.WriteAllText(exe, "");
        var catalog = GameOptimizerService.GetGames();

        var found = GameLauncherService.DetectAll(catalog);

        // DetectAll maps catalogue ids to the exe path it found.
        Assert.Equal(exe, found["roblox"]);
        var target = GameLauncherService.Resolve(catalog.First(g => g.Id == "roblox"));
        Assert.True(target.Ok);
        Assert.Equal(exe, target.File);
        // No Starfield files exist here, so Resolve fails with a not-found message.
        var missing = GameLauncherService.Resolve(catalog.First(g => g.Id == "starfield"));
        Assert.False(missing.Ok);
        Assert.Contains("introuvable", missing.Error);
    }
}

public class GameOptimizerTests
{
    /// <summary>
    /// capget and capset read and write the calling thread's capability sets through libc.
    /// </summary>
    [DllImport("libc")] static extern int capget(int[] header, int[] data);
    [DllImport("libc")] static extern int capset(int[] header, int[] data);

    [Fact]
    public void A_game_is_located_past_a_folder_the_user_may_not_read()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dir = Directory.CreateDirectory(Path.Combine(local, "Riot Games", "VALORANT", "live")).FullName;
        File.WriteAllText(Path.Combine(dir, "VALORANT-Win64-Shipping.exe"), "");
        var locked = Directory.CreateDirectory(Path.Combine(local, "Packages")).FullName;
        // Mode None removes every permission from the Packages folder, which sits in the searched
        // folder next to the game.
        File.SetUnixFileMode(locked, UnixFileMode.None);
        // The tests run as root here: while it searches, this thread drops its right to read any
        // folder (CAP_DAC_OVERRIDE, CAP_DAC_READ_SEARCH), so the locked folder refuses it as it would a user.
        int[] header = { 0x20080522, 0 }, caps = new int[6];
        // caps holds two groups of three capability words; caps[0] is the low group's effective
        // set, saved for the finally block.
        capget(header, caps);
        int effective = caps[0];
        // Clearing ~6 drops bits 1 and 2 of that set, the two capabilities named above.
        caps[0] &= ~6;
        capset(header, caps);
        try
        {
            // The search must skip the unreadable folder and still find VALORANT's exe.
            Assert.Equal(Path.Combine(dir, "VALORANT-Win64-Shipping.exe"), GameOptimizerService.LocateExe(GameOptimizerService.GetGames().First(g => g.Id == "valorant")));
        }
        finally
        {
            // Restores the saved effective set so the thread regains root's file access, then
            // removes the empty locked folder.
            caps[0] = effective;
            capset(header, caps);
            Directory.Delete(locked);
        }
    }
}
