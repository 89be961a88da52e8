/*
 * Runs a PC health analysis when the button is clicked and shows the result as a circular gauge
 * for the 0–100 score, one card per checkpoint, and a line chart of daily scores over the last 30
 * days. Analyze_Click calls RunAnalysis, which awaits HealthService.AnalyzeAsync with live
 * progress text, renders the gauge and the cards, and then, if the analysis succeeded, logs the
 * result to the account history and uploads the score. It then reloads the trend. LoadTrendAsync
 * fills the _trend, _trendFrom and _trendTo fields, and DrawTrend reads them, so drawing only
 * makes sense after a load. A checkpoint's action button raises NavigateTo with its action string,
 * and the host decides where to go.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LansaNex.Services;

namespace LansaNex.Views;

/// <summary>
/// Vue "Santé du PC" — score /100 + liste des point de contrôle, avec actions.
/// </summary>
public partial class HealthView : UserControl, IRefreshable
{
    /// <summary>
    /// Drops a second click while an analysis is running. It is set before the first await and
    /// cleared as soon as the report arrives, before the history log, the upload and the trend
    /// reload, so a new analysis can start while those are still pending.
    /// </summary>
    private bool _busy;

    /// <summary>Navigation interne vers la vue indiquée par l'action d'un point de contrôle.</summary>
    public event Action<string>? NavigateTo;

    public HealthView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Left empty: navigating to this view does not start an analysis, and only the button does.
    /// </summary>
    public void Refresh()
    {
    }

    private async void Analyze_Click(object sender, RoutedEventArgs e)
    {
        await RunAnalysis();
    }

    private async Task RunAnalysis()
    {
        if (_busy) return;
        _busy = true;
        AnalyzeBtn.IsEnabled = false;
        ProgText.Text = "Analyse en cours…";
        ScoreLabel.Text = "Analyse en cours…";
        ScoreSub.Text = "Diagnostic du PC, patiente quelques secondes.";

        // Progress<string> captures the UI synchronization context when it is created here, so
        // progress reports from the service come back on the UI thread and can set ProgText
        // directly.
        var progress = new Progress<string>(p => ProgText.Text = p);
        HealthReport report;
        // Any failure in the analysis falls back to a score of 0 with no items, so the gauge shows
        // 0 and the list shows "Analyse indisponible."; that score is neither logged nor uploaded.
        bool failed = false;
        try { report = await HealthService.AnalyzeAsync(progress); }
        catch { report = new HealthReport { Overall = 0 }; failed = true; }

        ProgText.Text = "";
        AnalyzeBtn.IsEnabled = true;
        AnalyzeBtn.Content = "Relancer l'analyse";
        _busy = false;

        RenderGauge(report.Overall);
        RenderItems(report.Items);

        // Trace dans l'historique d'activité du compte.
        int warn = 0, bad = 0;
        // Only "warn" and "bad" are counted, and any other status is ignored. For example,
        // statuses good, warn, bad, warn give 3 "point(s) à surveiller" in the history entry.
        foreach (var it in report.Items)
        {
            if (it.Status == "warn") warn++;
            else if (it.Status == "bad") bad++;
        }
        // The history log is not awaited and its task is discarded. The score upload below is
        // awaited, so it completes before LoadTrendAsync fetches the history.
        if (!failed) _ = CloudService.LogHistoryAsync("health", "Bilan santé : " + report.Overall + "/100",
                                                      (warn + bad) + " point(s) à surveiller", report.Overall);

        // Envoi du score au site.
        if (!failed) await CloudService.SendHealthScoreAsync(report.Overall);

        // Courbe d'évolution du score dans le temps.
        await LoadTrendAsync();
    }

    /// <summary>Charge l'historique des scores et en dessine la courbe d'évolution.</summary>
    private async Task LoadTrendAsync()
    {
        // Any exception while fetching or drawing is swallowed, which leaves the trend box and
        // note as they were.
        try
        {
            // Keeps entries dated from 29 days before today through today (30 calendar days),
            // groups them by calendar date in ascending order, and takes the last entry of each
            // day in the order the service returned them. For example, two entries on the same day
            // with scores 60 and then 72 give 72 for that day.
            var items = await Services.CloudService.GetHealthHistoryAsync();
            var cutoff = DateTime.Now.Date.AddDays(-29);
            var perDay = items
                .Where(h => h.When.Date >= cutoff)
                .GroupBy(h => h.When.Date)
                .OrderBy(g => g.Key)
                .Select(g => (day: g.Key, s: g.Last().Score))
                .ToList();
            _trend = perDay.Select(p => p.s).ToArray();
            _trendFrom = perDay.Count > 0 ? perDay.First().day.ToString("dd/MM") : "";
            _trendTo = perDay.Count > 0 ? perDay.Last().day.ToString("dd/MM") : "";
            // A line needs at least two points. One day of history shows the first-check message.
            // No history shows the sign-in prompt, and the canvas is cleared so no old curve stays
            // visible.
            if (_trend.Length < 2)
            {
                TrendBox.Visibility = Visibility.Visible;
                TrendNote.Text = _trend.Length == 1
                    ? "Premier bilan enregistré. Relancez une analyse dans quelques jours pour voir l'évolution."
                    : "Connectez-vous à votre compte pour suivre l'évolution de votre score dans le temps.";
                HealthTrendCanvas.Children.Clear();
                return;
            }
            TrendBox.Visibility = Visibility.Visible;
            // Compares the oldest day with the newest. For example, first 58 and last 73 give chg
            // = 15, so the note reads "+15 points gagnés". A negative chg already carries its
            // minus sign when formatted.
            int first = _trend[0], last = _trend[^1], chg = last - first;
            TrendNote.Text = $"Du {_trendFrom} au {_trendTo} : " + (chg > 0 ? $"+{chg} points gagnés. Votre PC va mieux."
                           : chg < 0 ? $"{chg} points. Votre PC s'est dégradé — relancez une optimisation."
                           : "score stable.");
            DrawTrend();
        }
        catch { }
    }

    /// <summary>
    /// One score per day, oldest first, as built by LoadTrendAsync. _trendFrom and _trendTo are its
    /// first and last days formatted as dd/MM.
    /// </summary>
    private int[] _trend = Array.Empty<int>();
    private string _trendFrom = "";
    private string _trendTo = "";

    /// <summary>Dessine la courbe d'évolution dans HealthTrendCanvas (0-100).</summary>
    private void DrawTrend()
    {
        var cv = HealthTrendCanvas;
        // At least two points are required because xOf divides by _trend.Length - 1.
        if (cv == null || _trend.Length < 2) return;
        cv.Children.Clear();
        // Before layout, ActualWidth and ActualHeight are 0, so fixed fallback sizes of 760×90 are
        // used.
        double w = cv.ActualWidth > 20 ? cv.ActualWidth : 760;
        double h = cv.ActualHeight > 20 ? cv.ActualHeight : 90;
        const double pad = 10;
        // yOf maps a score from 0 to 100 onto the space inside the padding, with higher scores
        // drawn higher. With h = 90, a score of 0 gives y = 80, 50 gives 45 and 100 gives 10. xOf
        // spreads the points evenly: with w = 760 and 3 points, x is 10, 380 and 750.
        Func<double, double> yOf = v => h - pad - (v / 100.0) * (h - 2 * pad);
        Func<int, double> xOf = i => pad + i * (w - 2 * pad) / (_trend.Length - 1);

        // ligne de référence 50 (discrète).
        var mid = new System.Windows.Shapes.Line { X1 = pad, X2 = w - pad, Y1 = yOf(50), Y2 = yOf(50), StrokeThickness = 1, Opacity = 0.25, Stroke = (Brush)FindResource("BorderBrush") };
        cv.Children.Add(mid);

        var pts = new PointCollection();
        for (int i = 0; i < _trend.Length; i++) pts.Add(new Point(xOf(i), yOf(_trend[i])));

        // remplissage léger sous la courbe.
        var fill = new Polygon { Fill = (Brush)FindResource("ChartAreaCyan") };
        // The polygon follows the curve, then drops to the baseline under the last point and
        // returns under the first point, which closes the shaded area.
        foreach (var p in pts) fill.Points.Add(p);
        fill.Points.Add(new Point(xOf(_trend.Length - 1), h - pad));
        fill.Points.Add(new Point(xOf(0), h - pad));
        cv.Children.Add(fill);

        // ligne.
        cv.Children.Add(new Polyline
        {
            Stroke = (Brush)FindResource("CyanBrush"), StrokeThickness = 2.5, StrokeLineJoin = PenLineJoin.Round, Points = pts,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(34, 211, 238), BlurRadius = 10, ShadowDepth = 0, Opacity = 0.6 }
        });

        // point sur le dernier score.
        var last = new Ellipse { Width = 11, Height = 11, Fill = (Brush)FindResource("CyanBrush") };
        // The ellipse is 11 units wide, so shifting it by 5.5 centres it on the last data point.
        Canvas.SetLeft(last, xOf(_trend.Length - 1) - 5.5);
        Canvas.SetTop(last, yOf(_trend[^1]) - 5.5);
        cv.Children.Add(last);
    }

    private void RenderGauge(int score)
    {
        // Clamps the score to 0–100 so the arc and the label thresholds stay in range.
        score = Math.Max(0, Math.Min(100, score));
        ScoreText.Text = score.ToString();
        var col = ScoreColor(score);
        // The arc brush is chosen at thresholds 70 and 50. The glow and the label colour come from
        // ScoreColor, which switches at 80 and 50.
        ScoreArc.Stroke = (Brush)FindResource(score >= 70 ? "GaugeGood" : score >= 50 ? "GaugeWarn" : "GaugeBad");
        ScoreArc.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = col, BlurRadius = 11, ShadowDepth = 0, Opacity = 0.5 };

        // Arc de 0 à score, centré (85,85), rayon 71 — commence à 12 h, sens horaire.
        double sweepDeg = Math.Min(359.9, (score / 100.0) * 360.0);
        // Angles are measured in screen coordinates, where y grows downward, so -π/2 is 12
        // o'clock. The sweep is capped at 359.9° because an ArcSegment whose end point equals its
        // start draws nothing. For example, score 75 gives a 270° sweep, a1 = 180° and p1 = (14,
        // 85), the 9 o'clock point, with isLargeArc true because the sweep exceeds 180°.
        double a0 = -Math.PI / 2;
        double a1 = (-90 + sweepDeg) * Math.PI / 180.0;
        var p0 = new Point(85 + 71 * Math.Cos(a0), 85 + 71 * Math.Sin(a0));
        var p1 = new Point(85 + 71 * Math.Cos(a1), 85 + 71 * Math.Sin(a1));
        var fig = new PathFigure { StartPoint = p0, IsClosed = false, IsFilled = false };
        fig.Segments.Add(new ArcSegment(p1, new Size(71, 71), 0, sweepDeg > 180, SweepDirection.Clockwise, true));
        var geo = new PathGeometry();
        geo.Figures.Add(fig);
        // A score of 0 removes the arc entirely instead of drawing a degenerate one.
        ScoreArc.Data = score <= 0 ? null : geo;

        string label, sub;
        // The label uses its own thresholds of 85, 70 and 50, for example 72 gives "Bonne santé".
        if (score >= 85) { label = "Excellente santé";  sub = "Votre PC est en pleine forme."; }
        else if (score >= 70) { label = "Bonne santé";  sub = "Quelques points mineurs à surveiller (voir ci-dessous)."; }
        else if (score >= 50) { label = "Santé moyenne"; sub = "Plusieurs points méritent votre attention."; }
        else { label = "À surveiller"; sub = "Des actions sont recommandées pour remettre votre PC en état."; }
        ScoreLabel.Text = label;
        ScoreLabel.Foreground = new SolidColorBrush(col);
        ScoreSub.Text = sub;
    }

    /// <summary>
    /// Uses the same three colours that StatusColor gives to "good", "warn" and "bad", chosen at
    /// thresholds 80 and 50.
    /// </summary>
    private static Color ScoreColor(int s) => s >= 80 ? Color.FromRgb(0x34, 0xD3, 0x99)
                        : s >= 50 ? Color.FromRgb(0xF5, 0x9E, 0x0B)
                        : Color.FromRgb(0xFB, 0x71, 0x85);

    private void RenderItems(List<HealthItem>? items)
    {
        ItemsPanel.Children.Clear();
        // A null or empty list shows a placeholder. This is what the failure fallback in
        // RunAnalysis produces.
        if (items == null || items.Count == 0)
        {
            ItemsPanel.Children.Add(new TextBlock { Text = "Analyse indisponible.", Style = (Style)FindResource("Caption") });
            return;
        }
        foreach (var it in items)
            ItemsPanel.Children.Add(ItemCard(it));
    }

    /// <summary>
    /// Builds a three-column card: a status dot, the title and detail in a stretching column, and
    /// an action button only when the item has an action.
    /// </summary>
    private Border ItemCard(HealthItem it)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var col = StatusColor(it.Status);
        var dot = new Border
        {
            Width = 12, Height = 12, CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(col),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 5, 14, 0)
        };
        Grid.SetColumn(dot, 0);

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = it.Title, FontWeight = FontWeights.SemiBold, FontSize = 14.5, Foreground = (Brush)FindResource("TextBrush"), TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(new TextBlock { Text = it.Detail, Style = (Style)FindResource("Caption"), Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(stack, 1);

        grid.Children.Add(dot);
        grid.Children.Add(stack);

        if (!string.IsNullOrEmpty(it.Action))
        {
            var btn = new Button { Style = (Style)FindResource("GhostButton"), Height = 34 };
            btn.Content = ActionLabel(it.Action);
            btn.VerticalAlignment = VerticalAlignment.Center;
            btn.Margin = new Thickness(12, 0, 0, 0);
            // The action string is stored in Tag and read back from the sender, so the handler
            // does not depend on the loop variable.
            btn.Tag = it.Action;
            btn.Click += (s, e) => NavigateTo?.Invoke((string)((Button)s).Tag);
            Grid.SetColumn(btn, 2);
            grid.Children.Add(btn);
        }

        var card = new Border
        {
            Style = (Style)FindResource("Card"),
            Padding = new Thickness(16, 13, 16, 13),
            Margin = new Thickness(0, 0, 0, 10)
        };
        card.Child = grid;
        return card;
    }

    /// <summary>
    /// Any status other than the three known ones falls back to grey.
    /// </summary>
    private static Color StatusColor(string status) => status switch
    {
        "good" => Color.FromRgb(0x34, 0xD3, 0x99),
        "warn" => Color.FromRgb(0xF5, 0x9E, 0x0B),
        "bad" => Color.FromRgb(0xFB, 0x71, 0x85),
        _ => Color.FromRgb(0x82, 0x82, 0x91)
    };

    /// <summary>Libellé lisible du bouton d'action associé à un point de contrôle.</summary>
    private static string ActionLabel(string action) => action switch
    {
        "Cleanup" => "Nettoyer",
        "Memory" => "Libérer la RAM",
        "Startup" => "Gérer le démarrage",
        "Protection" => "Ouvrir la protection",
        "Disk" => "Analyser le disque",
        _ => "Voir"
    };
}
