namespace LansaNex.Services;

/// <summary>Réglages de l'application (intervalle de nettoyage RAM automatique, en minutes ; 0 = désactivé),
/// dans %AppData%\LansaNex\settings.json.</summary>
public static class SettingsStore
{
    private const string FileName = "settings.json";

    public static event Action? OnAutoCleanChanged;

    public static int GetAutoCleanMinutes()
    {
        int minutes = 0;
        SettingsFile.Read(FileName, el =>
        {
            if (el.TryGetProperty("AutoCleanMinutes", out var m) && m.TryGetInt32(out var v)) minutes = v;
        });
        return minutes;
    }

    public static void SetAutoCleanMinutes(int minutes)
    {
        SettingsFile.Write(FileName, new { AutoCleanMinutes = minutes });
        OnAutoCleanChanged?.Invoke();
    }
}
