/*
 * Tests disk scanning, the tree cache, desktop tidying with undo, and the temporary-file cleanup.
 * Each test works on fresh folders under the system temp directory, named lnx- plus a GUID, so no
 * test touches another test's files or the user's. Symbolic links in the trees check that neither
 * scanning nor cleaning follows them out of the folder. Sizes are exact because every file is a
 * known number of zero bytes.
 */
using System.Runtime.Loader;
using LansaNex.Services;

namespace LansaNex.Tests;

/// <summary>Nettoyage, rangement et analyse disque, sur des dossiers créés par le test.</summary>
public class CleanupDiskTests
{
    static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lnx-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Creates any missing parent folders, so callers can write nested paths in one step.
    /// </summary>
    static void Write(string path, int bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
    }

    /// <summary>root: a/{f.dat 100, sub/g.dat 300}, b.bin 250, c.txt 10, link → a (not followed).</summary>
    static string MakeTree()
    {
        var root = NewDir();
        Write(Path.Combine(root, "a", "f.dat"), 100);
        Write(Path.Combine(root, "a", "sub", "g.dat"), 300);
        Write(Path.Combine(root, "b.bin"), 250);
        Write(Path.Combine(root, "c.txt"), 10);
        // The link points back at a, so a's 400 bytes would count twice if the scan followed
        // links.
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), Path.Combine(root, "a"));
        return root;
    }

    [Fact]
    public async Task Scan_sums_sizes_largest_first_and_stops_when_cancelled()
    {
        var dir = MakeTree();

        var root = await DiskAnalyzerService.ScanTreeAsync(dir, new Progress<string>(), CancellationToken.None);

        // 660 = 100 + 300 + 250 + 10, with the link adding nothing. Children come largest first: a
        // 400, b.bin 250, c.txt 10, and inside a, sub 300 before f.dat 100.
        Assert.Equal(660, root.Size);
        Assert.Equal(new[] { "a", "b.bin", "c.txt" }, root.Children!.Select(c => c.Name));
        var a = root.Children![0];
        Assert.True(a.IsFolder);
        Assert.Equal(400, a.Size);
        Assert.Equal(new[] { "sub", "f.dat" }, a.Children!.Select(c => c.Name));
        Assert.Same(a, a.Children![0].Parent);
        // A file node has null Children, while a folder has a list, which may be empty as in the
        // cancelled scan below.
        Assert.Null(a.Children![1].Children);
        Assert.Equal(Path.Combine(dir, "a", "sub", "g.dat"), a.Children![0].Children![0].FullPath);

        // A token cancelled beforehand still returns a root, but with nothing counted.
        var cancelled = await DiskAnalyzerService.ScanTreeAsync(dir, new Progress<string>(), new CancellationToken(true));
        Assert.Empty(cancelled.Children!);
        Assert.Equal(0, cancelled.Size);
    }

    [Fact]
    public async Task Tree_is_cached_with_its_date_and_a_removed_node_leaves_its_ancestors_sizes()
    {
        var dir = MakeTree();
        // A folder never scanned has no cached tree and no cache date.
        Assert.False(DiskAnalyzerService.TryLoadTree(dir, out _, out _));
        Assert.Null(DiskAnalyzerService.CacheDate(dir));

        var scanned = await DiskAnalyzerService.ScanTreeAsync(dir, new Progress<string>(), CancellationToken.None);
        DiskAnalyzerService.SaveTree(scanned);

        // TryLoadTree rebuilds the saved tree with full paths and sizes, and its date matches
        // CacheDate.
        Assert.True(DiskAnalyzerService.TryLoadTree(dir, out var tree, out var date));
        Assert.InRange(date, DateTime.Now.AddMinutes(-1), DateTime.Now);
        Assert.Equal(date, DiskAnalyzerService.CacheDate(dir));
        Assert.Equal(660, tree!.Size);
        var sub = tree.Children![0].Children![0];
        Assert.Equal(Path.Combine(dir, "a", "sub"), sub.FullPath);
        Assert.Equal(300, sub.Size);

        // Removing sub (300) takes its size off every ancestor: a drops from 400 to 100 and the
        // root from 660 to 360.
        DiskAnalyzerService.RemoveNode(sub);

        Assert.DoesNotContain(sub, tree.Children![0].Children!);
        Assert.Equal(100, tree.Children![0].Size);
        Assert.Equal(360, tree.Size);
    }

    [Fact]
    public void Tidy_moves_loose_files_into_one_dated_folder_and_undo_after_a_reload_puts_them_back()
    {
        var dir = NewDir();
        foreach (var f in new[] { "photo.jpg", "facture.pdf", "chanson.mp3", "notes.xyz" }) Write(Path.Combine(dir, f), 5);
        Write(Path.Combine(dir, "garder", "x.txt"), 5);
        // Four loose files and one subfolder give a count of 4, so subfolders are not counted.
        Assert.Equal(4, DesktopOrganizerService.CountItems(dir));

        // Each file goes into a type folder (Images, Documents, Autres…) inside one new target
        // folder, and garder is left alone, so the root then holds only those two folders.
        var r = DesktopOrganizerService.Organize(dir, "Bureau");

        Assert.True(r.Ok, r.Error);
        Assert.Equal(4, r.Moved);
        Assert.Equal(new[] { r.TargetPath, Path.Combine(dir, "garder") }.Order(), Directory.GetDirectories(dir).Order());
        Assert.True(File.Exists(Path.Combine(r.TargetPath, "Images", "photo.jpg")));
        Assert.True(File.Exists(Path.Combine(r.TargetPath, "Documents", "facture.pdf")));
        Assert.True(File.Exists(Path.Combine(r.TargetPath, "Autres", "notes.xyz")));
        Assert.Equal(0, DesktopOrganizerService.CountItems(dir));
        Assert.True(DesktopOrganizerService.CanUndo);

        // The app restarted: a fresh copy of the service knows only the journal on disk.
        var alc = new AssemblyLoadContext("restart", isCollectible: true);
        // Loading the assembly again in a collectible AssemblyLoadContext gives a copy with fresh
        // static state, so its Undo can rely only on the journal on disk. It is called by
        // reflection because that copy's types differ from the ones compiled against.
        var svc = alc.LoadFromAssemblyPath(typeof(DesktopOrganizerService).Assembly.Location).GetType(typeof(DesktopOrganizerService).FullName!)!;
        var undo = svc.GetMethod("Undo")!.Invoke(null, null)!;
        Assert.Equal(4, (int)undo.GetType().GetField("Moved")!.GetValue(undo)!);
        // Unload lets the copy be collected; the original service then reports nothing left to
        // undo.
        alc.Unload();

        Assert.Equal(4, DesktopOrganizerService.CountItems(dir));
        Assert.False(Directory.Exists(r.TargetPath));
        Assert.False(DesktopOrganizerService.CanUndo);
    }

    [Fact]
    public void Temp_target_measures_and_empties_its_folder_without_following_links()
    {
        var tmp = NewDir();
        var outside = NewDir();
        Write(Path.Combine(outside, "precieux.doc"), 70);
        Write(Path.Combine(tmp, "a.tmp"), 1000);
        Write(Path.Combine(tmp, "cache", "deep", "b.tmp"), 24);
        Directory.CreateSymbolicLink(Path.Combine(tmp, "lien"), outside);
        // Pointing TMPDIR at tmp makes the user temp target work on this folder, as the sizes
        // below show; the old value is restored in finally.
        var old = Environment.GetEnvironmentVariable("TMPDIR");
        Environment.SetEnvironmentVariable("TMPDIR", tmp);
        try
        {
            var targets = CleanupService.GetTargets();
            var t = targets.Single(x => x.Title == "Fichiers temporaires (utilisateur)");
            Assert.True(t.Selected);
            // Risky targets exist and none starts selected, while the user temp target does.
            Assert.Contains(targets, x => x.Risky);
            Assert.All(targets.Where(x => x.Risky), x => Assert.False(x.Selected));

            // 1024 = 1000 + 24, counting the nested file but not precieux.doc behind the link.
            Assert.Equal(1024, t.SizeFunc());
            t.CleanFunc();

            Assert.True(Directory.Exists(tmp));
            // Cleaning keeps the folder itself and the link, removes the files and cache
            // subfolders, and leaves the linked folder's file in place.
            Assert.Equal(new[] { Path.Combine(tmp, "lien") }, Directory.GetFileSystemEntries(tmp));
            Assert.True(File.Exists(Path.Combine(outside, "precieux.doc")));
            Assert.Equal(0, t.SizeFunc());
        }
        finally { Environment.SetEnvironmentVariable("TMPDIR", old); }
    }

    [Fact]
    public void Sizes_read_in_french_units()
    {
        // Units use French names, o, Mo and Go, in binary steps: 1 << 20 bytes is 1 Mo, and 5 <<
        // 30 bytes is 5 Go.
        Assert.Equal("512 o", CleanupService.FormatSize(512));
        Assert.Equal("1 Mo", CleanupService.FormatSize(1L << 20));
        Assert.Equal("5 Go", DiskAnalyzerService.FormatSize(5L << 30));
    }
}
