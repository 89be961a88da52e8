/*
 * Code-behind for a settings page that gathers several separate tools: cursor locking to the
 * game's monitor, an in-game performance display, a gaming session, a browser-shortcut fix,
 * closing background apps, and a timed shutdown. Each section reads and writes static service
 * state, then writes the outcome into its own status TextBlock. Every Loaded event rescans
 * processes and reloads the overlay, mouse-lock and fix state. A two-second timer polls the
 * mouse-lock status only while the page is loaded. The process list rebuilt by BuildList holds the
 * BoostProcess objects whose Selected flags the row switches change and Boost_Click later reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LansaNex.Services;

namespace LansaNex.Views
{
    public partial class BoostView : UserControl, IRefreshable
    {
        /// <summary>
        /// Only the process list is rebuilt here. Overlay, mouse-lock and fix status reload only
        /// through Loaded.
        /// </summary>
        public void Refresh() => BuildList();

        /// <summary>
        /// Created once, on the first load. Later Loaded events restart it and Unloaded stops it,
        /// so polling happens only while the page is shown.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _mlTimer;
        /// <summary>
        /// The same BoostProcess instances back the row switches and Boost_Click. Any BuildList
        /// call replaces them, so selections that were not yet applied are lost.
        /// </summary>
        private List<BoostProcess> _procs = new();

        public BoostView()
        {
            InitializeComponent();
            // Re-scan each time the page is opened, so it always reflects the
            // CURRENT background processes — even ones that restarted since.
            Loaded += (s, e) => { BuildList(); LoadOverlay(); LoadMouseLock(); _ = ShowChromeFixStateAsync(); };
            // Stop failures are swallowed so unloading never throws.
            Unloaded += (s, e) => { try { _mlTimer?.Stop(); } catch { } };
        }

        // ===== Mouse lock (keeps the cursor on the monitor the game runs on) =====

        private bool _ovLoading;

        private void LoadMouseLock()
        {
            MlToggle.IsChecked = MouseLockService.Enabled;
            ShowMouseLockStatus();
            // Without this null check, each reload would attach another Tick handler to a new
            // timer.
            if (_mlTimer == null)
            {
                _mlTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                _mlTimer.Tick += (s, e) => ShowMouseLockStatus();
            }
            _mlTimer.Start();
        }

        /// <summary>
        /// Three states: disabled; enabled with LockedGame null or empty (waiting for a game);
        /// enabled with a named game.
        /// </summary>
        private void ShowMouseLockStatus()
        {
            if (!MouseLockService.Enabled) MlStatus.Text = "Désactivé — la souris se déplace librement entre vos écrans.";
            else MlStatus.Text = string.IsNullOrEmpty(MouseLockService.LockedGame)
                ? "Activé — en attente d'un jeu. La souris sera maintenue sur l'écran du jeu dès que vous en lancerez un."
                : "Souris maintenue sur l'écran de « " + MouseLockService.LockedGame + " ».";
        }

        private void Ml_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, and comparing it with true maps an indeterminate state
            // to false.
            MouseLockService.Enabled = MlToggle.IsChecked == true;
            MouseLockService.Save();
            // The new state is saved first, and Release runs only when that state is off.
            if (!MouseLockService.Enabled) MouseLockService.Release();
            ShowMouseLockStatus();
        }

        // ===== In-game performance display settings =====

        private void LoadOverlay()
        {
            // Ov_Changed returns early while this flag is set. Change events raised by the
            // assignments below therefore don't write half-loaded values back or call Apply.
            _ovLoading = true;
            OvToggle.IsChecked = OverlaySettings.Enabled;
            OvFps.IsChecked = OverlaySettings.ShowFps;
            OvCpu.IsChecked = OverlaySettings.ShowCpu;
            OvGpu.IsChecked = OverlaySettings.ShowGpu;
            OvRam.IsChecked = OverlaySettings.ShowRam;
            OvAuto.IsChecked = OverlaySettings.AutoInGame;
            _ovLoading = false;
            HighlightCorner();
            ShowOverlayStatus();
        }

        private void HighlightCorner()
        {
            // The array index matches the Corner value passed by SetCorner. With Corner 2, OvC2
            // gets NeonButton and the other three get GhostButton.
            var btns = new[] { OvC0, OvC1, OvC2, OvC3 };
            for (int i = 0; i < btns.Length; i++)
                btns[i].Style = (Style)FindResource(OverlaySettings.Corner == i ? "NeonButton" : "GhostButton");
        }

        private void ShowOverlayStatus()
        {
            // The early return means the FPS error suffix is only appended when the display is
            // enabled.
            if (!OverlaySettings.Enabled) { OvStatus.Text = "Affichage en jeu désactivé."; return; }
            OvStatus.Text = OverlaySettings.AutoInGame
                ? "Activé — l'affichage apparaîtra automatiquement au lancement d'un jeu."
                : "Activé — l'affichage reste visible en permanence.";
            // Tell the user honestly when the FPS counter isn't available, rather
            // than silently showing a useless "— FPS" they can't interpret.
            if (!string.IsNullOrEmpty(FpsMonitorService.LastError))
                OvStatus.Text += "  (Mesure des FPS indisponible : " + FpsMonitorService.LastError + ")";
        }

        /// <summary>When a setting changes: save it and apply live to a running game.</summary>
        private void Ov_Changed(object sender, RoutedEventArgs e)
        {
            // Suppresses writes that come from LoadOverlay filling the controls.
            if (_ovLoading) return;
            OverlaySettings.Enabled = OvToggle.IsChecked == true;
            OverlaySettings.ShowFps = OvFps.IsChecked == true;
            OverlaySettings.ShowCpu = OvCpu.IsChecked == true;
            OverlaySettings.ShowGpu = OvGpu.IsChecked == true;
            OverlaySettings.ShowRam = OvRam.IsChecked == true;
            OverlaySettings.AutoInGame = OvAuto.IsChecked == true;
            // Apply runs once, after all six settings are assigned, so it sees a consistent state.
            OverlaySettings.Apply();
            ShowOverlayStatus();
        }

        private void SetCorner(int c)
        {
            OverlaySettings.Corner = c;
            OverlaySettings.Apply();          // reposition a running display live
            HighlightCorner();
        }

        private void OvCorner0_Click(object sender, RoutedEventArgs e) => SetCorner(0);
        private void OvCorner1_Click(object sender, RoutedEventArgs e) => SetCorner(1);
        private void OvCorner2_Click(object sender, RoutedEventArgs e) => SetCorner(2);
        private void OvCorner3_Click(object sender, RoutedEventArgs e) => SetCorner(3);

        /// <summary>Shows the display for a few seconds regardless of games, AND checks
        /// whether the FPS counter really works, so the user gets a clear answer instead
        /// of a silent failure.</summary>
        private async void OvTest_Click(object sender, RoutedEventArgs e)
        {
            OverlaySettings.Show();
            OvStatus.Text = "Affichage de test visible dans le coin choisi. Analyse de la mesure des FPS…";

            // The FPS reading is taken three seconds after the display appears. It reflects
            // whatever GetCurrent reports at that moment.
            await Task.Delay(3000);
            var (fps, detail) = FpsMonitorService.GetCurrent();
            // Any fps above zero counts as success. For example, 60 with an empty detail gives "✓
            // Mesure active : 60 FPS détectés." Zero or less falls back to the Diagnostic text.
            OvStatus.Text = fps > 0
                ? $"✓ Mesure active : {fps} FPS détectés" + (string.IsNullOrEmpty(detail) ? "." : " (" + detail + ").")
                : "Aucun jeu en cours d'affichage pour l'instant — lancez un jeu en mode fenêtré sans bordure. État de la mesure : " + FpsMonitorService.Diagnostic() + ".";
        }

        // ===== Gaming mode =====

        private async void GmStart_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons are disabled so start and stop can't overlap. The finally block
            // re-enables them even after a failure, then rescans because the session may have
            // closed apps.
            GmStartBtn.IsEnabled = GmStopBtn.IsEnabled = false;
            // Progress captures the UI synchronization context when it is constructed, so each
            // reported message runs on the UI thread and can set GmStatus.
            var p = new Progress<string>(t => GmStatus.Text = t);
            // The returned summary replaces the last progress message.
            try { GmStatus.Text = await GameModeService.StartAsync(GmCloseApps.IsChecked == true, p); }
            catch { GmStatus.Text = "Impossible de démarrer la session de jeu."; }
            finally { GmStartBtn.IsEnabled = GmStopBtn.IsEnabled = true; BuildList(); }
        }

        private async void GmStop_Click(object sender, RoutedEventArgs e)
        {
            // Same button locking as GmStart_Click. No rescan follows a stop.
            GmStartBtn.IsEnabled = GmStopBtn.IsEnabled = false;
            var p = new Progress<string>(t => GmStatus.Text = t);
            try { GmStatus.Text = await GameModeService.StopAsync(p); }
            catch { GmStatus.Text = "Impossible de restaurer les réglages."; }
            finally { GmStartBtn.IsEnabled = GmStopBtn.IsEnabled = true; }
        }

        // ===== Microsoft Edge & Chrome freeze fix =====

        private async System.Threading.Tasks.Task ShowChromeFixStateAsync()
        {
            try
            {
                // A count of zero clears the text. Any exception is swallowed and leaves the
                // status unchanged.
                int n = await ChromeOptimizerService.CountFixedAsync();
                ChromeFixStatus.Text = n > 0 ? $"✓ Correctif déjà actif sur {n} raccourci(s)." : "";
            }
            catch { }
        }

        private async void ChromeFix_Click(object sender, RoutedEventArgs e)
        {
            // Both fix buttons stay disabled until the operation finishes, whether it succeeds or
            // fails.
            ChromeFixBtn.IsEnabled = ChromeUndoBtn.IsEnabled = false;
            ChromeFixStatus.Text = "Application du correctif…";
            try
            {
                ChromeFixStatus.Text = await ChromeOptimizerService.FixFreezesAsync();
                // Logging is not awaited. It runs only after FixFreezesAsync returns without
                // throwing.
                CloudService.LogHistoryAsync("chrome", "Correctif figements navigateur", "Appliqué aux raccourcis");
            }
            catch { ChromeFixStatus.Text = "Échec de l'application du correctif."; }
            finally { ChromeFixBtn.IsEnabled = ChromeUndoBtn.IsEnabled = true; }
        }

        private async void ChromeUndo_Click(object sender, RoutedEventArgs e)
        {
            ChromeFixBtn.IsEnabled = ChromeUndoBtn.IsEnabled = false;
            ChromeFixStatus.Text = "Retrait du correctif…";
            try { ChromeFixStatus.Text = await ChromeOptimizerService.UndoFixFreezesAsync(); }
            catch { ChromeFixStatus.Text = "Échec du retrait du correctif."; }
            finally { ChromeFixBtn.IsEnabled = ChromeUndoBtn.IsEnabled = true; }
        }

        // ===== List of minimizable background apps =====

        private void BuildList()
        {
            // Old rows are removed before the new scan, so every row belongs to the fresh _procs
            // list.
            ProcessPanel.Children.Clear();
            // Re-scan right now so anything that appeared since the last look
            // is caught automatically — no stale snapshot.
            _procs = BoostService.GetCloseableProcesses();

            // An empty scan shows a single caption instead of rows and returns early.
            if (_procs.Count == 0)
            {
                ProcessPanel.Children.Add(new TextBlock
                {
                    Style = (Style)FindResource("Caption"),
                    Text = "Aucune application en arrière-plan notable. Votre PC est déjà propre.",
                    Margin = new Thickness(2, 4, 0, 0)
                });
                return;
            }

            foreach (var bp in _procs)
                ProcessPanel.Children.Add(MakeRow(bp));
        }

        /// <summary>
        /// Three columns: the name fills the remaining width and is trimmed with an ellipsis,
        /// memory gets a fixed 110 units, and the switch takes its natural size.
        /// </summary>
        private Border MakeRow(BoostProcess p)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var name = new TextBlock
            {
                Style = (Style)FindResource("H2"),
                Text = p.Name,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(name, 0);

            // The "0" format rounds to a whole number, so 245.6 shows as "246 Mo".
            var mem = new TextBlock
            {
                Text = $"{p.MemoryMB:0} Mo",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("TextMutedBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 14, 0)
            };
            Grid.SetColumn(mem, 1);

            // The switch starts from p.Selected. Tag also holds the same BoostProcess.
            var sw = new ToggleButton
            {
                Style = (Style)FindResource("SwitchToggle"),
                IsChecked = p.Selected,
                Tag = p,
                VerticalAlignment = VerticalAlignment.Center
            };
            // These handlers write straight into the BoostProcess held in _procs, which is how
            // Boost_Click learns the choices.
            sw.Checked += (s, e) => p.Selected = true;
            sw.Unchecked += (s, e) => p.Selected = false;
            Grid.SetColumn(sw, 2);

            grid.Children.Add(name);
            grid.Children.Add(mem);
            grid.Children.Add(sw);

            return new Border
            {
                Style = (Style)FindResource("Card"),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 10),
                Child = grid
            };
        }

        // ===== Action =====

        private async void Boost_Click(object sender, RoutedEventArgs e)
        {
            BoostBtn.IsEnabled = false;
            StatusText.Text = "Boost en cours…";

            // Names are copied on the UI thread before Task.Run, so the background work never
            // touches _procs.
            var selected = _procs.Where(p => p.Selected).Select(p => p.Name).ToList();
            int closed = 0;
            long freed = 0;

            // closed and freed are captured locals written inside the task. They are read only
            // after the await completes.
            await Task.Run(() =>
            {
                foreach (var name in selected)
                {
                    // Each name's failure is swallowed so the remaining names are still tried.
                    // CloseByName's return is added to the count.
                    try { closed += BoostService.CloseByName(name); } catch { }
                }
                // Clean's return value is shown as megabytes in the status line.
                freed = MemoryService.Clean(true, true, true, false);
            });

            StatusText.Text = $"✓ Boost terminé — {closed} processus fermés, {freed} Mo de RAM libérés.";
            try { CloudService.LogHistoryAsync("boost", "Boost FPS", $"{closed} processus fermés · {freed} Mo libérés", freed); } catch { }
            BoostBtn.IsEnabled = true;
            // The rescan drops closed processes. Selections come back as GetCloseableProcesses
            // sets them.
            BuildList();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            BuildList();
            StatusText.Text = "Liste rafraîchie.";
        }

        // ===== Auto-shutdown =====
        private void Sd30_Click(object sender, RoutedEventArgs e)   => ScheduleShutdown(30);
        private void Sd60_Click(object sender, RoutedEventArgs e)   => ScheduleShutdown(60);
        private void Sd120_Click(object sender, RoutedEventArgs e)  => ScheduleShutdown(120);
        private void Sd240_Click(object sender, RoutedEventArgs e)  => ScheduleShutdown(240);

        private void SdCustom_Click(object sender, RoutedEventArgs e)
        {
            // Null Text is treated as empty. Only whole numbers from 1 to 1440 are accepted, so
            // "90 " trims to 90 and is scheduled, while "0" or "abc" shows the warning.
            if (int.TryParse((SdMinutes.Text ?? "").Trim(), out int m) && m > 0 && m <= 1440)
                ScheduleShutdown(m);
            else
                SdStatus.Text = "⚠ Entre un nombre de minutes valide (1 à 1440).";
        }

        private void ScheduleShutdown(int minutes)
        {
            // Schedule takes seconds, so 30 minutes becomes 1800.
            if (ShutdownService.Schedule(minutes * 60))
            {
                // The target time comes from the local clock in 24-hour form. At 22:50 with 30
                // minutes it shows "23:20".
                string clock = DateTime.Now.AddMinutes(minutes).ToString("HH:mm");
                SdStatus.Text = $"✓ Arrêt programmé à {clock} (dans {minutes} min). Vous pouvez l'annuler à tout moment.";
                try { CloudService.LogHistoryAsync("shutdown", "Arrêt programmé", $"Dans {minutes} min (à {clock})"); } catch { }
                // The cancel button appears only after a successful schedule.
                SdCancelBtn.Visibility = Visibility.Visible;
            }
            else
            {
                SdStatus.Text = "⚠ Impossible de programmer l'arrêt.";
            }
        }

        private void SdCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel's outcome isn't checked. The status text and button change in every case.
            ShutdownService.Cancel();
            SdStatus.Text = "Arrêt programmé annulé.";
            SdCancelBtn.Visibility = Visibility.Collapsed;
        }
    }
}
