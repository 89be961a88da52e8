using System.Text.RegularExpressions;

namespace LansaNex.Tests;

/// <summary>A missing key only fails when its page opens on Windows: every key the XAML and the code
/// ask for must be defined by the theme (or by the file's own resources).</summary>
public class ThemeKeysTests
{
    static readonly string Src = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src"));

    static HashSet<string> KeysDefinedIn(string xamlPath) => File.Exists(xamlPath)
        ? Regex.Matches(File.ReadAllText(xamlPath), "x:Key=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToHashSet()
        : new();

    [Fact]
    public void Every_resource_key_used_by_a_view_or_window_is_defined()
    {
        var theme = KeysDefinedIn(Path.Combine(Src, "Themes", "Theme.xaml"));
        var missing = new List<string>();
        foreach (var file in Directory.EnumerateFiles(Src, "*.*", SearchOption.AllDirectories)
                     .Where(f => f.EndsWith(".xaml") || f.EndsWith(".xaml.cs") || f.EndsWith(".cs"))
                     .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")))
        {
            var text = File.ReadAllText(file);
            var own = KeysDefinedIn(file.EndsWith(".xaml.cs") ? file[..^3] : file);
            IEnumerable<string> used = file.EndsWith(".xaml")
                ? Regex.Matches(text, @"\{(?:Static|Dynamic)Resource\s+([^}\s]+)\}").Select(m => m.Groups[1].Value)
                // FindResource("Key"), FindResource(cond ? "A" : "B") (not the compared literals), and the
                // icon names a helper returns.
                : Regex.Matches(text, @"FindResource\(([^;]*?)\)\s*[;,})]").SelectMany(m => Regex.Matches(m.Groups[1].Value, "(==\\s*)?\"([^\"]*)\"").Where(x => !x.Groups[1].Success).Select(x => x.Groups[2].Value))
                    .Concat(Regex.Matches(text, "\"(Icon[A-Z][A-Za-z]*)\"").Select(m => m.Groups[1].Value));
            missing.AddRange(used.Where(k => !theme.Contains(k) && !own.Contains(k)).Select(k => $"{Path.GetFileName(file)}: {k}"));
        }
        Assert.Empty(missing.Distinct());
    }
}
