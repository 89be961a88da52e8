using LansaNex.Helpers;

namespace LansaNex.Services;

/// <summary>Arrêt programmé de Windows (shutdown.exe).</summary>
public static class ShutdownService
{
    /// <summary>Programme l'arrêt dans <paramref name="seconds"/> secondes ; un arrêt déjà
    /// programmé est remplacé (Windows refuse d'en programmer un second).</summary>
    public static bool Schedule(int seconds)
    {
        Cancel();
        return ProcessRunner.Run("shutdown", $"/s /t {seconds}", 10000).ExitCode == 0;
    }

    public static void Cancel() => ProcessRunner.Run("shutdown", "/a", 10000);
}
