using LansaNex.Services;

namespace LansaNex.Native;

public static class AppInfo
{
    public static string Version => AppVersion.Current;
}
