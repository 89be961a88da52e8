/*
 * Builds the two panels of the cleanup tab and runs their actions. The upper panel lists cleanup
 * targets from CleanupService as cards, with a switch on each card that writes the target's
 * Selected flag. Analyze measures every target on a background task, and Clean runs each selected
 * target's CleanFunc. Both find each target's size label through a map keyed by the target object,
 * and that map is filled only while the list is built. The lower panel lists desktop-organizer
 * folders with a button to organize each one and a single undo button, and it is rebuilt after
 * every organize or undo.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using LansaNex.Services;

namespace LansaNex.Views
{
    /// <summary>Onglet Nettoyage : analyse puis suppression de fichiers inutiles.</summary>
    public partial class CleanupView : UserControl, IRefreshable
    {
        /// <summary>
        /// Replaced on every BuildList, so sizes measured by an earlier analysis are lost after a
        /// Refresh.
        /// </summary>
        private List<CleanTarget> _targets = new();
        /// <summary>
        /// Maps each target to the size TextBlock in its row; Analyze_Click and Clean_Click index
        /// it for every entry in _targets, so it must be rebuilt together with _targets.
        /// </summary>
        private readonly Dictionary<CleanTarget, TextBlock> _sizeLabels = new();

        public void Refresh() { BuildList(); BuildTidyList(); }

        public CleanupView()
        {
            InitializeComponent();
            Loaded += (_, _) => { BuildList(); BuildTidyList(); };
        }

        private void BuildList()
        {
            CleanPanel.Children.Clear();
            // Cleared before _targets is replaced so that no label from a discarded row stays
            // keyed to an old target.
            _sizeLabels.Clear();
            _targets = CleanupService.GetTargets();

            string? lastCategory = null;
            foreach (var t in _targets)
            {
                // A header is added each time the category differs from the previous target's, so
                // grouping depends on the service's order: categories A, A, B, A give three
                // headers, with A shown twice.
                if (t.Category != lastCategory)
                {
                    lastCategory = t.Category;
                    CleanPanel.Children.Add(MakeHeader(t.Category));
                }
                CleanPanel.Children.Add(MakeRow(t));
            }
        }

        private TextBlock MakeHeader(string text) => new()
        {
            Text = text.ToUpperInvariant(),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("CyanBrush"),
            Margin = new Thickness(2, 16, 0, 8)
        };

        private Border MakeRow(CleanTarget t)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var titleLine = new StackPanel { Orientation = Orientation.Horizontal };
            titleLine.Children.Add(new TextBlock { Style = (Style)FindResource("H2"), Text = t.Title, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            // A warning tag appears only on targets flagged Risky.
            if (t.Risky)
                titleLine.Children.Add(MakeTag("perte de données"));
            stack.Children.Add(titleLine);
            stack.Children.Add(new TextBlock { Style = (Style)FindResource("Caption"), Text = t.Description, Margin = new Thickness(0, 3, 10, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(stack, 0);

            var sizeLabel = new TextBlock
            {
                Text = "—",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextMutedBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 14, 0)
            };
            // Registers the label under its target so that analysis and cleanup can later update
            // this row's size text.
            _sizeLabels[t] = sizeLabel;
            Grid.SetColumn(sizeLabel, 1);

            var toggle = new ToggleButton
            {
                Style = (Style)FindResource("SwitchToggle"),
                IsChecked = t.Selected,
                Tag = t,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The switch writes straight to the target, and Analyze_Click and Clean_Click read
            // Selected when they run.
            toggle.Checked += (_, _) => t.Selected = true;
            toggle.Unchecked += (_, _) => t.Selected = false;
            Grid.SetColumn(toggle, 2);

            grid.Children.Add(stack);
            grid.Children.Add(sizeLabel);
            grid.Children.Add(toggle);

            return new Border
            {
                Style = (Style)FindResource("Card"),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 10),
                Child = grid
            };
        }

        private Border MakeTag(string text) => new()
        {
            CornerRadius = new CornerRadius(7),
            Background = new SolidColorBrush(Color.FromArgb(51, 251, 113, 133)),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, FontSize = 10.5, Foreground = (Brush)FindResource("DangerBrush") }
        };

        private async void Analyze_Click(object sender, RoutedEventArgs e)
        {
            AnalyzeBtn.IsEnabled = false;
            StatusText.Text = "Analyse en cours…";
            // Every row shows a placeholder while the sizes are measured away from the UI thread.
            foreach (var t in _targets) _sizeLabels[t].Text = "…";

            await System.Threading.Tasks.Task.Run(() =>
            {
                foreach (var t in _targets)
                {
                    // A measurement that throws is recorded as 0 bytes, so that row shows the same
                    // dash as an empty target.
                    try { t.SizeBytes = t.SizeFunc(); } catch { t.SizeBytes = 0; }
                }
            });

            long total = 0;
            foreach (var t in _targets)
            {
                // Labels are written back here on the UI thread after the await, never from inside
                // the background task.
                _sizeLabels[t].Text = t.SizeBytes > 0 ? CleanupService.FormatSize(t.SizeBytes) : "—";
                // The total counts only selected targets. With selected targets of 120 MB and 30
                // MB and an unselected one of 500 MB, it shows 150 MB.
                if (t.Selected) total += t.SizeBytes;
            }
            TotalText.Text = CleanupService.FormatSize(total);
            StatusText.Text = "✓ Analyse terminée. Décochez ce que vous souhaitez conserver, puis cliquez sur Nettoyer.";
            AnalyzeBtn.IsEnabled = true;
        }

        private async void Clean_Click(object sender, RoutedEventArgs e)
        {
            CleanBtn.IsEnabled = false;
            StatusText.Text = "Nettoyage en cours…";

            long freed = 0;
            int actions = 0, failed = 0;
            await System.Threading.Tasks.Task.Run(() =>
            {
                foreach (var t in _targets)
                {
                    if (!t.Selected) continue;
                    try
                    {
                        // The size is measured before cleaning, and that figure is what gets
                        // reported as freed. A selected target that measures 0 bytes counts as an
                        // action instead. For selected targets of 50 MB, 0 bytes and one that
                        // throws, the result is freed = 50 MB, actions = 1 and failed = 1.
                        long before = t.SizeFunc();
                        t.CleanFunc();
                        if (before > 0) freed += before; else actions++;
                    }
                    catch { failed++; }
                }
            });

            // The sizes shown are no longer current after cleaning, so every label returns to a
            // dash.
            foreach (var t in _targets) _sizeLabels[t].Text = "—";
            TotalText.Text = CleanupService.FormatSize(freed);
            string actionsText = actions > 0 ? $" (+ {actions} action(s) effectuée(s))." : ".";
            // A target whose measure or clean threw is counted in the status.
            StatusText.Text = (failed > 0 ? "⚠ " : "✓ ") + $"{CleanupService.FormatSize(freed)} libérés{actionsText}"
                              + (failed > 0 ? $" {failed} élément(s) non nettoyé(s)." : "");
            CleanBtn.IsEnabled = true;
            // Sent without awaiting, and the freed amount is converted to mebibytes: 524,288,000
            // bytes gives 500.
            _ = Services.CloudService.LogHistoryAsync("cleanup", "Nettoyage fichiers", $"{CleanupService.FormatSize(freed)} libérés" + (actions > 0 ? $" (+{actions} action(s))" : ""), freed / (double)(1024 * 1024));
        }


        // ---------- Rangement du Bureau ----------

        private void BuildTidyList()
        {
            TidyPanel.Children.Clear();
            // The folder list is rebuilt from scratch each time, so item counts are fresh after
            // every organize or undo.
            foreach (var folder in DesktopOrganizerService.Folders)
            {
                string path = DesktopOrganizerService.FolderPath(folder.Key);
                // Folders that cannot be resolved, or that are not on disk, get no row.
                if (string.IsNullOrEmpty(path) || !System.IO.Directory.Exists(path)) continue;

                int count = DesktopOrganizerService.CountItems(path);
                TidyPanel.Children.Add(MakeTidyRow(folder.Key, folder.Label, count));
            }
            // The undo button is shown only while the service reports something to undo.
            TidyUndoBtn.Visibility = DesktopOrganizerService.CanUndo ? Visibility.Visible : Visibility.Collapsed;
        }

        private Border MakeTidyRow(string key, string label, int count)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock { Style = (Style)FindResource("H2"), Text = label });
            stack.Children.Add(new TextBlock { Style = (Style)FindResource("Caption"), Text = count > 0 ? $"{count} élément(s) à ranger" : "Rien à ranger", Margin = new Thickness(0, 2, 0, 0) });
            Grid.SetColumn(stack, 0);

            // The folder key travels in Tag for Tidy_Click, and the button stays disabled when the
            // folder has nothing to organize.
            var btn = new Button { Style = (Style)FindResource("GhostButton"), Content = "Ranger", Tag = key, IsEnabled = count > 0, VerticalAlignment = VerticalAlignment.Center };
            btn.Click += Tidy_Click;
            Grid.SetColumn(btn, 1);

            grid.Children.Add(stack);
            grid.Children.Add(btn);
            return new Border { Style = (Style)FindResource("Card"), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 10), Child = grid };
        }

        private async void Tidy_Click(object sender, RoutedEventArgs e)
        {
            string key = (string)((Button)sender).Tag;
            string? found = DesktopOrganizerService.Folders.FirstOrDefault(f => f.Key == key).Label;
            // If no folder entry gives a label for this key, the raw key is used in the prompts
            // and messages.
            string label = string.IsNullOrEmpty(found) ? key : found;
            string path = DesktopOrganizerService.FolderPath(key);

            var ask = MessageBox.Show(
                $"Ranger « {label} » ?\n\nTout le contenu sera déplacé dans un nouveau dossier daté, trié par type. Rien n'est supprimé, et vous pourrez annuler.",
                "Ranger le dossier", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Any answer other than Yes leaves the folder untouched.
            if (ask != MessageBoxResult.Yes) return;

            TidyStatus.Text = $"Rangement de « {label} »…";
            TidyResult r;
            // The busy scope stays open for the whole background Organize call and is disposed
            // once the result comes back.
            using (BusyState.Enter($"Rangement de {label}"))
                r = await System.Threading.Tasks.Task.Run(() => DesktopOrganizerService.Organize(path, label));

            if (r.Ok)
            {
                // A successful run that moved nothing reports that there was nothing to organize
                // and is not logged to history.
                if (r.Moved > 0)
                {
                    TidyStatus.Text = $"✓ {label} rangé : {r.Moved} élément(s) déplacé(s)" + (r.Skipped > 0 ? $" ({r.Skipped} ignoré(s))" : "") + $" dans « {System.IO.Path.GetFileName(r.TargetPath)} ».";
                    _ = Services.CloudService.LogHistoryAsync("cleanup", "Rangement " + label, $"{r.Moved} élément(s) rangé(s)");
                }
                else TidyStatus.Text = $"Rien à ranger dans {label}.";
            }
            else TidyStatus.Text = "⚠ " + r.Error;

            // Rebuilding refreshes the counts and re-evaluates whether the undo button is visible.
            BuildTidyList();
        }

        private async void TidyUndo_Click(object sender, RoutedEventArgs e)
        {
            TidyUndoBtn.IsEnabled = false;
            TidyStatus.Text = "Annulation du dernier rangement…";
            TidyResult r;
            using (BusyState.Enter("Annulation du rangement"))
                r = await System.Threading.Tasks.Task.Run(() => DesktopOrganizerService.Undo());
            TidyStatus.Text = r.Ok ? $"✓ Rangement annulé : {r.Moved} élément(s) remis en place." : "⚠ " + r.Error;
            // The button is re-enabled here, but BuildTidyList then hides it again if nothing is
            // left to undo.
            TidyUndoBtn.IsEnabled = true;
            BuildTidyList();
        }
    }
}
