using System.Text.Json;
using LansaNex.Services;

namespace LansaNex.Tests;

/// <summary>Paramètres : export et import d'un profil d'optimisation (ProfileService).</summary>
public class ProfileTests
{
    [Fact]
    public void ExportedProfileReadsBackWhole()
    {
        // The accent the user chose is part of what Capture takes.
        ThemeService.Save(ThemeService.Presets.First(p => p.Name == "Rubis"));
        var p = ProfileService.Capture();
        Assert.Equal("Rubis", p.Accent);

        p.Tweaks.AddRange(new[] { "win32prio", "nagle" });
        p.Services.Add("DiagTrack");
        p.DnsPrimary = "9.9.9.9"; p.DnsSecondary = "149.112.112.112";
        var file = Path.Combine(Path.GetTempPath(), "profil-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, ProfileService.Serialize(p));

        var back = ProfileService.Deserialize(File.ReadAllText(file));
        File.Delete(file);
        Assert.Equal(p.Tweaks, back.Tweaks);
        Assert.Equal(p.Services, back.Services);
        Assert.Equal((p.DnsPrimary, p.DnsSecondary, p.Accent), (back.DnsPrimary, back.DnsSecondary, back.Accent));
    }

    [Theory]
    [InlineData("{ pas du json")]
    [InlineData("[\"win32prio\"]")]
    [InlineData("{\"Tweaks\": 5}")]
    [InlineData("")]
    public void MalformedFileThrowsForTheImportMessage(string json)
    {
        // SettingsView's import shows the exception's message after "⚠".
        Assert.ThrowsAny<JsonException>(() => ProfileService.Deserialize(json));
    }

    [Fact]
    public void EmptyOrPartialProfileAppliesNothing()
    {
        // "null" parses to no profile: the import says the file is invalid.
        Assert.Null(ProfileService.Deserialize("null"));
        // Missing or null lists, and names this PC doesn't know, are skipped without error.
        Assert.Equal("0 réglages + 0 services appliqués",
            ProfileService.Apply(ProfileService.Deserialize("{\"Tweaks\": null, \"Services\": null}")));
        Assert.Equal("0 réglages + 0 services appliqués",
            ProfileService.Apply(ProfileService.Deserialize("{\"Tweaks\": [\"inconnu\"], \"Services\": [\"Inconnu\"]}")));
    }
}
