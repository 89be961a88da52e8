/*
 * Lists installed programs from the three standard Windows Uninstall registry locations and can
 * launch a program's uninstall command. GetPrograms merges the machine-wide, 32-bit-on-64-bit and
 * per-user keys into one dictionary keyed by display name, case-insensitive, and returns the
 * entries sorted by name. ReadFrom drops entries without a name or uninstall string and those
 * marked as system components, child entries, updates or hotfixes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;

namespace LansaNex.Services
{
    public static class ProgramsService
    {
        public static List<InstalledProgram> GetPrograms()
        {
            var dict = new Dictionary<string, InstalledProgram>(StringComparer.OrdinalIgnoreCase);
            // Read order settles duplicates: the first location to supply a display name wins, so
            // machine-wide entries take precedence over per-user ones.
            ReadFrom(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", dict);
            ReadFrom(Registry.LocalMachine, @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall", dict);
            ReadFrom(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", dict);
            return dict.Values.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static void ReadFrom(RegistryKey root, string path, Dictionary<string, InstalledProgram> dict)
        {
            try
            {
                // A missing key returns null and a failure to open throws into the outer catch;
                // either way that location simply adds nothing.
                using var parent = root.OpenSubKey(path);
                if (parent == null) return;
                foreach (var sub in parent.GetSubKeyNames())
                {
                    try
                    {
                        using var k = parent.OpenSubKey(sub);
                        if (k == null) continue;
                        var name = k.GetValue("DisplayName") as string;
                        if (string.IsNullOrWhiteSpace(name)) continue;

                        // A missing value counts as 0; a value that cannot be converted throws,
                        // and only that subkey is skipped.
                        int system = Convert.ToInt32(k.GetValue("SystemComponent") ?? 0);
                        if (system == 1) continue;
                        // Any entry that carries a ParentKeyName value is skipped.
                        if (k.GetValue("ParentKeyName") != null) continue;

                        var releaseType = k.GetValue("ReleaseType") as string;
                        // The ReleaseType check is a case-sensitive substring test.
                        if (releaseType != null && (releaseType.Contains("Update") || releaseType.Contains("Hotfix"))) continue;

                        var unins = k.GetValue("UninstallString") as string;
                        if (string.IsNullOrWhiteSpace(unins)) continue;

                        if (dict.ContainsKey(name)) continue;
                        dict[name] = new InstalledProgram
                        {
                            Name = name,
                            Version = k.GetValue("DisplayVersion") as string ?? "",
                            Publisher = k.GetValue("Publisher") as string ?? "",
                            UninstallString = unins
                        };
                    }
                    catch { }
                }
            }
            catch { }
        }

        public static void Uninstall(InstalledProgram p)
        {
            // The stored command is handed to cmd.exe with /c and no window; the call does not
            // wait for it, and a failure to start is ignored.
            try { Process.Start(new ProcessStartInfo("cmd.exe", "/c " + p.UninstallString) { UseShellExecute = false, CreateNoWindow = true }); }
            catch { }
        }
    }
}
