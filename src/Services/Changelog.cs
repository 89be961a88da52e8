using System.IO;

namespace LansaNex.Services;

/// <summary>Une version et ses notes (fenêtre « Quoi de neuf »).</summary>
public class ReleaseNote
{
    public string Version { get; set; } = "";
    public string Date { get; set; } = "";
    public string Headline { get; set; } = "";
    public List<string> Added { get; set; } = new();
    public List<string> Improved { get; set; } = new();
    public List<string> Fixed { get; set; } = new();
}

/// <summary>Notes de version livrées avec l'application (la plus récente en tête) et mémoire de la
/// dernière version dont l'utilisateur a vu les nouveautés.</summary>
public static class Changelog
{
    private static string SeenFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LansaNex", "whatsnew_seen.txt");

    public static List<ReleaseNote> Releases { get; } = new()
    {
        new ReleaseNote
        {
            Version = "1.4.0",
            Headline = "Optimisation en un clic, jeux, diagnostic IA et mises à jour automatiques.",
            Added =
            {
                "Optimiser mon PC : nettoyage, mémoire, services et réglages en un clic.",
                "Santé du PC, diagnostic IA, analyse et santé des disques, défragmentation.",
                "Pilotes, protection Microsoft Defender, démarrage, debloat et programmes.",
                "Jeux : lanceur, optimisation par jeu, Boost FPS et overlay en jeu.",
                "Benchmark et classement, réseau et DNS, journal et historique.",
                "Mises à jour automatiques vérifiées (SHA-256) et icône dans la zone de notification.",
            },
        },
    };

    public static ReleaseNote? Latest => Releases.FirstOrDefault();

    /// <summary>Vrai une seule fois après une mise à jour : une version a déjà été vue et ce n'est pas
    /// celle installée. Premier lancement (rien de vu) : pas de popup.</summary>
    public static bool ShouldShowWhatsNew()
    {
        try
        {
            if (Latest == null || !File.Exists(SeenFile)) return false;
            return File.ReadAllText(SeenFile).Trim() != AppVersion.Current;
        }
        catch { return false; }
    }

    /// <summary>Note la version installée comme vue.</summary>
    public static void MarkSeen()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SeenFile)!);
            File.WriteAllText(SeenFile, AppVersion.Current);
        }
        catch { }
    }
}
