using System.IO;
using System.Text.Json;

namespace LansaNex.Services;

/// <summary>Fichiers de réglages JSON de %AppData%\LansaNex. Ne lève jamais : un fichier absent ou
/// illisible n'est pas lu, une clé absente garde la valeur en cours.</summary>
internal static class SettingsFile
{
    private static string PathOf(string name) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LansaNex", name);

    public static void Write(string name, object data)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(name))!);
            File.WriteAllText(PathOf(name), JsonSerializer.Serialize(data));
        }
        catch { }
    }

    public static void Delete(string name)
    {
        try { File.Delete(PathOf(name)); } catch { }
    }

    public static void Read(string name, Action<JsonElement> read)
    {
        try
        {
            if (File.Exists(PathOf(name))) read(JsonDocument.Parse(File.ReadAllText(PathOf(name))).RootElement);
        }
        catch { }
    }
}
