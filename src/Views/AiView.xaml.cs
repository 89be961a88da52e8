/*
 * Runs a PC diagnostic and turns its result into a health gauge, load bars, a score trend chart, a
 * rendered report, action buttons and a chat. Run_Click calls RunDiagnostic, which awaits
 * AiDiagnosticService and then hands the result to RenderGauge and RenderBars. It also strips the
 * ACTIONS line with ExtractAiActions, feeds RenderActions and RenderMarkdown, loads cloud history
 * into LoadTrendAsync, and finally builds _chatContext for SendChat. _busy and _chatBusy stop a
 * second run or question from starting while one is awaited, and _trendScores is cached so
 * DrawTrend can redraw on resize. Action buttons either apply a fix directly inside a BusyState
 * scope or raise NavigateTo with their key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Threading.Tasks;
using LansaNex.Services;

namespace LansaNex.Views
{
    /// <summary>
    /// Diagnostic IA : analyse le PC (CPU · GPU · RAM · disques),
    /// affiche les résultats en graphiques, produit un rapport priorisé ([CRITIQUE/ALERTE/MINEUR/INFO])
    /// et des actions rapides qui appliquent vraiment les correctifs + un score de santé.
    /// Les autres actions basculent vers l'onglet correspondant.
    /// </summary>
    public partial class AiView : UserControl, IRefreshable
    {
        /// <summary>
        /// A new source is created for each run in RunDiagnostic. It stays null until the first
        /// run, which is why Cancel_Click uses the null-conditional call.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Set at the start of RunDiagnostic and cleared before the result is rendered, so a click
        /// during rendering or trend loading can start a new run.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Both the send button and the Enter key reach SendChat. The Enter path discards the task,
        /// so this flag is the only thing stopping overlapping requests.
        /// </summary>
        private bool _chatBusy;
        /// <summary>
        /// An empty value means no finished diagnostic, and SendChat refuses to send in that state.
        /// RunDiagnostic empties it at the start of every run and refills it only after a
        /// successful render.
        /// </summary>
        private string _chatContext = "";
        /// <summary>
        /// Kept in a field so the SizeChanged handler can redraw without fetching history again.
        /// </summary>
        private double[]? _trendScores;   // scores historiques (+ score courant en dernier) pour dessiner

        public AiView()
        {
            InitializeComponent();
            // Until LoadTrendAsync fills _trendScores, DrawTrend clears the canvas and returns, so
            // resizes before the first diagnostic draw nothing.
            TrendCanvas.SizeChanged += (_, _) => DrawTrend();   // re-dessine au redimensionnement
        }

        /// <summary>Émis quand l'utilisateur clique sur une action qui ouvre un onglet (clé de l'action : Network, Games, Programs…).</summary>
        public event Action<string>? NavigateTo;

        /// <summary>
        /// Required by IRefreshable but reloads nothing: the diagnostic runs only when the user
        /// clicks.
        /// </summary>
        public void Refresh() { }

        // ---------- Interactions ----------

        private async void Run_Click(object sender, RoutedEventArgs e) => await RunDiagnostic();

        /// <summary>
        /// Only signals the token. RunDiagnostic, once the service returns, decides whether
        /// anything is shown, and it overwrites this status text.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            try { _cts?.Cancel(); } catch { }
            StepText.Text = "Annulation…";
        }

        /// <summary>
        /// Hides every result card, runs the service with progress reporting, restores the buttons,
        /// then renders in a fixed order. The order is gauge, bars, actions, report, trend, then
        /// chat. The chat comes last so it only becomes usable once the context is built.
        /// </summary>
        private async Task RunDiagnostic()
        {
            if (_busy) return;
            _busy = true;
            // Each run gets a fresh token source, so a cancel from a previous run does not affect
            // this one.
            _cts = new CancellationTokenSource();

            RunBtn.IsEnabled = false;
            CancelBtn.Visibility = Visibility.Visible;
            Prog.Visibility = Visibility.Visible;
            // Previous results are hidden while the new run is in progress, so stale numbers are
            // never shown next to a running diagnostic.
            SynthCard.Visibility = Visibility.Collapsed;
            TrendCard.Visibility = Visibility.Collapsed;
            ActionsCard.Visibility = Visibility.Collapsed;
            ReportCard.Visibility = Visibility.Collapsed;
            ChatCard.Visibility = Visibility.Collapsed;
            // Clearing the bubbles and the context together keeps questions from being answered
            // with a previous run's report.
            ChatPanel.Children.Clear();
            ChatStatus.Text = "";
            _chatContext = "";
            StepText.Text = "Démarrage du diagnostic…";

            // Progress<T> captures the UI synchronization context when it is created here, so the
            // service can report from any thread and StepText is still updated on the UI thread.
            var progress = new Progress<string>(p => StepText.Text = "⏳ " + p);

            AiDiagnosticResult res;
            try
            {
                res = await AiDiagnosticService.RunAsync(progress, _cts.Token);
            }
            catch (Exception ex)
            {
                // The error text fills Report. A run that throws therefore still reaches the
                // rendering below, and the message appears in the report card.
                res = new AiDiagnosticResult { Report = "⚠ Erreur pendant le diagnostic : " + ex.Message };
            }

            // Controls are restored before rendering so the user can cancel or rerun even if a
            // later step fails.
            Prog.Visibility = Visibility.Collapsed;
            CancelBtn.Visibility = Visibility.Collapsed;
            RunBtn.IsEnabled = true;
            RunBtn.Content = "Relancer le diagnostic  (~10 min)";
            _busy = false;

            // diagnostic annulé sans résultat exploitable → les cartes restent masquées
            if (_cts.IsCancellationRequested && (res == null || string.IsNullOrWhiteSpace(res.Report)))
            {
                // Only a cancelled run with an empty report stops here. If cancellation was
                // requested but the service still returned a report, that report is rendered like
                // a normal result.
                StepText.Text = "Diagnostic annulé.";
                return;
            }

            StepText.Text = "✓ Diagnostic terminé.";
            RenderGauge(res.HealthScore);
            // The GPU name and its separator are appended only when a GPU name exists; otherwise
            // only the CPU name is shown.
            PcText.Text = res.CpuName + (string.IsNullOrEmpty(res.GpuName) ? "" : "   ·   " + res.GpuName);
            RenderBars(res);
            SynthCard.Visibility = Visibility.Visible;

            // actions : extraites du rapport (ligne « ACTIONS: a, b »), sinon celles du diagnostic
            // reportText is the report with its ACTIONS line removed. The same stripped text feeds
            // both the display and the chat context.
            var (reportText, shown) = ExtractAiActions(res.Report);
            // Actions from the report's ACTIONS line take precedence. If none of them is a known
            // key, the service's own list is used, and RenderActions falls back to Optimize if
            // that list is empty too.
            RenderActions(shown.Count > 0 ? shown : res.Actions);

            // The report passed here no longer contains the ACTIONS line, so those keys do not
            // appear twice, once as text and once as buttons.
            RenderMarkdown(reportText, ReportPanel);
            ReportCard.Visibility = Visibility.Visible;

            // évolution du score de santé
            try { await LoadTrendAsync(res.HealthScore); } catch { }

            // chat IA : contexte = rapport + données PC (envoyées au serveur pour répondre au client)
            _chatContext = BuildChatContext(res, reportText);
            ChatStatus.Text = "";
            // The chat card becomes visible only after _chatContext has been rebuilt, and SendChat
            // needs that context.
            ChatCard.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows the current score next to previous cloud-recorded scores, with the change since
        /// the last one and the best score, then hands the ordered series to DrawTrend. If the
        /// history cannot be fetched, the current point is shown on its own.
        /// </summary>
        private async Task LoadTrendAsync(int currentScore)
        {
            // Clamped the same way as the gauge, so a value of 104 is shown and plotted as 100.
            currentScore = Math.Max(0, Math.Min(100, currentScore));
            TrendScoreText.Text = currentScore.ToString();
            var prior = new List<int>();
            try
            {
                // The query keeps diag_score entries that have a value, rounds them and drops
                // anything newer than two minutes, sorts oldest first and clamps to 0..100.
                // Example: entries 55 (yesterday), 63 (an hour ago) and 71 (30 s ago) give prior
                // [55, 63]. An unparseable date becomes DateTime.MinValue, which passes the age
                // filter and sorts first.
                var history = await CloudService.GetActivityHistoryAsync();
                // score IA persisté côté cloud (diag_score), un seul par diagnostic
                prior = history
                    .Where(h => h.Type == "diag_score" && h.Value.HasValue)
                    .Select(h => new { score = (int)Math.Round(h.Value!.Value), at = ParseUtc(h.CreatedAt) })
                    .Where(x => (DateTime.UtcNow - x.at).TotalMinutes > 2)   // exclut le record qu'on vient d'écrire
                    .OrderBy(x => x.at)
                    .Select(x => Math.Max(0, Math.Min(100, x.score)))
                    .ToList();
            }
            catch { /* pas de réseau : juste le point courant */ }

            // The delta is measured against the newest prior score only. Example: last 63, current
            // 71 gives "▲ +8" in green; last 71, current 66 gives "▼ -5", where the minus sign
            // comes from the number itself.
            if (prior.Count > 0)
            {
                int last = prior.Last();
                int delta = currentScore - last;
                if (delta > 0) { TrendDeltaText.Text = "▲ +" + delta + " depuis le dernier"; TrendDeltaText.Foreground = new SolidColorBrush(Color.FromRgb(53, 208, 122)); }
                else if (delta < 0) { TrendDeltaText.Text = "▼ " + delta + " depuis le dernier"; TrendDeltaText.Foreground = new SolidColorBrush(Color.FromRgb(240, 85, 85)); }
                else { TrendDeltaText.Text = "= stable depuis le dernier"; TrendDeltaText.Foreground = (Brush)FindResource("TextMutedBrush"); }
                // Both the count and the best value include the current run. With prior [55, 63]
                // and current 71, the caption says 3 diagnostics and best score 71.
                int best = Math.Max(currentScore, prior.Max());
                TrendCaption.Text = (prior.Count + 1) + " diagnostics enregistrés · meilleur score : " + best + "/100";
            }
            else
            {
                TrendDeltaText.Text = "Premier diagnostic enregistré";
                TrendDeltaText.Foreground = (Brush)FindResource("TextMutedBrush");
                TrendCaption.Text = "Relancez un diagnostic après vos optimisations pour voir votre score progresser.";
            }

            // The series runs oldest to newest with the current score last, because DrawTrend
            // enlarges and labels the last point.
            _trendScores = prior.Select(v => (double)v).Concat(new[] { (double)currentScore }).ToArray();
            TrendCard.Visibility = Visibility.Visible;
            DrawTrend();
        }

        // Dessine le graphique d'évolution : courbe cyan + halo léger + points (dernier mis en évidence).
        private void DrawTrend()
        {
            var canvas = TrendCanvas;
            if (canvas == null) return;
            // Everything is rebuilt from scratch on each call, so repeated resizes never stack
            // shapes.
            canvas.Children.Clear();
            var scores = _trendScores;
            if (scores == null || scores.Length == 0) return;

            // ActualWidth and ActualHeight are 0 before the first layout pass, so fixed fallback
            // sizes are used until the canvas has real dimensions.
            double w = canvas.ActualWidth > 20 ? canvas.ActualWidth : 760;
            double h = canvas.ActualHeight > 20 ? canvas.ActualHeight : 84;
            double pad = 10;
            // With h = 84 and pad = 10, a score of 100 maps to y = 10, 0 maps to y = 74 and 50
            // maps to y = 42, because canvas y grows downward.
            Func<double, double> Y = v => h - pad - (v / 100.0) * (h - 2 * pad);      // score 0..100 → hauteur
            // A single score is centred horizontally. Otherwise points are spread evenly between
            // the pads: with w = 760 and three scores, x is 10, 380 and 750.
            Func<int, double> X = i => scores.Length == 1 ? w / 2 : pad + i * (w - 2 * pad) / (scores.Length - 1);

            var cyan = (Brush)FindResource("CyanBrush");
            // repère discret à 50 (milieu) pour donner l'échelle
            var midLine = new Line { X1 = pad, X2 = w - pad, Y1 = Y(50), Y2 = Y(50), StrokeThickness = 1, Opacity = 0.25,
                Stroke = (Brush)FindResource("BorderBrush") };
            // The reference line is added first so the area, the curve and the dots are drawn on
            // top of it.
            canvas.Children.Add(midLine);

            // Both the filled area and the curve need at least two points. A first diagnostic
            // draws only its dot and label.
            if (scores.Length >= 2)
            {
                var pts = new PointCollection();
                for (int i = 0; i < scores.Length; i++) pts.Add(new Point(X(i), Y(scores[i])));

                // zone remplie cyan translucide sous la courbe
                var area = new Polygon { Fill = (Brush)FindResource("ChartAreaCyan") };
                // After the curve points, the polygon drops to the baseline (h - pad) under the
                // last point and then under the first, which closes the shape beneath the curve.
                foreach (var p in pts) area.Points.Add(p);
                area.Points.Add(new Point(X(scores.Length - 1), h - pad));
                area.Points.Add(new Point(X(0), h - pad));
                canvas.Children.Add(area);

                // ligne avec lueur cyan
                var line = new Polyline { Stroke = cyan, StrokeThickness = 2.5, StrokeLineJoin = PenLineJoin.Round, Points = pts,
                    Effect = new DropShadowEffect { Color = Color.FromRgb(34, 211, 238), BlurRadius = 10, ShadowDepth = 0, Opacity = 0.6 } };
                canvas.Children.Add(line);
            }

            // points : les anciens en point discret, le score courant plus grand avec sa valeur
            for (int i = 0; i < scores.Length; i++)
            {
                bool last = i == scores.Length - 1;
                // The value is a diameter: the current point is 11 px, older ones 7 px.
                // Subtracting r / 2 centres each dot on its data point.
                double r = last ? 11 : 7;
                var dot = new Ellipse
                {
                    Width = r, Height = r,
                    Fill = last ? cyan : (Brush)FindResource("SurfaceBrush"),
                    Stroke = cyan, StrokeThickness = 2
                };
                Canvas.SetLeft(dot, X(i) - r / 2);
                Canvas.SetTop(dot, Y(scores[i]) - r / 2);
                canvas.Children.Add(dot);

                if (last)
                {
                    var label = new TextBlock
                    {
                        Text = ((int)scores[i]).ToString(),
                        FontSize = 11.5, FontWeight = FontWeights.Bold,
                        Foreground = cyan
                    };
                    // The label sits 9 px right of the dot and is clamped to w - 22 so it stays
                    // inside the canvas. Its top is clamped to 0: a score of 100 gives Y = 10,
                    // minus 20 is -10, so it is drawn at 0.
                    Canvas.SetLeft(label, Math.Min(w - 22, X(i) + 9));
                    Canvas.SetTop(label, Math.Max(0, Y(scores[i]) - 20));
                    canvas.Children.Add(label);
                }
            }
        }

        /// <summary>
        /// Parses with the invariant culture, treats strings with no offset as UTC and converts the
        /// rest to UTC. Input that cannot be parsed returns DateTime.MinValue instead of throwing.
        /// </summary>
        private static DateTime ParseUtc(string s)
        {
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)) return d;
            return DateTime.MinValue;
        }

        // ---------- Chat IA ----------

        // Contexte envoyé à l'IA = rapport d'analyse + données PC (chiffres arrondis).
        private string BuildChatContext(AiDiagnosticResult res, string reportText)
        {
            // Builds the text the chat request carries: the stripped report, then a "[Données PC]"
            // block. Name lines are skipped when blank, numeric lines when the value is zero, and
            // drive lines when there is no drive list.
            var sb = new StringBuilder();
            sb.AppendLine(reportText);
            sb.AppendLine();
            sb.AppendLine("[Données PC]");
            sb.AppendLine("Score santé : " + res.HealthScore + "/100");
            if (!string.IsNullOrWhiteSpace(res.CpuName)) sb.AppendLine("CPU : " + res.CpuName);
            if (!string.IsNullOrWhiteSpace(res.GpuName)) sb.AppendLine("GPU : " + res.GpuName);
            // Math.Round with no mode rounds halves to even, and concatenating a double uses the
            // current culture, so 7.84 GB is written as 7,8 under a French locale.
            if (res.RamTotalGb > 0) sb.AppendLine("RAM : " + Math.Round(res.RamUsedGb, 1) + " / " + Math.Round(res.RamTotalGb, 1) + " Go utilisés");
            if (res.GpuGflops > 0)  sb.AppendLine("GPU bench : " + Math.Round(res.GpuGflops, 1) + " GFLOPS");
            if (res.Drives != null)
                foreach (var d in res.Drives)
                    sb.AppendLine("Disque " + d.Name + " : " + Math.Round(d.UsedGb) + "/" + Math.Round(d.TotalGb) + " Go (" + Math.Round(d.FreePct) + "% libre)");
            return sb.ToString();
        }

        private void ChatInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Marking the key handled keeps the TextBox from processing Enter itself. The task is
            // discarded, so this path depends on SendChat catching its own errors.
            if (e.Key == Key.Enter) { e.Handled = true; _ = SendChat(); }
        }

        private async void ChatSend_Click(object sender, RoutedEventArgs e) => await SendChat();

        /// <summary>
        /// Sends the trimmed question with the accumulated context. Blank input, an empty context
        /// or a request already in flight all return early. The user bubble appears before the
        /// await, and the answer bubble plus the context update come after it.
        /// </summary>
        private async Task SendChat()
        {
            if (_chatBusy) return;
            var q = (ChatInput.Text ?? "").Trim();
            if (q.Length == 0) return;
            // The context is empty until a diagnostic has fully rendered, so asking earlier only
            // shows this hint and sends nothing.
            if (string.IsNullOrWhiteSpace(_chatContext))
            {
                ChatStatus.Text = "Lancez d'abord un diagnostic pour que l'IA ait le contexte de votre PC.";
                return;
            }

            _chatBusy = true;
            ChatSendBtn.IsEnabled = false;
            // The input is cleared before the await, so the question stays visible only as a
            // bubble while the reply is pending.
            ChatInput.Text = "";
            AddChatBubble(q, user: true);
            ChatStatus.Text = "⏳ L'IA réfléchit…";

            string answer;
            // A failed request is turned into an error text that is displayed like an answer.
            try { answer = await CloudService.AiChatAsync(q, _chatContext); }
            catch (Exception ex) { answer = "⚠ Erreur : " + ex.Message; }

            ChatStatus.Text = "";
            AddChatBubble(string.IsNullOrWhiteSpace(answer) ? "⚠ Pas de réponse." : answer, user: false);

            // mémoire de conversation : on garde le fil des questions / réponses
            _chatContext = _chatContext + "\n\n[Q] " + q + "\n[R] " + answer;

            // Released only after the context has grown by this "[Q] … [R] …" pair, so the next
            // question always carries the whole conversation. Only a new diagnostic resets it.
            _chatBusy = false;
            ChatSendBtn.IsEnabled = true;
            ChatInput.Focus();
        }

        // Bulle de discussion : question client à droite (cyan), réponse IA à gauche (surface).
        private void AddChatBubble(string text, bool user)
        {
            // Question bubbles align right on the cyan brush with background-coloured text.
            // Answers align left on the alternate surface brush. Both are capped at 620 px wide.
            var bubble = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(13, 9, 13, 9),
                Margin = new Thickness(0, 0, 0, 8),
                MaxWidth = 620,
                HorizontalAlignment = user ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Background = (Brush)FindResource(user ? "CyanBrush" : "SurfaceAltBrush")
            };

            // Markdown simplifié : gras retiré, puces normalisées.
            string clean = Regex.Replace(text ?? "", @"\*\*(.+?)\*\*", "$1");
            // The first pass unwraps "**text**" and this pass turns "-" or "*" line starts into
            // "•" on every line. Example: "- Vider **le cache**" becomes "• Vider le cache".
            clean = Regex.Replace(clean, @"(?m)^\s*[-*]\s+", "• ");

            var tb = new TextBlock
            {
                Text = clean.Trim(),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                LineHeight = 19,
                Foreground = (Brush)FindResource(user ? "BgBrush" : "TextBrush")
            };
            bubble.Child = tb;
            ChatPanel.Children.Add(bubble);
        }

        /// <summary>Extrait les actions recommandées par l'IA (ligne « ACTIONS: a, b ») et retire cette ligne du rapport affiché (pas d'affichage en double).</summary>
        private (string report, List<string> actions) ExtractAiActions(string report)
        {
            // Returns the report without its ACTIONS lines, plus the known action keys those lines
            // named, deduplicated and in order of first appearance. If several ACTIONS lines
            // exist, all of them are merged and removed.
            var actions = new List<string>();
            // A null or empty report gives an empty string and an empty list, so callers never
            // receive null.
            if (string.IsNullOrEmpty(report)) return (report ?? "", actions);
            var kept = new List<string>();
            // Carriage returns are removed before splitting. Kept lines are stored raw, not
            // trimmed, so RenderMarkdown can still measure their indentation.
            foreach (var rawLine in report.Replace("\r", "").Split('\n'))
            {
                var t = rawLine.Trim();
                // Matches an optional run of leading asterisks, then ACTIONS, then ":" or "=",
                // capturing the rest of the line. Example: "ACTIONS: cleanup, Memory, `Disk`.,
                // Foo, memory" yields [Cleanup, Memory, Disk]. "Foo" is unknown and the second
                // "memory" is a duplicate.
                var m = Regex.Match(t, @"^\**\s*ACTIONS\s*[:=]\s*(.+)$", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    foreach (var part in m.Groups[1].Value.Split(','))
                    {
                        // FirstOrDefault returns the set's own spelling, so "cleanup" becomes
                        // "Cleanup". That makes the case-sensitive Contains check below enough to
                        // catch duplicates.
                        var k = KnownActions.FirstOrDefault(x => string.Equals(x, part.Trim().Trim('*', '`', '.'), StringComparison.OrdinalIgnoreCase));
                        if (k != null && !actions.Contains(k)) actions.Add(k);
                    }
                }
                else kept.Add(rawLine);
            }
            // Lines are rejoined with "\n" and the ends trimmed, so removing a trailing ACTIONS
            // line leaves no blank tail.
            return (string.Join("\n", kept).Trim(), actions);
        }

        /// <summary>
        /// The keys an ACTIONS line may contribute. Tidy and Bureautique are handled by RunAction
        /// and ActionLabel but are absent here, so they reach the buttons only through the
        /// diagnostic's own action list.
        /// </summary>
        private static readonly HashSet<string> KnownActions = new(StringComparer.OrdinalIgnoreCase)
            { "Cleanup", "Memory", "Disk", "Startup", "Protection", "Optimize", "Drivers", "Boost", "Services", "Debloat", "Programs", "Network", "Advanced", "Games", "Chrome" };

        // ---------- Affichage : gauge ----------

        private void RenderGauge(int score)
        {
            // The score is clamped before anything uses it, so values outside 0..100 still produce
            // a valid arc and label.
            score = Math.Max(0, Math.Min(100, score));
            ScoreText.Text = score.ToString();
            var col = ScoreColor(score);

            // The arc brush switches at 70 and 50, while ScoreColor switches at 80 and 50 for the
            // glow and label. For example, a 75 gets the GaugeGood stroke with an amber glow.
            ScoreArc.Stroke = (Brush)FindResource(score >= 70 ? "GaugeGood" : (score >= 50 ? "GaugeWarn" : "GaugeBad"));
            ScoreArc.Effect = new DropShadowEffect { Color = col, BlurRadius = 11, ShadowDepth = 0, Opacity = 0.5 };

            // Arc en géométrie directe
            double sweep = Math.Min(359.9, score / 100.0 * 360.0);
            // The circle is centred at (80, 80). The sweep is capped at 359.9° because an arc
            // whose end point equals its start point draws nothing, so 100 would otherwise vanish.
            // Example: 75 gives a sweep of 270°, so a1 is 180° and the end point is (13.5, 80).
            const double r = 66.5;
            double a0 = -Math.PI / 2;                       // départ en haut
            double a1 = (-90 + sweep) * Math.PI / 180.0;
            var start = new Point(80 + r * Math.Cos(a0), 80 + r * Math.Sin(a0));
            var end = new Point(80 + r * Math.Cos(a1), 80 + r * Math.Sin(a1));
            var fig = new PathFigure { StartPoint = start, IsClosed = false, IsFilled = false };
            // The large-arc flag is set above 180° so WPF takes the long way round. Clockwise on
            // screen runs from the top towards the right.
            fig.Segments.Add(new ArcSegment(end, new Size(r, r), 0, sweep > 180, SweepDirection.Clockwise, true));
            var geo = new PathGeometry();
            geo.Figures.Add(fig);
            // A score of 0 removes the geometry instead of drawing a zero-length arc.
            ScoreArc.Data = score <= 0 ? null : geo;

            // The label thresholds are 85, 70 and 50. Example: 84 shows "Bonne santé", 49 shows "À
            // surveiller".
            ScoreLabel.Text = score >= 85 ? "Excellente santé" : (score >= 70 ? "Bonne santé" : (score >= 50 ? "Santé moyenne" : "À surveiller"));
            ScoreLabel.Foreground = new SolidColorBrush(col);
        }

        // ---------- Affichage : barres de charge colorées ----------

        private void RenderBars(AiDiagnosticResult res)
        {
            BarsPanel.Children.Clear();

            // The RAM bar is skipped when the total is 0.1 GB or less, which avoids dividing by a
            // near-zero total. Example: 12.3 / 16 gives 76.9%, which LoadColor colours amber.
            if (res.RamTotalGb > 0.1)
            {
                double ramPct = res.RamUsedGb / res.RamTotalGb * 100;
                BarsPanel.Children.Add(Bar("Mémoire RAM",
                    $"{res.RamUsedGb:0.0} / {res.RamTotalGb:0.0} Go", ramPct, LoadColor(ramPct)));
            }

            // The fill shows used space, but the colour follows free space. Example: 400 / 500 GB
            // is an 80% fill with 20% free, which is not above 20, so amber.
            foreach (var d in res.Drives)
            {
                double used = d.TotalGb > 0 ? d.UsedGb / d.TotalGb * 100 : 0;   // % utilisé (la barre se remplit)
                BarsPanel.Children.Add(Bar("Disque " + d.Name,
                    $"{d.UsedGb:0} / {d.TotalGb:0} Go   ·   {d.FreePct:0}% libre", used, DiskColor(d.FreePct)));
            }

            // The benchmark chips appear only for positive values. The wrap panel is added only
            // when it holds at least one chip.
            var chips = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
            if (res.GpuGflops > 0) chips.Children.Add(Chip("GPU", $"{res.GpuGflops:0} GFLOPS"));
            if (res.CpuMflops > 0) chips.Children.Add(Chip("CPU", $"{res.CpuMflops:0} MFLOPS"));
            if (chips.Children.Count > 0) BarsPanel.Children.Add(chips);
        }

        private UIElement Bar(string label, string value, double pct, Color color)
        {
            // The value is clamped so both star columns below stay non-negative.
            pct = Math.Max(0, Math.Min(100, pct));

            var dock = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
            var lblVal = new TextBlock { Text = value, FontSize = 12.5, Foreground = (Brush)FindResource("TextMutedBrush") };
            DockPanel.SetDock(lblVal, Dock.Right);
            var lbl = new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextBrush") };
            dock.Children.Add(lblVal);
            dock.Children.Add(lbl);

            // Jauge à 2 colonnes : rempli / restant
            var track = new Grid { Height = 10 };
            // The two star columns split the track in proportion pct : 100 - pct, so 76.9 gives
            // 76.9* filled and 23.1* empty. The 0.001 floor keeps both columns at least a sliver
            // wide at 0% or 100%.
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, pct), GridUnitType.Star) });
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, 100 - pct), GridUnitType.Star) });

            var fill = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            fill.GradientStops.Add(new GradientStop(color, 0));
            // The fill fades from the base colour to a version 40% closer to white at the right
            // end.
            fill.GradientStops.Add(new GradientStop(Lighten(color, 0.40), 1));
            var filled = new Border
            {
                CornerRadius = new CornerRadius(5),
                Background = fill,
                Effect = new DropShadowEffect { Color = color, BlurRadius = 9, ShadowDepth = 0, Opacity = 0.5 }
            };
            Grid.SetColumn(filled, 0);
            track.Children.Add(filled);

            // The rounded outer border paints the unfilled part of the track; the filled border
            // covers only the first column.
            var container = new Border { Height = 10, CornerRadius = new CornerRadius(5), Background = (Brush)FindResource("BorderBrush") };
            container.Child = track;

            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 13) };
            stack.Children.Add(dock);
            stack.Children.Add(container);
            return stack;
        }

        /// <summary>
        /// Moves each channel toward 255 by the given fraction, and the cast truncates. Example: R
        /// = 245 at 0.4 gives 245 + 10 × 0.4 = 249.
        /// </summary>
        private static Color Lighten(Color c, double amt)
            => Color.FromRgb(
                (byte)Math.Min(255, c.R + (255 - c.R) * amt),
                (byte)Math.Min(255, c.G + (255 - c.G) * amt),
                (byte)Math.Min(255, c.B + (255 - c.B) * amt));

        private Border Chip(string label, string value)
        {
            var text = new StackPanel { Orientation = Orientation.Horizontal };
            text.Children.Add(new TextBlock { Text = label + "  ", FontSize = 12.5, Foreground = (Brush)FindResource("TextMutedBrush"), VerticalAlignment = VerticalAlignment.Center });
            text.Children.Add(new TextBlock { Text = value, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextBrush"), VerticalAlignment = VerticalAlignment.Center });
            var chip = new Border
            {
                Background = (Brush)FindResource("SurfaceBrush"),
                BorderBrush = (Brush)FindResource("BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 10, 0)
            };
            chip.Child = text;
            return chip;
        }

        // ---------- Actions : un bouton par action préconisée ----------

        private void RenderActions(List<string> actions)
        {
            ActionsPanel.Children.Clear();
            // With no actions at all, a single "Optimiser mon PC" button is shown so the card is
            // never empty.
            var list = (actions == null || actions.Count == 0) ? new List<string> { "Optimize" } : actions;
            foreach (var action in list)
            {
                var btn = new Button
                {
                    Content = ActionLabel(action),
                    Style = (Style)FindResource("GhostButton"),
                    Height = 40,
                    Margin = new Thickness(0, 0, 10, 10),
                    Tag = action
                };
                // The handler reads the key back from Tag rather than from the loop variable.
                btn.Click += (s, _) => RunAction((string)((Button)s).Tag);
                ActionsPanel.Children.Add(btn);
            }
            ActionsCard.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Keys handled here apply a change in place. Every other key is raised through NavigateTo,
        /// and nothing happens if no one subscribes. async void is used because this is called from
        /// a Click handler.
        /// </summary>
        private async void RunAction(string key)
        {
            if (key == "Chrome") { await RunChromeOptimization(); return; }
            if (key == "Memory") { await RunMemoryClean(); return; }
            if (key == "Cleanup") { await RunCleanup(); return; }
            // Optimisations rapides : vraiment appliquées ici (réversibles), pas juste un onglet à ouvrir.
            if (key == "Optimize") { await RunOptimize(QuickOptimize.Preset.Equilibre, "Optimisation"); return; }
            if (key == "Boost")    { await RunOptimize(QuickOptimize.Preset.MaxFps, "Boost FPS"); return; }
            if (key == "Bureautique") { await RunOptimize(QuickOptimize.Preset.Bureautique, "Bureautique"); return; }
            if (key == "Tidy") { await RunTidyDesktop(); return; }
            NavigateTo?.Invoke(key);   // le reste bascule dans l'onglet concerné
        }

        // Libération de la RAM directement.
        private async Task RunMemoryClean()
        {
            // The busy scope is disposed only when the method returns, which is after the message
            // box is closed.
            using var busy = BusyState.Enter("Libération RAM");
            try
            {
                // The clean runs on the thread pool to keep the UI responsive. Its return value is
                // reported to the user in Mo.
                long freed = await Task.Run(() => MemoryService.Clean(true, true, true, false));
                try
                {
                    // The logging task is not awaited. The try only catches exceptions thrown
                    // before the task is returned, not failures inside it.
                    _ = CloudService.LogHistoryAsync("ram", "Nettoyage RAM (diagnostic)",
                        freed > 0 ? freed + " Mo libérés" : "Mémoire optimisée", freed);
                }
                catch { }
                MessageBox.Show(freed > 0 ? $"✓ {freed} Mo de RAM libérés." : "✓ Mémoire optimisée.",
                    "Libération RAM", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Erreur : " + ex.Message, "Libération RAM", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        // Optimisation Chrome pour le trading.
        private async Task RunChromeOptimization()
        {
            using var busy = BusyState.Enter("Optimisation Chrome");
            try
            {
                // The summary can span several lines. It is shown as-is in the dialog, but its
                // newlines are replaced with spaces for the history entry.
                string summary = await ChromeOptimizerService.OptimizeAsync();
                try { _ = CloudService.LogHistoryAsync("chrome", "Optimisation Chrome (trading)", summary.Replace("\n", " ")); } catch { }
                MessageBox.Show(summary, "Optimisation Chrome", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Erreur : " + ex.Message, "Optimisation Chrome", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        // Nettoyage : vide directement les cibles non risquées.
        private async Task RunCleanup()
        {
            using var busy = BusyState.Enter("Nettoyage");
            try
            {
                // For each non-risky target, the size is measured before cleaning. A failed size
                // read counts as 0 but cleaning is still attempted. If CleanFunc throws, that
                // target's size is not added, so the total reflects only targets that cleaned
                // without error.
                long freed = await Task.Run(() =>
                {
                    long f = 0;
                    foreach (var t in CleanupService.GetTargets())
                    {
                        if (t.Risky) continue;   // jamais les cibles risquées sans choix explicite
                        try { long s = 0; try { s = t.SizeFunc?.Invoke() ?? 0; } catch { } t.CleanFunc?.Invoke(); f += s; } catch { }
                    }
                    return f;
                });
                // The numeric value logged is whole megabytes by integer division: 3,500,000 bytes
                // logs as 3.
                try { _ = CloudService.LogHistoryAsync("cleanup", "Nettoyage fichiers (diagnostic)", CleanupService.FormatSize(freed) + " nettoyés", freed / (1024 * 1024)); } catch { }
                MessageBox.Show("✓ Nettoyage terminé — " + CleanupService.FormatSize(freed) + " récupérés.",
                    "Nettoyage", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Erreur : " + ex.Message, "Nettoyage", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        // Rangement du bureau : déplace les éléments dans un dossier DATÉ, trié par type
        // (Images / Documents…). Rien n'est supprimé ; le rangement est annulable depuis l'onglet Nettoyage.
        private async Task RunTidyDesktop()
        {
            // The item count and the confirmation come before the busy scope, so declining leaves
            // no busy state behind.
            var folder = DesktopOrganizerService.FolderPath("Desktop");
            int count = DesktopOrganizerService.CountItems(folder);
            if (MessageBox.Show($"Ranger le bureau ?\n\n{count} élément(s) seront déplacés dans un dossier daté, trié par type (Images, Documents…). Rien n'est supprimé — annulation possible dans l'onglet Nettoyage.",
                    "Ranger le bureau", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            using var busy = BusyState.Enter("Rangement du bureau");
            try
            {
                // The move runs off the UI thread. History is logged only when something was
                // actually moved.
                var result = await Task.Run(() => DesktopOrganizerService.Organize(folder, "Bureau"));
                if (result.Ok && result.Moved > 0)
                {
                    try { _ = CloudService.LogHistoryAsync("cleanup", "Rangement du bureau (diagnostic)", result.Moved + " élément(s) rangé(s)"); } catch { }
                }
                // Three outcomes share one dialog: items moved (naming the target folder), nothing
                // to move, or the service's error text. All use the information icon.
                MessageBox.Show(result.Ok
                        ? (result.Moved > 0
                            ? $"✓ Bureau rangé : {result.Moved} élément(s) déplacé(s) dans « {System.IO.Path.GetFileName(result.TargetPath)} ».\n\nAnnulation possible dans l'onglet Nettoyage."
                            : "Rien à ranger sur le bureau.")
                        : "Erreur : " + result.Error,
                    "Ranger le bureau", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Erreur : " + ex.Message, "Ranger le bureau", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        // Applique directement les réglages d'un préréglage.
        private async Task RunOptimize(QuickOptimize.Preset preset, string label)
        {
            // The label names both the busy state and the dialog, so Optimize and Boost show as
            // distinct operations.
            using var busy = BusyState.Enter(label);
            try
            {
                // ApplyAsync always creates a restore point first; its flag asks for the RAM clean too.
                var r = await QuickOptimize.ApplyAsync(preset, cleanRam: true);
                try { _ = CloudService.LogHistoryAsync("optimize", label + " (diagnostic)", r.Summary); } catch { }
                // When the preset returns no summary, the count of applied settings is shown
                // instead.
                MessageBox.Show((string.IsNullOrWhiteSpace(r.Summary) ? $"✓ {r.Applied.Count} réglages appliqués." : "✓ " + r.Summary)
                        + "\n\nTout est réversible depuis l'onglet Journal.",
                    label, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Erreur : " + ex.Message, label, MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Gives the button text for each key. Any key not listed, including future ones from the
        /// diagnostic, falls back to "Voir".
        /// </summary>
        private static string ActionLabel(string action) => action switch
        {
            "Cleanup"    => "Nettoyer les fichiers",
            "Memory"     => "Libérer la RAM",
            "Startup"    => "Gérer le démarrage",
            "Protection" => "Ouvrir la protection",
            "Disk"       => "Analyser le disque",
            "Optimize"   => "Optimiser mon PC",
            "Drivers"    => "Mettre à jour les pilotes",
            "Boost"      => "Boost FPS",
            "Bureautique"=> "Optimiser (PC ancien)",
            "Tidy"       => "Ranger le bureau",
            "Services"   => "Gérer les services",
            "Debloat"    => "Alléger Windows",
            "Programs"   => "Désinstaller des programmes",
            "Network"    => "Optimiser le réseau",
            "Advanced"   => "Réglages avancés",
            "Games"      => "Mes jeux",
            "Chrome"     => "Optimiser Chrome (trading)",
            _            => "Voir"
        };

        // ---------- Rendu du rapport (markdown IA → puces / graduations colorées) ----------

        private void RenderMarkdown(string text, StackPanel panel)
        {
            // Each line is classified by the first rule that matches, in this order: severity tag,
            // impact tag, heading, whole-line bold, bullet, numbered item, plain paragraph. So "*
            // [ALERTE] …" becomes a severity row, not a bullet.
            panel.Children.Clear();
            if (string.IsNullOrWhiteSpace(text))
            {
                panel.Children.Add(new TextBlock { Text = "Aucun rapport reçu.", Style = (Style)FindResource("Caption") });
                return;
            }
            foreach (var raw in text.Replace("\r", "").Split('\n'))
            {
                var full = raw.TrimEnd();
                var line = full.TrimStart();
                // A blank line becomes a 7 px spacer rather than being dropped, which keeps the
                // report's paragraph breaks.
                if (line.Length == 0) { panel.Children.Add(new Border { Height = 7 }); continue; }
                // The indent counts leading whitespace characters. Row builders cap it at 12,
                // which adds at most 21.6 px of left margin.
                int indent = full.Length - line.Length;   // lignes indentées = sous-lignes rendues avec un retrait

                // Graduation : [CRITIQUE] / [ALERTE] / [MINEUR] / [INFO]
                var sev = Regex.Match(line, @"^[*\-•]?\s*\[(CRITIQUE|ALERTE|MINEUR|INFO)\]\s*", RegexOptions.IgnoreCase);
                // The tag is uppercased for SeverityBadge and only the text after it is kept.
                // Example: "- [critique] Disque plein" gives CRITIQUE with the body "Disque
                // plein".
                if (sev.Success) { panel.Children.Add(SeverityRow(sev.Groups[1].Value.ToUpperInvariant(), line[sev.Length..], indent)); continue; }

                // Réglage recommandé : « * (Impact Élevé) : ... »
                var imp = Regex.Match(line, @"^[*\-•]?\s*\(?\s*Impact\s+([A-Za-zÀ-ſ]+)\s*\)?\s*[:\-–]?\s*", RegexOptions.IgnoreCase);
                // The level word may include accented Latin letters. Example: "* (Impact Élevé) :
                // Désactiver l'indexation" gives the level "Élevé" and the body "Désactiver
                // l'indexation".
                if (imp.Success) { panel.Children.Add(ImpactRow(imp.Groups[1].Value, line[imp.Length..], indent)); continue; }

                // Every heading level gets the same 16 pt style, and all leading "#" and spaces
                // are removed.
                if (line.StartsWith("#"))
                {
                    var h = new TextBlock
                    {
                        FontSize = 16, FontWeight = FontWeights.Bold,
                        Foreground = (Brush)FindResource("TextBrush"),
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 6)
                    };
                    AddInline(h, line.TrimStart('#', ' '));
                    panel.Children.Add(h);
                    continue;
                }
                // Only a line that both starts and ends with "**" becomes a cyan sub-heading. The
                // length test excludes "****", which would leave an empty title.
                if (line.Length > 4 && line.StartsWith("**") && line.EndsWith("**"))
                {
                    var sub = new TextBlock
                    {
                        FontSize = 14.5, FontWeight = FontWeights.Bold,
                        Foreground = (Brush)FindResource("CyanBrush"),
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 4)
                    };
                    AddInline(sub, line.Substring(2, line.Length - 4));
                    panel.Children.Add(sub);
                    continue;
                }
                // "**Note** : texte" does not match here, because its second character is not a
                // space, so it falls through to a paragraph with inline bold.
                if (line.StartsWith("* ") || line.StartsWith("- ") || line.StartsWith("•"))
                {
                    panel.Children.Add(BulletRow(line.TrimStart('*', '-', '•', ' '), indent, numbered: false));
                    continue;
                }
                // Numbered items keep their number in the text and get no bullet dot.
                if (Regex.IsMatch(line, @"^\d+[\.\)]\s"))
                {
                    panel.Children.Add(BulletRow(line, indent, numbered: true));
                    continue;
                }
                var tb = new TextBlock
                {
                    FontSize = 13.5, Foreground = (Brush)FindResource("TextBrush"),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3), LineHeight = 20
                };
                AddInline(tb, line);
                panel.Children.Add(tb);
            }
        }

        private UIElement SeverityRow(string sev, string body, int indent)
        {
            // The margin grows 1.8 px per indent character up to 12. Example: an indent of 4 gives
            // 6 + 7.2 = 13.2 px.
            double left = 6 + Math.Min(indent, 12) * 1.8;   // sous-points indentés → retrait visuel
            var row = new DockPanel { Margin = new Thickness(left, 5, 0, 5) };
            var badge = SeverityBadge(sev);
            DockPanel.SetDock(badge, Dock.Left);
            row.Children.Add(badge);
            var tb = new TextBlock { FontSize = 13.5, Foreground = (Brush)FindResource("TextBrush"), TextWrapping = TextWrapping.Wrap, LineHeight = 20 };
            AddInline(tb, body);
            row.Children.Add(tb);
            return row;
        }

        private UIElement BulletRow(string body, int indent, bool numbered)
        {
            double left = 10 + Math.Min(indent, 12) * 1.8;
            var row = new DockPanel { Margin = new Thickness(left, 3, 0, 3) };
            if (!numbered)
            {
                var dot = new TextBlock { Text = "•   ", FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("CyanBrush"), VerticalAlignment = VerticalAlignment.Top };
                DockPanel.SetDock(dot, Dock.Left);
                row.Children.Add(dot);
            }
            var tb = new TextBlock { FontSize = 13.5, Foreground = (Brush)FindResource("TextBrush"), TextWrapping = TextWrapping.Wrap, LineHeight = 20 };
            AddInline(tb, body);
            row.Children.Add(tb);
            return row;
        }

        private UIElement SeverityBadge(string sev)
        {
            // Expects an uppercase tag, which RenderMarkdown provides. Any other value takes the
            // INFO colour.
            var c = sev switch
            {
                "CRITIQUE" => Color.FromRgb(251, 113, 133),
                "ALERTE"   => Color.FromRgb(245, 158, 11),
                "MINEUR"   => Color.FromRgb(130, 130, 145),
                _          => Color.FromRgb(34, 211, 238)     // INFO
            };
            return TagBadge(sev, c);
        }

        private UIElement ImpactRow(string level, string body, int indent)
        {
            string l = level.ToLowerInvariant();
            Color c;
            string text;
            // Matching is by substring on the lowercased word: "élevé" contains "lev", and
            // "faible" contains "faib". Any word that matches neither group, such as "Moyen", is
            // labelled IMPACT MOYEN.
            if (l.Contains("lev") || l.Contains("haut") || l.Contains("fort")) { c = Color.FromRgb(167, 139, 250); text = "IMPACT ÉLEVÉ"; }
            else if (l.Contains("faib") || l.Contains("bas"))                  { c = Color.FromRgb(130, 130, 145); text = "IMPACT FAIBLE"; }
            else                                                               { c = Color.FromRgb(34, 211, 238); text = "IMPACT MOYEN"; }
            double left = 6 + Math.Min(indent, 12) * 1.8;
            var row = new DockPanel { Margin = new Thickness(left, 5, 0, 5) };
            var badge = TagBadge(text, c);
            DockPanel.SetDock(badge, Dock.Left);
            row.Children.Add(badge);
            var tb = new TextBlock { FontSize = 13.5, Foreground = (Brush)FindResource("TextBrush"), TextWrapping = TextWrapping.Wrap, LineHeight = 20 };
            AddInline(tb, body);
            row.Children.Add(tb);
            return row;
        }

        private UIElement TagBadge(string text, Color c)
        {
            // The background is the tag colour at alpha 38 of 255, so it reads as a light tint
            // behind the solid border and text.
            var badge = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(38, c.R, c.G, c.B)),
                BorderBrush = new SolidColorBrush(c),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(7, 1, 7, 2),
                Margin = new Thickness(0, 1, 9, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            badge.Child = new TextBlock { Text = text, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(c) };
            return badge;
        }

        /// <summary>Markdown inline : **gras**, `code`, alternance conservée.</summary>
        private void AddInline(TextBlock tb, string s)
        {
            // Scans the string one character at a time. "**" toggles bold, a backtick opens a cyan
            // monospace span up to the next backtick, and everything else is buffered. Example:
            // "Vider **le cache** via `Temp`" gives the runs "Vider ", bold "le cache", " via ",
            // code "Temp".
            int i = 0;
            bool bold = false;
            var buf = new StringBuilder();
            while (i < s.Length)
            {
                if (i + 1 < s.Length && s[i] == '*' && s[i + 1] == '*')
                {
                    EmitRun(tb, buf, bold);
                    bold = !bold;
                    i += 2;
                }
                else if (s[i] == '`')
                {
                    EmitRun(tb, buf, bold);
                    i++;
                    var code = new StringBuilder();
                    while (i < s.Length && s[i] != '`') code.Append(s[i++]);
                    // If no closing backtick is found, the code span runs to the end of the
                    // string. An empty pair of backticks adds nothing.
                    if (i < s.Length) i++;
                    if (code.Length > 0)
                    {
                        var run = new Run(code.ToString())
                        {
                            FontFamily = new FontFamily("Consolas, Cascadia Code, monospace"),
                            Foreground = (Brush)FindResource("CyanBrush")
                        };
                        if (bold) run.FontWeight = FontWeights.SemiBold;
                        tb.Inlines.Add(run);
                    }
                }
                else { buf.Append(s[i]); i++; }
            }
            // A bold marker that is never closed leaves the rest of the string bold. The state
            // does not carry over to the next line.
            EmitRun(tb, buf, bold);
        }

        private void EmitRun(TextBlock tb, StringBuilder buf, bool bold)
        {
            // Empty buffers are skipped, so adjacent markers like "****" produce no empty runs.
            // Clearing the buffer stops the same text from being emitted twice.
            if (buf.Length == 0) return;
            var run = new Run(buf.ToString());
            if (bold) run.FontWeight = FontWeights.SemiBold;
            tb.Inlines.Add(run);
            buf.Clear();
        }

        // ---------- Couleurs de scale (vert → orange → rouge) ----------

        private static Color ScoreColor(int score) => score < 50 ? Color.FromRgb(251, 113, 133)
                                                   : score < 80 ? Color.FromRgb(245, 158, 11)
                                                   : Color.FromRgb(52, 211, 153);

        /// <summary>
        /// Load colours run opposite to ScoreColor: under 60% is green, under 85% amber, and
        /// anything else rose.
        /// </summary>
        private static Color LoadColor(double pct) => pct < 60 ? Color.FromRgb(52, 211, 153)
                                                   : pct < 85 ? Color.FromRgb(245, 158, 11)
                                                   : Color.FromRgb(251, 113, 133);

        /// <summary>
        /// Disk colour depends on free space: above 20% is green, above 10% amber, and 10% or less
        /// rose.
        /// </summary>
        private static Color DiskColor(double freePct) => freePct > 20 ? Color.FromRgb(52, 211, 153)
                                                        : freePct > 10 ? Color.FromRgb(245, 158, 11)
                                                        : Color.FromRgb(251, 113, 133);
    }
}
