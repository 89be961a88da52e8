/*
 * Network tools page for a WPF window. On load it shows the current DNS, local IP and gateway,
 * then builds one card per DNS provider from NetworkService.GetProviders. BuildDnsList fills
 * _providers, _latency and _rows together, and the DNS test and auto handlers rely on every
 * provider in _providers having an entry in both dictionaries. Each click handler disables its
 * button, awaits a static NetworkService call, writes the outcome to a status TextBlock and then
 * re-enables the button. The speed test streams live download rates through a Progress callback
 * and finishes with a colour-coded verdict card.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LansaNex.Models;
using LansaNex.Services;

namespace LansaNex.Views;

public partial class NetworkView : UserControl
{
    /// <summary>
    /// Replaced on each BuildDnsList call. Its items are the same objects used as keys in _latency
    /// and _rows, so the probe loops can index both dictionaries directly.
    /// </summary>
    private List<DnsProvider> _providers = new();
    /// <summary>
    /// Maps each provider to the latency TextBlock in its row. The dictionary indexer throws for a
    /// provider that MakeDnsRow never registered.
    /// </summary>
    private readonly Dictionary<DnsProvider, TextBlock> _latency = new();
    /// <summary>
    /// Maps each provider to its row card, so the probe handlers can restyle a row's border to mark
    /// the fastest provider.
    /// </summary>
    private readonly Dictionary<DnsProvider, Border> _rows = new();

    public NetworkView()
    {
        InitializeComponent();
        // WPF can raise Loaded again when the control re-enters the visual tree. Each time,
        // OnLoaded re-reads the network info and rebuilds the DNS list.
        Loaded += (_, _) => OnLoaded();
    }

    private void OnLoaded()
    {
        CurrentDnsText.Text = NetworkService.GetCurrentDns();
        LocalIpText.Text    = NetworkService.GetLocalIp();
        GatewayText.Text    = NetworkService.GetGateway();
        // Runs after the three synchronous reads, so the info fields are filled before the
        // provider rows appear.
        BuildDnsList();
    }

    private async void PublicIp_Click(object sender, RoutedEventArgs e)
    {
        PublicIpBtn.IsEnabled = false;
        // The ellipsis shows while the lookup is awaited. The disabled button prevents a second
        // lookup from overlapping it.
        PublicIpText.Text = "…";
        PublicIpText.Text = await NetworkService.GetPublicIpAsync();
        PublicIpBtn.IsEnabled = true;
    }

    private async void RenewIp_Click(object sender, RoutedEventArgs e)
    {
        RenewBtn.IsEnabled = false;
        NetToolStatus.Text = "Renouvellement de l'adresse IP…";
        bool ok = await NetworkService.RenewIpAsync();
        // IP and gateway are re-read whether or not the renewal succeeded, so the fields always
        // show the adapter's state after the attempt.
        LocalIpText.Text = NetworkService.GetLocalIp();
        GatewayText.Text = NetworkService.GetGateway();
        NetToolStatus.Text = ok ? "✓ IP renouvelée." : "⚠ Échec du renouvellement.";
        RenewBtn.IsEnabled = true;
    }

    private async void Ping_Click(object sender, RoutedEventArgs e)
    {
        // An empty or blank box falls back to 1.1.1.1. Any other input is trimmed first, so "
        // host " pings "host".
        string host = string.IsNullOrWhiteSpace(PingHost.Text) ? "1.1.1.1" : PingHost.Text.Trim();
        PingBtn.IsEnabled = false;
        NetToolStatus.Text = $"Ping de {host}…";
        double ms = await NetworkService.PingAverageAsync(host, 4);
        // A negative average (-1) is reported as no reply; 0 ms is a reply under 1 ms.
        NetToolStatus.Text = ms >= 0 ? $"✓ {host} : {ms:0} ms (moyenne)." : $"⚠ {host} ne répond pas.";
        PingBtn.IsEnabled = true;
    }

    private void BuildDnsList()
    {
        // The panel and both dictionaries are cleared first, so a repeated Loaded neither
        // duplicates rows nor keeps stale providers as keys.
        DnsPanel.Children.Clear();
        _latency.Clear();
        _rows.Clear();

        _providers = NetworkService.GetProviders();
        foreach (var p in _providers)
            DnsPanel.Children.Add(MakeDnsRow(p));
    }

    /// <summary>
    /// Builds a three-column grid: name and display text in a star column, latency in a fixed
    /// 90-pixel column, and the apply button in an auto column. FindResource throws if a style or
    /// brush key is missing.
    /// </summary>
    private Border MakeDnsRow(DnsProvider p)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock { Style = (Style)FindResource("H2"),       Text = p.Name });
        info.Children.Add(new TextBlock { Style = (Style)FindResource("Caption"),  Text = p.Display, Margin = new Thickness(0,3,0,0) });
        Grid.SetColumn(info, 0);

        var lat = new TextBlock
        {
            Text = "—", FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextMutedBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0,0,14,0)
        };
        // Registered before the row is returned. TestDns_Click and AutoDns_Click look up this
        // exact TextBlock to show the measured latency.
        _latency[p] = lat;
        Grid.SetColumn(lat, 1);

        // The provider goes into Tag so the shared Apply_Click handler can tell which row was
        // clicked.
        var applyBtn = new Button
        {
            Style = (Style)FindResource("GhostButton"), Content = "Appliquer",
            Width = 118, Height = 38, Tag = p, VerticalAlignment = VerticalAlignment.Center,
        };
        applyBtn.Click += Apply_Click;
        Grid.SetColumn(applyBtn, 2);

        grid.Children.Add(info);
        grid.Children.Add(lat);
        grid.Children.Add(applyBtn);

        var border = new Border
        {
            Style   = (Style)FindResource("Card"),
            Padding = new Thickness(16, 12, 16, 12),
            Margin  = new Thickness(0, 0, 0, 10),
            Child   = grid,
        };
        // Keyed by the same provider object as _latency. The border is the element recoloured to
        // highlight the winner.
        _rows[p] = border;
        return border;
    }

    // Teste la latence de chaque DNS (lecture seule) et met en avant le plus rapide
    private async void TestDns_Click(object sender, RoutedEventArgs e)
    {
        // Both DNS buttons are disabled together, as in AutoDns_Click, so the two probe loops
        // never run over the same rows at once.
        AutoDnsBtn.IsEnabled = false;
        TestDnsBtn.IsEnabled = false;
        DnsStatus.Text = "Test de latence en cours…";

        // Every row shows an ellipsis up front. Rows still waiting for their turn keep it until
        // their own probe returns.
        foreach (var p in _providers)
            _latency[p].Text = "…";

        DnsProvider? best = null;
        double bestMs = double.MaxValue;

        // Both brushes are resolved once, outside the loop, and reused for every row.
        var mutedBrush  = (Brush)FindResource("TextMutedBrush");
        var borderBrush = (Brush)FindResource("BorderBrush");

        // Providers are probed one after another, not in parallel, so the test takes roughly the
        // sum of every provider's four-ping average. A negative result (-1) means no reply. That
        // provider keeps "—" and can never be chosen.
        foreach (var p in _providers)
        {
            double ms = await NetworkService.PingAverageAsync(p.Primary, 4);
            // The result is stored on the provider even when it is -1, so LatencyMs also records
            // providers that did not reply.
            p.LatencyMs = ms;
            _latency[p].Text = ms >= 0 ? $"{ms:0} ms" : "—";
            // Every row is reset to the muted colour and a 1-pixel border, which also clears the
            // highlight from any previous run before the new winner is marked.
            _latency[p].Foreground = mutedBrush;
            _rows[p].BorderBrush = borderBrush;
            _rows[p].BorderThickness = new Thickness(1);

            // Strict less-than keeps the first provider on a tie. That is the earliest one in the
            // list returned by GetProviders. bestMs starts at double.MaxValue, so the first
            // responding provider always wins until a faster one appears. Example: 18, 0, 12 ms
            // selects the second provider at 0 ms.
            if (ms >= 0 && ms < bestMs) { bestMs = ms; best = p; }
        }

        // best stays null when no provider replied or when the list is empty, because the loop
        // then never assigns it.
        if (best != null)
        {
            _latency[best].Foreground = (Brush)FindResource("SuccessBrush");
            _rows[best].BorderBrush = (Brush)FindResource("CyanBrush");
            _rows[best].BorderThickness = new Thickness(1.6);
            // The "0" format rounds to a whole millisecond, so a 12.6 ms average reads "13 ms".
            DnsStatus.Text = $"✓ Le plus rapide : {best.Name} — {bestMs:0} ms. Clique « Appliquer » sur cette ligne.";
        }
        else
        {
            DnsStatus.Text = "⚠ Aucun DNS n'a répondu (connexion ?).";
        }

        AutoDnsBtn.IsEnabled = true;
        TestDnsBtn.IsEnabled = true;
    }

    // ⚡ DNS automatique : teste les DNS, choisit le plus rapide et l'applique tout seul
    private async void AutoDns_Click(object sender, RoutedEventArgs e)
    {
        // Runs the same sequential probe loop as TestDns_Click, then applies the winner without
        // asking.
        AutoDnsBtn.IsEnabled = false;
        TestDnsBtn.IsEnabled = false;
        DnsStatus.Text = "Recherche du DNS le plus rapide pour votre connexion…";

        foreach (var p in _providers) _latency[p].Text = "…";

        DnsProvider? best = null;
        double bestMs = double.MaxValue;
        var mutedBrush  = (Brush)FindResource("TextMutedBrush");
        var borderBrush = (Brush)FindResource("BorderBrush");

        foreach (var p in _providers)
        {
            double ms = await NetworkService.PingAverageAsync(p.Primary, 4);
            p.LatencyMs = ms;
            _latency[p].Text = ms >= 0 ? $"{ms:0} ms" : "—";
            _latency[p].Foreground = mutedBrush;
            _rows[p].BorderBrush = borderBrush;
            _rows[p].BorderThickness = new Thickness(1);

            if (ms >= 0 && ms < bestMs) { bestMs = ms; best = p; }
        }

        // This early return has to re-enable both buttons itself, because it skips the re-enable
        // lines at the end of the method.
        if (best == null)
        {
            DnsStatus.Text = "⚠ Aucun DNS n'a répondu (vérifiez votre connexion).";
            AutoDnsBtn.IsEnabled = true;
            TestDnsBtn.IsEnabled = true;
            return;
        }

        // Mise en évidence du gagnant
        _latency[best].Foreground = (Brush)FindResource("SuccessBrush");
        _rows[best].BorderBrush = (Brush)FindResource("CyanBrush");
        _rows[best].BorderThickness = new Thickness(1.6);
        DnsStatus.Text = $"⚡ Le plus rapide : {best.Name} ({bestMs:0} ms) — application en cours…";

        // Only the fastest provider is applied. The highlight set above stays visible whether or
        // not the application succeeds.
        bool ok = await NetworkService.ApplyDnsAsync(best);
        if (ok)
        {
            // The history log is started but not awaited, so the status text updates without
            // waiting for it. It runs only on success.
            _ = CloudService.LogHistoryAsync("dns", "DNS auto (le plus rapide)", $"{best.Name} — {bestMs:0} ms");
            DnsStatus.Text = $"✓ DNS basculé automatiquement sur {best.Name} ({bestMs:0} ms) — le plus rapide pour votre connexion.";
        }
        else
        {
            DnsStatus.Text = $"Le plus rapide est {best.Name} ({bestMs:0} ms), mais l'application a échoué (carte réseau active introuvable).";
        }

        // Current DNS is re-read after both outcomes, so the label reflects the adapter's state
        // after the attempt.
        CurrentDnsText.Text = NetworkService.GetCurrentDns();
        AutoDnsBtn.IsEnabled = true;
        TestDnsBtn.IsEnabled = true;
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        // sender is the row's own button, and its Tag holds the provider set in MakeDnsRow. Only
        // this button is disabled, so other rows and the test buttons stay clickable.
        var btn = (Button)sender;
        var p = (DnsProvider)btn.Tag;
        btn.IsEnabled = false;
        DnsStatus.Text = $"Application du DNS {p.Name}…";
        bool ok = await NetworkService.ApplyDnsAsync(p);
        DnsStatus.Text = ok
            ? $"✓ DNS {p.Name} appliqué ({p.Primary} / {p.Secondary})."
            : "⚠ Échec : carte réseau active introuvable.";
        // Logging happens only when ok is true and is not awaited. The provider's primary and
        // secondary servers go into the entry.
        if (ok) _ = CloudService.LogHistoryAsync("dns", "Changement de DNS", $"{p.Name} ({p.Primary} / {p.Secondary})");
        CurrentDnsText.Text = NetworkService.GetCurrentDns();
        btn.IsEnabled = true;
    }

    private async void ResetDns_Click(object sender, RoutedEventArgs e)
    {
        ResetDnsBtn.IsEnabled = false;
        DnsStatus.Text = "Restauration du DNS automatique…";
        // Returns only success or failure. The current DNS label is refreshed afterwards either
        // way.
        bool ok = await NetworkService.ResetDnsAutoAsync();
        DnsStatus.Text = ok ? "✓ DNS remis en automatique (DHCP)." : "⚠ Échec de la restauration.";
        CurrentDnsText.Text = NetworkService.GetCurrentDns();
        ResetDnsBtn.IsEnabled = true;
    }

    // ── Speed Test : download + upload + jitter ────
    private async void Speed_Click(object sender, RoutedEventArgs e)
    {
        SpeedBtn.IsEnabled = false;
        SpeedStatus.Text = "Test en cours… download puis upload (~20 s)";
        // All four result fields show an ellipsis until the test returns.
        MbpsText.Text = "…"; UploadText.Text = "…"; PingText.Text = "…"; JitterText.Text = "…";

        // The Progress is created on the UI thread, so each reported rate is posted back there and
        // can update MbpsText directly. It shows one decimal place.
        var progress = new Progress<double>(mbps => MbpsText.Text = mbps.ToString("0.0"));
        // CancellationToken.None means this page cannot cancel the test once it starts.
        var result = await NetworkService.SpeedTestAsync(progress, CancellationToken.None);

        // A ping of 0 or less shows as "—". Jitter is always printed, even when zero.
        PingText.Text   = result.PingMs   > 0 ? result.PingMs.ToString("0.0") : "—";
        JitterText.Text = result.JitterMs.ToString("0.0");
        UploadText.Text = result.UploadOk ? result.UploadMbps.ToString("0.0") : "—";

        if (result.DownloadOk)
        {
            MbpsText.Text = result.DownloadMbps.ToString("0.0");
            SpeedStatus.Text = "✓ Test terminé.";
            // The verdict is shown only after a successful download, using the final download rate
            // rather than the last progress value.
            ShowSpeedVerdict(result.DownloadMbps, result.PingMs);
        }
        else
        {
            // Débit non mesuré : on affiche quand même ping/jitter
            MbpsText.Text = "—";
            SpeedStatus.Text = "⚠ Débit non mesuré : " + result.Error + " — le ping/jitter restent valides.";
            // Hides any verdict card left over from a previous successful run, so stale results
            // are not shown next to the failure message.
            SpeedResultCard.Visibility = Visibility.Collapsed;
        }
        SpeedBtn.IsEnabled = true;
    }

    /// <summary>Verdict en langage clair selon le débit.</summary>
    private void ShowSpeedVerdict(double mbps, double ping)
    {
        string title, desc;
        System.Windows.Media.Color color;

        // Tiers are checked from the top down, so the first threshold met wins. For example, 120
        // Mbit/s fails 500 and 300 but passes 100, giving the "Bonne connexion" text. Exactly 25
        // counts as "correcte", while 24.9 falls to the slow tier.
        if (mbps >= 500)
        {
            color = System.Windows.Media.Color.FromRgb(167, 139, 250);
            title = $"🚀 Connexion ULTRA-RAPIDE — {mbps:0} Mbit/s, boostée de ouf !";
            desc  = "Streaming 4K/8K sur plusieurs écrans, téléchargements éclair, gaming compétitif ET stream Twitch en simultané sans le moindre lag. T'as une vraie fusée. 🔥";
        }
        else if (mbps >= 300)
        {
            color = System.Windows.Media.Color.FromRgb(52, 211, 153);
            title = $"⚡ Connexion TRÈS RAPIDE — {mbps:0} Mbit/s";
            desc  = "4K fluide sur plusieurs appareils, stream en 1080p60 nickel, gros jeux téléchargés en quelques minutes. Excellent pour le jeu en ligne.";
        }
        else if (mbps >= 100)
        {
            color = System.Windows.Media.Color.FromRgb(52, 211, 153);
            title = $"✅ Bonne connexion — {mbps:0} Mbit/s";
            desc  = "Netflix/YouTube en 4K sans souci, visioconférence nette, jeu en ligne confortable. Largement suffisant pour un usage quotidien.";
        }
        else if (mbps >= 25)
        {
            color = System.Windows.Media.Color.FromRgb(245, 158, 11);
            title = $"👍 Connexion correcte — {mbps:0} Mbit/s";
            desc  = "Streaming HD/1080p OK et gaming jouable. Le 4K multi-écrans peut saturer. Un DNS plus rapide aide à réduire le ping (ci-dessous).";
        }
        else
        {
            color = System.Windows.Media.Color.FromRgb(251, 113, 133);
            title = $"🐌 Connexion lente — {mbps:0} Mbit/s";
            desc  = "Streaming SD/HD seulement, la 4K sera difficile. Passez en câble Ethernet si vous êtes en Wi-Fi, et essayez le DNS le plus rapide ci-dessous.";
        }

        // The ping praise is added only for 0 < ping < 20. A ping of 0 or less is treated as
        // unmeasured, and 12.4 ms prints as "12 ms".
        if (ping > 0 && ping < 20)
            desc += $"  Ping excellent ({ping:0} ms) ✨";

        SpeedResultTitle.Text = title;
        // A new brush is created on each call, and the same colour is used for both the title and
        // the card border.
        SpeedResultTitle.Foreground = new System.Windows.Media.SolidColorBrush(color);
        SpeedResultCard.BorderBrush = new System.Windows.Media.SolidColorBrush(color);
        SpeedResultDesc.Text = desc;
        SpeedResultCard.Visibility = Visibility.Visible;
    }

    private async void OptimizeTcp_Click(object sender, RoutedEventArgs e)
    {
        TcpOptBtn.IsEnabled = false;
        TcpStatus.Text = "Application des réglages TCP…";
        bool ok = await NetworkService.OptimizeTcpAsync();
        // The failure message points at admin rights, but the service only returns a boolean here.
        TcpStatus.Text = ok ? "✓ TCP optimisé pour le jeu." : "⚠ Échec (droits admin ?).";
        TcpOptBtn.IsEnabled = true;
    }

    private async void ResetTcp_Click(object sender, RoutedEventArgs e)
    {
        TcpResetBtn.IsEnabled = false;
        TcpStatus.Text = "Réinitialisation TCP…";
        bool ok = await NetworkService.ResetTcpAsync();
        TcpStatus.Text = ok ? "✓ TCP remis par défaut." : "⚠ Échec.";
        TcpResetBtn.IsEnabled = true;
    }

    private async void FlushDns_Click(object sender, RoutedEventArgs e)
    {
        FlushDnsBtn.IsEnabled = false;
        TcpStatus.Text = "Vidage du cache DNS…";
        // No result is read from this call, so the success message appears as soon as it
        // completes.
        await NetworkService.FlushDnsAsync();
        TcpStatus.Text = "✓ Cache DNS vidé.";
        FlushDnsBtn.IsEnabled = true;
    }
}
