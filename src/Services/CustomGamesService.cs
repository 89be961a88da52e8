using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LansaNex.Services;

public class CustomGame
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Args { get; set; } = "";
}

/// <summary>Jeux personnalisés (Optimisation des jeux) : exécutables ajoutés par l'utilisateur.</summary>
public static class CustomGamesService
{
    /// <summary>
    /// This folder differs from the one CrashLog uses; both are under roaming AppData.
    /// </summary>
    static string Dir => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Valvovel");
    static string FilePath => System.IO.Path.Combine(Dir, "customgames.json");

    public static List<CustomGame> List()
    {
        // A missing, unreadable or malformed file, or a JSON null, all yield an empty list rather
        // than an exception.
        try { return System.IO.File.Exists(FilePath) ? JsonSerializer.Deserialize<List<CustomGame>>(System.IO.File.ReadAllText(FilePath)) ?? new List<CustomGame>() : new List<CustomGame>(); }
        catch { return new List<CustomGame>(); }
    }

    public static bool Save(List<CustomGame> list)
    {
        // Write errors are not thrown; the result tells whether the list was persisted.
        try { System.IO.Directory.CreateDirectory(Dir); System.IO.File.WriteAllText(FilePath, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true })); return true; } catch { return false; }
    }

    /// <summary>
    /// Each call reads, appends and rewrites the whole file; concurrent calls can overwrite each
    /// other's changes. Throws IOException when the file cannot be written (locked, disk full).
    /// </summary>
    public static CustomGame Add(string name, string path, string args)
    {
        var list = List();
        var g = new CustomGame { Name = name, Path = path, Args = args ?? "" };
        list.Add(g);
        if (!Save(list)) throw new IOException("Liste des jeux ajoutés non enregistrée.");
        return g;
    }

    public static void Remove(string id)
    {
        var list = List();
        // An unknown id removes nothing, yet the file is still rewritten.
        list.RemoveAll(g => g.Id == id);
        Save(list);
    }
}
