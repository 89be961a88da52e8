/*
 * Moves the visible files that sit directly in a folder into one new timestamped subfolder, with a
 * subfolder per file type chosen by extension. Each run is recorded as one operation in a JSON
 * journal under the roaming AppData folder. Organize appends an operation and Undo removes the
 * last one after moving its files back. Every call rereads the journal from disk, so undo still
 * works after a restart. Journal read and write failures are swallowed: Load returns an empty list
 * and Save does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace LansaNex.Services;

/// <summary>
/// « Ranger » : déplace les fichiers en vrac d'un dossier dans UN dossier daté, trié par type
/// (Images, Documents…). Rien n'est supprimé. Chaque rangement est noté dans un journal
/// (%AppData%\LansaNex\tidy-undo.json) : Undo remet les fichiers du dernier rangement en place,
/// même après un redémarrage de l'application.
/// </summary>
public static class DesktopOrganizerService
{
    /// <summary>
    /// Key is the value FolderPath accepts; the label is what Organize copies into its result.
    /// </summary>
    public static List<(string Key, string Label)> Folders { get; } = new()
    {
        ("Desktop", "Bureau"),
        ("Downloads", "Téléchargements"),
        ("Documents", "Documents"),
    };

    /// <summary>
    /// An unknown key gives "", which CountItems and Organize treat as a missing folder.
    /// </summary>
    public static string FolderPath(string key) => key switch
    {
        "Desktop" => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        "Downloads" => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
        "Documents" => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        _ => ""
    };

    /// <summary>
    /// Entries are searched in declaration order and the first list containing the extension wins.
    /// Undo also removes empty subfolders by these names, so renaming an entry leaves the old-named
    /// subfolders of earlier runs in place.
    /// </summary>
    static readonly (string Folder, string[] Ext)[] Types =
    {
        ("Images", new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic", ".tif", ".tiff", ".svg", ".ico", ".raw", ".psd" }),
        ("Documents", new[] { ".pdf", ".doc", ".docx", ".odt", ".rtf", ".txt", ".md", ".xls", ".xlsx", ".ods", ".csv", ".ppt", ".pptx", ".odp", ".epub" }),
        ("Vidéos", new[] { ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".webm", ".flv", ".m4v" }),
        ("Musique", new[] { ".mp3", ".wav", ".flac", ".aac", ".ogg", ".m4a", ".wma" }),
        ("Archives", new[] { ".zip", ".rar", ".7z", ".tar", ".gz", ".iso" }),
        ("Programmes", new[] { ".exe", ".msi", ".bat", ".cmd", ".ps1", ".appx", ".msix" }),
        ("Raccourcis", new[] { ".lnk", ".url" }),
    };

    static string TypeFolder(string file)
    {
        // Lowercasing lets "PHOTO.JPG" match ".jpg"; a file with no extension gives "" and ends up
        // in "Autres".
        var ext = Path.GetExtension(file).ToLowerInvariant();
        foreach (var (folder, exts) in Types)
            if (exts.Contains(ext)) return folder;
        return "Autres";
    }

    /// <summary>Fichiers visibles posés directement dans le dossier (ni sous-dossiers, ni desktop.ini).</summary>
    static List<string> LooseFiles(string path) =>
        new DirectoryInfo(path).EnumerateFiles()
            .Where(f => (f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
            .Select(f => f.FullName).ToList();

    public static int CountItems(string path)
    {
        // Returns 0 for a missing folder and for any enumeration error.
        try { return string.IsNullOrEmpty(path) || !Directory.Exists(path) ? 0 : LooseFiles(path).Count; }
        catch { return 0; }
    }

    public static TidyResult Organize(string path, string label)
    {
        var r = new TidyResult { FolderLabel = label };
        try
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) { r.Error = "Dossier introuvable : " + path; return r; }
            var files = LooseFiles(path);
            // Ok is set before the empty check, so an empty folder counts as a success with Moved
            // 0 and no dated folder created.
            r.Ok = true;
            if (files.Count == 0) return r;

            // The quoted 'h' turns 14:05 into "14h05" in the folder name.
            string target = Path.Combine(path, "Rangement " + DateTime.Now.ToString("yyyy-MM-dd HH'h'mm"));
            // A clash in the same minute adds " (2)", " (3)", and so on; the time is read again on
            // each try.
            for (int i = 2; Directory.Exists(target); i++) target = Path.Combine(path, $"Rangement {DateTime.Now:yyyy-MM-dd HH'h'mm} ({i})");
            Directory.CreateDirectory(target);
            r.TargetPath = target;

            // The operation is filled only with moves that succeed, and the journal is saved once
            // after the loop.
            var op = new TidyOp { Folder = path, Label = label, Target = target };
            var journal = Load();
            journal.Add(op);
            foreach (var f in files)
            {
                try
                {
                    // The type subfolder is created or reused for each file before its move, so a
                    // failed move can leave an empty subfolder.
                    var dir = Directory.CreateDirectory(Path.Combine(target, TypeFolder(f))).FullName;
                    var dest = Path.Combine(dir, Path.GetFileName(f));
                    File.Move(f, dest);
                    // The pair is stored as original then destination, the order Undo reads back.
                    op.Moves.Add(new[] { f, dest });
                    r.Moved++;
                }
                catch { r.Skipped++; }   // fichier ouvert ou verrouillé : laissé en place
            }
            // If no file moved, the operation is dropped and the dated folder is removed only if
            // it is empty.
            if (op.Moves.Count == 0) { journal.Remove(op); TryDelete(target); }
            Save(journal);
        }
        catch (Exception ex) { r.Ok = false; r.Error = ex.Message; }
        return r;
    }

    /// <summary>
    /// Reads the journal file on every access.
    /// </summary>
    public static bool CanUndo => Load().Count > 0;

    /// <summary>Annule le dernier rangement : chaque fichier retourne à sa place, le dossier daté est retiré s'il est vide.</summary>
    public static TidyResult Undo()
    {
        var r = new TidyResult();
        try
        {
            var journal = Load();
            if (journal.Count == 0) { r.Error = "Aucun rangement à annuler."; return r; }
            // Only the most recent operation is undone; earlier ones stay in the journal for later
            // calls.
            var op = journal[^1];
            // TargetPath points back to the original folder for the caller.
            r.FolderLabel = op.Label; r.TargetPath = op.Folder;
            foreach (var m in op.Moves)
            {
                try
                {
                    // Un fichier du même nom revenu entre-temps n'est jamais écrasé : il reste rangé.
                    if (!File.Exists(m[1]) || File.Exists(m[0])) { r.Skipped++; continue; }
                    File.Move(m[1], m[0]);
                    r.Moved++;
                }
                catch { r.Skipped++; }
            }
            // The operation is removed even when some files were skipped, so those files cannot be
            // undone later.
            journal.RemoveAt(journal.Count - 1);
            Save(journal);
            // "Autres" is appended because it is not in Types. The non-recursive delete removes
            // only subfolders that are now empty.
            foreach (var (folder, _) in Types.Append(("Autres", Array.Empty<string>()))) TryDelete(Path.Combine(op.Target, folder));
            TryDelete(op.Target);
            r.Ok = true;
        }
        catch (Exception ex) { r.Error = ex.Message; }
        return r;
    }

    /// <summary>
    /// Directory.Delete without recursion throws on a non-empty folder; that error is ignored, so
    /// the folder is simply kept.
    /// </summary>
    static void TryDelete(string emptyDir) { try { if (Directory.Exists(emptyDir)) Directory.Delete(emptyDir); } catch { } }

    // ---------- Journal ----------

    class TidyOp
    {
        public string Folder { get; set; } = "";
        public string Label { get; set; } = "";
        public string Target { get; set; } = "";
        public List<string[]> Moves { get; set; } = new();   // [origine, destination]
    }

    /// <summary>
    /// This is the same AppData folder that holds the device.id file.
    /// </summary>
    static string JournalPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LansaNex", "tidy-undo.json");

    static List<TidyOp> Load()
    {
        // A missing, unreadable or "null" journal gives an empty list, which also makes CanUndo
        // false.
        try { return File.Exists(JournalPath) ? JsonSerializer.Deserialize<List<TidyOp>>(File.ReadAllText(JournalPath)) ?? new() : new(); }
        catch { return new(); }
    }

    static void Save(List<TidyOp> journal)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(JournalPath)!);
            // The whole journal is rewritten each time.
            File.WriteAllText(JournalPath, JsonSerializer.Serialize(journal));
        }
        catch { }
    }
}
