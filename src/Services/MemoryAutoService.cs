namespace LansaNex.Services;

/// <summary>
/// Nettoyage RAM automatique : au-delà d'un seuil de charge et/ou toutes les N minutes, jamais
/// pendant un jeu. Réglages gardés dans %AppData%\LansaNex\memoryauto.json (relus par Start).
/// </summary>
public static class MemoryAutoService
{
    public static bool OptWorking { get; set; } = true;
    public static bool OptCache { get; set; } = true;
    public static bool OptStandby { get; set; } = true;
    public static bool ThresholdEnabled { get; set; }
    public static int ThresholdPercent { get; set; } = 80;
    public static bool PeriodicEnabled { get; set; }
    public static int PeriodicMinutes { get; set; } = 30;

    /// <summary>Après un nettoyage automatique : Mo libérés et déclencheur (« périodique », « au seuil de 80 % »).
    /// Levé sur le thread qui a appelé Start (l'interface).</summary>
    public static event Action<long, string>? Cleaned;

    // Après un nettoyage, le seuil se tait 5 min : si la RAM reste au-dessus, on ne nettoie pas en boucle.
    static readonly TimeSpan ThresholdQuiet = TimeSpan.FromMinutes(5);
    static Timer? _timer;
    static SynchronizationContext? _ui;
    static DateTime _armedAt = DateTime.UtcNow;
    static int _busy;

    const string FileName = "memoryauto.json";

    public static void Start()
    {
        Load();
        ArmNow();
        if (_timer != null) return;
        _ui = SynchronizationContext.Current;
        _timer = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
    }

    /// <summary>Repart de maintenant : la période (lue à chaque vérification, donc même si elle change
    /// juste après) et le silence du seuil comptent à partir de cet instant.</summary>
    public static void ArmNow() => _armedAt = DateTime.UtcNow;

    private static void Tick()
    {
        // Une vérification à la fois (un nettoyage peut durer plus que l'intervalle du timer).
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var now = DateTime.UtcNow;
            string? trigger = null;
            if (PeriodicEnabled && now >= _armedAt.AddMinutes(Math.Max(1, PeriodicMinutes)))
                trigger = "périodique";
            else if (ThresholdEnabled && now >= _armedAt + ThresholdQuiet
                     && MemoryService.GetStatus().LoadPercent >= ThresholdPercent)
                trigger = $"au seuil de {ThresholdPercent} %";
            if (trigger == null || GameRunning()) return;

            long mb = MemoryService.Clean(OptWorking, OptCache, OptStandby, false);
            ArmNow();
            if (_ui != null) _ui.Post(_ => Cleaned?.Invoke(mb, trigger), null);
            else Cleaned?.Invoke(mb, trigger);
        }
        catch { }
        finally { Volatile.Write(ref _busy, 0); }
    }

    private static bool GameRunning()
    {
        try { return GameSessionService.IsAnyGameRunning(); } catch { return false; }
    }

    public static void Save() => SettingsFile.Write(FileName,
        new { OptWorking, OptCache, OptStandby, ThresholdEnabled, ThresholdPercent, PeriodicEnabled, PeriodicMinutes });

    private static void Load() => SettingsFile.Read(FileName, el =>
    {
        if (el.TryGetProperty(nameof(OptWorking), out var v)) OptWorking = v.GetBoolean();
        if (el.TryGetProperty(nameof(OptCache), out v)) OptCache = v.GetBoolean();
        if (el.TryGetProperty(nameof(OptStandby), out v)) OptStandby = v.GetBoolean();
        if (el.TryGetProperty(nameof(ThresholdEnabled), out v)) ThresholdEnabled = v.GetBoolean();
        if (el.TryGetProperty(nameof(ThresholdPercent), out v)) ThresholdPercent = v.GetInt32();
        if (el.TryGetProperty(nameof(PeriodicEnabled), out v)) PeriodicEnabled = v.GetBoolean();
        if (el.TryGetProperty(nameof(PeriodicMinutes), out v)) PeriodicMinutes = v.GetInt32();
    });
}
