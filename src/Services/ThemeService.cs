using System.IO;
using System.Windows;
using System.Windows.Media;

namespace LansaNex.Services;

/// <summary>Couleur d'accent du thème (couleurs "#RRGGBB").</summary>
public class AccentPreset
{
    public string Name { get; init; } = "";
    public string Primary { get; init; } = "";
    public string Secondary { get; init; } = "";
}

/// <summary>Thème sombre de l'application (Themes/Theme.xaml) et couleur d'accent choisie.</summary>
public static class ThemeService
{
    public static List<AccentPreset> Presets { get; } = new()
    {
        new() { Name = "Cyan", Primary = "#00D4FF", Secondary = "#7C5CFF" },
        new() { Name = "Violet", Primary = "#A78BFA", Secondary = "#EC4899" },
        new() { Name = "Émeraude", Primary = "#34D399", Secondary = "#06B6D4" },
        new() { Name = "Rubis", Primary = "#F43F5E", Secondary = "#F59E0B" },
        new() { Name = "Or", Primary = "#FBBF24", Secondary = "#F97316" }
    };

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LansaNex", "accent.txt");

    /// <summary>À appeler avant la première fenêtre : fusionne le thème dans les ressources de
    /// l'application puis réapplique l'accent enregistré.</summary>
    public static void LoadAndApply()
    {
        Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/LansaNex;component/Themes/Theme.xaml", UriKind.Relative)
        });
        Apply(Current());
    }

    public static AccentPreset Current()
    {
        string? name = null;
        try { if (File.Exists(FilePath)) name = File.ReadAllText(FilePath).Trim(); } catch { }
        return Presets.FirstOrDefault(p => p.Name == name) ?? Presets[0];
    }

    /// <summary>Remplace les ressources d'accent : les pages ouvertes ensuite les prennent.</summary>
    public static void Apply(AccentPreset preset)
    {
        var primary = (Color)ColorConverter.ConvertFromString(preset.Primary);
        var secondary = (Color)ColorConverter.ConvertFromString(preset.Secondary);
        var res = Application.Current.Resources;
        res["CyanBrush"] = Frozen(new SolidColorBrush(primary));
        res["ChartAreaCyan"] = Frozen(new SolidColorBrush(Color.FromArgb(0x33, primary.R, primary.G, primary.B)));
        res["AccentGradientHorizontal"] = Frozen(new LinearGradientBrush(primary, secondary, new Point(0, 0.5), new Point(1, 0.5)));
    }

    public static void Save(AccentPreset preset)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, preset.Name);
        }
        catch { }
    }

    private static Brush Frozen(Brush b) { b.Freeze(); return b; }
}
