/*
 * Lists preinstalled Windows apps as switch rows and lets the user remove the checked ones or
 * reinstall the defaults. Load fetches the list from DebloatService on a background thread and
 * builds one card row per app. Each row's switch writes its state back into the shared DebloatApp
 * object held in _apps. Remove_Click reads those flags, asks for confirmation, removes the apps in
 * the background, reports and logs the outcome, then reloads. Reinstall and Refresh also end in a
 * reload, so the statuses shown are fetched from the service again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LansaNex.Services;

namespace LansaNex.Views
{
    public partial class DebloatView : UserControl
    {
        private List<DebloatApp> _apps = new();
        private bool _loaded;

        public DebloatView()
        {
            InitializeComponent();
            // WPF can raise Loaded again whenever the control re-enters the visual tree, so the
            // flag makes the automatic load happen only once; Refresh_Click calls Load directly
            // and bypasses it.
            Loaded += (_, _) => { if (!_loaded) { _loaded = true; Load(); } };
        }

        /// <summary>
        /// async void because it is started from event handlers; the panel is cleared after the
        /// await, so concurrent calls leave only the rows of the last one to finish.
        /// </summary>
        private async void Load()
        {
            StatusText.Text = "Analyse des applications installées…";
            // Assigning a new list replaces the objects the old rows' switches wrote to, so any
            // selection set on the previous rows no longer reaches _apps.
            _apps = await Task.Run(() => DebloatService.GetApps());
            AppsPanel.Children.Clear();
            foreach (var a in _apps) AppsPanel.Children.Add(MakeRow(a));
            // Only installed apps are counted, so a list of 12 entries with 9 installed reports 9.
            int installed = _apps.Where(x => x.Installed).Count();
            StatusText.Text = $"{installed} application(s) préinstallée(s) détectée(s). Coche celles à supprimer.";
        }

        private Border MakeRow(DebloatApp a)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The status column has a fixed width and the switch column is sized to its content,
            // so the star column absorbs any shortage and long titles are cut with an ellipsis.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            left.Children.Add(new TextBlock { Style = (Style)FindResource("H2"), Text = a.Title, TextTrimming = TextTrimming.CharacterEllipsis });
            left.Children.Add(new TextBlock { Style = (Style)FindResource("Caption"), Text = a.Description, Margin = new Thickness(0, 3, 10, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(left, 0);

            var status = new TextBlock
            {
                Text = a.Installed ? "Installée" : "Absente",
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource(a.Installed ? "SuccessBrush" : "TextMutedBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 14, 0)
            };
            Grid.SetColumn(status, 1);

            var toggle = new System.Windows.Controls.Primitives.ToggleButton
            {
                Style = (Style)FindResource("SwitchToggle"),
                IsChecked = a.Selected,
                IsEnabled = a.Installed,
                Tag = a,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The handlers mutate the captured DebloatApp itself, which is how Remove_Click later
            // sees the choice without reading the controls.
            toggle.Checked += (_, _) => a.Selected = true;
            toggle.Unchecked += (_, _) => a.Selected = false;
            Grid.SetColumn(toggle, 2);

            grid.Children.Add(left); grid.Children.Add(status); grid.Children.Add(toggle);

            return new Border
            {
                Style = (Style)FindResource("Card"),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 10),
                Child = grid
            };
        }

        private async void Remove_Click(object sender, RoutedEventArgs e)
        {
            // Installed is checked again because the switch is only disabled for absent apps and
            // does not clear a Selected value supplied by the service.
            var targets = _apps.Where(a => a.Selected && a.Installed).ToList();
            if (targets.Count == 0) { StatusText.Text = "Aucune application cochée."; return; }
            var res = MessageBox.Show(
                $"Supprimer {targets.Count} application(s) Windows ?\nTu pourras les réinstaller depuis le Microsoft Store.",
                "Confirmer la suppression", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (res != MessageBoxResult.Yes) return;

            // The button stays disabled for the whole background pass, which prevents a second
            // click from starting an overlapping removal.
            RemoveBtn.IsEnabled = false;
            StatusText.Text = $"Suppression de {targets.Count} application(s)…";
            // The removal loop runs off the UI thread, and an exception from one app is swallowed
            // so the remaining targets are still attempted; the message below counts the apps that
            // Remove reports gone, and only those are logged.
            await Task.Run(() =>
            {
                foreach (var t in targets)
                    try { DebloatService.Remove(t); } catch { }
            });
            var removed = targets.Where(t => !t.Installed).ToList();
            // With 5 targets of which 3 now report not installed, the warning form is shown with 3
            // out of 5.
            StatusText.Text = removed.Count == targets.Count ? $"✓ {removed.Count} application(s) supprimée(s)."
                : $"⚠ {removed.Count} application(s) supprimée(s) sur {targets.Count} (app protégée ou droits administrateur ?).";
            // The log call is not awaited, so the button is re-enabled and the list reloaded
            // without waiting for it.
            if (removed.Count > 0)
                CloudService.LogHistoryAsync("debloat", "Suppression d'applications Windows",
                    string.Join(", ", removed.Select(t => t.Title)), removed.Count);
            RemoveBtn.IsEnabled = true;
            Load();
        }

        private async void Reinstall_Click(object sender, RoutedEventArgs e)
        {
            ReinstallBtn.IsEnabled = false;
            StatusText.Text = "Réinstallation des apps Windows (peut prendre 1-2 min)…";
            await Task.Run(() => DebloatService.ReinstallDefaults());
            StatusText.Text = "✓ Réinstallation terminée.";
            ReinstallBtn.IsEnabled = true;
            // Reloading refreshes the Installed flags and statuses after the reinstall.
            Load();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => Load();
    }
}
