/*
 * Builds the disk health screen in code once the scan button is clicked. Disk records are fetched
 * on a background thread and each one becomes a card: model and media-type badge, SMART status, an
 * optional life bar, a label/value table and an error warning. If the system drive is a hard disk,
 * an advice card goes on top; its relief button toggles HddReliefService on and off, and its other
 * two buttons raise NavigateTo with a page key. Colour helpers map status strings, percentages and
 * temperatures to green, amber or red, and negative numeric fields are treated as not reported,
 * shown as a muted dash.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LansaNex.Services;
namespace LansaNex.Views
{
    public partial class DiskHealthView : UserControl, IRefreshable
    {
        /// <summary>
        /// Raised only from the advice card, with "Startup" or "Optimize"; the host decides what
        /// those keys open.
        /// </summary>
        public event Action<string>? NavigateTo;
        public DiskHealthView() { InitializeComponent(); }
        /// <summary>
        /// Required by IRefreshable but does nothing, so the panel keeps whatever the last scan
        /// produced and is empty until the first scan.
        /// </summary>
        public void Refresh() { }

        // ====================================================================
        // Disques dur physiques (SMART)
        // ====================================================================
        private async void Scan_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled until the end of the handler, so a second click cannot
            // start a parallel scan that would clear and refill DiskPanel at the same time.
            ScanBtn.IsEnabled = false;
            StatusText.Text = "Analyse des disques…";
            DiskPanel.Children.Clear();

            // DiskHealthService.Get runs on the thread pool so the window stays responsive; the
            // await resumes on the UI thread, which the following panel updates require.
            var disks = await Task.Run(() => DiskHealthService.Get());

            if (disks.Count == 0)
            {
                StatusText.Text = "Aucun disque détecté (ou informations de santé non disponibles sur ce PC).";
            }
            else
            {
                StatusText.Text = $"✓ {disks.Count} disque(s) analysé(s).";
                foreach (var d in disks)
                    DiskPanel.Children.Add(MakeCard(d));
            }

            // Si Windows tourne sur un disque dur, on propose le pack de soulagement
            var isHdd = await Task.Run(() => MemoryService.IsHddSystem);
            // Index 0 puts the advice card above all disk cards, and it is added even when no disk
            // was detected.
            if (isHdd) DiskPanel.Children.Insert(0, MakeHddAdviceCard());

            ScanBtn.IsEnabled = true;
        }

        /// <summary>
        /// Stacks header, SMART status, life section, detail table and error warning in that order,
        /// then wraps them in a "Card" styled border with a bottom gap between cards.
        /// </summary>
        private Border MakeCard(DiskHealth d)
        {
            var stack = new StackPanel();

            // En-tête : modèle + badge
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("H2"),
                Text = string.IsNullOrWhiteSpace(d.Model) ? "Disque" : d.Model,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            header.Children.Add(Pill(d.MediaType));
            stack.Children.Add(header);

            // État SMART
            var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            statusRow.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("Caption"),
                Text = "État SMART : ",
                VerticalAlignment = VerticalAlignment.Center
            });
            statusRow.Children.Add(new TextBlock
            {
                Text = d.HealthStatus,
                FontWeight = FontWeights.Bold,
                Foreground = HealthBrush(d.HealthStatus),
                VerticalAlignment = VerticalAlignment.Center
            });
            stack.Children.Add(statusRow);

            // % d'usure / vie restante (SSD essentiellement)
            if (d.LifeRemainingPercent >= 0)
            {
                // A negative LifeRemainingPercent means no value, which selects the explanatory
                // text below instead. The wear part is appended only when WearPercent is also
                // known, e.g. life 87 and wear 13 give "Vie restante estimée : 87%  (usure 13%)".
                stack.Children.Add(new TextBlock
                {
                    Style = (Style)FindResource("Caption"),
                    Text = $"Vie restante estimée : {d.LifeRemainingPercent}%" +
                           (d.WearPercent >= 0 ? $"  (usure {d.WearPercent}%)" : ""),
                    Margin = new Thickness(0, 12, 0, 4)
                });
                // The bar fills 0–100 with the same thresholds as the table, e.g. 35 gives an
                // amber bar.
                var bar = new ProgressBar
                {
                    Height = 10,
                    Minimum = 0,
                    Maximum = 100,
                    Value = d.LifeRemainingPercent,
                    Background = (Brush)FindResource("SurfaceAltBrush"),
                    Foreground = LifeBrush(d.LifeRemainingPercent),
                    BorderThickness = new Thickness(0)
                };
                stack.Children.Add(bar);
            }
            else
            {
                // pas de valeur fiable (clé USB, espace de stockage, etc.)
                stack.Children.Add(new TextBlock
                {
                    Style = (Style)FindResource("Caption"),
                    Text = d.IsSsd
                        ? "Ce SSD ne remonte pas d'indice d'usure ; fiez-vous à l'état SMART ci-dessus."
                        : "Les disques durs ne fournissent pas de % d'usure : l'état SMART ci-dessus est l'indicateur clé de leur santé.",
                    Margin = new Thickness(0, 10, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            // Tableau des métriques détaillées
            stack.Children.Add(MakeTable(d));

            // Either counter can be negative (unknown) while the other is positive, so Math.Max
            // clamps the displayed values, e.g. ReadErrors 3 and WriteErrors -1 show "3 en lecture
            // / 0 en écriture".
            if (d.ReadErrors > 0 || d.WriteErrors > 0)
            {
                stack.Children.Add(new TextBlock
                {
                    Style = (Style)FindResource("Caption"),
                    Margin = new Thickness(0, 8, 0, 0),
                    Foreground = new SolidColorBrush(Color.FromRgb(251, 113, 133)),
                    Text = $"⚠ Erreurs détectées : {Math.Max(0, d.ReadErrors)} en lecture / {Math.Max(0, d.WriteErrors)} en écriture — pensez à sauvegarder vos données."
                });
            }

            return new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 12), Child = stack };
        }

        /// <summary>Bascule le soulagement HDD : l'applique s'il n'est pas actif, sinon rétablit les réglages d'origine.
        /// Met à jour le libellé du bouton et le statut.</summary>
        private async Task ToggleHddReliefAsync(Button btn, TextBlock status)
        {
            btn.IsEnabled = false;
            try
            {
                // The direction is decided from the service's current state, not from the button
                // label, so the button acts correctly even if its label is out of date.
                bool applied = await Task.Run(() => HddReliefService.IsApplied);
                if (!applied)
                {
                    status.Text = "Application en cours…";
                    await Task.Run(HddReliefService.Apply);
                    btn.Content = "Rétablir les réglages d'origine";
                    status.Text = "✓ Fait : préchargement, indexation, télémétrie (service + tâche), partage P2P des mises à jour coupés, écritures NTFS réduites. Redémarrez le PC pour l'effet complet — le disque devrait nettement se calmer.";
                    // The history entry is fire-and-forget: the task is discarded, so the status
                    // text is shown without waiting for the log call to finish.
                    _ = Services.CloudService.LogHistoryAsync("disk", "Soulagement HDD appliqué", "SysMain, WSearch, DiagTrack, Compat Appraiser, LastAccess NTFS, Delivery Optimization");
                }
                else
                {
                    status.Text = "Rétablissement…";
                    await Task.Run(HddReliefService.Undo);
                    btn.Content = "Soulager ce disque maintenant";
                    status.Text = "✓ Réglages d'origine rétablis.";
                    _ = Services.CloudService.LogHistoryAsync("disk", "Soulagement HDD annulé", "Réglages rétablis");
                }
            }
            finally
            {
                // In finally so the button comes back even when IsApplied, Apply or Undo throws.
                btn.IsEnabled = true;
            }
        }

        /// <summary>Carte NeonButton : soulager le disque dur — à côté avec les deux autres boutons d'allègement (démarrage / profil) et le statut dynamique.</summary>
        private Border MakeHddAdviceCard()
        {
            // The card text is fixed; only the relief button label and the status line change
            // later, through ToggleHddReliefAsync and the startup check below.
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Style = (Style)FindResource("H2"), Text = "Votre Windows tourne sur un disque dur (HDD)" });
            stack.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("Caption"),
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Text = "Même « Sain » et sans aucune erreur, un disque dur mécanique est ~100× plus lent qu'un SSD sur les petites lectures : Windows 10/11 le sature à 100 % en permanence — c'est structurel, pas une panne. Le vrai remède : installer Windows sur un SSD (dès ~35 € en 480 Go SATA), le PC est transformé ; ce disque dur devient alors un parfait disque de stockage.\n\nEn attendant, le bouton ci-dessous applique le pack de soulagement complet : préchargement SysMain (Superfetch), indexation de la recherche, télémétrie (service DiagTrack + tâche d'inventaire CompatTelRunner), partage P2P des mises à jour Windows, et écritures NTFS inutiles (date de dernier accès). Réversible à tout moment. Seul effet visible : la recherche du menu Démarrer devient un peu plus lente."
            });

            var row = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            // Each button is appended to the wrap row as it is created, so call order is display
            // order: relief, startup, profile.
            Button NeonBtn(string label)
            {
                var b = new Button { Style = (Style)FindResource("NeonButton"), Content = label, Margin = new Thickness(0, 0, 10, 8) };
                row.Children.Add(b);
                return b;
            }
            var bRelief = NeonBtn("Soulager ce disque maintenant");
            var bStartup = NeonBtn("Alléger le démarrage");
            // These two buttons only request navigation; this view does nothing else for them.
            bStartup.Click += (s, e) => NavigateTo?.Invoke("Startup");
            var bProfile = NeonBtn("Profil « Bureautique / PC ancien »");
            bProfile.Click += (s, e) => NavigateTo?.Invoke("Optimize");
            stack.Children.Add(row);

            var status = new TextBlock { Style = (Style)FindResource("Caption"), Margin = new Thickness(0, 2, 0, 0), Text = "", TextWrapping = TextWrapping.Wrap };
            stack.Children.Add(status);

            // The button and status line are captured, so each advice card toggles and reports
            // through its own controls.
            bRelief.Click += async (s, e) => await ToggleHddReliefAsync(bRelief, status);
            // Checks on a background thread whether relief is already active so the card opens
            // with the right label. ContinueWith runs off the UI thread, hence Dispatcher.Invoke
            // to touch the controls.
            _ = Task.Run(() => HddReliefService.IsApplied).ContinueWith(t =>
            {
                try
                {
                    // t.Result rethrows any failure of IsApplied; the empty catch then leaves the
                    // default "Soulager" label and an empty status.
                    if (t.Result)
                        Dispatcher.Invoke(() =>
                        {
                            bRelief.Content = "Rétablir les réglages d'origine";
                            status.Text = "✓ Soulagement HDD déjà appliqué sur ce PC.";
                        });
                }
                catch { }
            });

            return new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 12), Child = stack };
        }

        /// <summary>Tableau étiquette/valeur épuré (plein-largeur, lignes alternées).</summary>
        private FrameworkElement MakeTable(DiskHealth d)
        {
            // A fixed 230-pixel label column and a value column taking the remaining width.
            var g = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var muted = (Brush)FindResource("TextMutedBrush");
            int r = 0;

            var okBrush = new SolidColorBrush(Color.FromRgb(52, 211, 153));
            var warnBrush = new SolidColorBrush(Color.FromRgb(251, 191, 36));
            var badBrush = new SolidColorBrush(Color.FromRgb(251, 113, 133));

            // Each call adds an auto-height row at index r. On even rows a rounded background
            // border spanning both columns is added before the two texts, so it draws behind them.
            // A null brush keeps the default text colour.
            void Row(string label, string value, Brush? valueBrush = null)
            {
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                if (r % 2 == 0)
                {
                    var bg = new Border
                    {
                        Background = (Brush)FindResource("SurfaceAltBrush"),
                        CornerRadius = new CornerRadius(6)
                    };
                    Grid.SetRow(bg, r); Grid.SetColumnSpan(bg, 2);
                    g.Children.Add(bg);
                }
                var lbl = new TextBlock { Text = label, Foreground = muted, FontSize = 12.5, Margin = new Thickness(10, 7, 10, 7), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetRow(lbl, r); Grid.SetColumn(lbl, 0);
                var val = new TextBlock { Text = value, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(10, 7, 10, 7), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
                if (valueBrush != null) val.Foreground = valueBrush;
                Grid.SetRow(val, r); Grid.SetColumn(val, 1);
                g.Children.Add(lbl);
                g.Children.Add(val);
                r++;
            }

            Row("Type", d.MediaType);
            // Capacity is listed only when positive, rounded to whole units, e.g. 476.9 gives "477
            // Go".
            if (d.SizeGb > 0) Row("Capacité", $"{d.SizeGb:0} Go");
            Row("État SMART", d.HealthStatus, HealthBrush(d.HealthStatus));
            Row("Vie restante estimée", d.LifeRemainingPercent >= 0 ? $"{d.LifeRemainingPercent} %"
                                          : (d.IsSsd ? "— (non fournie par ce SSD)" : "— (les disques durs n'en fournissent pas)"),
                d.LifeRemainingPercent >= 0 ? LifeBrush(d.LifeRemainingPercent) : muted);
            if (d.WearPercent >= 0) Row("Usure", $"{d.WearPercent} %");
            // The colour has three bands: 60 and up is red, from 50 up to under 60 amber, lower
            // green, and negative muted. For example, 55 °C shows amber.
            Row("Température",
                d.TemperatureC >= 0 ? $"{d.TemperatureC} °C" : "—",
                d.TemperatureC < 0 ? muted : d.TemperatureC >= 60 ? badBrush : d.TemperatureC >= 50 ? warnBrush : okBrush);
            // Known hours use the default text colour; unknown hours are muted, matching FmtHours'
            // placeholder text.
            Row("Heures de fonctionnement", FmtHours(d.PowerOnHours), d.PowerOnHours >= 0 ? null : muted);
            // N0 adds thousands separators from the current culture; zero errors are green and any
            // positive count red.
            Row("Erreurs de lecture",
                d.ReadErrors >= 0 ? d.ReadErrors.ToString("N0") : "—",
                d.ReadErrors < 0 ? muted : d.ReadErrors == 0 ? okBrush : badBrush);
            Row("Erreurs d'écriture",
                d.WriteErrors >= 0 ? d.WriteErrors.ToString("N0") : "—",
                d.WriteErrors < 0 ? muted : d.WriteErrors == 0 ? okBrush : badBrush);

            return g;
        }

        /// <summary>Heures d'allumage formatées : « 1 234 h » puis, si ≥ 24 h, « ≈ 4,2 ans / 230 jours ».</summary>
        private static string FmtHours(long h)
        {
            // Under 24 hours only the hour count is shown. For example, 5 520 h is 230 days,
            // giving "(≈ 230 jours)". 36 792 h is 1 533 days, giving "(≈ 4.2 ans)", written with
            // the current culture's decimal separator. The plural "s" starts at 730 days, so 1.5
            // years still reads "an".
            if (h < 0) return "— (non fourni par ce disque)";
            string s = h.ToString("N0") + " h";
            if (h >= 24)
            {
                double days = h / 24.0;
                s += days >= 365 ? $"  (≈ {days / 365.0:0.0} an{(days >= 730 ? "s" : "")})" : $"  (≈ {days:0} jours)";
            }
            return s;
        }

        /// <summary>
        /// A rounded grey chip with cyan text, placed beside the model name in the card header.
        /// </summary>
        private Border Pill(string text) => new Border
        {
            CornerRadius = new CornerRadius(7),
            Background = (Brush)FindResource("SurfaceAltBrush"),
            Padding = new Thickness(9, 3, 9, 3),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("CyanBrush") }
        };

        /// <summary>
        /// Only the exact strings "Sain", "Attention" and "Critique" get green, amber and red; any
        /// other status, including other spellings or casing, falls back to a neutral grey-violet.
        /// </summary>
        private static Brush HealthBrush(string s) => new SolidColorBrush(
            s == "Sain"       ? Color.FromRgb(52, 211, 153)
            : s == "Attention"? Color.FromRgb(251, 191, 36)
            : s == "Critique" ? Color.FromRgb(251, 113, 133)
            :                   Color.FromRgb(154, 143, 184));

        /// <summary>
        /// The comparisons are strict, so 50 is amber and 20 is red; above 50 is green, 21–50
        /// amber, 20 and below red.
        /// </summary>
        private static Brush LifeBrush(int pct) => new SolidColorBrush(
            pct > 50 ? Color.FromRgb(52, 211, 153)
            : pct > 20 ? Color.FromRgb(251, 191, 36)
            : Color.FromRgb(251, 113, 133));
    }
}
