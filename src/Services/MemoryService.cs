using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace LansaNex.Services;

/// <summary>État de la mémoire vive (GlobalMemoryStatusEx).</summary>
public class MemoryStatus
{
    public uint LoadPercent { get; init; }
    public ulong TotalBytes { get; init; }
    public ulong AvailBytes { get; init; }
    public ulong UsedBytes => TotalBytes > AvailBytes ? TotalBytes - AvailBytes : 0;
    public double TotalGB => TotalBytes / 1073741824.0;
    public double UsedGB => UsedBytes / 1073741824.0;
}

/// <summary>Nettoyage et état de la RAM : working sets des processus, cache de fichiers système,
/// listes de pages modifiées et de veille (API Windows, droits administrateur requis pour les listes).</summary>
public static class MemoryService
{
    [StructLayout(LayoutKind.Sequential)]
    struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
                     ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct LUID_AND_ATTRIBUTES { public long Luid; public uint Attributes; }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct TOKEN_PRIVILEGES { public uint PrivilegeCount; public LUID_AND_ATTRIBUTES Privilege; }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetSystemFileCacheSize(nint minimum, nint maximum, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint OpenProcess(int access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(nint h);

    [DllImport("psapi.dll", SetLastError = true)]
    static extern bool EmptyWorkingSet(nint process);

    [DllImport("ntdll.dll")]
    static extern int NtSetSystemInformation(int infoClass, ref int info, int length);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool LookupPrivilegeValue(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool AdjustTokenPrivileges(nint token, bool disableAll, ref TOKEN_PRIVILEGES state,
        int length, nint previous, nint returnLength);

    const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000, PROCESS_SET_QUOTA = 0x0100;
    const int SystemMemoryListInformation = 80;
    const int MemoryFlushModifiedList = 3, MemoryPurgeStandbyList = 4;

    /// <summary>État actuel ; tout à zéro si Windows ne répond pas.</summary>
    public static MemoryStatus GetStatus()
    {
        try
        {
            var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (GlobalMemoryStatusEx(ref m))
                return new MemoryStatus { LoadPercent = m.dwMemoryLoad, TotalBytes = m.ullTotalPhys, AvailBytes = m.ullAvailPhys };
        }
        catch { }
        return new MemoryStatus();
    }

    /// <summary>
    /// Nettoie la RAM et renvoie les Mo libérés (mémoire disponible après − avant, jamais négatif).
    /// <paramref name="flushModified"/> : écrit aussi la liste des pages modifiées sur le disque
    /// (elles passent en veille et sont purgées avec elle) : plus lent, réservé au nettoyage
    /// manuel de la page Mémoire ; les nettoyages rapides / automatiques passent false.
    /// </summary>
    public static long Clean(bool workingSets, bool fileCache, bool standbyList, bool flushModified)
    {
        var before = GetStatus();
        if (workingSets) EmptyWorkingSets();
        if (flushModified && EnablePrivilege("SeProfileSingleProcessPrivilege"))
            MemoryList(MemoryFlushModifiedList);
        if (fileCache && EnablePrivilege("SeIncreaseQuotaPrivilege"))
        {
            // (-1, -1) vide le cache de fichiers du système.
            try { SetSystemFileCacheSize(-1, -1, 0); } catch { }
        }
        if (standbyList && EnablePrivilege("SeProfileSingleProcessPrivilege"))
            MemoryList(MemoryPurgeStandbyList);
        var after = GetStatus();
        return after.AvailBytes > before.AvailBytes ? (long)((after.AvailBytes - before.AvailBytes) / 1048576) : 0;
    }

    /// <summary>Vrai si Windows est installé sur un disque dur (HDD), d'après le stockage Windows.</summary>
    public static bool IsHddSystem => _isHdd ??= DetectHddSystem();
    private static bool? _isHdd;

    private static bool DetectHddSystem()
    {
        try
        {
            char letter = char.ToUpperInvariant(Path.GetPathRoot(Environment.SystemDirectory)![0]);
            return DiskOptimizeService.MediaByLetter().TryGetValue(letter, out var kind) && kind == "HDD";
        }
        catch { return false; }
    }

    private static void EmptyWorkingSets()
    {
        foreach (var p in Process.GetProcesses())
        {
            nint h = 0;
            try
            {
                h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_SET_QUOTA, false, p.Id);
                if (h != 0) EmptyWorkingSet(h);
            }
            catch { }
            finally { if (h != 0) CloseHandle(h); p.Dispose(); }
        }
    }

    private static void MemoryList(int command)
    {
        try { NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int)); } catch { }
    }

    /// <summary>Active un privilège sur le jeton du processus (présent seulement si l'app tourne en administrateur).</summary>
    private static bool EnablePrivilege(string name)
    {
        try
        {
            const uint TOKEN_ADJUST_PRIVILEGES = 0x20, TOKEN_QUERY = 0x8, SE_PRIVILEGE_ENABLED = 2;
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token))
                return false;
            try
            {
                if (!LookupPrivilegeValue(null, name, out var luid)) return false;
                var tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Privilege = { Luid = luid, Attributes = SE_PRIVILEGE_ENABLED } };
                // AdjustTokenPrivileges réussit même sans le privilège : ERROR_NOT_ALL_ASSIGNED (1300) le signale.
                return AdjustTokenPrivileges(token, false, ref tp, Marshal.SizeOf<TOKEN_PRIVILEGES>(), 0, 0)
                    && Marshal.GetLastWin32Error() == 0;
            }
            finally { CloseHandle(token); }
        }
        catch { return false; }
    }
}
