/*
 * Loads the account's activity history through CloudService.GetActivityHistoryAsync and shows one
 * card per entry, with an icon chosen by type, a title, an optional detail and a local date. Both
 * IRefreshable.Refresh and the refresh button go through Load. Load replaces the list with a
 * loading caption, then shows either an empty-state message or the rows. _busy drops a load
 * requested while another is still pending.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LansaNex.Services;

namespace LansaNex.Views;

/// <summary>Vue "Mon historique" — liste de l'activité (analyses, optimisations, mises à
/// jour de protection…) chargée depuis l'historique du compte. Rechargée via IRefreshable.</summary>
public partial class HistoryView : UserControl, IRefreshable
{
    private bool _busy;

    public HistoryView() => InitializeComponent();

    /// <summary>
    /// The load is started without being awaited and its task is discarded, so the caller returns
    /// immediately.
    /// </summary>
    public void Refresh() => _ = Load();

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await Load();

    private async Task Load()
    {
        if (_busy) return;
        _busy = true;
        ListPanel.Children.Clear();
        ListPanel.Children.Add(Caption("Chargement…"));

        var items = await CloudService.GetActivityHistoryAsync();
        ListPanel.Children.Clear();
        // An empty result replaces the loading caption with an explanatory message instead of
        // leaving the list blank.
        if (items.Count == 0)
        {
            ListPanel.Children.Add(Caption("Aucune activité pour l'instant. Lancez une analyse santé, disque ou antivirus pour démarrer votre historique."));
            _busy = false;
            return;
        }
        foreach (var it in items)
            ListPanel.Children.Add(Row(it));
        _busy = false;
    }

    private Border Row(CloudService.HistoryItem it)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The icon geometry is looked up by resource name from GeometryFor, and unrecognised types
        // get IconJournal.
        var icon = new System.Windows.Shapes.Path
        {
            Width = 19, Height = 19, Stretch = System.Windows.Media.Stretch.Uniform, Fill = (Brush)FindResource("CyanBrush"),
            Data = (Geometry)FindResource(GeometryFor(it.Type)),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 14, 0),
        };
        Grid.SetColumn(icon, 0);

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = it.Title, FontWeight = FontWeights.SemiBold, FontSize = 14.5, Foreground = (Brush)FindResource("TextBrush"), TextWrapping = TextWrapping.Wrap });
        // The detail line is added only when it has non-blank text, so entries without a detail
        // stay a single line.
        if (!string.IsNullOrWhiteSpace(it.Detail))
            stack.Children.Add(new TextBlock { Text = it.Detail, Style = (Style)FindResource("Caption"), Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(stack, 1);

        var date = new TextBlock { Text = FmtDate(it.CreatedAt), Foreground = (Brush)FindResource("TextMutedBrush"), FontSize = 12, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(12, 1, 0, 0) };
        Grid.SetColumn(date, 2);

        grid.Children.Add(icon);
        grid.Children.Add(stack);
        grid.Children.Add(date);
        var card = new Border { Style = (Style)FindResource("Card"), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 8) };
        card.Child = grid;
        return card;
    }

    /// <summary>Nom de la ressource icône selon le type d'activité.</summary>
    private static string GeometryFor(string type) => type switch
    {
        "health" => "IconHealth",
        "disk" => "IconDisk",
        "system" or "shutdown" => "IconGear",
        "diag_score" or "ai" => "IconAi",
        "scan" or "braoxscan" or "protection" => "IconShield",
        "chrome" or "boost" => "IconBoost",
        "cleanup" => "IconClean",
        "network" => "IconNetwork",
        "memory" or "ram" => "IconMemory",
        "drivers" => "IconDriver",
        "programs" => "IconPrograms",
        "optimize" => "IconOptimize",
        "games" or "game" => "IconGame",
        "benchmark" => "IconBench",
        "giftcard" => "IconTrophy",
        _ => "IconJournal"
    };

    private static string FmtDate(string? iso)
    {
        // Formats the timestamp as local time in dd/MM/yyyy HH:mm. ToLocalTime treats a string
        // parsed without an offset as UTC. A null or unparseable value makes Parse throw, and the
        // catch then returns the raw string, or an empty string for null.
        try { return DateTime.Parse(iso!).ToLocalTime().ToString("dd/MM/yyyy HH:mm"); }
        catch { return iso ?? ""; }
    }

    /// <summary>
    /// Builds the caption used for the loading and empty-state messages.
    /// </summary>
    private TextBlock Caption(string text) => new TextBlock
    {
        Text = text,
        Style = (Style)FindResource("Caption"),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(2, 4, 0, 0)
    };
}
