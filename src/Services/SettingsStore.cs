using System.IO;
using System.Text.Json;

namespace LansaNex.Services;

/// <summary>Réglages de l'application (intervalle de nettoyage RAM automatique, en minutes ; 0 = désactivé).</summary>
public static class SettingsStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LansaNex", "settings.json");

    public static event Action? OnAutoCleanChanged;

    public static int GetAutoCleanMinutes()
    {
        try
        {
            if (!File.Exists(FilePath)) return 0;
            var root = JsonDocument.Parse(File.ReadAllText(FilePath)).RootElement;
            return root.TryGetProperty("AutoCleanMinutes", out var m) && m.TryGetInt32(out var v) ? v : 0;
        }
        catch { return 0; }
    }

    public static void SetAutoCleanMinutes(int minutes)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new { AutoCleanMinutes = minutes }));
        }
        catch { }
        OnAutoCleanChanged?.Invoke();
    }
}
