/*
 * Lists Windows services from ServicesService.GetServices as card rows, each with a switch that is
 * checked when the service is disabled. BuildList rebuilds the rows on load and on Refresh,
 * pairing each service with its row for the search filter and keeping each switch for later
 * resync. A single switch or either bulk button runs Disable/Enable off the UI thread, then reads
 * IsDisabled back to judge success. Only single-switch changes that succeed are recorded in
 * ActivityLog, each with the opposite call as its undo action.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using LansaNex.Services;

namespace LansaNex.Views
{
    public partial class ServicesView : UserControl, IRefreshable
    {
        /// <summary>
        /// Replaced on each BuildList; the bulk buttons iterate this list, not the rows.
        /// </summary>
        private List<WinService> _services = new();
        private readonly List<ToggleButton> _toggles = new();
        /// <summary>
        /// Lets ApplyFilter show or hide each row by matching against its service without walking
        /// the visual tree.
        /// </summary>
        private readonly List<(WinService s, Border row)> _rows = new();
        public ServicesView()
        {
            InitializeComponent();
            // Loaded can fire again if the view is re-added; BuildList clears first, so a repeat
            // rebuilds rather than duplicates.
            Loaded += (s, e) => BuildList();
        }
        public void Refresh() => BuildList();

        private void BuildList()
        {
            // All three are cleared together so the panel, toggles and rows always describe the
            // same set of services.
            ServicesPanel.Children.Clear(); _toggles.Clear(); _rows.Clear();
            _services = ServicesService.GetServices();
            foreach (var s in _services)
            {
                var row = MakeRow(s);
                _rows.Add((s, row));
                ServicesPanel.Children.Add(row);
            }
            // Re-applies whatever query is already typed, so a rebuild keeps the current filter.
            ApplyFilter();
        }

        private Border MakeRow(WinService s)
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel();
            var titleRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            titleRow.Children.Add(new TextBlock { Style = (Style)FindResource("H2"), Text = s.Title,
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            // Flags services with Aggressive set; DisableSafe_Click skips exactly these.
            if (s.Aggressive) titleRow.Children.Add(MakeTag("agressif"));
            text.Children.Add(titleRow);
            text.Children.Add(new TextBlock { Style = (Style)FindResource("Caption"), Text = s.Description,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 12, 0) });
            Grid.SetColumn(text, 0);

            // Tag carries the service so the click handler and RefreshToggles can recover it from
            // the switch alone.
            var toggle = new ToggleButton
            {
                Style = (Style)FindResource("SwitchToggle"),
                IsChecked = s.IsDisabled,
                Tag = s,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0)
            };
            toggle.Click += Toggle_Click;
            _toggles.Add(toggle);
            Grid.SetColumn(toggle, 1);

            g.Children.Add(text);
            g.Children.Add(toggle);

            return new Border
            {
                Style = (Style)FindResource("Card"),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 10),
                Child = g
            };
        }

        private Border MakeTag(string text)
        {
            // Alpha 51 of 255 gives a background at about 20% opacity behind the danger-coloured
            // text.
            return new Border
            {
                CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush(Color.FromArgb(51, 251, 113, 133)),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = text, FontSize = 10.5, Foreground = (Brush)FindResource("DangerBrush") }
            };
        }

        private async void Toggle_Click(object sender, RoutedEventArgs e)
        {
            var tb = (ToggleButton)sender;
            var s = (WinService)tb.Tag;
            // By the time Click fires, IsChecked already holds the new state, so checked means the
            // user asked to disable.
            bool disable = tb.IsChecked == true;
            // The switch stays disabled until the work ends, blocking a second click while the
            // first is still running.
            tb.IsEnabled = false; StatusText.Text = (disable ? "Désactivation de " : "Réactivation de ") + s.Title + "…";
            // Disable/Enable report no error: the start type read back tells whether the change
            // took. A failed change is shown, the switch goes back and nothing is logged.
            await System.Threading.Tasks.Task.Run(() => { try { if (disable) ServicesService.Disable(s); else ServicesService.Enable(s); } catch { } });
            if (s.IsDisabled != disable)
            { tb.IsChecked = !disable; StatusText.Text = "⚠ Échec (droits administrateur ?) : " + s.Title; tb.IsEnabled = true; return; }
            // The undo action is the reverse call, so undoing a disable re-enables the service and
            // vice versa.
            if (disable) ActivityLog.Record("Service désactivé : " + s.Title, () => ServicesService.Enable(s));
            else ActivityLog.Record("Service réactivé : " + s.Title, () => ServicesService.Disable(s));
            StatusText.Text = (disable ? "✓ Désactivé : " : "✓ Réactivé : ") + s.Title;
            tb.IsEnabled = true;
        }

        private void Search_Changed(object sender, TextChangedEventArgs e) => ApplyFilter();

        private void ApplyFilter()
        {
            // SearchInput may not exist yet when BuildList first runs; an empty query then shows
            // every row.
            string q = SearchInput?.Text?.Trim() ?? "";
            foreach (var (s, row) in _rows)
            {
                // Case-insensitive substring test on title, name or description; a null name or
                // description counts as empty, so "upd" matches a title containing "Update".
                bool match = q.Length == 0 ||
                             s.Title.IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                             (s.Name ?? "").IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                             (s.Description ?? "").IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0;
                row.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private async void DisableSafe_Click(object sender, RoutedEventArgs e)
        {
            DisableSafeBtn.IsEnabled = false; StatusText.Text = "Désactivation des services sûrs…";
            int failed = 0;
            // A service counts as failed if it is still enabled afterwards, whether Disable threw
            // or silently had no effect; aggressive services are neither touched nor counted.
            await System.Threading.Tasks.Task.Run(() =>
                { foreach (var s in _services) { if (s.Aggressive) continue; try { ServicesService.Disable(s); } catch { } if (!s.IsDisabled) failed++; } });
            // Runs after the await, back on the UI thread; bulk changes write nothing to
            // ActivityLog.
            RefreshToggles();
            StatusText.Text = failed == 0 ? "✓ Services sûrs désactivés." : $"⚠ {failed} service(s) non désactivé(s) (droits administrateur ?).";
            DisableSafeBtn.IsEnabled = true;
        }

        private async void EnableAll_Click(object sender, RoutedEventArgs e)
        {
            EnableAllBtn.IsEnabled = false; StatusText.Text = "Réactivation de tous les services…";
            int failed = 0;
            await System.Threading.Tasks.Task.Run(() =>
                { foreach (var s in _services) { try { ServicesService.Enable(s); } catch { } if (s.IsDisabled) failed++; } });
            RefreshToggles();
            StatusText.Text = failed == 0 ? "✓ Tous les services réactivés." : $"⚠ {failed} service(s) non réactivé(s) (droits administrateur ?).";
            EnableAllBtn.IsEnabled = true;
        }

        /// <summary>
        /// Reads IsDisabled from the same service objects the bulk loops changed; nothing is
        /// re-queried.
        /// </summary>
        private void RefreshToggles()
        {
            foreach (var tb in _toggles)
                tb.IsChecked = ((WinService)tb.Tag).IsDisabled;
        }
    }
}
