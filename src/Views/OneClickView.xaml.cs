/*
 * Runs one of four optimization presets from a button, shows what changed and keeps the figures
 * for a share card. Each button handler calls Run with a preset and a flag saying whether it needs
 * Pro. Run checks Session.IsPro, locks the buttons, takes a memory snapshot, awaits
 * QuickOptimize.ApplyAsync and takes a second snapshot. It then stores the freed megabytes, preset
 * label, change count and load percentages in fields. Share_Click reads those fields later, so the
 * card always describes the most recent run.
 */
using System.Windows;
using System.Windows.Controls;
using LansaNex.Services;

namespace LansaNex.Views
{
    public partial class OneClickView : UserControl, IRefreshable
    {
        /// <summary>
        /// Megabytes of available memory gained by the last run, or 0 when available memory did not
        /// grow.
        /// </summary>
        private long _lastFreedMb;
        private int _lastCount;
        public OneClickView() { InitializeComponent(); }
        public void Refresh() { }

        private void Equilibre_Click(object s, RoutedEventArgs e) => Run(QuickOptimize.Preset.Equilibre, false);
        private void Bureautique_Click(object s, RoutedEventArgs e) => Run(QuickOptimize.Preset.Bureautique, false);
        /// <summary>
        /// Competitif and MaxFps pass true, so Run refuses them without Pro, while Equilibre and
        /// Bureautique run for everyone.
        /// </summary>
        private void Competitif_Click(object s, RoutedEventArgs e) => Run(QuickOptimize.Preset.Competitif, true);
        private void MaxFps_Click(object s, RoutedEventArgs e) => Run(QuickOptimize.Preset.MaxFps, true);

        private int _lastRamPctBefore;
        private int _lastRamPctAfter;

        // Presets avancés réservés Pro (le gratuit donne un bon résultat)
        private async void Run(QuickOptimize.Preset preset, bool needPro)
        {
            // A locked preset only gets a message: no buttons are touched and nothing is applied.
            if (needPro && !Session.IsPro)
            {
                StatusText.Text = "🔒 Le profil « " + QuickOptimize.Label(preset) + " » est réservé au plan Pro (onglet Compte). Le profil Équilibré reste gratuit.";
                return;
            }
            SetButtons(false);
            StatusText.Text = "Optimisation en cours…";
            ResultBox.Visibility = Visibility.Collapsed;
            ResultPanel.Children.Clear();
            ShareBtn.Visibility = Visibility.Collapsed;

            // Memory is read right before and right after the apply, so the difference covers only
            // what this run changed.
            var before = MemoryService.GetStatus();
            var result = await QuickOptimize.ApplyAsync(preset, true);
            var after = MemoryService.GetStatus();

            // Données "résultat montré" pour la carte de partage
            long delta = (long)(after.AvailBytes - before.AvailBytes);
            // The delta is in bytes. For example, 314572800 more bytes available gives 314572800 /
            // 1048576 = 300 Mo, while a drop in available memory is stored as 0 instead of a
            // negative figure.
            _lastFreedMb = delta > 0 ? delta / (1024 * 1024) : 0;
            _lastPreset = QuickOptimize.Label(preset);
            _lastCount = result.Applied.Count;
            // Load percentages are cast to int, so 57.9 is stored as 57.
            _lastRamPctBefore = (int)before.LoadPercent;
            _lastRamPctAfter = (int)after.LoadPercent;

            foreach (var a in result.Applied)
                ResultPanel.Children.Add(MakeLine("✓ " + a));
            ResultBox.Visibility = result.Applied.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            StatusText.Text = "✓ Profil « " + QuickOptimize.Label(preset) + " » appliqué — " + result.Summary
                + "  Vous pouvez tout annuler dans l'onglet Journal.";
            ShareBtn.Visibility = result.Applied.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            SetButtons(true);
        }

        /// <summary>
        /// Label of the last applied preset, used in the share card subline; empty until a run
        /// finishes.
        /// </summary>
        private string _lastPreset = "";

        private void Share_Click(object sender, RoutedEventArgs e)
        {
            // on montre le résultat (mémoire libérée au clic) + nb d'optimisations
            var sigValue = _lastFreedMb > 0 ? _lastFreedMb + " Mo" : "—";
            // With 300 Mo freed and load going from 72 to 58 it shows "300 Mo" and "(72 % → 58 %
            // d'utilisation)"; with nothing freed it shows "—" and leaves the percentages out.
            var sigLabel = _lastFreedMb > 0
                ? $"de mémoire libérée  ({_lastRamPctBefore} % → {_lastRamPctAfter} % d'utilisation)"
                : "de mémoire libérée";
            // Owning the dialog by the host window ties it to that window, and ShowDialog blocks
            // here until it closes.
            var dlg = new ShareCardWindow(
                headline: "Mon PC vient d'être optimisé",
                subline: "Profil « " + _lastPreset + " » appliqué avec LansaNex",
                bigValue: sigValue,
                bigLabel: sigLabel,
                smallValue: _lastCount.ToString(),
                smallLabel: "optimisations appliquées",
                actionTitle: "1 clic", actionHint: "et c'est réglé"
            ) { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();
        }

        /// <summary>
        /// All four preset buttons are switched together, so no preset can be clicked while another
        /// is running.
        /// </summary>
        private void SetButtons(bool on)
        {
            EquiBtn.IsEnabled = BureauBtn.IsEnabled = CompBtn.IsEnabled = MaxBtn.IsEnabled = on;
        }

        private TextBlock MakeLine(string t) => new TextBlock
        {
            Text = t,
            FontSize = 12.5,
            Margin = new Thickness(0, 2, 0, 2),
            Foreground = (System.Windows.Media.Brush)FindResource("TextMutedBrush"),
            TextWrapping = TextWrapping.Wrap
        };
    }
}
