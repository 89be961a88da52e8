/*
 * Holds the overlay preferences as static properties, persists them as JSON in an app folder under
 * roaming AppData, and keeps a single overlay window in step with them. Start loads the saved
 * values and begins a five-second dispatcher timer whose ticks call Sync, which shows or hides the
 * window from Enabled, AutoInGame and whether a game is running. Apply saves and re-syncs after a
 * setting changes, and Shutdown stops the timer, closes the window and stops the FPS monitor.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows.Threading;

namespace LansaNex.Services
{
    /// <summary>
    /// Gère l'overlay FPS global :
    /// - activation manuelle
    /// - affichage automatique quand un jeu est détecté
    /// - position de l'overlay (4 coins)
    /// - persistance dans %AppData%\LansaNex\overlay.json
    /// </summary>
    public static class OverlaySettings
    {
        /// <summary>L'utilisateur souhaite voir l'overlay.</summary>
        public static bool Enabled { get; set; } = false; // désactivé par défaut !

        /// <summary>Activer automatiquement l'overlay quand un jeu est détecté.</summary>
        public static bool AutoInGame { get; set; } = true;

        /// <summary>Coin d'affichage : 0=HG, 1=HD, 2=BG, 3=BD.</summary>
        public static int Corner { get; set; } = 0;

        /// <summary>Afficher les lignes FPS / CPU / GPU / RAM.</summary>
        public static bool ShowFps { get; set; } = true;
        public static bool ShowCpu { get; set; } = true;
        public static bool ShowGpu { get; set; } = true;
        public static bool ShowRam { get; set; } = true;

        /// <summary>
        /// Null until first shown and reset by the Closed handler, so a closed window is recreated
        /// on the next Show.
        /// </summary>
        private static OverlayWindow? _win;
        /// <summary>
        /// Non-null once Start has run, which keeps a second Start from creating another timer.
        /// </summary>
        private static DispatcherTimer? _watch;

        /// <summary>Démarre la surveillance (à appeler au lancement de l'app).</summary>
        public static void Start()
        {
            // Load runs even on a repeated Start, so calling Start again rereads the file without
            // adding a timer.
            Load(); // lit overlay.json au démarrage

            if (_watch != null) return;
            // A DispatcherTimer ticks on the dispatcher of the thread that created it, so Sync
            // touches the window on the thread that called Start.
            _watch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _watch.Tick += (s, e) => Sync();
            _watch.Start();
            // Immediate Sync so the saved state takes effect without waiting for the first
            // five-second tick.
            Sync();
        }

        /// <summary>Synchronise l'état d'affichage avec les réglages.</summary>
        private static void Sync()
        {
            try
            {
                // Enabled is checked first, so AutoInGame matters only for an enabled overlay;
                // with AutoInGame off, an enabled overlay stays shown whether or not a game runs.
                if (!Enabled)
                {
                    Hide();
                    return;
                }

                if (!AutoInGame)
                {
                    Show();
                    return;
                }

                // Checked on each tick, so the overlay follows a game starting or stopping within
                // about five seconds.
                if (GameSessionService.IsAnyGameRunning())
                    Show();
                else
                    Hide();
            }
            catch { }
        }

        public static void Show()
        {
            try
            {
                // Démarrer FPS monitor si nécessaire
                if (ShowFps && !FpsMonitorService.IsRunning)
                    FpsMonitorService.Start();

                if (_win == null)
                {
                    _win = new OverlayWindow();
                    _win.Closed += (s, e) => _win = null;
                }

                // Rows and position are applied only when the window goes from hidden to shown;
                // for an already visible window Apply refreshes them.
                if (!_win.IsVisible)
                {
                    _win.Show();
                    _win.ApplyRows();
                    _win.ApplyPosition();
                }
            }
            catch { }
        }

        /// <summary>
        /// Hide keeps the window object, so the next Show reuses it instead of creating a new one.
        /// </summary>
        public static void Hide()
        {
            try
            {
                if (_win != null && _win.IsVisible) _win.Hide();
            }
            catch { }
        }

        /// <summary>Arrête la surveillance et la fenêtre (à appeler à la fermeture).</summary>
        public static void Shutdown()
        {
            // Each step has its own try so a failure in one does not prevent the others.
            try { _watch?.Stop(); } catch { }
            try { _win?.Close(); } catch { }
            try { FpsMonitorService.Stop(); } catch { }
        }

        /// <summary>Enregistre les réglages et met à jour l'overlay.</summary>
        public static void Apply()
        {
            // Saving comes before Sync, so the file holds the new values even if updating the
            // display fails.
            Save();
            Sync();
            try
            {
                _win?.ApplyRows();
                _win?.ApplyPosition();
            }
            catch { }
        }

        // ---------------- Persistance ----------------
        private static string Dir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LansaNex");
        private static string FilePath => Path.Combine(Dir, "overlay.json");

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // An anonymous object whose property names match the keys Load looks for.
                var data = new
                {
                    Enabled,
                    AutoInGame,
                    Corner,
                    ShowFps,
                    ShowCpu,
                    ShowGpu,
                    ShowRam
                };
                File.WriteAllText(FilePath, JsonSerializer.Serialize(data));
            }
            catch { }
        }

        private static void Load()
        {
            try
            {
                // Each key is optional, so missing keys leave their properties unchanged; a value
                // of the wrong JSON type throws, which ends loading at that key and keeps the
                // values read before it.
                if (!File.Exists(FilePath)) return;
                var el = JsonDocument.Parse(File.ReadAllText(FilePath)).RootElement;
                if (el.TryGetProperty("Enabled", out var en)) Enabled = en.GetBoolean();
                if (el.TryGetProperty("AutoInGame", out var ag)) AutoInGame = ag.GetBoolean();
                if (el.TryGetProperty("Corner", out var co)) Corner = co.GetInt32();
                if (el.TryGetProperty("ShowFps", out var f)) ShowFps = f.GetBoolean();
                if (el.TryGetProperty("ShowCpu", out var c)) ShowCpu = c.GetBoolean();
                if (el.TryGetProperty("ShowGpu", out var g)) ShowGpu = g.GetBoolean();
                if (el.TryGetProperty("ShowRam", out var r)) ShowRam = r.GetBoolean();
            }
            catch { }
        }
    }
}
