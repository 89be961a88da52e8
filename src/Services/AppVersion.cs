namespace LansaNex.Services;

/// <summary>Version de l'application, celle de l'assembly.</summary>
public static class AppVersion
{
    public static string Current { get; } =
        typeof(AppVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
