/*
 * Fills the dashboard's static system-information cards once, when the view loads. While the view
 * is loaded, a timer refreshes the live RAM, CPU, disk, network and uptime readouts every 1.5
 * seconds. Each tick also pushes the CPU and RAM values into bounded queues, and those queues are
 * redrawn as line and filled-area charts. A separate handler runs the full optimization on a
 * background task, gated by the session's plan level, and reports its progress into a progress bar
 * and a status text.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LansaNex.Services;

namespace LansaNex.Views
{
    /// <summary>Tableau de bord : infos système + monitoring temps réel + optimisation complète.</summary>
    public partial class DashboardView : UserControl
    {
        private DispatcherTimer? _timer;
        /// <summary>
        /// At one sample every 1.5 s, 60 points hold about 90 seconds of history.
        /// </summary>
        private const int MaxPoints = 60;
        private readonly Queue<double> _cpuHist = new();
        private readonly Queue<double> _ramHist = new();

        public DashboardView()
        {
            InitializeComponent();
            Loaded += (_, _) => OnLoaded();
            // The timer is stopped when the view is unloaded and started again by OnLoaded, so
            // ticks happen only while the view is shown.
            Unloaded += (_, _) => _timer?.Stop();
        }

        private void OnLoaded()
        {
            // If any lookup throws, the remaining cards keep whatever text they had before.
            try
            {
                var spec = SystemInfoService.Get();
                CpuText.Text = spec.CpuName;
                CpuSub.Text = $"{spec.Cores} cœurs • {spec.Threads} threads";
                GpuText.Text = spec.GpuName;
                RamCardText.Text = $"{spec.RamGb:0.#} Go";
                OsText.Text = spec.OsName;
                PlanText.Text = PowerService.GetActivePlanName();
            }
            catch { }

            // Amorce les compteurs temps-réel pour une première valeur non nulle.
            SystemMonitor.GetCpuUsage();
            SystemMonitor.GetNetworkSpeed();

            // The timer is created only once, so reloading the view does not attach a second Tick
            // handler.
            if (_timer == null)
            {
                _timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1.5) };
                _timer.Tick += (_, _) => UpdateLive();
            }
            _timer.Start();
            UpdateLive();
        }

        private void UpdateLive()
        {
            // RAM
            var mem = MemoryService.GetStatus();
            RamMiniBar.Value = mem.LoadPercent;
            RamMiniText.Text = $"{mem.LoadPercent}%  •  {mem.UsedGB:0.0} / {mem.TotalGB:0.0} Go utilisés";

            // CPU
            double cpu = SystemMonitor.GetCpuUsage();
            CpuBar.Value = cpu;
            CpuLoadText.Text = $"{cpu:0} %";

            // Disque
            var (free, total, pct) = SystemMonitor.GetDisk("C:\\");
            DiskBar.Value = pct;
            DiskText.Text = $"{free:0} Go libres / {total:0} Go";

            // Réseau
            var (down, up) = SystemMonitor.GetNetworkSpeed();
            NetText.Text = $"↓ {down:0.0}  ↑ {up:0.0} Mbps";

            // Uptime
            var uptime = SystemMonitor.GetUptime();
            // The day part is shown only when it is non-zero: 1 day, 3 hours and 5 minutes gives
            // "1j 3h 5m".
            UptimeText.Text = uptime.Days > 0 ? $"{uptime.Days}j {uptime.Hours}h {uptime.Minutes}m" : $"{uptime.Hours}h {uptime.Minutes}m";

            // Graphique CPU + RAM
            Push(_cpuHist, cpu);
            Push(_ramHist, mem.LoadPercent);
            CpuLegend.Text = $"CPU {cpu:0}%";
            RamLegend.Text = $"RAM {mem.LoadPercent}%";
            DrawChart();
        }

        private static void Push(Queue<double> q, double v)
        {
            q.Enqueue(v);
            while (q.Count > MaxPoints) q.Dequeue();
        }

        private void DrawChart()
        {
            double w = ChartCanvas.ActualWidth, h = ChartCanvas.ActualHeight;
            // Before layout the canvas has no size, so drawing is skipped, and the queues still
            // keep their samples.
            if (w <= 0 || h <= 0) return;
            var cpuPts = BuildPoints(_cpuHist, w, h);
            var ramPts = BuildPoints(_ramHist, w, h);
            CpuLine.Points = cpuPts; RamLine.Points = ramPts;
            CpuArea.Points = ToArea(cpuPts, h); RamArea.Points = ToArea(ramPts, h);
        }

        private static PointCollection ToArea(PointCollection line, double h)
        {
            var pc = new PointCollection();
            // A single point cannot enclose an area, and an empty collection clears the fill.
            if (line.Count < 2) return pc;
            foreach (var pt in line) pc.Add(pt);
            // Two points at the bottom of the canvas close the polygon under the line.
            pc.Add(new Point(line[line.Count - 1].X, h));
            pc.Add(new Point(line[0].X, h));
            return pc;
        }

        private static PointCollection BuildPoints(Queue<double> q, double w, double h)
        {
            var pc = new PointCollection();
            int n = q.Count;
            if (n < 2) return pc;
            // The step is based on MaxPoints, not the current count, so the newest sample always
            // sits on the right edge and a short history fills only the right-hand side. With w =
            // 590, stepX is 10, and three samples land at x = 570, 580 and 590.
            double stepX = w / (MaxPoints - 1);
            int i = 0;
            foreach (var v in q)
            {
                double x = w - (n - 1 - i) * stepX;
                // The value is a percentage mapped upward from the bottom edge: 25 % on a
                // 200-pixel canvas gives y = 150.
                double y = h - (v / 100.0) * h;
                pc.Add(new Point(x, y));
                i++;
            }
            return pc;
        }

        private async void StreamMode_Click(object sender, RoutedEventArgs e)
        {
            if (!Session.IsPro)
            {
                StreamStatus.Text = "🔒 L'optimisation complète est réservée au plan Pro (onglet « Compte »).";
                return;
            }

            bool wantedAggressive = AggressiveToggle.IsChecked == true;
            // The aggressive profile is used only when the toggle is checked and the session is
            // Premium, otherwise the standard mode runs.
            bool aggressive = wantedAggressive && Session.IsPremium;
            if (wantedAggressive && !aggressive)
            {
                // Profil agressif verrouillé : on retombe sur le mode standard.
                AggressiveToggle.IsChecked = false;
            }
            StreamBtn.IsEnabled = false;
            AggressiveToggle.IsEnabled = false;
            StreamProgress.Visibility = System.Windows.Visibility.Visible;
            StreamProgress.Value = 0;
            StreamLog.Text = "";

            // Progress is created on the UI thread, so its callback runs there and can update the
            // controls while RunAllAsync reports.
            var progress = new Progress<OptimizeProgress>(p =>
            {
                StreamProgress.Value = p.Percent;
                StreamStatus.Text = p.Step;
            });

            string log = await OptimizerService.RunAllAsync(aggressive, progress);

            PlanText.Text = PowerService.GetActivePlanName();
            // The final message tells apart runs where the aggressive mode was requested but
            // refused.
            StreamStatus.Text = wantedAggressive && !aggressive
                ? "✓ Optimisation standard terminée (le mode agressif est réservé au plan Premium)."
                : "✓ Optimisation complète terminée — un redémarrage finalise certains réglages.";
            StreamLog.Text = log;
            StreamBtn.IsEnabled = true;
            AggressiveToggle.IsEnabled = true;
        }
    }
}
