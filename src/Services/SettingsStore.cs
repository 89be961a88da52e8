namespace LansaNex.Services;

/// <summary>Réglages de l'application (intervalle de nettoyage RAM automatique, en minutes ; 0 = désactivé).</summary>
public static class SettingsStore
{
    const string FileName = "settings.json";

    public static event Action? OnAutoCleanChanged;

    public static int GetAutoCleanMinutes()
    {
        int minutes = 0;
        SettingsFile.Read(FileName, el => { if (el.TryGetProperty("AutoCleanMinutes", out var m)) m.TryGetInt32(out minutes); });
        return minutes;
    }

    public static void SetAutoCleanMinutes(int minutes)
    {
        SettingsFile.Write(FileName, new { AutoCleanMinutes = minutes });
        OnAutoCleanChanged?.Invoke();
    }
}
