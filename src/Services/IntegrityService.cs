using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Threading;
using LansaNex.Helpers;

namespace LansaNex.Services;

/// <summary>
/// Revalide la session périodiquement (toutes les 5 minutes) et repasse en niveau
/// gratuit si un débogueur est attaché ou si la licence a été altérée.
/// </summary>
public static class IntegrityService
{
    private static DispatcherTimer? _timer;

    /// <summary>
    /// Repeated calls do nothing once the timer exists. The first revalidation runs immediately,
    /// not after 5 minutes.
    /// </summary>
    public static void Start()
    {
        if (_timer != null) return;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        // The async void handler runs on the dispatcher thread. Revalidate catches its own
        // failures around the debugger check and the profile call.
        _timer.Tick += async (s, e) => await Revalidate();
        _timer.Start();
        _ = Revalidate();
        LicenseGuard.BeginAsync();
    }

    static async Task Revalidate()
    {
        // An attached debugger drops a paid tier to Free and stops this pass. The tier-changed
        // event is raised only when the tier actually changes.
        try { if (Debugger.IsAttached && Session.Tier != "Free") { Session.Tier = "Free"; Session.RaiseTierChanged(); return; } } catch { }
        var tok = Session.Token;
        // Without a session token, neither the tamper check nor the profile refresh runs.
        if (string.IsNullOrEmpty(tok)) return;
        if (LicenseGuard.Tampered)
        {
            if (Session.Tier != "Free") { Session.Tier = "Free"; Session.RaiseTierChanged(); }
            return;
        }
        // The profile refresh is best effort. Network or server errors leave the current tier
        // unchanged.
        try { await CloudService.GetMyProfileAsync(); } catch { }
    }
}
