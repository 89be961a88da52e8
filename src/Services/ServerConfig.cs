using System.Net;
using System.Net.Sockets;

namespace LansaNex.Services;

/// <summary>Adresse du serveur : la variable d'environnement LANSANEX_SERVER la donne (serveur local,
/// de test…), sinon le serveur distant.</summary>
public static class ServerConfig
{
    public const string RemoteUrl = "https://app.example";
    public const string EnvVar = "LANSANEX_SERVER";

    public static string Resolve()
    {
        var url = Environment.GetEnvironmentVariable(EnvVar)?.Trim().TrimEnd('/');
        return Uri.TryCreate(url, UriKind.Absolute, out _) ? url! : RemoteUrl;
    }

    /// <summary>Vrai pour la boucle locale et les réseaux privés (10/8, 172.16/12, 192.168/16, fc00::/7).</summary>
    public static bool IsLocal(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (uri.IsLoopback) return true;
        if (!IPAddress.TryParse(uri.IdnHost, out var ip)) return false;
        if (ip.AddressFamily == AddressFamily.InterNetworkV6) return ip.IsIPv6UniqueLocal || ip.IsIPv6LinkLocal;
        var b = ip.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
    }
}
