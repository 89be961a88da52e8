/*
 * Builds a size tree of a drive's folders and files, caches it on disk per root path, and sends
 * items to the recycle bin. ScanTreeAsync walks the drive on a worker thread through the recursive
 * Fill. Fill adds each child's size to its folder and sorts the children largest first. SaveTree
 * writes the tree as compact JSON, and TryLoadTree reads it back and calls Link to rebuild the
 * Parent and FullPath values that the file omits. RemoveNode detaches a node and corrects every
 * ancestor's total without a rescan, while IsProtected and RecycleDelete handle the deletion side.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace LansaNex.Services;

/// <summary>
/// Nœud de l'arbre d'occupation : dossier (Children, triés du plus gros au plus petit) ou
/// fichier (Children null). Size d'un dossier = somme de ses enfants.
/// </summary>
public class DiskNode
{
    /// <summary>
    /// One-letter JSON names and the options that skip default values keep the cache small: for a
    /// file node, IsFolder false and the null Children list are not written.
    /// </summary>
    [JsonPropertyName("n")] public string Name { get; set; } = "";
    [JsonPropertyName("s")] public long Size { get; set; }
    [JsonPropertyName("d")] public bool IsFolder { get; set; }
    [JsonPropertyName("c")] public List<DiskNode>? Children { get; set; }
    // Recalculés au chargement du cache : inutile de les écrire pour chaque nœud.
    [JsonIgnore] public string FullPath { get; set; } = "";
    /// <summary>
    /// Parent is excluded because serializing it would loop from child back to parent; Link
    /// restores it after loading.
    /// </summary>
    [JsonIgnore] public DiskNode? Parent { get; set; }
}

/// <summary>
/// Analyse de l'occupation d'un lecteur (façon WinDirStat), avec l'arbre mis en cache par
/// lecteur dans %LocalAppData%\LansaNex\diskcache, et suppression vers la corbeille.
/// </summary>
public static class DiskAnalyzerService
{
    /// <summary>Taille lisible en français : « 512 o », « 3,4 Mo », « 128 Go ».</summary>
    public static string FormatSize(long bytes)
    {
        string[] units = { "o", "Ko", "Mo", "Go", "To", "Po" };
        double v = bytes;
        int i = 0;
        // Divides by 1024 until the value is under 1024 or the largest unit is reached; for
        // example, 3,500,000 bytes becomes 3417.97 Ko and then 3.34 Mo.
        while (Math.Abs(v) >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        // Uses fewer decimals as the number grows: under 10 gets two decimals, under 100 gets one,
        // and plain bytes get none. ToString uses the current culture, so a French system prints a
        // decimal comma.
        string fmt = i == 0 ? "0" : Math.Abs(v) < 10 ? "0.##" : Math.Abs(v) < 100 ? "0.#" : "0";
        return v.ToString(fmt) + " " + units[i];
    }

    public static IEnumerable<DriveInfo> Drives()
    {
        // Network, optical and other drive types are left out, and an enumeration error yields an
        // empty list.
        try { return DriveInfo.GetDrives().Where(d => d.DriveType is DriveType.Fixed or DriveType.Removable).ToList(); }
        catch { return Array.Empty<DriveInfo>(); }
    }

    // ---------- Analyse ----------

    // Ni jonctions ni liens symboliques (boucles, doubles comptes) ; fichiers cachés/système comptés.
    static readonly EnumerationOptions Flat = new() { AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false };

    /// <summary>
    /// Ne lève jamais : une annulation rend l'arbre partiel déjà construit (l'appelant teste le jeton).
    /// </summary>
    public static Task<DiskNode> ScanTreeAsync(string rootPath, IProgress<string> progress, CancellationToken ct) =>
        Task.Run(() =>
        {
            // The path is used as given for both the name and the full path; if the root cannot be
            // read, the empty root is still returned.
            var root = new DiskNode { Name = rootPath, FullPath = rootPath, IsFolder = true, Children = new() };
            // One stopwatch is shared by the whole recursion, so progress is reported at most
            // about every 200 ms across all folders.
            Fill(root, progress, ct, Stopwatch.StartNew());
            return root;
        });

    /// <summary>Remplit un dossier ; false s'il est illisible (le dossier est alors omis).</summary>
    static bool Fill(DiskNode dir, IProgress<string>? progress, CancellationToken ct, Stopwatch tick)
    {
        if (tick.ElapsedMilliseconds >= 200) { tick.Restart(); progress?.Report(dir.FullPath); }
        List<FileSystemInfo> entries;
        // The listing is materialized inside the try. With IgnoreInaccessible false, a denied
        // folder throws here and is then dropped by its caller.
        try { entries = new DirectoryInfo(dir.FullPath).EnumerateFileSystemInfos("*", Flat).ToList(); }
        catch { return false; }

        foreach (var e in entries)
        {
            // On cancellation the remaining entries are skipped, but the folder is still sorted
            // and reported as readable, which gives the partial tree.
            if (ct.IsCancellationRequested) break;
            var node = new DiskNode { Name = e.Name, FullPath = e.FullName, Parent = dir };
            if (e is DirectoryInfo)
            {
                node.IsFolder = true;
                node.Children = new();
                // An unreadable subfolder is neither listed nor counted in its parent's size.
                if (!Fill(node, progress, ct, tick)) continue;
            }
            else
            {
                // A file whose length cannot be read stays at size 0 but is still listed.
                try { node.Size = ((FileInfo)e).Length; } catch { }
            }
            dir.Children!.Add(node);
            dir.Size += node.Size;
        }
        dir.Children!.Sort((a, b) => b.Size.CompareTo(a.Size));
        return true;
    }

    /// <summary>Retire le nœud de son parent et déduit sa taille de tous ses ancêtres.</summary>
    public static void RemoveNode(DiskNode node)
    {
        node.Parent?.Children?.Remove(node);
        // Subtracts the node's whole size from each ancestor up to the root; for example, removing
        // a 2 Go folder under D:\Games lowers both Games and D:\ by 2 Go. The node keeps its own
        // Parent.
        for (var p = node.Parent; p != null; p = p.Parent) p.Size -= node.Size;
    }

    // ---------- Cache ----------

    static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
        MaxDepth = 2048
    };

    /// <summary>
    /// Date is declared first so the serializer writes it first, and CacheDate can find it within
    /// the opening bytes.
    /// </summary>
    class CacheFile
    {
        // La date vient en premier : CacheDate la lit sans charger l'arbre.
        [JsonPropertyName("date")] public DateTime Date { get; set; }
        [JsonPropertyName("root")] public string Root { get; set; } = "";
        [JsonPropertyName("tree")] public DiskNode? Tree { get; set; }
    }

    static string CachePath(string rootPath)
    {
        // Every character that is not a letter or digit becomes an underscore, so "C:\" maps to
        // C__.json.
        var key = new string(rootPath.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LansaNex", "diskcache", key + ".json");
    }

    public static void SaveTree(DiskNode root)
    {
        try
        {
            var path = CachePath(root.FullPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a temporary file and then replacing the cache leaves the previous cache
            // intact if serialization fails partway; all errors are swallowed.
            var tmp = path + ".tmp";
            using (var fs = File.Create(tmp))
                JsonSerializer.Serialize(fs, new CacheFile { Date = DateTime.Now, Root = root.FullPath, Tree = root }, JsonOpts);
            File.Move(tmp, path, true);
        }
        catch { }
    }

    public static bool TryLoadTree(string rootPath, out DiskNode? tree, out DateTime scannedAt)
    {
        tree = null; scannedAt = default;
        try
        {
            var path = CachePath(rootPath);
            if (!File.Exists(path)) return false;
            CacheFile? c;
            using (var fs = File.OpenRead(path)) c = JsonSerializer.Deserialize<CacheFile>(fs, JsonOpts);
            if (c?.Tree == null) return false;
            // Only the root path is stored, and Link derives every descendant's FullPath from it,
            // for example "C:\" plus "Users" gives "C:\Users".
            c.Tree.FullPath = c.Root;
            Link(c.Tree);
            tree = c.Tree; scannedAt = c.Date;
            return true;
        }
        catch { return false; }
    }

    static void Link(DiskNode dir)
    {
        if (dir.Children == null) return;
        foreach (var k in dir.Children)
        {
            k.Parent = dir;
            k.FullPath = Path.Combine(dir.FullPath, k.Name);
            Link(k);
        }
    }

    /// <summary>Date de la dernière analyse en cache, lue dans l'en-tête du fichier seulement.</summary>
    public static DateTime? CacheDate(string rootPath)
    {
        try
        {
            var path = CachePath(rootPath);
            if (!File.Exists(path)) return null;
            var buf = new byte[256];
            int n;
            using (var fs = File.OpenRead(path)) n = fs.Read(buf, 0, buf.Length);
            // Only the first 256 bytes were read, so isFinalBlock false lets the reader stop at
            // the cut instead of failing on incomplete JSON; if no date is found, the method
            // returns null.
            var r = new Utf8JsonReader(buf.AsSpan(0, n), isFinalBlock: false, default);
            while (r.Read())
                if (r.TokenType == JsonTokenType.PropertyName && r.ValueTextEquals("date") && r.Read())
                    return r.GetDateTime();
        }
        catch { }
        return null;
    }

    // ---------- Suppression ----------

    /// <summary>Racines de lecteur, dossier Windows et son contenu, grands dossiers système.</summary>
    public static bool IsProtected(string path)
    {
        // Any failure while resolving the path makes it count as protected.
        try
        {
            // Normalizes to an absolute path with no trailing separator so plain string
            // comparisons work; a drive root such as "C:\" keeps its separator.
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            var root = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(root) || string.Equals(Path.TrimEndingDirectorySeparator(root), full, StringComparison.OrdinalIgnoreCase)) return true;

            bool Same(string? a) => !string.IsNullOrEmpty(a) && string.Equals(Path.TrimEndingDirectorySeparator(a), full, StringComparison.OrdinalIgnoreCase);
            var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Protects the Windows folder and everything under it; the appended separator keeps a
            // sibling such as C:\Windows.old outside the match.
            if (Same(win) || (!string.IsNullOrEmpty(win) && full.StartsWith(Path.TrimEndingDirectorySeparator(win) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) return true;

            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // These folders are protected only as exact paths, not their contents: the profile and
            // its parent (such as C:\Users) match, but items inside them do not.
            foreach (var p in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                      Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), profile, Path.GetDirectoryName(profile) })
                if (Same(p)) return true;

            // Éléments système à la racine d'un lecteur.
            string[] rootItems = { "System Volume Information", "$Recycle.Bin", "$WinREAgent", "Recovery", "Boot", "EFI",
                                   "pagefile.sys", "hiberfil.sys", "swapfile.sys", "bootmgr", "BOOTNXT", "Documents and Settings" };
            // Names match only directly under a drive root: D:\Recovery is protected, but
            // D:\Data\Recovery is not.
            return string.Equals(Path.GetDirectoryName(full), root, StringComparison.OrdinalIgnoreCase)
                   && rootItems.Contains(Path.GetFileName(full), StringComparer.OrdinalIgnoreCase);
        }
        catch { return true; }
    }

    /// <summary>
    /// Field order and Unicode strings follow the shell32 structure, because SHFileOperation reads
    /// the fields by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    const uint FO_DELETE = 3;
    /// <summary>
    /// FOF_ALLOWUNDO routes the delete to the recycle bin; the other flags suppress the
    /// confirmation, progress and error dialogs.
    /// </summary>
    const ushort FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40, FOF_NOERRORUI = 0x400;

    /// <summary>Envoie un fichier ou un dossier à la corbeille ; false en cas d'échec.</summary>
    public static bool RecycleDelete(string path)
    {
        try
        {
            if (!File.Exists(path) && !Directory.Exists(path)) return false;
            var op = new SHFILEOPSTRUCT
            {
                wFunc = FO_DELETE,
                pFrom = path + "\0\0",   // liste terminée par un double nul
                fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI
            };
            // A zero return is not enough on its own: the operation must also not be aborted, and
            // the path must no longer exist.
            return SHFileOperation(ref op) == 0 && !op.fAnyOperationsAborted && !File.Exists(path) && !Directory.Exists(path);
        }
        catch { return false; }
    }
}
