/*
 * Lists registry tweaks from RegistryService, grouped by category. Each tweak gets a row with a
 * switch that applies or reverts it and records the opposite action in ActivityLog as an undo.
 * BuildList rebuilds the panel and the matching _rows and _toggles lists, then ApplyFilter hides
 * rows that don't match the search text. The bulk buttons walk _toggles, so they act only on
 * tweaks from the latest build. The remaining buttons hand AdvancedActions calls to RunBoost,
 * which runs them on a worker thread and shows each returned message in that tab's status text.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using LansaNex.Models;
using LansaNex.Services;

namespace LansaNex.Views
{
    public partial class AdvancedView : UserControl, IRefreshable
    {
        /// <summary>
        /// Replaced on every BuildList. _toggles and _rows hold one entry per tweak in list order.
        /// Category headers are kept out of _rows, so filtering never hides a header, even when all
        /// of its rows are hidden.
        /// </summary>
        private List<Tweak> _tweaks = new();
        private readonly List<ToggleButton> _toggles = new();
        private readonly List<(Tweak Tweak, Border Row)> _rows = new();

        public AdvancedView()
        {
            InitializeComponent();
            // Environment.ProcessorCount gives the number of logical processors, which is reported
            // here as the thread count.
            CpuThreadsInfo.Text =
                $"Détecté sur votre PC : {Environment.ProcessorCount} threads logiques — déjà tous utilisés par -USEALLAVAILABLECORES.";
            // Loaded can fire again whenever the control re-enters the visual tree. BuildList
            // clears its lists first, so each rebuild replaces the rows rather than appending to
            // them.
            Loaded += (_, _) => BuildList();
        }

        public void Refresh() => BuildList();

        private void BuildList()
        {
            // Clearing all three keeps the panel, the filter list and the bulk buttons consistent.
            // Stale toggles left in _toggles would still be applied or reverted by EnableAll and
            // ResetAll.
            TweaksPanel.Children.Clear();
            _toggles.Clear();
            _rows.Clear();

            _tweaks = RegistryService.GetAdvancedTweaks();
            string? lastCat = null;
            foreach (var t in _tweaks)
            {
                // A header is added whenever the category differs from the previous tweak's, so
                // grouping depends on the order GetAdvancedTweaks returns. For example, categories
                // A, B, A produce three headers. The comparison is ordinal and case-sensitive.
                if (!string.Equals(t.Category, lastCat))
                {
                    lastCat = t.Category;
                    TweaksPanel.Children.Add(MakeHeader(t.Category));
                }
                var row = MakeRow(t);
                _rows.Add((t, row));
                TweaksPanel.Children.Add(row);
            }
            // Reapplies the current search so a refresh keeps the user's filter.
            ApplyFilter();
        }

        private TextBlock MakeHeader(string text) => new()
        {
            Text = text.ToUpperInvariant(),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("CyanBrush"),
            Margin = new Thickness(2, 18, 0, 8)
        };

        private Border MakeRow(Tweak t)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel();
            var titleLine = new StackPanel { Orientation = Orientation.Horizontal };
            titleLine.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("H2"),
                Text = t.Title,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
            if (t.RequiresRestart) titleLine.Children.Add(MakeTag("redémarrage"));
            if (t.Aggressive) titleLine.Children.Add(MakeTag("agressif", danger: true));
            left.Children.Add(titleLine);
            left.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("Caption"),
                Text = t.Description,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 12, 0)
            });
            Grid.SetColumn(left, 0);

            // The switch starts from IsApplied. Tag carries the tweak so the click handlers can
            // recover it without a lookup.
            var toggle = new ToggleButton
            {
                Style = (Style)FindResource("SwitchToggle"),
                IsChecked = t.IsApplied,
                Tag = t,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0)
            };
            toggle.Click += Toggle_Click;
            _toggles.Add(toggle);
            Grid.SetColumn(toggle, 1);

            grid.Children.Add(left);
            grid.Children.Add(toggle);

            var row = new Border
            {
                Style = (Style)FindResource("Card"),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 10),
                Child = grid
            };
            // The tooltip shows only the first change, as Hive\Path\Name. Rows whose Changes is
            // null or empty get no tooltip.
            if (t.Changes != null && t.Changes.Count > 0)
                row.ToolTip = $"{t.Changes[0].Hive}\\{t.Changes[0].Path}\\{t.Changes[0].Name}";
            return row;
        }

        private Border MakeTag(string text, bool danger = false)
        {
            // An alpha of 0x33 makes the tag background translucent behind text drawn with the
            // theme brush.
            var bg = danger
                ? Color.FromArgb(0x33, 0xFB, 0x71, 0x85)
                : Color.FromArgb(0x33, 0xFB, 0xBF, 0x24);
            var fg = (Brush)FindResource(danger ? "DangerBrush" : "WarningBrush");
            return new Border
            {
                CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush(bg),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = text, FontSize = 10.5, Foreground = fg }
            };
        }

        private void Toggle_Click(object sender, RoutedEventArgs e)
        {
            var b = (ToggleButton)sender;
            var t = (Tweak)b.Tag!;
            try
            {
                // Click is raised after the ToggleButton has already flipped IsChecked, so
                // IsChecked is the state the user is asking for.
                if (b.IsChecked == true)
                {
                    RegistryService.Apply(t);
                    // The undo delegate does the opposite call, so undoing an activation reverts
                    // the same tweak.
                    ActivityLog.Record($"Activé : {t.Title}", () => RegistryService.Revert(t));
                }
                else
                {
                    RegistryService.Revert(t);
                    ActivityLog.Record($"Désactivé : {t.Title}", () => RegistryService.Apply(t));
                }
                StatusText.Text = (b.IsChecked == true ? "✓ Activé : " : "✓ Désactivé : ") + t.Title +
                                  (t.RequiresRestart ? "  (redémarrage requis pour finaliser)" : "");
            }
            catch (Exception ex)
            {
                // When Apply or Revert throws, the switch is flipped back to match the unchanged
                // setting. No ActivityLog entry is made, because Record comes after the failing
                // call.
                b.IsChecked = !(b.IsChecked == true);
                StatusText.Text = "Erreur : " + ex.Message;
            }
        }

        private void Search_Changed(object sender, TextChangedEventArgs e) => ApplyFilter();

        private void ApplyFilter()
        {
            // If SearchInput is null the query becomes empty, which shows every row.
            var q = SearchInput?.Text?.Trim() ?? "";
            foreach (var (t, row) in _rows)
            {
                // A row matches on a case-insensitive substring of its title, description or
                // category, with null description or category treated as empty. An empty query
                // matches every row. Title has no null guard.
                bool match = q.Length == 0 ||
                             t.Title.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                             (t.Description ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                             (t.Category ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
                row.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private async void Restore_Click(object sender, RoutedEventArgs e)
        {
            RestoreBtn.IsEnabled = false;
            StatusText.Text = "Création d'un point de restauration…";
            string? err = null;
            bool ok = false;
            // Task.Run keeps the UI responsive during the call. ok and err are assigned on the
            // worker thread and read after the await resumes. Disabling the button blocks a second
            // request until this one finishes.
            await Task.Run(() => ok = RegistryService.CreateRestorePoint("LansaNex — Avancé", out err));
            StatusText.Text = ok ? "✓ Point de restauration créé." : "⚠ " + err;
            RestoreBtn.IsEnabled = true;
        }

        private void EnableAll_Click(object sender, RoutedEventArgs e)
        {
            // Only Recommended tweaks are applied. A tweak that throws is skipped silently and its
            // switch is left as it was. Tweaks that were already on are applied again and counted.
            var applied = new List<Tweak>();
            foreach (var tg in _toggles)
            {
                var t = (Tweak)tg.Tag!;
                if (!t.Recommended) continue;
                try { RegistryService.Apply(t); tg.IsChecked = true; applied.Add(t); } catch { }
            }
            // One undo entry reverts every tweak applied here, ignoring individual failures. No
            // entry is recorded when nothing was applied.
            if (applied.Count > 0)
                ActivityLog.Record($"Avancé : tout activer ({applied.Count})",
                    () => { foreach (var t in applied) { try { RegistryService.Revert(t); } catch { } } });
            StatusText.Text = $"✓ {applied.Count} réglages avancés recommandés activés. Un redémarrage finalise certains réglages.";
        }

        /// <summary>
        /// Reverts every listed tweak, whether it is currently on or Recommended. n counts only the
        /// reverts that succeeded, and no ActivityLog entry is made.
        /// </summary>
        private void ResetAll_Click(object sender, RoutedEventArgs e)
        {
            int n = 0;
            foreach (var tg in _toggles)
            {
                var t = (Tweak)tg.Tag!;
                try { RegistryService.Revert(t); tg.IsChecked = false; n++; } catch { }
            }
            StatusText.Text = $"✓ {n} réglages avancés remis par défaut.";
        }

        // ── Boost PC ────────────────────────────────────────────────────────
        private async void RunBoost(Func<string> action, TextBlock? status = null)
        {
            // With no status block given, messages go to BoostStatus.
            status ??= BoostStatus;
            status.Text = "En cours…";
            string msg = "";
            // The action runs on the thread pool, and any exception becomes a message starting
            // with "⚠". Because the method is async void, callers return immediately, and the
            // status text is set after the await on the UI thread.
            await Task.Run(() =>
            {
                try { msg = action(); }
                catch (Exception ex) { msg = "⚠ " + ex.Message; }
            });
            // Messages already starting with "⚠" are shown as they are; any other message gets a
            // "✓ " prefix. For example, a returned "OK" displays as "✓ OK".
            status.Text = (msg.StartsWith("⚠") ? "" : "✓ ") + msg;
        }

        // Onglet : Boost matériel & système
        private void Ultimate_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.EnableUltimatePlan);
        private void Balanced_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.SetBalancedPlan);
        private void Hibernate_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.DisableHibernation);
        private void HibernateOn_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.EnableHibernation);
        private void MemComp_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.DisableMemoryCompression);
        private void MemCompOn_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.EnableMemoryCompression);
        /// <summary>
        /// The result of FlushDns is discarded, so only ResetWinsock's message is shown. If
        /// FlushDns throws, ResetWinsock does not run.
        /// </summary>
        private void Dns_Click(object s, RoutedEventArgs e) =>
            RunBoost(() => { AdvancedActions.FlushDns(); return AdvancedActions.ResetWinsock(); });

        // Onglet : Latence & GPU
        private void Timer_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.EnableLowLatencyTimer, LatencyStatus);
        private void TimerDefault_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.RestoreDefaultTimer, LatencyStatus);
        private void SvcHost_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.MergeSvcHostByRam, LatencyStatus);
        private void SvcHostDefault_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.RestoreSvcHostSplit, LatencyStatus);

        // Onglet : Hardware profond
        private void ProPower_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.EnableProPowerPlan, HwStatus);
        private void ProPowerDefault_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.RestoreDefaultPowerPlan, HwStatus);
        private void Msi_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.EnableGpuMsiMode, HwStatus);
        private void MsiDefault_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.DisableGpuMsiMode, HwStatus);
        private void Net_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.OptimizeNetworkAdapters, HwStatus);
        private void NetDefault_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.RestoreNetworkAdapters, HwStatus);

        // Privacy
        private void Hosts_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.BlockTelemetryHosts, PrivacyStatus);
        private void HostsOff_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.UnblockTelemetryHosts, PrivacyStatus);
        private void Tasks_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.DisableTelemetryTasks, PrivacyStatus);
        private void TasksOn_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.EnableTelemetryTasks, PrivacyStatus);

        // Cleaner
        private void Dism_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.CleanComponentStore, CleanStatus);
        /// <summary>
        /// Asks for confirmation before the deletion. Answering No does nothing and leaves the
        /// status untouched.
        /// </summary>
        private void WinOld_Click(object s, RoutedEventArgs e)
        {
            if (MessageBox.Show("Supprimer définitivement le dossier Windows.old ? Vous ne pourrez plus revenir à l'ancienne version de Windows.",
                "Nettoyage avancé", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                RunBoost(AdvancedActions.RemoveWindowsOld, CleanStatus);
        }

        // Uninstaller
        private void OneDrive_Click(object s, RoutedEventArgs e)
        {
            // Runs the uninstall only after the user answers Yes.
            if (MessageBox.Show("Désinstaller OneDrive ? La synchronisation cloud sera retirée (vos fichiers locaux restent).",
                "Désinstallation", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                RunBoost(AdvancedActions.UninstallOneDrive, UninstallStatus);
        }
        private void Copilot_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.RemoveCopilot, UninstallStatus);
        private void Recall_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.RemoveRecall, UninstallStatus);

        // Interface
        private void CtxWin10_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.ClassicContextMenu, UiStatus);
        private void CtxWin11_Click(object s, RoutedEventArgs e) => RunBoost(AdvancedActions.ModernContextMenu, UiStatus);

        private void CopyArgs_Click(object sender, RoutedEventArgs e)
        {
            // Any exception from the clipboard call is caught and reported as a failed copy in
            // GuideStatus.
            try { Clipboard.SetText("-USEALLAVAILABLECORES -NOSPLASH -NOTEXTURESTREAMING"); GuideStatus.Text = "✓ Arguments copiés dans le presse-papiers."; }
            catch { GuideStatus.Text = "⚠ Copie impossible."; }
        }
    }
}
