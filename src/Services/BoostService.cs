using System.Diagnostics;

namespace LansaNex.Services;

public class BoostProcess
{
    public string Name { get; set; } = "";
    public long MemoryBytes { get; set; }
    public bool Selected { get; set; }
    public double MemoryMB => MemoryBytes / 1048576.0;
}

/// "Boost RAM" : ferme les applications gourmandes en mémoire que l'utilisateur choisit,
/// pour libérer de la mémoire vive. Liste blanche stricte : système, shell, sécurité, pilotes.
public static class BoostService
{
    /// Processus utilisateur fermables, triés par mémoire décroissante (regroupés par nom)
    public static List<BoostProcess> GetCloseableProcesses()
    {
        int selfPid = Process.GetCurrentProcess().Id;
        var groups = new Dictionary<string, BoostProcess>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Process.GetProcesses())
        {
            string name;
            try
            {
                if (p.Id == selfPid) continue;
                if (p.SessionId == 0) continue;          // session 0 = services système
                name = p.ProcessName;
                if (Protected.Contains(name)) continue;
                long mem = p.WorkingSet64;
                // ne lister que les applications engageant de la mémoire notable
                if (p.MainWindowHandle == IntPtr.Zero && mem < 60L * 1024 * 1024) continue;
                if (groups.TryGetValue(name, out var g)) g.MemoryBytes += mem;
                else groups[name] = new BoostProcess { Name = name, MemoryBytes = mem };
            }
            catch { /* processus inaccessible / disparu */ }
            finally { p.Dispose(); }
        }
        return groups.Values.OrderByDescending(x => x.MemoryBytes).Take(20).ToList();
    }

    /// Ferme proprement les instances d'un programme (fermeture normale, kill en dernier recours)
    public static int CloseByName(string name)
    {
        int closed = 0;
        foreach (var p in Process.GetProcessesByName(name))
        {
            try
            {
                if (p.CloseMainWindow())
                {
                    if (!p.WaitForExit(1500)) p.Kill();
                }
                else p.Kill();
                closed++;
            }
            catch
            {
                // If the graceful attempt throws, a kill is still tried and counted only when it
                // succeeds.
                try { p.Kill(); closed++; } catch { }
            }
            finally { p.Dispose(); }
        }
        return closed;
    }

    // Ne JAMAIS proposer la fermeture de ces processus (système, shell, sécurité, pilotes)
    private static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer","System","Idle","svchost","csrss","wininit","winlogon","services","lsass","smss",
        "dwm","fontdrvhost","spoolsv","taskhostw","sihost","ctfmon","RuntimeBroker","SearchHost",
        "SearchIndexer","ShellExperienceHost","StartMenuExperienceHost","conhost","audiodg","Registry",
        "Memory Compression","WUDFHost","dllhost","SecurityHealthService","SecurityHealthSystray",
        "MsMpEng","NisSrv","LansaNex","ApplicationFrameHost","TextInputHost","LockApp",
        "WidgetService","wlanext","spoolsv","csrss"
    };
}
