/*
 * Lists installed programs as cards with an uninstall button each and filters them by a search
 * box. Loading happens once, on the first Loaded event: ProgramsService.GetPrograms runs on the
 * thread pool and the cards are built back on the UI thread. _rows pairs each program with its
 * card so the filter can hide cards without rebuilding them. Uninstall asks for confirmation,
 * starts the uninstaller, sends a history entry to CloudService without waiting for it, and does
 * not reload the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LansaNex.Services;

namespace LansaNex.Views
{
    public partial class ProgramsView : UserControl
    {
        /// <summary>
        /// Program and card pairs in load order, walked by Search_Changed.
        /// </summary>
        private readonly List<(InstalledProgram p, Border row)> _rows = new();
        private bool _loaded;

        public ProgramsView()
        {
            InitializeComponent();
            // _loaded stops a second Loaded event, such as the view being shown again, from
            // reading the program list again.
            Loaded += (s, e) => { if (!_loaded) { _loaded = true; Load(); } };
        }

        private async void Load()
        {
            StatusText.Text = "Lecture des programmes installés…";
            ProgramsPanel.Children.Clear(); _rows.Clear();
            // Reading the programs runs off the UI thread, and after the await the cards are built
            // on the UI thread, where WPF controls must be created.
            var list = await Task.Run(() => ProgramsService.GetPrograms());
            foreach (var p in list)
            {
                var row = MakeRow(p);
                _rows.Add((p, row));
                ProgramsPanel.Children.Add(row);
            }
            StatusText.Text = $"{list.Count} programme(s) installé(s).";
        }

        private Border MakeRow(InstalledProgram p)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Style = (Style)FindResource("H2"), Text = p.Name, TextTrimming = TextTrimming.CharacterEllipsis });
            // Blank publisher or version parts are dropped, so publisher "X" with no version gives
            // just "X", and both blank give an empty line.
            string sub = string.Join("  •  ", new[] { p.Publisher, p.Version }.Where(x => !string.IsNullOrWhiteSpace(x)));
            text.Children.Add(new TextBlock { Style = (Style)FindResource("Caption"), Text = sub, Margin = new Thickness(0, 3, 12, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(text, 0);

            // Tag carries the program so the shared click handler knows which one to uninstall.
            var btn = new Button { Style = (Style)FindResource("DangerButton"), Content = "Désinstaller", Width = 128, Height = 38, Tag = p, VerticalAlignment = VerticalAlignment.Center };
            btn.Click += Uninstall_Click;
            Grid.SetColumn(btn, 1);

            grid.Children.Add(text); grid.Children.Add(btn);
            return new Border { Style = (Style)FindResource("Card"), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 10), Child = grid };
        }

        private void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            var p = (InstalledProgram)((Button)sender).Tag;
            if (MessageBox.Show($"Lancer la désinstallation de « {p.Name} » ?", "Confirmer",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            ProgramsService.Uninstall(p);
            try
            {
                // The returned task is discarded, so the catch only covers exceptions thrown while
                // starting the call, and a failed upload goes unobserved.
                _ = CloudService.LogHistoryAsync("programs", $"Désinstallation : {p.Name}", "");
            }
            catch { }
            // The removed program's card stays in the list, since nothing here rebuilds the rows.
            StatusText.Text = $"Désinstalleur lancé pour « {p.Name} ». Suis la fenêtre qui s'ouvre, puis rafraîchis (recherche vide).";
        }

        private void Search_Changed(object sender, TextChangedEventArgs e)
        {
            string q = SearchInput.Text.Trim();
            int shown = 0;
            foreach (var (p, row) in _rows)
            {
                // An empty query shows every card; otherwise the name or publisher must contain
                // the query, ignoring case.
                bool ok = q.Length == 0
                    || p.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                    || (p.Publisher ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
                row.Visibility = ok ? Visibility.Visible : Visibility.Collapsed;
                if (ok) shown++;
            }
            // The status line then shows how many cards are visible instead of the total from
            // Load.
            StatusText.Text = $"{shown} programme(s) affiché(s).";
        }
    }
}
