using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LansaNex.Services;

/// <summary>Résolution système + suspension de processus hors parcours .NET.</summary>
internal static class GameNative
{
    const int PROCESS_SUSPEND_RESUME = 0x0800;

    /// <summary>
    /// The resolution is given in 100 ns units, so 5000 means 0.5 ms. Every failure is swallowed by
    /// the empty catch, so callers never learn whether the request was applied.
    /// </summary>
    [DllImport("ntdll.dll", SetLastError = true)]
    static extern int NtSetTimerResolution(uint DesiredResolution, bool SetResolution, out uint CurrentResolution);

    [DllImport("ntdll.dll")]
    static extern int NtSuspendProcess(nint processHandle);

    [DllImport("ntdll.dll")]
    static extern int NtResumeProcess(nint processHandle);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint OpenProcess(int access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(nint h);

    /// <summary>0,5 ms (vs 15,6 ms par défaut) : réduit la granularité du timer système pour le
    /// multimédia et le jeu. Résolution globale tant que LansaNex tourne.</summary>
    public static void SetHighTimerResolution()
    { try { NtSetTimerResolution(5000, true, out _); } catch { } }

    /// <summary>
    /// Passing false withdraws this process's request for 5000. The system resolution goes back to
    /// whatever other processes still ask for.
    /// </summary>
    public static void ResetTimerResolution()
    { try { NtSetTimerResolution(5000, false, out _); } catch { } }

    /// <summary>Gèle un processus (par ex. un lanceur en idle) sans le tuer.</summary>
    public static void Suspend(Process p) => SuspendResume(p, true);
    public static void Resume(Process p) => SuspendResume(p, false);

    /// <summary>
    /// The handle is opened with only the suspend/resume right. It is closed in finally on every
    /// path, including when the native call throws. If OpenProcess fails, nothing happens.
    /// </summary>
    static void SuspendResume(Process p, bool suspend)
    {
        nint h = nint.Zero;
        try
        {
            h = OpenProcess(PROCESS_SUSPEND_RESUME, false, p.Id);
            if (h == nint.Zero) return;
            if (suspend) NtSuspendProcess(h);
            else NtResumeProcess(h);
        }
        catch { }
        finally { if (h != nint.Zero) CloseHandle(h); }
    }
}
