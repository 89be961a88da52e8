using LansaNex.Helpers;
using Microsoft.Win32;

namespace LansaNex.Services;

/// <summary>Outils système de la page Paramètres : hibernation, optimisation des lecteurs,
/// Winsock, table ARP et lancement au démarrage de Windows.</summary>
public static class SystemToolsService
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunValue = "LansaNex";

    public static bool IsRunAtStartup()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey);
            return k?.GetValue(RunValue) != null;
        }
        catch { return false; }
    }

    /// <summary>Inscrit l'app dans la clé Run de l'utilisateur, lancée réduite (--minimized, lu par App).</summary>
    public static void SetRunAtStartup(bool on)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunKey, true);
            if (on) k.SetValue(RunValue, $"\"{Environment.ProcessPath}\" --minimized");
            else k.DeleteValue(RunValue, false);
        }
        catch { }
    }

    /// <summary>powercfg /h off : supprime hiberfil.sys (libère l'équivalent de la RAM sur le disque système).</summary>
    public static Task<bool> DisableHibernationAsync() => RunAsync("powercfg", "/h off", 30000);

    public static Task<bool> EnableHibernationAsync() => RunAsync("powercfg", "/h on", 30000);

    /// <summary>Optimise tous les volumes selon leur type (TRIM des SSD, défragmentation des HDD) ; jusqu'à 2 h.</summary>
    public static Task<bool> OptimizeDrivesAsync() => RunAsync("defrag", "/C /O", 2 * 3600 * 1000);

    /// <summary>Réinitialise le catalogue Winsock (pris en compte au redémarrage).</summary>
    public static Task<bool> ResetWinsockAsync() => RunAsync("netsh", "winsock reset", 30000);

    public static Task<bool> FlushArpAsync() => RunAsync("netsh", "interface ip delete arpcache", 30000);

    private static Task<bool> RunAsync(string file, string args, int timeoutMs) =>
        Task.Run(() => ProcessRunner.Run(file, args, timeoutMs).ExitCode == 0);
}
