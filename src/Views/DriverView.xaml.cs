/*
 * Drives a driver-maintenance page. On load it reads the GPU details, fills an inventory of key
 * drivers and fetches admin-managed download links through DriverService and CloudService. The GPU
 * name written into GpuNameText becomes shared state that the fast-link matching and the online
 * version check both read, so ApplyGpu has to run before them, which RefreshAsync ensures. A
 * second path searches a driver catalogue, keeps the hits in _catalogFound and installs them after
 * requesting a restore point. Admin-link downloads run one at a time behind a cancellation token,
 * and the inventory list is filtered live from the search box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LansaNex.Services;

namespace LansaNex.Views;

/// <summary>
/// Mise à jour des pilotes : détection GPU, dernière version NVIDIA en ligne (affichage seul),
/// pilotes rapides, installation via le catalogue Microsoft, inventaire des pilotes.
/// </summary>
public partial class DriverView : UserControl, IRefreshable
{
    /// <summary>
    /// Full, unfiltered inventory. RenderInventory only builds a filtered view from it, so typing
    /// in the search box never shrinks this list.
    /// </summary>
    private List<DriverItem> _allDrivers = new();
    /// <summary>
    /// Catalogue hits from the last search. It is reset to empty when each search starts and after
    /// a successful install, so InstallWu_Click never works on a stale list.
    /// </summary>
    private List<CatalogDriver> _catalogFound = new();

    public DriverView()
    {
        InitializeComponent();
        // Loaded fires each time the view enters the visual tree, so every visit re-runs Refresh
        // with force false.
        Loaded += (_, _) => Refresh();
    }

    /// <summary>
    /// Set by ApplyGpu; it picks which vendor tool, download page and online check the buttons use,
    /// and stays empty until the first GPU read completes.
    /// </summary>
    private string _vendor = "";
    /// <summary>
    /// Download link from the last successful online check. When it is empty, the download button
    /// is hidden and OnlineDownload_Click returns at once.
    /// </summary>
    private string _onlineUrl = "";

    public void Refresh()
    {
        // Données en cache : le matériel n'évolue pas, on ne recharge vraiment qu'à la demande (Actualiser).
        RefreshAsync(force: false);
    }

    /// <summary>
    /// The order matters: the GPU name must be on screen before LoadFastDriversAsync matches links
    /// against it. The service calls run through Task.Run, and their results are applied back on
    /// the UI thread after each await.
    /// </summary>
    private async Task RefreshAsync(bool force)
    {
        ApplyGpu(await Task.Run(() => DriverService.GetGpu(force)));
        await ReloadInventoryAsync(force);
        LoadFastDriversAsync();
    }

    private async Task ReloadInventoryAsync(bool force)
    {
        // The list is replaced wholesale, then redrawn with the current search text so an active
        // filter survives a reload. The ?. and ?? turn a missing box or text into no filter.
        _allDrivers = await Task.Run(() => DriverService.GetKeyDrivers(force));
        RenderInventory(DriverSearch?.Text ?? "");
    }

    // ==================== Pilotes rapides (administrés depuis le site) ====================
    private async Task LoadFastDriversAsync()
    {
        var all = await CloudService.GetDriversAsync();
        // Cleared after the await: Loaded and Refresh both start this on each visit, and clearing
        // before would let both calls add their rows.
        FastPanel.Children.Clear();
        // Matching is a case-insensitive substring test: a link is kept when its upper-cased Match
        // or Brand occurs inside the upper-cased GPU name. Example: GPU "Model X 300" with Brand
        // "model" gives "MODEL X 300" containing "MODEL", so it matches. Links with both fields
        // empty never match.
        var gpu = (GpuNameText.Text ?? "").ToUpperInvariant();
        var matched = all.Where(d => (!string.IsNullOrEmpty(d.Match) && gpu.Contains(d.Match.ToUpperInvariant())) ||
                                     (!string.IsNullOrEmpty(d.Brand) && gpu.Contains(d.Brand.ToUpperInvariant()))).ToList();
        var show = matched.Count > 0 ? matched : all;   // aucun lié → on montre tout de même la liste
        // Reached only when the cloud returned no links at all, since an unmatched result already
        // falls back to the whole list.
        if (show.Count == 0)
        {
            FastPanel.Children.Add(new TextBlock { Style = (Style)FindResource("Caption"),
                Text = "Aucun lien de pilote dans la base pour l'instant (l'admin peut en ajouter sur le site).",
                Margin = new Thickness(0, 2, 0, 0) });
            return;
        }
        foreach (var d in show) FastPanel.Children.Add(MakeFastRow(d));
    }

    /// <summary>
    /// Builds one card with two columns. The star-width left column holds the name and version
    /// (wrapping) plus optional notes; the auto-width right column holds a download button.
    /// SetFastButtons depends on this exact Border &gt; Grid &gt; Button shape to find the buttons.
    /// </summary>
    private Border MakeFastRow(DriverLink d)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new TextBlock { Text = d.Name + (string.IsNullOrEmpty(d.Version) ? "" : "   " + d.Version),
            FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = (System.Windows.Media.Brush)FindResource("TextBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 12, 0) });
        if (!string.IsNullOrWhiteSpace(d.Notes))
            left.Children.Add(new TextBlock { Style = (Style)FindResource("Caption"), Text = d.Notes,
                Margin = new Thickness(0, 3, 12, 0), TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(left, 0);
        var btn = new Button { Content = "Télécharger", Style = (Style)FindResource("NeonButton"), Height = 40, VerticalAlignment = VerticalAlignment.Center };
        // Each button captures its own DriverLink, so a click downloads that row's file.
        btn.Click += (_, _) => DownloadDriver(d);
        Grid.SetColumn(btn, 1);
        g.Children.Add(left); g.Children.Add(btn);
        return new Border { Style = (Style)FindResource("Card"), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 10), Child = g };
    }

    // ---- Téléchargement du pilote (fichier de l'admin), sans double téléchargement ----
    private CancellationTokenSource? _dlCts;
    /// <summary>
    /// Path of the last completed download. It is set only on success and is left unchanged by
    /// later cancels or failures.
    /// </summary>
    private string? _lastDownload;

    private async Task DownloadDriver(DriverLink d)
    {
        if (_dlCts != null) return;   // un téléchargement est déjà en cours
        // A non-null _dlCts acts as the in-progress flag. The finally block resets it to null
        // whatever the outcome, which reopens the guard above.
        _dlCts = new CancellationTokenSource();
        DlBar.Visibility = Visibility.Visible; DlBar.Value = 0;
        CancelDlBtn.Visibility = Visibility.Visible;
        OpenFolderBtn.Visibility = Visibility.Collapsed;
        DlStatus.Text = "Téléchargement de « " + d.Name + " »…";
        // Disables every row button and the refresh button for the duration; a refresh would
        // rebuild the rows with fresh, enabled buttons.
        SetFastButtons(false);
        // Progress<T> captures the UI synchronization context when it is created, so reports from
        // the download are posted back to the UI thread before they touch DlBar.
        var progress = new Progress<double>(p => DlBar.Value = p);
        try
        {
            var path = await DriverService.DownloadFileAsync(d.Url, progress, _dlCts.Token);
            _lastDownload = path;
            DlStatus.Text = "✓ Téléchargé : " + path;
            OpenFolderBtn.Visibility = Visibility.Visible;
        }
        catch (OperationCanceledException) { DlStatus.Text = "Téléchargement annulé."; }
        catch (Exception ex) { DlStatus.Text = "⚠ Échec : " + ex.Message; }
        finally
        {
            _dlCts = null;
            DlBar.Visibility = Visibility.Collapsed;
            CancelDlBtn.Visibility = Visibility.Collapsed;
            SetFastButtons(true);
        }
    }

    /// <summary>
    /// Walks FastPanel's Border &gt; Grid children and toggles each Button. The caption TextBlock
    /// shown when there are no links fails the type checks and is skipped.
    /// </summary>
    private void SetFastButtons(bool enabled)
    {
        foreach (var ch in FastPanel.Children)
            if (ch is Border b && b.Child is Grid g)
                foreach (var gc in g.Children) if (gc is Button bt) bt.IsEnabled = enabled;
        FastRefreshBtn.IsEnabled = enabled;
    }

    private void FastRefresh_Click(object sender, RoutedEventArgs e) => LoadFastDriversAsync();

    /// <summary>
    /// Cancelling trips the token given to DownloadFileAsync. The resulting
    /// OperationCanceledException is reported as a cancel, and the finally block restores the UI.
    /// With no download running, _dlCts is null and nothing happens.
    /// </summary>
    private void CancelDl_Click(object sender, RoutedEventArgs e) => _dlCts?.Cancel();

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing until at least one download has succeeded.
        if (!string.IsNullOrEmpty(_lastDownload)) DriverService.OpenContainingFolder(_lastDownload!);
    }

    private void ApplyGpu(GpuDriverInfo g)
    {
        _vendor = g.Vendor;
        GpuNameText.Text = g.Name;
        GpuVersionText.Text = g.DriverVersion;
        GpuDateText.Text = g.DriverDate;
        // The label follows the vendor string. Any value outside the first two cases, including an
        // empty one, gets the Windows Update label.
        GpuToolBtn.Content = _vendor switch { "NVIDIA" => "Ouvrir l'app NVIDIA", "AMD" => "Ouvrir AMD Adrenalin", "Intel" => "Ouvrir Windows Update", _ => "Ouvrir Windows Update" };
    }

    private void GpuTool_Click(object sender, RoutedEventArgs e)
    {
        DriverService.OpenGpuTool(_vendor);
        GpuStatus.Text = "Ouverture de l'outil constructeur… vérifie la dernière version « Game Ready ».";
    }

    private void Download_Click(object sender, RoutedEventArgs e)
    {
        DriverService.OpenDownloadPage(_vendor);
        GpuStatus.Text = "Page de téléchargement officielle ouverte dans votre navigateur.";
    }

    private async void OnlineCheck_Click(object sender, RoutedEventArgs e)
    {
        // The automatic lookup supports only the vendor tested here. For any other vendor it opens
        // the download page and stops.
        if (_vendor != "NVIDIA")
        {
            DriverService.OpenDownloadPage(_vendor);
            OnlineStatus.Text = "La recherche automatique en ligne n'est disponible que pour NVIDIA. La page officielle de téléchargement vient de s'ouvrir.";
            return;
        }

        // The button stays disabled for the whole lookup so a second click cannot start a parallel
        // query. Both exit paths below re-enable it.
        OnlineCheckBtn.IsEnabled = false;
        OnlinePanel.Visibility = Visibility.Collapsed;
        OnlineStatus.Text = "Recherche de la dernière version sur les serveurs NVIDIA…";

        // The query uses the displayed GPU name. A failure comes back as res.Ok false with
        // res.Error, and this method does not catch exceptions.
        var res = await DriverService.GetLatestNvidiaAsync(GpuNameText.Text);
        if (!res.Ok)
        {
            OnlineStatus.Text = "⚠ Impossible de joindre NVIDIA (" + res.Error + "). Utilise « Page de téléchargement » ou l'app NVIDIA.";
            OnlineCheckBtn.IsEnabled = true;
            return;
        }

        _onlineUrl = res.DownloadUrl;
        var installed = GpuVersionText.Text;
        // Fusée affichée uniquement quand une nouvelle version est disponible.
        RocketBox.Visibility = Visibility.Collapsed;
        // There are three outcomes. A newer remote version shows the rocket and a download label.
        // An installed string that looks like a version but is not older is reported as up to date
        // and offered as a reinstall. Installed text that does not look like a version only gets
        // the latest version reported.
        if (DriverService.IsNewerVersion(res.LatestVersion, installed))
        {
            OnlineResult.Text = $"Nouvelle version disponible : {res.LatestVersion}  (vous avez {installed}).\n" +
                                "Pilote Game Ready WHQL officiel NVIDIA — idéal pour Fortnite.";
            OnlineDownloadBtn.Content = "Télécharger " + res.LatestVersion;
            RocketBox.Visibility = Visibility.Visible;
        }
        else if (DriverService.LooksLikeVersion(installed))
        {
            OnlineResult.Text = $"✓ Vous êtes à jour — dernière version NVIDIA : {res.LatestVersion} (installée : {installed}).";
            OnlineDownloadBtn.Content = "Réinstaller " + res.LatestVersion;
        }
        else
        {
            OnlineResult.Text = $"Dernière version NVIDIA : {res.LatestVersion}.  (Version installée détectée : {installed}.)";
            OnlineDownloadBtn.Content = "Télécharger " + res.LatestVersion;
        }

        // The download button is hidden when the lookup returned no URL, even if it found a
        // version.
        OnlineDownloadBtn.Visibility = string.IsNullOrEmpty(_onlineUrl) ? Visibility.Collapsed : Visibility.Visible;
        OnlinePanel.Visibility = Visibility.Visible;
        OnlineStatus.Text = "";
        OnlineCheckBtn.IsEnabled = true;
    }

    private void OnlineDownload_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_onlineUrl)) return;
        DriverService.OpenLink(_onlineUrl);
        OnlineStatus.Text = "Téléchargement du pilote officiel NVIDIA lancé dans votre navigateur.";
    }

    private async void SearchWu_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons and the fallback button are reset, and the previous results are dropped,
        // before the search starts. A failed search therefore cannot leave an old list
        // installable.
        SearchWuBtn.IsEnabled = false;
        InstallWuBtn.IsEnabled = false;
        PlatformToolBtn.Visibility = Visibility.Collapsed;
        WuPanel.Children.Clear();
        _catalogFound = new();
        WuStatus.Text = "Valvovel détecte votre matériel et cherche les pilotes… (cela peut prendre jusqu'à 1 minute)";

        // A failed catalogue search is reported as such, with the platform-tool fallback; it is
        // not taken for "no newer driver".
        try { _catalogFound = await DriverService.SearchCatalogDriversAsync(); }
        catch (Exception ex)
        {
            WuStatus.Text = "⚠ Impossible de joindre le catalogue Microsoft (" + ex.Message + "). Vous pouvez passer par l'outil de votre constructeur :";
            ShowPlatformFallback();
            SearchWuBtn.IsEnabled = true;
            return;
        }

        if (_catalogFound.Count == 0)
        {
            WuStatus.Text = "✓ Aucun pilote plus récent trouvé pour votre matériel. Vous pouvez aussi passer par l'outil de votre constructeur :";
            ShowPlatformFallback();
        }
        else
        {
            // Row text is "Device — Title", plus " (vX)" when a version exists. Example: Device
            // "Audio", Title "Driver A", Version "2.1" gives "Audio — Driver A  (v2.1)".
            foreach (var d in _catalogFound)
            {
                var who = d.Device + " — " + d.Title + (string.IsNullOrEmpty(d.Version) ? "" : "  (v" + d.Version + ")");
                WuPanel.Children.Add(MakeWuRow(who));
            }
            WuStatus.Text = $"{_catalogFound.Count} pilote(s) plus récent(s) trouvé(s). Clique « Installer les pilotes trouvés ».";
            // Install is enabled only on this path, that is, only with a non-empty list.
            InstallWuBtn.IsEnabled = true;
        }
        SearchWuBtn.IsEnabled = true;
    }

    private async void InstallWu_Click(object sender, RoutedEventArgs e)
    {
        // Returns early when there is nothing to install; the button is disabled in that state
        // anyway.
        if (_catalogFound == null || _catalogFound.Count == 0) return;

        var ok = MessageBox.Show(
            "Télécharger et installer les pilotes trouvés sur le catalogue Microsoft ?\n\n" +
            "Un point de restauration sera créé avant. Ne ferme pas l'application pendant l'opération " +
            "(elle peut durer plusieurs minutes et nécessiter un redémarrage).",
            "Installer les pilotes", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (ok != MessageBoxResult.Yes) return;

        SearchWuBtn.IsEnabled = false;
        InstallWuBtn.IsEnabled = false;
        WuStatus.Text = "Création d'un point de restauration…";
        // The restore point is requested on a worker thread. Its result and out value are
        // discarded, so installation goes ahead either way.
        await Task.Run(() => RegistryService.CreateRestorePoint("Valvovel — avant installation des pilotes", out _));

        WuStatus.Text = "Téléchargement et installation des pilotes… (ne ferme pas l'application)";
        // Installs the current list. InstallWuBtn is left disabled afterwards, so installing again
        // requires a new search.
        var res = await DriverService.InstallCatalogDriversAsync(_catalogFound);
        WuStatus.Text = res.Message;

        if (res.Ok)
        {
            // Logs the action with a follow-up that opens Device Manager, then clears the list and
            // force-reloads the inventory so the new versions show.
            ActivityLog.Record("Installation de pilotes (catalogue Microsoft)", () => DriverService.OpenDeviceManager());
            WuPanel.Children.Clear();
            _catalogFound = new();
            await ReloadInventoryAsync(force: true);
        }
        else ShowPlatformFallback();

        SearchWuBtn.IsEnabled = true;
    }

    /// <summary>
    /// Only the display name from GetPlatformTool's pair is used, for the button label;
    /// PlatformTool_Click opens the tool through a separate call.
    /// </summary>
    private void ShowPlatformFallback()
    {
        var (name, _) = DriverService.GetPlatformTool();
        PlatformToolBtn.Content = "Ouvrir " + name;
        PlatformToolBtn.Visibility = Visibility.Visible;
    }

    private void PlatformTool_Click(object sender, RoutedEventArgs e)
    {
        DriverService.OpenPlatformTool();
        WuStatus.Text = "Outil constructeur ouvert — laisse-le détecter et installer les pilotes restants.";
    }

    /// <summary>
    /// Catalogue rows are display-only: a coloured dot and wrapped text, with no button.
    /// </summary>
    private Border MakeWuRow(string title)
    {
        var dot = new System.Windows.Shapes.Ellipse { Width = 7, Height = 7, Fill = (System.Windows.Media.Brush)FindResource("CyanBrush"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        var text = new TextBlock { Text = title, Foreground = (System.Windows.Media.Brush)FindResource("TextBrush"),
            FontSize = 13, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(dot); row.Children.Add(text);
        return new Border { Style = (Style)FindResource("Card"), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8), Child = row };
    }

    // ---------- Inventaire des pilotes (affichage pur) ----------
    private void BuildInventory()
    {
        // Synchronous counterpart of ReloadInventoryAsync with force false; GetKeyDrivers runs on
        // the calling thread.
        _allDrivers = DriverService.GetKeyDrivers(false);
        RenderInventory(DriverSearch?.Text ?? "");
    }

    private void RenderInventory(string filter)
    {
        DriverPanel.Children.Clear();
        // The filter is trimmed and lower-cased, then matched as a substring against device,
        // category and provider. Example: " net " becomes "net" and matches Category "Network". An
        // empty filter shows _allDrivers itself without copying.
        filter = (filter ?? "").Trim().ToLowerInvariant();
        var shown = string.IsNullOrEmpty(filter)
            ? _allDrivers
            : _allDrivers.Where(d => d.Device.ToLowerInvariant().Contains(filter)
                                  || d.Category.ToLowerInvariant().Contains(filter)
                                  || d.Provider.ToLowerInvariant().Contains(filter)).ToList();

        // An empty result covers both a filter with no hits and an empty inventory.
        if (shown.Count == 0)
        {
            DriverPanel.Children.Add(new TextBlock { Style = (Style)FindResource("Caption"), Text = "Aucun pilote ne correspond.", Margin = new Thickness(2, 4, 0, 0) });
            return;
        }
        foreach (var d in shown) DriverPanel.Children.Add(MakeDriverRow(d));
    }

    /// <summary>
    /// The left column holds the upper-cased category chip, the device name and an optional
    /// provider. The right column holds the version and date, right-aligned.
    /// </summary>
    private Border MakeDriverRow(DriverItem d)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var chip = new Border { Background = (System.Windows.Media.Brush)FindResource("SurfaceAltBrush"), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(7, 2, 7, 3), HorizontalAlignment = HorizontalAlignment.Left };
        chip.Child = new TextBlock { Text = d.Category.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeights.Bold,
            Foreground = (System.Windows.Media.Brush)FindResource("CyanBrush") };
        left.Children.Add(chip);
        left.Children.Add(new TextBlock { Text = d.Device, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = (System.Windows.Media.Brush)FindResource("TextBrush"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 12, 0) });
        if (!string.IsNullOrWhiteSpace(d.Provider))
            left.Children.Add(new TextBlock { Style = (Style)FindResource("Caption"), Text = d.Provider, Margin = new Thickness(0, 2, 0, 0) });
        Grid.SetColumn(left, 0);

        var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        right.Children.Add(new TextBlock { Text = d.Version, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = (System.Windows.Media.Brush)FindResource("TextBrush"), HorizontalAlignment = HorizontalAlignment.Right });
        right.Children.Add(new TextBlock { Style = (Style)FindResource("Caption"), Text = d.Date, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 3, 0, 0) });
        Grid.SetColumn(right, 1);

        grid.Children.Add(left); grid.Children.Add(right);
        return new Border { Style = (Style)FindResource("Card"), Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 10), Child = grid };
    }

    /// <summary>
    /// Redraws on every keystroke from the cached list, without calling any service.
    /// </summary>
    private void Search_Changed(object sender, TextChangedEventArgs e) => RenderInventory(DriverSearch.Text);

    /// <summary>
    /// force true bypasses the cache for the GPU and inventory reads. The success text is set once
    /// RefreshAsync returns.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        ToolStatus.Text = "Actualisation…";
        await RefreshAsync(force: true);
        ToolStatus.Text = "✓ Liste des pilotes actualisée.";
    }

    private void DeviceManager_Click(object sender, RoutedEventArgs e) { DriverService.OpenDeviceManager(); ToolStatus.Text = "Gestionnaire de périphériques ouvert."; }

    private async void ScanHw_Click(object sender, RoutedEventArgs e)
    {
        ToolStatus.Text = "Recherche des changements matériels…";
        // The scan runs off the UI thread. The inventory is then force-reloaded so newly detected
        // devices appear.
        await Task.Run(() => DriverService.ScanForHardwareChanges());
        await ReloadInventoryAsync(force: true);
        ToolStatus.Text = "✓ Analyse matérielle terminée.";
    }

    private void OpenWu_Click(object sender, RoutedEventArgs e) { DriverService.OpenWindowsUpdate(); ToolStatus.Text = "Windows Update ouvert."; }
}
