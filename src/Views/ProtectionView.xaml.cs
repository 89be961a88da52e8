/*
 * Shows the Microsoft Defender protection state and lets the user act on it: update signatures,
 * run quick, full or folder scans, run the Valvovel scan of sensitive areas, manage folder
 * exclusions, list recorded threats, and turn a daily quick scan on or off. DefenderService does
 * the Defender work. ValvovelScanService does the sensitive-area scan. CloudService records
 * history entries. The view only turns the results into rows it builds in code with Card, Caption
 * and Pill. _refreshing guards Refresh, and _busy guards scans. _scanCts, _scanTimer and
 * _scanStart hold the state of the scan in progress.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LansaNex.Services;
using Microsoft.Win32;

namespace LansaNex.Views;

public partial class ProtectionView : UserControl, IRefreshable
{
    /// <summary>
    /// _busy covers the whole of a RunScan, from the check to the final LoadThreats. _refreshing
    /// covers the whole of a RefreshAsync.
    /// </summary>
    private bool _busy, _refreshing;
    /// <summary>
    /// RunScan creates a new source for each scan, and CancelScan_Click cancels whichever source is
    /// current.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    private DispatcherTimer? _scanTimer;
    /// <summary>
    /// Set when a scan starts. The timer ticks read it, and so does the final duration text.
    /// </summary>
    private DateTime _scanStart;

    public ProtectionView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A call made while a refresh is still running is dropped. The task is discarded, so Refresh
    /// returns at once.
    /// </summary>
    public void Refresh()
    {
        if (_refreshing) return;
        _ = RefreshAsync();
    }

    /// <summary>
    /// The four loads run one after another, in this order. The finally block clears the flag even
    /// when a load throws, so later Refresh calls are not blocked for good.
    /// </summary>
    private async Task RefreshAsync()
    {
        _refreshing = true;
        try
        {
            await LoadStatus();
            await LoadExclusions();
            await LoadThreats();
            await LoadSchedule();
        }
        finally { _refreshing = false; }
    }

    // ---------------- Statut ----------------

    private async void RefreshStatus_Click(object sender, RoutedEventArgs e) => await LoadStatus();

    /// <summary>
    /// The cached status, when there is one, is drawn first so the panel is not blank while the
    /// fresh query runs. Without a cache a neutral placeholder pill is shown. Either way the fresh
    /// result is then drawn over it.
    /// </summary>
    private async Task LoadStatus()
    {
        var cached = DefenderService.LastStatus;
        if (cached != null) RenderStatus(cached);
        else { StatusPanel.Children.Clear(); StatusPanel.Children.Add(Pill("Analyse de l'état…", null)); DefinitionsText.Text = "Définitions : …"; }

        var st = await DefenderService.GetStatusAsync();
        RenderStatus(st);
    }

    /// <summary>
    /// When Defender is unavailable, only one red pill and an explanation are shown, and the method
    /// returns before the definitions line. The firewall pill appears only when its state is known,
    /// and it counts as active if at least one profile is on. The tamper pill appears only when
    /// protection is on; there is no "off" pill for it.
    /// </summary>
    private void RenderStatus(DefenderStatus st)
    {
        StatusPanel.Children.Clear();
        if (!st.Available)
        {
            StatusPanel.Children.Add(Pill("Microsoft Defender indisponible", false));
            DefinitionsText.Text = "Defender n'est pas accessible (un autre antivirus est peut-être installé et prend le relais).";
            return;
        }
        StatusPanel.Children.Add(Pill(st.RealTime ? "Protection temps réel : ON" : "Temps réel : OFF", st.RealTime));
        StatusPanel.Children.Add(Pill(st.Antivirus ? "Antivirus : actif" : "Antivirus : inactif", st.Antivirus));
        if (st.FirewallKnown)
            StatusPanel.Children.Add(Pill(st.FirewallProfilesOn > 0 ? "Pare-feu : actif" : "Pare-feu : inactif", st.FirewallProfilesOn > 0));
        if (st.TamperProtected)
            StatusPanel.Children.Add(Pill("Anti-sabotage : ON", true));

        DefinitionsText.Text = $"Définitions : version {st.SignatureVersion} — mises à jour le {st.SignatureUpdated}.";
    }

    /// <summary>
    /// good == null gives neutral colours (a theme resource fill and a faint white border). true
    /// gives green and false gives red. The fill uses alpha 38 so it stays light, and the border
    /// uses alpha 130 so it stands out more than the fill.
    /// </summary>
    private Border Pill(string text, bool? good)
    {
        Brush bg = good == null ? (Brush)FindResource("SurfaceAltBrush")
                 : good == true ? new SolidColorBrush(Color.FromArgb(38, 34, 197, 94))   // vert léger
                                : new SolidColorBrush(Color.FromArgb(38, 239, 68, 68));  // rouge léger
        Brush border = good == null ? new SolidColorBrush(Color.FromArgb(40, 255, 255, 255))
                     : good == true ? new SolidColorBrush(Color.FromArgb(130, 34, 197, 94))
                                    : new SolidColorBrush(Color.FromArgb(130, 239, 68, 68));
        var b = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 10, 10),
            Background = bg,
            BorderThickness = new Thickness(1),
            BorderBrush = border
        };
        b.Child = new TextBlock
        {
            Text = text,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextBrush")
        };
        return b;
    }

    // ---------------- Définitions ----------------

    private async void UpdateDefs_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the update runs so a second request cannot start. It is
        // re-enabled whatever the result, and the status is then reloaded so a new signature
        // version shows.
        UpdateDefsBtn.IsEnabled = false;
        UpdateDefsStatus.Text = "Mise à jour…";
        bool ok = await DefenderService.UpdateSignaturesAsync();
        UpdateDefsStatus.Text = ok ? "✓ Définitions à jour." : "Échec — droits administrateur requis ?";
        UpdateDefsBtn.IsEnabled = true;
        await LoadStatus();
    }

    // ---------------- Scan ----------------

    private async void QuickScan_Click(object sender, RoutedEventArgs e) => await RunScan("Quick", null, "Analyse rapide");
    private async void FullScan_Click(object sender, RoutedEventArgs e) => await RunScan("Full", null, "Analyse complète");
    private async void FolderScan_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Dossier à analyser" };
        if (dlg.ShowDialog() == true)
            await RunScan("Folder", dlg.FolderName, "Analyse du dossier");
    }

    /// <summary>
    /// This is reached from the three scan buttons and from the per-finding buttons in the Valvovel
    /// list. The scan buttons are disabled, but the finding buttons are not, so _busy is what turns
    /// away a second scan.
    /// </summary>
    private async Task RunScan(string type, string? path, string label)
    {
        // A second scan request is turned away here, even one coming from a Valvovel finding
        // button.
        if (_busy) return;
        _busy = true;
        // Each scan gets a fresh source, so a cancel from an earlier scan cannot affect this one.
        _scanCts = new CancellationTokenSource();
        SetScanButtons(false);
        CancelScanBtn.Visibility = Visibility.Visible;
        ScanProgress.Visibility = Visibility.Visible;
        _scanStart = DateTime.Now;
        StartScanTimer(label);

        // Progress reports are ignored. The elapsed-time text comes from the timer instead.
        var progress = new Progress<string>(_ => { });
        DefenderService.ScanResult result;
        // Any exception becomes a result with Code -1, which lands in the "could not be started"
        // branch below.
        try { result = await DefenderService.RunScanAsync(type, path, progress, _scanCts.Token); }
        catch { result = new DefenderService.ScanResult { Code = -1 }; }

        StopScanTimer();
        ScanProgress.Visibility = Visibility.Collapsed;
        CancelScanBtn.Visibility = Visibility.Collapsed;
        var elapsed = DateTime.Now - _scanStart;
        // Minutes come from TotalMinutes, so the count goes past an hour instead of wrapping. For
        // example, 75 min 5 s gives "75:05".
        string dureeTxt = $"{(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}";

        // Canceled is checked first, so a cancelled scan never reports a code. Code 0 means clean,
        // 2 means threats were handled, and any other value is treated as a scan that did not
        // start.
        if (result.Canceled)
            ScanStatus.Text = "Analyse annulée.";
        else if (result.Code == 0)
            ScanStatus.Text = $"✓ {label} terminée en {dureeTxt} — aucune menace détectée.";
        else if (result.Code == 2)
            ScanStatus.Text = $"⚠ {label} terminée en {dureeTxt} — menace(s) détectée(s) et neutralisée(s). Détail dans « Menaces détectées ».";
        else
            ScanStatus.Text = $"{label} : l'analyse n'a pas pu être lancée (Microsoft Defender indisponible ou remplacé par un autre antivirus ?).";

        // Cancelled scans are not recorded. The history call is not awaited, so the UI does not
        // wait on it.
        if (!result.Canceled)
            CloudService.LogHistoryAsync("scan", "Analyse antivirus — " + label, result.Code == 0 ? "Aucune menace détectée" : result.Code == 2 ? "Menace(s) neutralisée(s)" : "Analyse non lancée");

        // The buttons and _busy are reset before the threat reload, so a slow reload does not
        // block the next scan.
        SetScanButtons(true);
        _busy = false;
        await LoadThreats();
    }

    /// <summary>Affiche « Analyse en cours… 01:23 » pendant le scan (pour rassurer : ça prend du temps, c'est normal).</summary>
    private void StartScanTimer(string label)
    {
        // A new timer is made for each scan and ticks on the UI thread once a second. The first
        // running-time text appears after one second.
        _scanTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _scanTimer.Tick += (_, _) =>
        {
            var d = DateTime.Now - _scanStart;
            ScanStatus.Text = $"{label} en cours…  {(int)d.TotalMinutes:00}:{d.Seconds:00}   (vous pouvez continuer à utiliser votre PC)";
        };
        _scanTimer.Start();
    }

    private void StopScanTimer()
    {
        // The timer is dropped after stopping, so StartScanTimer always begins with a new one.
        try { _scanTimer?.Stop(); } catch { }
        _scanTimer = null;
    }

    private void CancelScan_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling only signals the token. RunScan shows "Analyse annulée" once the service
        // returns with Canceled set.
        try { _scanCts?.Cancel(); } catch { }
        ScanStatus.Text = "Annulation en cours…";
    }

    private void SetScanButtons(bool on)
    {
        // One chained assignment sets all three buttons to the same value.
        QuickScanBtn.IsEnabled = FullScanBtn.IsEnabled = FolderScanBtn.IsEnabled = on;
    }

    // ---------------- Scan Valvovel (zones sensibles) ----------------

    private async void ValvovelScan_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled for the duration of the scan, and old findings are cleared first
        // so stale rows don't stay on screen during it.
        ValvovelScanBtn.IsEnabled = false;
        ValvovelScanStatus.Text = "Analyse en cours…";
        ValvovelFindings.Children.Clear();

        var findings = await ValvovelScanService.ScanAsync();

        ValvovelScanStatus.Text = findings.Count == 0 ? "✓ Rien de suspect." : $"{findings.Count} élément(s) à vérifier.";
        if (findings.Count == 0)
        {
            ValvovelFindings.Children.Add(Caption("Aucun point d'entrée suspect dans les zones analysées (démarrage, dossier Démarrage, fichiers temporaires)."));
        }
        else
        {
            foreach (var f in findings)
                ValvovelFindings.Children.Add(FindingRow(f));
        }
        ValvovelScanBtn.IsEnabled = true;
        // The history entry is not awaited and also passes the number of findings.
        CloudService.LogHistoryAsync("braoxscan", "Analyse Valvovel des zones sensibles", findings.Count == 0 ? "Rien de suspect" : $"{findings.Count} élément(s) à vérifier", findings.Count);
    }

    private Border FindingRow(ScanFinding f)
    {
        // "danger" maps to red and "warn" to amber. Any other severity, including an empty one, is
        // shown in green.
        var color = f.Severity == "danger" ? Color.FromRgb(239, 68, 68)
                  : f.Severity == "warn" ? Color.FromRgb(245, 158, 11)
                                          : Color.FromRgb(0x22, 0xC5, 0x5E);
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = f.Title, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(color), TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(f.Detail))
            panel.Children.Add(new TextBlock { Text = f.Detail, Style = (Style)FindResource("Caption"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });

        // A "scan with Defender" button is added only for findings that carry a path.
        if (!string.IsNullOrEmpty(f.Path))
        {
            var btn = new Button { Style = (Style)FindResource("GhostButton"), Height = 32, Content = "Analyser avec Defender", Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Tag = f.Path };
            btn.Click += async (_, _) =>
            {
                var d = (string)btn.Tag;
                // A directory path is scanned as it is, and a file path is replaced by its parent
                // folder. When GetDirectoryName returns null, as for a drive root, the path is
                // used unchanged. For example, a file under a Temp folder scans that Temp folder.
                var folder = System.IO.Directory.Exists(d) ? d : System.IO.Path.GetDirectoryName(d) is { } dir ? dir : d;
                // This goes through RunScan, so while another scan is running the click does
                // nothing.
                await RunScan("Folder", folder, "Analyse Defender");
            };
            panel.Children.Add(btn);
        }

        return Card(panel);
    }

    // ---------------- Exclusions ----------------

    private async Task LoadExclusions()
    {
        var list = await DefenderService.GetExclusionsAsync();
        // Cleared after the await: a refresh and an add or remove can load at the same time, and
        // clearing before would let both calls add their rows.
        ExclusionList.Children.Clear();
        if (list.Count == 0)
        {
            ExclusionList.Children.Add(Caption("Aucune exclusion. (C'est très bien : n'ajoute un dossier que pour gagner en fluidité sur un jeu précis.)"));
            return;
        }
        foreach (var p in list)
            ExclusionList.Children.Add(ExclusionRow(p));
    }

    /// <summary>
    /// The path sits in a star column and is cut with an ellipsis when too long. The remove button
    /// sits in an auto-sized column on the right.
    /// </summary>
    private Border ExclusionRow(string path)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var tb = new TextBlock { Text = path, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = (Brush)FindResource("TextBrush"), Margin = new Thickness(0, 0, 10, 0) };
        Grid.SetColumn(tb, 0);

        var btn = new Button { Style = (Style)FindResource("GhostButton"), Height = 32, Content = "Retirer", Tag = path };
        // The path is read back from Tag. The list is reloaded whether or not the removal
        // succeeded, and the status tells which.
        btn.Click += async (_, _) =>
        {
            var p = (string)btn.Tag;
            ExclusionStatus.Text = "Retrait…";
            bool ok = await DefenderService.RemoveExclusionAsync(p);
            ExclusionStatus.Text = ok ? "✓ Exclusion retirée." : "⚠ Échec — droits administrateur requis ?";
            await LoadExclusions();
        };
        Grid.SetColumn(btn, 1);

        grid.Children.Add(tb);
        grid.Children.Add(btn);
        return Card(grid, padY: 8);
    }

    /// <summary>
    /// Closing the dialog without a choice changes nothing. After an add attempt the list is
    /// reloaded whatever the outcome.
    /// </summary>
    private async void AddExclusion_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Dossier à exclure (ex. le dossier d'un jeu)" };
        if (dlg.ShowDialog() != true) return;
        ExclusionStatus.Text = "Ajout…";
        bool ok = await DefenderService.AddExclusionAsync(dlg.FolderName);
        ExclusionStatus.Text = ok ? "✓ Dossier exclu." : "Échec — droits administrateur requis ?";
        await LoadExclusions();
    }

    // ---------------- Menaces ----------------

    private async void RefreshThreats_Click(object sender, RoutedEventArgs e) => await LoadThreats();

    private async Task LoadThreats()
    {
        var list = await DefenderService.GetThreatsAsync();
        // Cleared after the await, so two overlapping loads (a double click, or a scan ending
        // during a refresh) do not both add their rows.
        ThreatList.Children.Clear();
        if (list.Count == 0)
        {
            ThreatList.Children.Add(Caption("✓ Aucune menace enregistrée sur cet ordinateur."));
            return;
        }
        foreach (var t in list)
            ThreatList.Children.Add(ThreatRow(t));
    }

    /// <summary>
    /// Threat names are always shown in red. The caption joins the time and the files with a bullet
    /// only when files is non-empty, and the caption is added only when that text isn't empty after
    /// trimming.
    /// </summary>
    private Border ThreatRow(ThreatItem t)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = t.Name, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68)), TextWrapping = TextWrapping.Wrap });
        var meta = (t.Time + (string.IsNullOrEmpty(t.Files) ? "" : "  •  " + t.Files)).Trim();
        if (meta.Length > 0)
            panel.Children.Add(new TextBlock { Text = meta, Style = (Style)FindResource("Caption"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
        return Card(panel, padY: 10);
    }

    // ---------------- Analyse planifiée ----------------

    private async Task LoadSchedule()
    {
        // The disable button is only visible while a scheduled scan exists.
        bool on = await DefenderService.IsScheduledAsync();
        DisableScheduleBtn.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        ScheduleStatus.Text = on ? "✓ Analyse rapide quotidienne active." : "Aucune analyse planifiée.";
    }

    private async void EnableSchedule_Click(object sender, RoutedEventArgs e)
    {
        var t = (ScheduleTime.Text ?? "").Trim();
        // The hour runs from 0 to 23 with an optional leading zero, and the minutes must be two
        // digits from 00 to 59. "3:00" and "23:59" pass, while "24:00" and "3:5" fail.
        if (!Regex.IsMatch(t, @"^([01]?\d|2[0-3]):[0-5]\d$"))
        {
            ScheduleStatus.Text = "⚠ Heure invalide (format 24 h, ex. 03:00).";
            return;
        }
        ScheduleStatus.Text = "Programmation…";
        bool ok = await DefenderService.EnableScheduleAsync(t);
        ScheduleStatus.Text = ok ? $"✓ Analyse rapide quotidienne programmée à {t}." : "Échec — droits administrateur requis ?";
        // After a success the reload decides whether the Disable button is visible, and its
        // generic "active" message replaces the success text. A failure changed nothing, so it
        // is not reloaded and its message stays.
        if (ok) await LoadSchedule();
    }

    private async void DisableSchedule_Click(object sender, RoutedEventArgs e)
    {
        // The result of the call is not checked. The reload that follows replaces this message
        // with the schedule's actual state, so a failed disable shows up as "still active".
        await DefenderService.DisableScheduleAsync();
        ScheduleStatus.Text = "Analyse planifiée désactivée.";
        await LoadSchedule();
    }

    // ---------------- Helpers UI ----------------

    private Border Card(UIElement child, double padX = 14, double padY = 12)
    {
        var b = new Border
        {
            Style = (Style)FindResource("Card"),
            Padding = new Thickness(padX, padY, padX, padY),
            Margin = new Thickness(0, 0, 0, 8),
        };
        b.Child = child;
        return b;
    }

    private TextBlock Caption(string text)
    {
        // Used for the empty-list messages and the other secondary text, so they share the theme's
        // Caption style and wrap instead of being cut off.
        return new TextBlock { Text = text, Style = (Style)FindResource("Caption"), TextWrapping = TextWrapping.Wrap };
    }
}
