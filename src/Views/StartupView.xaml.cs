/*
 * Lists every startup program that StartupService finds as a card with an on/off switch, and moves
 * a program between active and disabled when its switch is clicked. BuildList reloads the entries
 * from disk and registry and rebuilds all cards. It runs on load, on Refresh and from the refresh
 * button. Each switch carries its entry in Tag. Toggle_Click reads the entry back, calls Enable or
 * Disable on a worker thread, then reports the result in StatusText and to the cloud history.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LansaNex.Services;

namespace LansaNex.Views;

public partial class StartupView : UserControl, IRefreshable
{
    /// <summary>
    /// Replaced wholesale by each BuildList. The status line's counts are taken from it.
    /// </summary>
    private List<StartupEntry> _entries = new();

    public StartupView()
    {
        InitializeComponent();
        // Loaded can fire again when the control is re-attached to the visual tree, and every
        // firing reloads the list from scratch.
        Loaded += (_, _) => BuildList();
    }

    public void Refresh() => BuildList();

    private void BuildList()
    {
        // Clearing first keeps repeated calls from stacking duplicate cards.
        StartupPanel.Children.Clear();
        _entries = StartupService.GetEntries();

        // With no entries, the status line is blanked and a single caption stands in for the
        // cards.
        if (_entries.Count == 0)
        {
            StatusText.Text = "";
            StartupPanel.Children.Add(new TextBlock
                { Style = (Style)FindResource("Caption"), Text = "Aucun programme de démarrage détecté.", Margin = new Thickness(2, 4, 0, 0) });
            return;
        }
        foreach (var en in _entries) StartupPanel.Children.Add(MakeRow(en));
        // For example, 5 entries of which 3 are enabled produce "5 programme(s) — 3 actif(s) au
        // démarrage.".
        int on = _entries.Count(x => x.Enabled);
        StatusText.Text = $"{_entries.Count} programme(s) — {on} actif(s) au démarrage.";
    }

    private Border MakeRow(StartupEntry en)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Style = (Style)FindResource("H2"), Text = en.Name, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Style = (Style)FindResource("Caption"),
            Text = en.SourceLabel + "  •  " + en.Command, Margin = new Thickness(0, 3, 12, 0),
            TextTrimming = TextTrimming.CharacterEllipsis });
        Grid.SetColumn(text, 0);

        // The switch starts from the entry's Enabled state. Tag holds the entry itself, so the one
        // shared Click handler knows which program to move.
        var toggle = new ToggleButton
        {
            Style = (Style)FindResource("SwitchToggle"),
            IsChecked = en.Enabled, Tag = en, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0)
        };
        toggle.Click += Toggle_Click;
        Grid.SetColumn(toggle, 1);

        grid.Children.Add(text);
        grid.Children.Add(toggle);

        return new Border
        {
            Style = (Style)FindResource("Card"),
            Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 0, 10),
            Child = grid
        };
    }

    private async void Toggle_Click(object sender, RoutedEventArgs e)
    {
        var tb = (ToggleButton)sender;
        var en = (StartupEntry)tb.Tag;
        // By the time Click runs, the ToggleButton has already flipped IsChecked, so this value is
        // the state the user is asking for.
        bool enable = tb.IsChecked == true;
        // The switch stays disabled until the move finishes, so a second click cannot start an
        // overlapping Enable or Disable on the same entry.
        tb.IsEnabled = false;
        StatusText.Text = (enable ? "Activation de " : "Désactivation de ") + en.Name + "…";

        // Disk and registry changes run off the UI thread. A failure is shown, the toggle goes
        // back and nothing is logged.
        string? err = null;
        await Task.Run(() =>
        {
            try
            {
                if (enable) StartupService.Enable(en);
                else StartupService.Disable(en);
            }
            catch (Exception ex) { err = ex.Message; }
        });
        // On failure the switch is set back to the opposite of the requested state, which matches
        // the unchanged entry again.
        if (err != null) { StatusText.Text = "⚠ " + en.Name + " : " + err; tb.IsChecked = !enable; tb.IsEnabled = true; return; }

        StatusText.Text = (enable ? "✓ Activé au démarrage : " : "✓ Désactivé : ") + en.Name;
        // The history call is not awaited, so its outcome never delays or changes the status shown
        // here.
        _ = CloudService.LogHistoryAsync("startup", enable ? "Programme activé au démarrage" : "Programme désactivé au démarrage", en.Name);
        // The entry is not reloaded: Enable/Disable update a moved shortcut's Location, and a
        // registry entry's key is worked out again from its value path, so toggling again works.
        tb.IsEnabled = true;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => BuildList();
}
