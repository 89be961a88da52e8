namespace LansaNex.Services;

/// <summary>
/// Entretien automatique : tous les N jours, nettoyage des fichiers (cibles sans risque) et/ou de
/// la RAM. Réglages et date du dernier entretien gardés dans %AppData%\LansaNex\schedule.json ;
/// une fois démarré, l'entretien se lance de lui-même quand il est dû.
/// </summary>
public static class ScheduledOptimizeService
{
    public static bool Enabled { get; set; }
    public static int IntervalDays { get; set; } = 7;
    public static bool DoCleanup { get; set; } = true;
    public static bool DoMemory { get; set; } = true;

    /// <summary>Dernier entretien ; DateTime.MinValue = jamais.</summary>
    public static DateTime LastRun { get; private set; } = DateTime.MinValue;

    /// <summary>Dernier entretien + l'intervalle (au moins un jour) ; jamais fait : dû maintenant.</summary>
    public static DateTime NextRun => LastRun == DateTime.MinValue ? DateTime.Now : LastRun.AddDays(Math.Max(1, IntervalDays));

    static Timer? _timer;
    static int _running;

    const string FileName = "schedule.json";

    /// <summary>Relit les réglages puis vérifie toutes les 30 min (la première fois 2 min après le lancement).</summary>
    public static void Start()
    {
        Load();
        _timer ??= new Timer(_ => { if (Enabled && NextRun <= DateTime.Now) _ = RunAsync(true); },
            null, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(30));
    }

    /// <summary>Lance l'entretien et renvoie le texte d'état. Automatique : reporté si un jeu tourne.</summary>
    public static async Task<string> RunAsync(bool automatic)
    {
        if (automatic && GameRunning()) return "Entretien reporté : un jeu est en cours.";
        if (!DoCleanup && !DoMemory) return "Rien à faire : coche le nettoyage des fichiers et/ou la mémoire.";
        if (Interlocked.Exchange(ref _running, 1) == 1) return "Un entretien est déjà en cours.";
        try
        {
            using var busy = BusyState.Enter("Entretien");
            var done = new List<string>();
            if (DoCleanup) done.Add(CleanupService.FormatSize(await Task.Run(CleanFiles)) + " de fichiers supprimés");
            if (DoMemory) done.Add(await Task.Run(() => MemoryService.Clean(true, true, true, false)) + " Mo de RAM libérés");
            LastRun = DateTime.Now;
            Save();
            return $"✓ Entretien effectué : {string.Join(", ", done)}. Prochain prévu le {NextRun:dd/MM/yyyy}.";
        }
        finally { Volatile.Write(ref _running, 0); }
    }

    /// <summary>Vide les cibles de nettoyage sans risque ; renvoie les octets libérés.</summary>
    private static long CleanFiles()
    {
        long freed = 0;
        foreach (var t in CleanupService.GetTargets())
        {
            if (t.Risky) continue;
            try { long s = t.SizeFunc(); t.CleanFunc(); if (s > 0) freed += s; } catch { }
        }
        return freed;
    }

    private static bool GameRunning()
    {
        try { return GameSessionService.IsAnyGameRunning(); } catch { return false; }
    }

    public static void Save() => SettingsFile.Write(FileName, new { Enabled, IntervalDays, DoCleanup, DoMemory, LastRun });

    private static void Load() => SettingsFile.Read(FileName, el =>
    {
        if (el.TryGetProperty(nameof(Enabled), out var v)) Enabled = v.GetBoolean();
        if (el.TryGetProperty(nameof(IntervalDays), out v)) IntervalDays = v.GetInt32();
        if (el.TryGetProperty(nameof(DoCleanup), out v)) DoCleanup = v.GetBoolean();
        if (el.TryGetProperty(nameof(DoMemory), out v)) DoMemory = v.GetBoolean();
        if (el.TryGetProperty(nameof(LastRun), out v)) LastRun = v.GetDateTime();
    });
}
