/*
 * Turns this window into a click-through, non-activating overlay once it has loaded. It places the
 * window in a corner of the work area and shows only the rows enabled in OverlaySettings. A 700 ms
 * dispatcher timer then refreshes the FPS, CPU, RAM and GPU text. GPU readings are taken on every
 * fourth tick and cached in fields, so the GPU row shows the last valid values between polls.
 * ApplyPosition and ApplyRows are public so the settings can be applied again while the overlay is
 * open.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using LansaNex.Services;

namespace LansaNex
{
    public partial class OverlayWindow : Window
    {
        private DispatcherTimer? _timer;
        /// <summary>
        /// Last accepted GPU reading, kept between polls; a positive temperature is what lets the
        /// GPU row show numbers instead of a dash.
        /// </summary>
        private double _gpuTemp;
        private double _gpuUsage;
        /// <summary>
        /// Counts completed Update calls and decides which ticks poll the GPU.
        /// </summary>
        private int _tick;

        // Fenêtre click-through : ne vole pas le focus du jeu.
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Lets mouse input pass through to the windows underneath.
        /// </summary>
        private const int WS_EX_TRANSPARENT = 0x20;
        /// <summary>
        /// Keeps the window out of the taskbar and Alt+Tab.
        /// </summary>
        private const int WS_EX_TOOLWINDOW = 0x80;
        /// <summary>
        /// Clicking or showing the window does not take activation from the foreground app.
        /// </summary>
        private const int WS_EX_NOACTIVATE = 0x08000000;

        public OverlayWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The native handle exists only after the window is loaded, which is why this runs
            // here rather than in the constructor.
            var hwnd = new WindowInteropHelper(this).Handle;
            int style = GetWindowLong(hwnd, GWL_EXSTYLE);
            // OR-ing keeps the extended styles already present and adds the three flags.
            SetWindowLong(hwnd, GWL_EXSTYLE, style | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);

            // Runs after load so ActualWidth and ActualHeight are real; before layout, 150×100 is
            // used instead.
            ApplyPosition();
            ApplyRows();

            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            _timer.Tick += (s, ev) => Update();
            _timer.Start();
            // First refresh right away so values appear without waiting for the first 700 ms tick.
            Update();
        }

        public void ApplyPosition()
        {
            var area = SystemParameters.WorkArea;
            double w = ActualWidth > 0 ? ActualWidth : 150;
            double h = ActualHeight > 0 ? ActualHeight : 100;
            // Corner 1, 2 and 3 are handled explicitly; 0 or any other value falls to top-left.
            // With an 18 px margin, a work area whose right edge is 1920 and a 150 px wide window,
            // corner 1 gives Left = 1920 − 150 − 18 = 1752.
            switch (OverlaySettings.Corner)
            {
                case 1: Left = area.Right - w - 18; Top = area.Top + 18; break;       // haut-droite
                case 2: Left = area.Left + 18; Top = area.Bottom - h - 18; break;     // bas-gauche
                case 3: Left = area.Right - w - 18; Top = area.Bottom - h - 18; break;// bas-droite
                default: Left = area.Left + 18; Top = area.Top + 18; break;           // haut-gauche
            }
        }

        public void ApplyRows()
        {
            if (RowFps != null) RowFps.Visibility = OverlaySettings.ShowFps ? Visibility.Visible : Visibility.Collapsed;
            if (RowCpu != null) RowCpu.Visibility = OverlaySettings.ShowCpu ? Visibility.Visible : Visibility.Collapsed;
            if (RowGpu != null) RowGpu.Visibility = OverlaySettings.ShowGpu ? Visibility.Visible : Visibility.Collapsed;
            if (RowRam != null) RowRam.Visibility = OverlaySettings.ShowRam ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Update()
        {
            try
            {
                if (OverlaySettings.ShowFps)
                {
                    var (fps, _) = FpsMonitorService.GetCurrent();
                    // A value of 0 or less shows a dash. Colours are green at 100+, cyan at 60–99,
                    // amber for 1–59 and grey otherwise, so 75 fps is cyan.
                    FpsValue.Text = fps > 0 ? fps.ToString() : "—";
                    FpsValue.Foreground = new SolidColorBrush(
                        fps >= 100 ? Color.FromRgb(52, 211, 153) :
                        fps >= 60 ? Color.FromRgb(34, 211, 238) :
                        fps > 0 ? Color.FromRgb(251, 191, 36) :
                        Color.FromRgb(154, 143, 184));
                }
                if (OverlaySettings.ShowCpu)
                {
                    double cpu = SystemMonitor.GetCpuUsage();
                    double t = HardwareMonitor.GetCpuTemp();
                    // The temperature is appended only when positive: a reading of 37.6 % with no
                    // temperature shows "38 %".
                    CpuValue.Text = $"{cpu:0} %" + (t > 0 ? $"  {t:0}°" : "");
                }
                if (OverlaySettings.ShowRam)
                {
                    var m = MemoryService.GetStatus();
                    RamValue.Text = $"{m.LoadPercent} %  {m.UsedGB:0.0}/{m.TotalGB:0.0} Go";
                }
                if (OverlaySettings.ShowGpu)
                {
                    // Polls on ticks 0, 4, 8…, about every 2.8 s. A failed poll leaves the
                    // previous values in place.
                    if (_tick % 4 == 0)
                    {
                        var (use, temp, ok) = HardwareMonitor.GetGpuStats();
                        if (ok)            // ne touche jamais sans valeur valide
                        {
                            _gpuUsage = use;
                            _gpuTemp = temp;
                        }
                    }
                    GpuValue.Text = _gpuTemp > 0 ? $"{_gpuUsage:0} %  {_gpuTemp:0}°" : "—";
                }
                // If anything above throws, the remaining rows keep their old text and the tick is
                // not counted.
                _tick++;
            }
            catch { /* l'overlay ne doit jamais planter */ }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops the timer so Update no longer fires on the closed window.
            try { _timer?.Stop(); } catch { }
            base.OnClosed(e);
        }

        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);
    }
}
