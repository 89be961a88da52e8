/*
 * Drives a benchmark screen with three parts: a live CPU/GPU monitor, a local benchmark run
 * compared against a saved reference, and cloud features (per-account history, a CPU/GPU balance
 * check and a comparison against PCs with the same graphics card). The monitor runs on a
 * dispatcher timer that is started each time the control is loaded and stopped when it is
 * unloaded. Each tick fills two bounded sample queues that are redrawn as polylines. A benchmark
 * run stores its result in _last, which feeds the delta labels, the reference button, the history
 * log and the cloud upload. The balance and comparison panels are rebuilt from scratch on each
 * button click.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LansaNex.Services;

namespace LansaNex.Views
{
    public partial class BenchmarkView : UserControl
    {
        /// <summary>
        /// Most recent benchmark result; null until the first run completes, and both the reference
        /// button and the upload do nothing while it is null.
        /// </summary>
        private BenchResult _last;
        /// <summary>
        /// Reference result the deltas are measured against; reloaded on every Loaded event and
        /// replaced in place when the user sets a new reference.
        /// </summary>
        private BenchResult _baseline;

        // ---- Moniteur en direct (CPU / GPU) ----
        private System.Windows.Threading.DispatcherTimer? _monTimer;
        /// <summary>
        /// Both queues receive one sample per completed tick, so they always hold the same count
        /// and their points line up horizontally when drawn.
        /// </summary>
        private readonly Queue<double> _monCpu = new();
        private readonly Queue<double> _monGpu = new();
        private const int MonMax = 60;   // ~90 s d'historique à 1.5 s
        /// <summary>
        /// Set for the duration of a tick, including its awaited hardware read, so that a tick
        /// firing during that await is skipped rather than run in parallel.
        /// </summary>
        private bool _monBusy;

        public BenchmarkView()
        {
            InitializeComponent();
            // À CHAQUE arrivée sur l'onglet : on charge la référence fraîche
            // (sinon changer de compte affichait encore les deltas du compte précédent)
            Loaded += (s, e) =>
            {
                _baseline = BenchmarkService.LoadBaseline();
                // Amorce le compteur CPU (base du 1er delta)
                SystemMonitor.GetCpuUsage();
                // The timer and its Tick handler are created only once, so unloading and reloading
                // the tab restarts the same timer without adding a second handler.
                if (_monTimer == null)
                {
                    _monTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                    _monTimer.Tick += (s2, e2) => MonitorTick();
                }
                _monTimer.Start();
                // Not awaited: the Loaded handler returns at once and the history panel fills in
                // when the cloud call finishes.
                LoadHistoryAsync();
            };
            // On coupe le moniteur quand on quitte l'onglet (zéro charge fantôme)
            Unloaded += (s, e) => _monTimer?.Stop();
        }

        /// <summary>
        /// async void because it is called from the timer's Tick handler. The CPU reading is taken
        /// on the UI thread, and the slower probes run on a worker thread.
        /// </summary>
        private async void MonitorTick()
        {
            if (_monBusy) return;          // évite que deux lectures se chevauchent
            _monBusy = true;
            double cpu = SystemMonitor.GetCpuUsage();
            // Les sondes matérielles sont synchrones : hors thread UI pour ne pas
            // figer l'interface si le pilote met du temps à répondre.
            var (gpu, gpuTemp, gpuOk, cpuTemp) = await Task.Run(() =>
            {
                var g = HardwareMonitor.GetGpuStats();
                double t = HardwareMonitor.GetCpuTemp();
                return (g.GpuUsage, g.GpuTemp, g.Available, t);
            });

            // DispatcherTimer ticks on the UI thread and the await resumes on that context, so the
            // text blocks can be updated directly here.
            MonCpuUsage.Text = $"{cpu:0} %";
            // A CPU temperature of zero or below is treated as "no sensor" and shown as N/A.
            MonCpuTemp.Text = cpuTemp > 0 ? $"{cpuTemp:0} °C" : "N/A";
            MonGpuUsage.Text = gpuOk ? $"{gpu:0} %" : "N/A";
            MonGpuTemp.Text = gpuOk ? $"{gpuTemp:0} °C" : "N/A";

            Push(_monCpu, cpu);
            // When the GPU is unavailable a 0 is still pushed, so the GPU queue keeps pace with
            // the CPU queue and the two curves stay aligned.
            Push(_monGpu, gpuOk ? gpu : 0);
            DrawMon();
            _monBusy = false;
        }

        /// <summary>
        /// Appends a sample and drops the oldest ones until at most MonMax remain, making each
        /// queue a sliding window.
        /// </summary>
        private static void Push(Queue<double> q, double v)
        {
            q.Enqueue(v);
            while (q.Count > MonMax) q.Dequeue();
        }

        private void DrawMon()
        {
            double w = MonCanvas.ActualWidth, h = MonCanvas.ActualHeight;
            // Before layout, or while the canvas is collapsed, its actual size is zero, so nothing
            // is drawn and the previous points are kept.
            if (w <= 0 || h <= 0) return;
            MonCpuLine.Points = BuildPoints(_monCpu, w, h);
            MonGpuLine.Points = BuildPoints(_monGpu, w, h);
        }

        /// <summary>
        /// Maps percentages (0–100) to canvas coordinates: 100 lands at the top (y = 0) and 0 at
        /// the bottom (y = h). With h = 100, a value of 25 gives y = 75. Fewer than two samples
        /// return an empty collection, because a single point cannot form a line.
        /// </summary>
        private static PointCollection BuildPoints(Queue<double> q, double w, double h)
        {
            var pts = new PointCollection();
            int n = q.Count;
            if (n < 2) return pts;
            // The spacing comes from MonMax rather than the current count, so the x-scale stays
            // fixed while the history fills. Short histories occupy only the right-hand side and
            // scroll left as they grow.
            double step = w / (MonMax - 1);
            int i = 0;
            foreach (var v in q)
            {
                // The newest sample (i = n-1) sits at x = w. With w = 590, step = 10 and three
                // samples, the x values are 570, 580 and 590.
                double x = w - ((n - 1 - i) * step);
                double y = h - (v / 100.0 * h);
                pts.Add(new Point(x, y));
                i++;
            }
            return pts;
        }

        /// <summary>
        /// Locks the three controls, blanks the scores and deltas, and awaits the benchmark. It
        /// then shows the scores, deltas and status text, re-enables the controls, logs a history
        /// entry and starts the cloud upload.
        /// </summary>
        private async void Run_Click(object sender, RoutedEventArgs e)
        {
            RunBtn.IsEnabled = RefBtn.IsEnabled = FullToggle.IsEnabled = false;
            CpuMultiText.Text = CpuSingleText.Text = RamText.Text = DiskWText.Text =
                DiskRText.Text = GpuText.Text = "…";
            CpuMultiDelta.Text = CpuSingleDelta.Text = RamDelta.Text = DiskWDelta.Text =
                DiskRDelta.Text = GpuDelta.Text = "";
            bool full = FullToggle.IsChecked == true;
            // Progress<T> captures the UI synchronization context when it is created here, so
            // status messages reported from the benchmark are posted back to the UI thread.
            var progress = new Progress<string>(s => StatusText.Text = s);
            _last = await BenchmarkService.RunAsync(full, progress);

            CpuMultiText.Text = _last.CpuMulti.ToString("0");
            CpuSingleText.Text = _last.CpuSingle.ToString("0");
            RamText.Text = _last.RamGBps.ToString("0.0");
            DiskWText.Text = _last.DiskWriteMBps.ToString("0");
            DiskRText.Text = _last.DiskReadMBps.ToString("0");
            // Both branches show the device string, but only a working GPU shows a GFLOPS figure.
            // Otherwise a dash is shown instead of a misleading zero.
            if (_last.GpuOk)
            {
                GpuText.Text = _last.GpuGFlops.ToString("0");
                GpuDevice.Text = _last.GpuDevice;
            }
            else
            {
                GpuText.Text = "—";        // « N/A », pas un vrai 0
                GpuDevice.Text = _last.GpuDevice;
            }

            ShowDeltas();
            // The wording depends on whether a reference already exists, pointing first-time users
            // to the reference button.
            StatusText.Text = _baseline == null
                ? "✓ Terminé. Cliquez sur « Définir comme référence », optimisez, puis relancez pour comparer."
                : "✓ Terminé — comparé à votre référence (±5-10 % de marge normale entre deux mesures).";
            RunBtn.IsEnabled = RefBtn.IsEnabled = FullToggle.IsEnabled = true;

            // Entrée dans l'historique du compte
            try
            {
                // Summary line for the history entry, such as "CPU 1234 · GPU 5678 GFLOPS", with a
                // dash when the GPU test did not run.
                string det = "CPU " + _last.CpuMulti.ToString("0") + " · GPU " +
                             (_last.GpuOk ? (_last.GpuGFlops.ToString("0") + " GFLOPS") : "—");
                // The multi-core CPU score is passed as the entry's numeric value. The call is not
                // awaited, and any exception it raises synchronously is swallowed so the run still
                // completes.
                CloudService.LogHistoryAsync("benchmark",
                    "Benchmark " + (full ? "complet" : "rapide"), det, _last.CpuMulti);
            }
            catch { }

            // Sauvegarde cloud + rafraîchissement de l'historique
            _ = UploadCloudAsync();
        }

        /// <summary>
        /// Saves the latest result as the reference and keeps the same object in _baseline. Right
        /// after saving, every delta therefore reads +0%.
        /// </summary>
        private void Ref_Click(object sender, RoutedEventArgs e)
        {
            if (_last == null) return;
            BenchmarkService.SaveBaseline(_last);
            _baseline = _last;
            ShowDeltas();
            StatusText.Text = "✓ Référence enregistrée. Optimise puis relance le benchmark pour voir le gain.";
        }

        /// <summary>
        /// Missing values fall back to 0. A zero reference makes SetDelta show "pas de référence"
        /// instead of dividing by zero.
        /// </summary>
        private void ShowDeltas()
        {
            SetDelta(CpuMultiDelta, _last?.CpuMulti ?? 0, _baseline?.CpuMulti ?? 0);
            SetDelta(CpuSingleDelta, _last?.CpuSingle ?? 0, _baseline?.CpuSingle ?? 0);
            SetDelta(RamDelta, _last?.RamGBps ?? 0, _baseline?.RamGBps ?? 0);
            SetDelta(DiskWDelta, _last?.DiskWriteMBps ?? 0, _baseline?.DiskWriteMBps ?? 0);
            SetDelta(DiskRDelta, _last?.DiskReadMBps ?? 0, _baseline?.DiskReadMBps ?? 0);
            // The GPU delta is shown only when the current run measured the GPU; otherwise the
            // label is cleared.
            if (_last != null && _last.GpuOk)
                SetDelta(GpuDelta, _last.GpuGFlops, _baseline?.GpuGFlops ?? 0);
            else
                GpuDelta.Text = "";
        }

        /// <summary>
        /// Percent change relative to the reference, rounded to whole numbers. For example, now =
        /// 1100 and reference = 1000 give "+10% vs référence" in the success colour, while now =
        /// 950 gives "-5%" in the danger colour.
        /// </summary>
        private void SetDelta(TextBlock tb, double now, double reference)
        {
            // Covers both "no reference saved" and a reference whose metric was 0, such as a
            // reference taken without a GPU score.
            if (reference <= 0) { tb.Text = "pas de référence"; tb.Foreground = (Brush)FindResource("TextMutedBrush"); return; }
            double pct = (now - reference) / reference * 100.0;
            tb.Text = (pct >= 0 ? "+" : "") + pct.ToString("0") + "% vs référence";
            tb.Foreground = (Brush)FindResource(pct >= 0 ? "SuccessBrush" : "DangerBrush");
        }

        // =====================================================================
        //  HISTORIQUE CLOUD — tous les benchmarks du compte, sur tous les PC
        // =====================================================================

        private async Task UploadCloudAsync()
        {
            // Uploads the last result. On failure the cloud status is cleared without a message,
            // and the history is reloaded only after a successful upload.
            if (_last == null) return;
            CloudStatus.Text = "☁ Envoi du benchmark…";
            bool ok = await CloudService.UploadBenchmarkAsync(_last);
            CloudStatus.Text = ok ? "✓ Benchmark enregistré sur votre compte." : "";
            if (ok) await LoadHistoryAsync();
        }

        /// <summary>
        /// The returned task is discarded, so the click handler does not wait for the reload.
        /// </summary>
        private void CloudRefresh_Click(object sender, RoutedEventArgs e) => LoadHistoryAsync();

        /// <summary>
        /// Rebuilds the history list from the account's cloud data. Rows whose device ID matches
        /// this machine's ID get the "CE PC" badge.
        /// </summary>
        private async Task LoadHistoryAsync()
        {
            var h = await CloudService.GetHistoryAsync();
            string myDevice = DeviceService.GetDeviceId();
            // With more than one device on the account, the note explains that entries are
            // labelled by machine.
            int nbDevices = h.Devices.Count;
            CloudNote.Text = nbDevices > 1
                ? $"Vous utilisez ce compte sur {nbDevices} PC — chaque test est étiqueté avec sa machine."
                : "Vos benchmarks sont sauvegardés sur votre compte et vous suivent sur tous vos PC.";

            // Cleared before anything is added, so repeated reloads never duplicate rows.
            CloudPanel.Children.Clear();
            if (h.Benchmarks.Count == 0)
            {
                CloudPanel.Children.Add(new TextBlock
                {
                    Style = (Style)FindResource("Caption"),
                    Text = "Aucun benchmark enregistré pour l'instant. Lance un test ci-dessus.",
                    Margin = new Thickness(0, 2, 0, 0)
                });
                return;
            }
            foreach (var b in h.Benchmarks)
                CloudPanel.Children.Add(MakeHistoryRow(b, b.DeviceId == myDevice));
        }

        /// <summary>
        /// Builds one history card: a stretching left column with the device name, optional badge,
        /// date and app version, and an auto-sized right column with the scores.
        /// </summary>
        private Border MakeHistoryRow(CloudBench b, bool thisPc)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Gauche : PC + date
            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
            nameRow.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(b.DeviceName) ? "PC" : b.DeviceName,
                FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextBrush"), VerticalAlignment = VerticalAlignment.Center
            });
            if (thisPc)
            {
                var badge = new Border
                {
                    Background = (Brush)FindResource("SurfaceAltBrush"), CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(6, 1, 6, 2), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
                };
                badge.Child = new TextBlock
                {
                    Text = "CE PC", FontSize = 9.5, FontWeight = FontWeights.Bold,
                    Foreground = (Brush)FindResource("CyanBrush")
                };
                nameRow.Children.Add(badge);
            }
            left.Children.Add(nameRow);
            left.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("Caption"),
                Text = b.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + "  •  v" + b.AppVersion,
                Margin = new Thickness(0, 3, 0, 0)
            });
            Grid.SetColumn(left, 0);

            // Droite : scores
            var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            right.Children.Add(new TextBlock
            {
                Text = $"CPU {b.CpuMulti:0}  •  GPU {b.GpuGflops:0} GFLOPS",
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextBrush"), HorizontalAlignment = HorizontalAlignment.Right
            });
            right.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("Caption"),
                Text = $"RAM {b.RamGBps:0.0} Go/s  •  Disque {b.DiskRead:0}/{b.DiskWrite:0} Mo/s",
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 3, 0, 0)
            });
            Grid.SetColumn(right, 1);

            grid.Children.Add(left);
            grid.Children.Add(right);

            return new Border
            {
                Style = (Style)FindResource("Card"), Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(0, 0, 0, 10), Child = grid
            };
        }

        // =====================================================================
        //  COMPARAISON ANONYME — voir son GPU face aux autres joueurs
        // =====================================================================

        private async void Balance_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled for the whole request. The finally block re-enables it on
            // every path, including the early return for a not-ready result.
            BalanceBtn.IsEnabled = false;
            BalancePanel.Children.Clear();
            BalanceStatus.Text = "Analyse en cours…";
            try
            {
                var b = await CloudService.GetBalanceAsync();
                if (!b.Ready)
                {
                    // Each known reason gets its own message, and any other reason falls through
                    // to the generic "unavailable" text.
                    BalanceStatus.Text = b.Reason switch
                    {
                        "no-benchmark" => "Lancez d'abord un benchmark complet (processeur et carte graphique).",
                        "not-enough" => $"Pas encore assez de PC dans la base pour situer le vôtre ({b.Count}). Revenez plus tard.",
                        "offline" => "Connectez-vous à votre compte pour lancer l'analyse.",
                        _ => "Analyse indisponible pour le moment."
                    };
                    return;
                }
                string verdict, conseil;
                Brush verdictBrush;
                // "cpu" and "gpu" get a warning colour. Any other verdict value, including an
                // empty one, is presented as a balanced configuration.
                switch (b.Verdict)
                {
                    case "cpu":
                        verdict = "Votre processeur bride votre carte graphique";
                        conseil = "Votre carte graphique est nettement meilleure que votre processeur. En jeu, cela se traduit " +
                                  "par des FPS plafonnés et des saccades dans les scènes chargées, surtout en 1080p. Vérifiez que le " +
                                  "mode « Performances élevées » est actif, fermez les applications de fond, et si vous envisagez une " +
                                  "amélioration, c'est le processeur qu'il faut viser.";
                        verdictBrush = (Brush)FindResource("WarningBrush");
                        break;
                    case "gpu":
                        verdict = "Votre carte graphique bride votre processeur";
                        conseil = "Votre processeur est nettement meilleur que votre carte graphique. C'est elle qui limite vos FPS. " +
                                  "Baissez les effets et les ombres en jeu (le gain sera immédiat), activez le DLSS/FSR si votre jeu le " +
                                  "propose, et en cas d'amélioration future, c'est la carte graphique à changer en priorité.";
                        verdictBrush = (Brush)FindResource("WarningBrush");
                        break;
                    default:
                        verdict = "Votre configuration est équilibrée";
                        conseil = "Votre processeur et votre carte graphique sont de niveau comparable : aucun des deux ne bride l'autre " +
                                  "de façon notable. C'est la situation idéale — vos FPS dépendent surtout de vos réglages en jeu.";
                        verdictBrush = (Brush)FindResource("CyanBrush");
                        break;
                }
                BalancePanel.Children.Add(new TextBlock
                {
                    Text = verdict, FontSize = 15, FontWeight = FontWeights.Bold,
                    Foreground = verdictBrush, TextWrapping = TextWrapping.Wrap
                });
                // Both percentiles come from the server response and are shown as is.
                BalancePanel.Children.Add(new TextBlock
                {
                    Text = $"Carte graphique : meilleure que {b.GpuPercentile} % des PC   ·   " +
                           $"processeur : meilleur que {b.CpuPercentile} % des PC",
                    FontSize = 12.5, Margin = new Thickness(0, 8, 0, 0),
                    Foreground = (Brush)FindResource("TextMutedBrush"), TextWrapping = TextWrapping.Wrap
                });
                BalancePanel.Children.Add(new TextBlock
                {
                    Text = conseil, FontSize = 13, Margin = new Thickness(0, 10, 0, 0),
                    Foreground = (Brush)FindResource("TextBrush"), TextWrapping = TextWrapping.Wrap
                });
                BalanceStatus.Text = $"Analyse basée sur {b.Count} PC de la communauté.";
            }
            catch { BalanceStatus.Text = "Analyse indisponible pour le moment."; }
            finally { BalanceBtn.IsEnabled = true; }
        }

        /// <summary>
        /// Same pattern as Balance_Click: lock the button, clear the panel, map not-ready reasons
        /// to messages, and re-enable the button in finally.
        /// </summary>
        private async void Compare_Click(object sender, RoutedEventArgs e)
        {
            CompareBtn.IsEnabled = false;
            ComparePanel.Children.Clear();
            CompareStatus.Text = "Comparaison en cours…";
            try
            {
                var c = await CloudService.GetComparisonAsync();
                if (!c.Ready)
                {
                    CompareStatus.Text = c.Reason switch
                    {
                        "no-benchmark" => "Lancez d'abord un benchmark : il servira de base à la comparaison.",
                        "unknown-gpu" => "Modèle de carte graphique non reconnu — la comparaison n'est pas possible pour cette configuration.",
                        "not-enough" => $"Pas encore assez de PC équipés d'une carte « {c.Gpu} » pour comparer ({c.Count} pour l'instant). Revenez plus tard.",
                        "offline" => "Connectez-vous à votre compte pour vous comparer aux autres joueurs.",
                        _ => "Comparaison indisponible pour le moment."
                    };
                    return;
                }
                // The card model is upper-cased only in this summary line. The "not-enough"
                // message above shows it as received.
                CompareStatus.Text = $"Basé sur {c.Count} PC équipés d'une carte « {c.Gpu.ToUpperInvariant()} ».";
                ComparePanel.Children.Add(MakeCompareRow("Carte graphique", c.MyGpu, c.AvgGpu, c.MaxGpu, c.GpuPercentile, "GFLOPS"));
                ComparePanel.Children.Add(MakeCompareRow("Processeur (multi-cœurs)", c.MyCpu, c.AvgCpu, c.MaxCpu, c.CpuPercentile, ""));

                // The thresholds match the bar colours in MakeCompareRow: 75 and above is
                // excellent, 45 to 74 is average, and below 45 gets the advice to optimise and run
                // a diagnostic.
                string verdict = c.GpuPercentile >= 75
                    ? "Votre PC fait partie des mieux réglés pour cette carte. Excellent."
                    : c.GpuPercentile >= 45
                        ? "Votre PC est dans la moyenne. Une optimisation peut encore gagner quelques points."
                        : "Votre PC est en dessous de la moyenne pour cette carte : températures, pilotes ou réglages Windows sont à revoir. Lancez « Optimiser mon PC », puis un diagnostic.";
                ComparePanel.Children.Add(new TextBlock
                {
                    Text = verdict, TextWrapping = TextWrapping.Wrap, FontSize = 13,
                    Margin = new Thickness(0, 14, 0, 0), Foreground = (Brush)FindResource("TextBrush")
                });
            }
            catch { CompareStatus.Text = "Comparaison indisponible pour le moment."; }
            finally { CompareBtn.IsEnabled = true; }
        }

        /// <summary>
        /// Builds one comparison block: a title, a line with the user's score against the average
        /// and best scores, a percentile bar and a sentence describing the user's position.
        /// </summary>
        private UIElement MakeCompareRow(string title, double mine, int avg, int max, int percentile, string unit)
        {
            var box = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
            box.Children.Add(new TextBlock
            {
                Text = title, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextBrush")
            });
            // The unit is prefixed with a space only when given, so the unitless CPU line has no
            // trailing space.
            string u = string.IsNullOrEmpty(unit) ? "" : " " + unit;
            box.Children.Add(new TextBlock
            {
                Text = $"Votre score : {mine:N0}{u}   ·   moyenne : {avg:N0}{u}   ·   meilleur : {max:N0}{u}",
                FontSize = 12.5, Margin = new Thickness(0, 4, 0, 6),
                Foreground = (Brush)FindResource("TextMutedBrush")
            });

            // Barre de percentile : fond + remplissage proportionnel (mesuré après layout)
            var track = new Border
            {
                Height = 10, CornerRadius = new CornerRadius(5),
                Background = (Brush)FindResource("SurfaceAltBrush")
            };
            // The fill is colour-coded by percentile with the same 75/45 cut-offs used for the
            // verdict text.
            var fill = new Border
            {
                Height = 10, CornerRadius = new CornerRadius(5), HorizontalAlignment = HorizontalAlignment.Left,
                Background = (Brush)FindResource(percentile >= 75 ? "CyanBrush"
                           : percentile >= 45 ? "AccentGradientHorizontal" : "WarningBrush")
            };
            var grid = new Grid();
            grid.Children.Add(track);
            grid.Children.Add(fill);
            // Width is computed from the grid's actual width, which is known only after layout,
            // hence Loaded plus SizeChanged. A floor of 2 % and a minimum of 6 px keep the bar
            // visible. For example, 400 px at 30 % gives 120 px, 400 px at 0 % gives 8 px, and 200
            // px at 1 % gives 6 px.
            grid.Loaded += (s, e) => fill.Width = Math.Max(6, grid.ActualWidth * Math.Max(2, percentile) / 100.0);
            grid.SizeChanged += (s, e) => fill.Width = Math.Max(6, grid.ActualWidth * Math.Max(2, percentile) / 100.0);
            box.Children.Add(grid);

            // At 50 % and above, the wording says the user is ahead. Below 50 %, it adds that
            // there is still room to improve.
            box.Children.Add(new TextBlock
            {
                Text = percentile >= 50
                    ? $"Vous devancez {percentile} % des PC équipés de cette carte."
                    : $"Vous êtes devant {percentile} % des PC équipés de cette carte — il reste du potentiel.",
                FontSize = 12, Margin = new Thickness(0, 6, 0, 0),
                Foreground = (Brush)FindResource("TextMutedBrush")
            });
            return box;
        }
    }
}
