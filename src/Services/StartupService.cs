using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace LansaNex.Services;

public class StartupEntry
{
    public string Name { get; set; } = "";
    public string Command { get; set; } = "";
    public string Source { get; set; } = "";      // "StartupFolder" | "Registry"
    public string SourceLabel { get; set; } = "";
    public string Location { get; set; } = "";    // utile pour registre / raccourci
    public bool Enabled { get; set; } = true;
}

public static class StartupService
{
    /// <summary>
    /// Lists entries from both Startup folders, both Run keys and both Run-Valvovel-Off keys; an
    /// unreadable registry key is skipped silently.
    /// </summary>
    public static List<StartupEntry> GetEntries()
    {
        var list = new List<StartupEntry>();

        // 1) Dossiers "Démarrage" utilisateur + tout le système
        foreach (var (folder, label) in new[] {
            (Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Session courante"),
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Tous les utilisateurs") })
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
            // Files directly in the folder are active; those moved into its _Valvovel-Off
            // subfolder are listed as disabled so they can be enabled again.
            string offDir = Path.Combine(folder, "_Valvovel-Off");
            foreach (var (file, on) in Directory.GetFiles(folder).Select(f => (f, true))
                         .Concat((Directory.Exists(offDir) ? Directory.GetFiles(offDir) : Array.Empty<string>()).Select(f => (f, false))))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                string name = Path.GetFileNameWithoutExtension(file);
                // A ".lnk" shortcut is shown with its own path under a prefix; its target is not
                // resolved.
                string cmd = ext == ".lnk" ? $"[raccourci] {file}" : file;
                list.Add(new StartupEntry { Name = name, Command = cmd, Source = "StartupFolder", SourceLabel = on ? label : label + " (désactivé)", Location = file, Enabled = on });
            }
        }

        const string runKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        const string runKeyOff = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run-Valvovel-Off";

        // 2) Clés Registre Run (actives)
        foreach (var (hive, hiveLabel) in new[] { (Registry.CurrentUser, "Session courante"), (Registry.LocalMachine, "Tous les utilisateurs") })
        {
            try
            {
                using var key = hive.OpenSubKey(runKey, false);
                if (key is null) continue;
                foreach (var valueName in key.GetValueNames())
                {
                    string cmd = (key.GetValue(valueName)?.ToString() ?? "");
                    list.Add(new StartupEntry
                    {
                        Name = valueName, Command = cmd, Source = "Registry",
                        SourceLabel = "Registre • " + hiveLabel, Location = hive.Name + @"\" + runKey + @"\" + valueName, Enabled = true
                    });
                }
            }
            catch { }
        }

        // 3) Registre "désactivées" (Run-Valvovel-Off) — on les garde pour pouvoir les réactiver
        foreach (var (hive, hiveLabel) in new[] { (Registry.CurrentUser, "Session courante"), (Registry.LocalMachine, "Tous les utilisateurs") })
        {
            try
            {
                using var key = hive.OpenSubKey(runKeyOff, false);
                if (key is null) continue;
                foreach (var valueName in key.GetValueNames())
                {
                    string cmd = (key.GetValue(valueName)?.ToString() ?? "");
                    list.Add(new StartupEntry
                    {
                        Name = valueName, Command = cmd, Source = "Registry",
                        SourceLabel = "Registre • " + hiveLabel + " (désactivé)", Location = hive.Name + @"\" + runKeyOff + @"\" + valueName, Enabled = false
                    });
                }
            }
            catch { }
        }

        return list;
    }

    /// <summary>Désactive une entrée (retire de l'auto-démarrage sans rien supprimer de plus).</summary>
    public static void Disable(StartupEntry en)
    {
        if (en.Source == "StartupFolder")
        {
            // On déplace le raccourci dans un sous-dossier _Valvovel-Off du dossier Démarrage
            string dir = Path.GetDirectoryName(en.Location)!;
            string off = Path.Combine(dir, "_Valvovel-Off");
            Directory.CreateDirectory(off);
            string dest = Path.Combine(off, Path.GetFileName(en.Location));
            // Overwrites any file of the same name already in _Valvovel-Off.
            if (File.Exists(en.Location)) { File.Move(en.Location, dest, true); en.Location = dest; }
        }
        else if (en.Source == "Registry")
        {
            // Le chemin source peut pointer sur HKCU ou HKLM → détermination via MoveRegistryValue
            MoveRegistryValue(en.Location, "Run", "Run-Valvovel-Off");
        }
    }

    public static void Enable(StartupEntry en)
    {
        if (en.Source == "StartupFolder")
        {
            // The entry's file sits in _Valvovel-Off, so going up twice reaches the Startup folder
            // itself.
            string parent = Path.GetDirectoryName(Path.GetDirectoryName(en.Location)!)!;
            string dest = Path.Combine(parent, Path.GetFileName(en.Location));
            if (File.Exists(en.Location)) { File.Move(en.Location, dest, true); en.Location = dest; }
        }
        else if (en.Source == "Registry")
        {
            MoveRegistryValue(en.Location, "Run-Valvovel-Off", "Run");
        }
    }

    /// <summary>Déplace une valeur de registre d'une sous-clé Run vers l'autre en conservant la même hive (HKCU ou HKLM).</summary>
    private static void MoveRegistryValue(string fullPath, string fromSub, string toSub)
    {
        // Any path not under HKEY_CURRENT_USER is treated as HKEY_LOCAL_MACHINE.
        bool hkcu = fullPath.StartsWith(@"HKEY_CURRENT_USER\");
        var hive = hkcu ? Registry.CurrentUser : Registry.LocalMachine;
        int prefix = hkcu ? @"HKEY_CURRENT_USER\".Length : @"HKEY_LOCAL_MACHINE\".Length;
        string rest = fullPath[prefix..];                   // SOFTWARE\Microsoft\...\Run-Valvovel-Off\Name
        int i = rest.LastIndexOf('\\');
        string valueName = rest[(i + 1)..];
        string keyPath = rest[..i];
        // Keeps the trailing backslash, so "...\CurrentVersion\Run" gives
        // "...\CurrentVersion\" and the target sub-key name is appended directly.
        string parentPath = keyPath[..(keyPath.LastIndexOf('\\') + 1)];
        using var fromKey = hive.OpenSubKey(parentPath + fromSub, true);
        // A missing source key or value makes val null, so nothing is written or deleted.
        string? val = fromKey?.GetValue(valueName)?.ToString();
        if (val is null) return;
        // The value is written to the target before it is deleted from the source, so a
        // failure in between leaves a copy in both rather than losing it. Non-string values
        // are stored back as strings.
        using (var toKey = hive.CreateSubKey(parentPath + toSub, true)) toKey!.SetValue(valueName, val);
        fromKey!.DeleteValue(valueName, false);
    }
}
