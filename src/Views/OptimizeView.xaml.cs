/*
 * Lists registry tweaks grouped by category, one switch per tweak, and applies or reverts a tweak
 * when its switch is clicked. Each single change goes into ActivityLog together with an undo
 * action that does the opposite. BuildList rebuilds the whole panel from
 * RegistryService.GetTweaks. It fills _toggles, which the bulk handlers walk, and _rows, which the
 * search filter walks, and then applies the current search again. The page also creates a restore
 * point on a background thread, turns on every recommended tweak with one grouped undo, and
 * reverts every tweak.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using LansaNex.Models;
using LansaNex.Services;

namespace LansaNex.Views
{
    public partial class OptimizeView : UserControl, IRefreshable
    {
        /// <summary>
        /// Replaced on every rebuild with a fresh list from RegistryService.
        /// </summary>
        private List<Tweak> _tweaks = new List<Tweak>();
        /// <summary>
        /// One switch per tweak, with its Tweak in Tag, so the bulk handlers can reach both the
        /// tweak and its switch.
        /// </summary>
        private readonly List<ToggleButton> _toggles = new List<ToggleButton>();
        /// <summary>
        /// Pairs each tweak with its card for filtering; category headers are not in here, so they
        /// stay visible while cards are hidden.
        /// </summary>
        private readonly List<(Tweak tweak, Border row)> _rows = new List<(Tweak, Border)>();

        public OptimizeView()
        {
            InitializeComponent();
            // Building happens on Loaded, so the list is rebuilt whenever the control is loaded
            // again.
            Loaded += (s, e) => BuildList();
        }

        public void Refresh() => BuildList();

        private void BuildList()
        {
            // All three collections are cleared together so a rebuild never leaves stale or
            // duplicated rows and switches.
            TweaksPanel.Children.Clear();
            _toggles.Clear();
            _rows.Clear();
            _tweaks = RegistryService.GetTweaks();

            string lastCategory = null;
            foreach (var t in _tweaks)
            {
                // A header is added only when the category differs from the one before, so the
                // grouping depends on the order GetTweaks returns; a category that shows up again
                // later gets a second header.
                if (!string.Equals(t.Category, lastCategory))
                {
                    lastCategory = t.Category;
                    TweaksPanel.Children.Add(MakeHeader(t.Category));
                }
                var row = MakeRow(t);
                _rows.Add((t, row));
                TweaksPanel.Children.Add(row);
            }
            // Filtering again keeps whatever is typed in the search box applied to the rebuilt
            // rows.
            ApplyFilter();
        }

        private TextBlock MakeHeader(string text) => new TextBlock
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

            var text = new StackPanel();
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            titleRow.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("H2"),
                Text = t.Title,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
            // Small tags mark tweaks that need a restart or are aggressive; a tweak can carry
            // both.
            if (t.RequiresRestart) titleRow.Children.Add(MakeTag("redémarrage"));
            if (t.Aggressive) titleRow.Children.Add(MakeTag("agressif", danger: true));
            text.Children.Add(titleRow);
            text.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("Caption"),
                Text = t.Description,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 12, 0)
            });
            Grid.SetColumn(text, 0);

            // The switch starts from IsApplied as read at build time, and its Tag carries the
            // tweak to Toggle_Click and the bulk handlers.
            var sw = new ToggleButton
            {
                Style = (Style)FindResource("SwitchToggle"),
                IsChecked = t.IsApplied,
                Tag = t,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0)
            };
            sw.Click += Toggle_Click;
            _toggles.Add(sw);
            Grid.SetColumn(sw, 1);

            grid.Children.Add(text);
            grid.Children.Add(sw);

            var border = new Border
            {
                Style = (Style)FindResource("Card"),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 10),
                Child = grid
            };

            // Only the first registry change is shown in the tooltip, for example Hive HKLM, Path
            // Software\X, Name Y gives "HKLM\Software\X\Y"; a tweak without changes gets no
            // tooltip.
            if (t.Changes != null && t.Changes.Count > 0)
            {
                var c = t.Changes[0];
                border.ToolTip = $"{c.Hive}\\{c.Path}\\{c.Name}";
            }
            return border;
        }

        private Border MakeTag(string text, bool danger = false)
        {
            // Alpha 51 out of 255 gives a translucent background: reddish for danger tags, amber
            // for the others.
            var bg = danger
                ? Color.FromArgb(51, 251, 113, 133)
                : Color.FromArgb(51, 251, 191, 36);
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

        /// <summary>
        /// By the time Click fires, the ToggleButton has already flipped IsChecked, so IsChecked
        /// holds the state the user asked for.
        /// </summary>
        private void Toggle_Click(object sender, RoutedEventArgs e)
        {
            var sw = (ToggleButton)sender;
            var t = (Tweak)sw.Tag;
            try
            {
                if (sw.IsChecked == true)
                {
                    RegistryService.Apply(t);
                    // The logged undo does the opposite of what was just done, so undoing an
                    // activation reverts the tweak and undoing a deactivation applies it again.
                    ActivityLog.Record("Activé : " + t.Title, () => RegistryService.Revert(t));
                }
                else
                {
                    RegistryService.Revert(t);
                    ActivityLog.Record("Désactivé : " + t.Title, () => RegistryService.Apply(t));
                }
                StatusText.Text = (sw.IsChecked == true ? "✓ Activé : " : "✓ Désactivé : ") + t.Title
                    + (t.RequiresRestart ? "  (redémarrage requis pour finaliser)" : "");
            }
            catch (Exception ex)
            {
                // On failure the switch is flipped back to its state before the click, so it keeps
                // matching the registry.
                sw.IsChecked = !(sw.IsChecked == true);
                StatusText.Text = "Erreur : " + ex.Message;
            }
        }

        private void Search_Changed(object sender, TextChangedEventArgs e) => ApplyFilter();

        private void ApplyFilter()
        {
            // Empty or missing text counts as no filter, and then every row is shown.
            string q = SearchInput?.Text?.Trim() ?? "";
            foreach (var (t, row) in _rows)
            {
                // The query is matched as a case-insensitive substring of the title, description
                // or category, so "rés" matches a tweak whose category contains "Réseau".
                bool show = q.Length == 0
                    || t.Title.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || (t.Description ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || (t.Category ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
                row.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The restore point is created on the thread pool so the window keeps responding; ok and
        /// err are captured by the lambda and read after the await, back on the UI thread.
        /// </summary>
        private async void Restore_Click(object sender, RoutedEventArgs e)
        {
            RestoreBtn.IsEnabled = false;
            StatusText.Text = "Création d'un point de restauration…";
            string err = null; bool ok = false;
            await System.Threading.Tasks.Task.Run(() =>
            {
                ok = RegistryService.CreateRestorePoint("LansaNex", out err);
            });
            StatusText.Text = ok ? "✓ Point de restauration créé." : "⚠ " + err;
            RestoreBtn.IsEnabled = true;
        }

        private void EnableAll_Click(object sender, RoutedEventArgs e)
        {
            var applied = new System.Collections.Generic.List<Tweak>();
            foreach (var sw in _toggles)
            {
                var t = (Tweak)sw.Tag;
                // Only tweaks marked Recommended and not already on are applied, so the undo below
                // leaves the earlier ones on. Tweaks that throw are skipped silently.
                if (!t.Recommended || t.IsApplied) continue;
                try { RegistryService.Apply(t); sw.IsChecked = true; applied.Add(t); } catch { /* ignore */ }
            }
            // One log entry covers the whole batch, and its undo reverts only the tweaks this
            // click turned on; nothing is logged when none were applied.
            if (applied.Count > 0)
                ActivityLog.Record($"Tout activer ({applied.Count} réglages)", () =>
                {
                    foreach (var t in applied) try { RegistryService.Revert(t); } catch { }
                });
            StatusText.Text = $"✓ {applied.Count} optimisations recommandées activées. Un redémarrage finalise certains réglages.";
        }

        /// <summary>
        /// Every tweak is reverted, including ones that were already off, and n counts each revert
        /// that did not throw. No ActivityLog entry is recorded, so this action has no undo.
        /// </summary>
        private void ResetAll_Click(object sender, RoutedEventArgs e)
        {
            int n = 0;
            foreach (var sw in _toggles)
            {
                var t = (Tweak)sw.Tag;
                try { RegistryService.Revert(t); sw.IsChecked = false; n++; } catch { /* ignore */ }
            }
            StatusText.Text = $"✓ {n} réglages remis par défaut.";
        }
    }
}
