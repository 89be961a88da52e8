/*
 * A WPF user control that shows live RAM usage and edits the automatic-cleaning settings kept as
 * static state in MemoryAutoService. On Loaded it copies those settings into the controls,
 * subscribes to the service's Cleaned event and starts a one-second timer that refreshes the
 * gauge; Unloaded stops the timer and unsubscribes. The manual clean button runs
 * MemoryService.Clean on a worker thread with the checked options, then re-arms the service. Every
 * settings control writes the full set of values back through PushSettings, which saves them.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LansaNex.Services;

namespace LansaNex.Views
{
    public partial class MemoryView : UserControl
    {
        private DispatcherTimer? _timer;
        private bool _cleaning;
        /// <summary>
        /// Starts true so change events raised while InitializeComponent builds the controls are
        /// ignored by PushSettings.
        /// </summary>
        private bool _loading = true;

        public MemoryView()
        {
            InitializeComponent();
            Loaded += (s, e) => OnLoaded();
            Unloaded += (s, e) => OnUnloaded();
        }

        private void OnLoaded()
        {
            // Raised around the assignments below so their change handlers do not write
            // half-loaded values back and save them.
            _loading = true;
            OptWorking.IsChecked = MemoryAutoService.OptWorking;
            OptCache.IsChecked = MemoryAutoService.OptCache;
            OptStandby.IsChecked = MemoryAutoService.OptStandby;
            AutoToggle.IsChecked = MemoryAutoService.ThresholdEnabled;
            ThresholdSlider.Value = MemoryAutoService.ThresholdPercent;
            ThresholdLabel.Text = $"Seuil : {MemoryAutoService.ThresholdPercent}%";
            PeriodicToggle.IsChecked = MemoryAutoService.PeriodicEnabled;
            IntervalSlider.Value = MemoryAutoService.PeriodicMinutes;
            IntervalLabel.Text = $"Toutes les {MemoryAutoService.PeriodicMinutes} min";
            _loading = false;

            // S'abonner une seule fois
            MemoryAutoService.Cleaned -= OnAutoCleaned;
            // Removing first keeps a single subscription when Loaded fires again after an
            // Unloaded.
            MemoryAutoService.Cleaned += OnAutoCleaned;

            // The timer is built once and only restarted on later loads, so Tick never gets a
            // second handler.
            if (_timer == null)
            {
                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _timer.Tick += (s, e) => UpdateGauge();
            }
            _timer.Start();
            UpdateGauge();
        }

        private void OnUnloaded()
        {
            _timer?.Stop();
            // Unsubscribing from the static event stops it from holding a reference to this view
            // after unload.
            MemoryAutoService.Cleaned -= OnAutoCleaned;
        }

        private void UpdateGauge()
        {
            var m = MemoryService.GetStatus();
            RamBar.Value = m.LoadPercent;
            PercentText.Text = m.LoadPercent + "%";
            UsedText.Text = $"{m.UsedGB:0.0} Go";
            TotalText.Text = $"sur {m.TotalGB:0.0} Go";
        }

        private void OnAutoCleaned(long freed, string trigger)
        {
            // A freed value of zero or less, for example 0, gives the message without a figure.
            ResultText.Text = freed > 0
                ? $"✓ Nettoyage {trigger} : {freed} Mo de RAM libérés."
                : $"✓ Nettoyage {trigger} effectué.";
            UpdateGauge();
        }

        private async Task DoClean()
        {
            // Every step up to the await runs on the UI thread, so this check and set cannot race
            // with a second click.
            if (_cleaning) return;
            _cleaning = true;
            CleanBtn.IsEnabled = false;
            ResultText.Text = "Nettoyage en cours…";

            bool w = OptWorking.IsChecked == true;
            bool c = OptCache.IsChecked == true;
            bool s = OptStandby.IsChecked == true;

            // Clean runs off the UI thread so the gauge timer keeps ticking during a long clean.
            long freed = await Task.Run(() => MemoryService.Clean(w, c, s, true));

            ResultText.Text = freed > 0
                ? $"✓ {freed} Mo de RAM libérés."
                : "✓ Mémoire optimisée.";

            // Historique (fire-and-forget)
            _ = CloudService.LogHistoryAsync("ram", "Nettoyage RAM",
                freed > 0 ? $"{freed} Mo libérés" : "Mémoire optimisée", freed);

            CleanBtn.IsEnabled = true;
            _cleaning = false;
            // ArmNow is called after a manual clean, while the view is still open.
            MemoryAutoService.ArmNow();
            UpdateGauge();
        }

        private void Clean_Click(object sender, RoutedEventArgs e)
        {
            _ = DoClean();
        }

        private void PushSettings()
        {
            // Each handler sends every control's value, not only the one that changed, so a single
            // save holds a consistent set.
            if (_loading) return;
            MemoryAutoService.OptWorking = OptWorking.IsChecked == true;
            MemoryAutoService.OptCache = OptCache.IsChecked == true;
            MemoryAutoService.OptStandby = OptStandby.IsChecked == true;
            MemoryAutoService.ThresholdEnabled = AutoToggle.IsChecked == true;
            MemoryAutoService.ThresholdPercent = (int)ThresholdSlider.Value;
            MemoryAutoService.PeriodicEnabled = PeriodicToggle.IsChecked == true;
            MemoryAutoService.PeriodicMinutes = (int)IntervalSlider.Value;
            MemoryAutoService.Save();
        }

        private void Settings_Changed(object sender, RoutedEventArgs e) => PushSettings();

        private void Periodic_Toggled(object sender, RoutedEventArgs e)
        {
            MemoryAutoService.ArmNow();
            PushSettings();
        }

        private void Threshold_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The label can still be null if the slider raises this event before the label field
            // is assigned.
            if (ThresholdLabel != null)
                ThresholdLabel.Text = $"Seuil : {(int)e.NewValue}%";
            PushSettings();
        }

        private void Interval_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (IntervalLabel != null)
                IntervalLabel.Text = $"Toutes les {(int)e.NewValue} min";
            // ArmNow is not gated by _loading, so it also runs when the value is set during load.
            MemoryAutoService.ArmNow();
            PushSettings();
        }
    }
}
