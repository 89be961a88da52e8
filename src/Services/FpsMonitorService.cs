using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

namespace LansaNex.Services;

/// <summary>
/// FPS du jeu au premier plan : compte ses images présentées (événements ETW Present de DXGI et
/// Direct3D 9, comme PresentMon). La session ETW temps réel demande les droits administrateur.
/// </summary>
public static class FpsMonitorService
{
    private static readonly Guid Dxgi = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");   // Microsoft-Windows-DXGI
    private static readonly Guid D3D9 = new("783ACA0A-790E-4D7F-8451-AA850511C6B9");   // Microsoft-Windows-D3D9
    private const string SessionName = "LansaNex-FPS";

    private static readonly object Lock = new();
    private static TraceEventSession? _session;
    /// <summary>Horodatages des dernières images, par processus, et l'API qui les présente.</summary>
    private static readonly Dictionary<int, (Queue<DateTime> Frames, string Api)> _byPid = new();
    private static long _total;
    private static int _lastPid;

    public static bool IsRunning => _session != null;

    /// <summary>Pourquoi la mesure ne marche pas (null si elle tourne).</summary>
    public static string? LastError { get; private set; }

    public static void Start()
    {
        lock (Lock)
        {
            if (_session != null) return;
            try
            {
                if (TraceEventSession.IsElevated() != true)
                {
                    LastError = "lance LansaNex en administrateur pour mesurer les FPS";
                    return;
                }
                var s = new TraceEventSession(SessionName) { StopOnDispose = true };
                s.EnableProvider(Dxgi, TraceEventLevel.Informational);
                s.EnableProvider(D3D9, TraceEventLevel.Informational);
                s.Source.AllEvents += OnEvent;
                _session = s;
                LastError = null;
                new Thread(() =>
                {
                    try { s.Source.Process(); }
                    catch (Exception ex) { LastError = "session ETW interrompue : " + ex.Message; }
                }) { IsBackground = true, Name = "FpsMonitor" }.Start();
            }
            catch (Exception ex)
            {
                LastError = "session ETW impossible : " + ex.Message;
                try { _session?.Dispose(); } catch { }
                _session = null;
            }
        }
    }

    public static void Stop()
    {
        lock (Lock)
        {
            try { _session?.Dispose(); } catch { }
            _session = null;
        }
        lock (_byPid) _byPid.Clear();
    }

    /// <summary>Present_Start : DXGI 42 (et 55, plans multiples), D3D9 1.</summary>
    private static void OnEvent(TraceEvent e)
    {
        int id = (int)e.ID;
        string? api = e.ProviderGuid == Dxgi && (id == 42 || id == 55) ? "DXGI"
                    : e.ProviderGuid == D3D9 && id == 1 ? "Direct3D 9" : null;
        if (api == null) return;
        lock (_byPid)
        {
            if (!_byPid.TryGetValue(e.ProcessID, out var v)) _byPid[e.ProcessID] = v = (new Queue<DateTime>(), api);
            v.Frames.Enqueue(e.TimeStamp);
            while (v.Frames.Count > 0 && (e.TimeStamp - v.Frames.Peek()).TotalSeconds > 1) v.Frames.Dequeue();
            _total++;
            _lastPid = e.ProcessID;
        }
    }

    /// <summary>Images par seconde de la fenêtre au premier plan (0 si aucune mesure) et son détail.</summary>
    public static (int Fps, string Detail) GetCurrent()
    {
        if (_session == null) return (0, "");
        GetWindowThreadProcessId(GetForegroundWindow(), out uint fg);
        lock (_byPid)
        {
            if (!_byPid.TryGetValue((int)fg, out var v) || v.Frames.Count == 0) return (0, "");
            // Les événements temps réel arrivent par paquets : une mesure de plus de 3 s est périmée.
            if ((DateTime.Now - v.Frames.Last()).TotalSeconds > 3) return (0, "");
            return (v.Frames.Count, ProcessName((int)fg) + " · " + v.Api);
        }
    }

    /// <summary>État de la mesure, pour l'utilisateur.</summary>
    public static string Diagnostic()
    {
        if (LastError != null) return LastError;
        if (_session == null) return "mesure arrêtée";
        lock (_byPid)
            return _total == 0
                ? "session ETW active, aucune image reçue pour l'instant"
                : $"session ETW active, {_total} image(s) reçue(s), la dernière de « {ProcessName(_lastPid)} »";
    }

    private static string ProcessName(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return p.ProcessName; }
        catch { return "processus " + pid; }
    }

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
}
