using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace LansaNex.Services;

/// <summary>Identifiant stable de ce PC (étiquette des benchmarks du compte). Ne lève jamais d'exception.</summary>
public static class DeviceService
{
    private static string? _id;

    /// <summary>
    /// Empreinte (SHA-256 tronqué) du MachineGuid de Windows, pour ne jamais envoyer l'identifiant brut.
    /// Sans MachineGuid lisible : un identifiant tiré au hasard une fois, gardé dans %AppData%\LansaNex\device.id.
    /// </summary>
    public static string GetDeviceId()
    {
        if (_id != null) return _id;
        string? guid = null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = key?.GetValue("MachineGuid") as string;
        }
        catch { }
        if (!string.IsNullOrWhiteSpace(guid))
            return _id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(guid.Trim().ToLowerInvariant())))[..16].ToLowerInvariant();

        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LansaNex", "device.id");
        try
        {
            if (File.Exists(file) && File.ReadAllText(file).Trim() is { Length: 16 } saved) return _id = saved;
            var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, id);
            return _id = id;
        }
        catch { return _id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(); }
    }
}
