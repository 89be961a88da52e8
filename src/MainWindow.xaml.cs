/*
 * Main application window: a column of radio buttons picks the page shown, and each page is built
 * on first use, cached, and replaced by a shared lock screen when the session tier does not allow
 * it. It also runs the update pipeline. A check at startup, a 20-minute timer and a server-sent
 * event stream all call CheckUpdateAsync, which installs silently, only notifies, or covers the
 * window with a blocking overlay for a mandatory version. A text search over a fixed catalog
 * matches without regard to accents and opens a page by checking its button. Closing only hides
 * the window unless the tray service says the app is really exiting, and a RAM clean runs on a
 * timer driven by the settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LansaNex.Services;
using LansaNex.Views;

namespace LansaNex;

public partial class MainWindow : Window
{
    // Glyphes Segoe MDL2 calculés depuis des codepoints.
    private static readonly string GlyphMaximize = ((char)0xE922).ToString();
    /// <summary>
    /// Shown on the maximize button while the window is maximized, and swapped with GlyphMaximize
    /// in Window_StateChanged.
    /// </summary>
    private static readonly string GlyphRestore = ((char)0xE923).ToString();
    /// <summary>
    /// Page cache keyed by the same strings Resolve uses. A page lives for the whole window
    /// lifetime, so its state survives leaving and coming back.
    /// </summary>
    private readonly Dictionary<string, UserControl> _views = new();
    /// <summary>
    /// Last nav button that raised Checked. RouteCurrent re-reads it when the tier changes.
    /// </summary>
    private RadioButton? _currentNav;
    /// <summary>
    /// Created once in ApplyAutoClean and then only stopped, re-timed and restarted.
    /// </summary>
    private DispatcherTimer? _autoTimer;
    /// <summary>
    /// Periodic update check, every 20 minutes, started in StartUpdateChecks.
    /// </summary>
    private DispatcherTimer? _updateTimer;
    /// <summary>
    /// Re-entry guard for CheckUpdateAsync: a call made while a check is running returns at once
    /// and is not queued. The flag stays set for the whole mandatory flow, which can last through
    /// three download attempts.
    /// </summary>
    private bool _checkingUpdate;
    /// <summary>
    /// Kept so the Retry, Manual and Page buttons of the mandatory overlay can act after
    /// ForceMandatoryUpdate has returned.
    /// </summary>
    private UpdateInfo? _mandatoryInfo;  // version en attente d'installation obligatoire

    public MainWindow()
    {
        // Named controls are null until this runs. Handlers such as Nav_Checked test for null
        // because they can fire during it.
        InitializeComponent();
        VersionLabel.Text = $"v{AppVersion.Current}  •  by Valvovel";
        // Handled through Dispatcher.Invoke because the event may be raised off the UI thread.
        // Refreshing both the page and the badge means a tier change re-locks or unlocks the open
        // page at once.
        Session.TierChanged += () => Dispatcher.Invoke(() => { RouteCurrent(); UpdateTierBadge(); });
        // Raises Checked, so Nav_Checked shows the first page right away through RouteCurrent.
        NavOneClick.IsChecked = true;   // Optimiser mon PC = page d'accueil
        UpdateTierBadge();

        if (Session.IsGuest) GuestBar.Visibility = Visibility.Visible;

        // Nettoyage automatique.
        SettingsStore.OnAutoCleanChanged += ApplyAutoClean;
        // Subscribing first and then calling once applies the stored interval now and follows
        // every later change.
        ApplyAutoClean();

        // État de la protection en arrière-plan.
        _ = DefenderService.GetStatusAsync();
        // Mise à jour silencieuse au démarrage + toutes les 20 minutes.
        StartUpdateChecks();
        // Nouveautés après une mise à jour (au premier plan de l\'app).
        Loaded += (_, _) => ShowWhatsNewIfUpdated();
    }

    private void ShowWhatsNewIfUpdated()
    {
        try
        {
            // After the dialog closes, nothing here calls MarkSeen, so the branch relies on
            // ShouldShowWhatsNew and the dialog to record what was seen.
            if (Changelog.ShouldShowWhatsNew())
            {
                var w = new WhatsNewWindow(true) { Owner = this };
                // ShowDialog blocks this handler until the user closes the window.
                w.ShowDialog();   // s'affiche une seule fois après la mise à jour
            }
            else Changelog.MarkSeen(); // pas de nouveautés à montrer : on note ce qu\'on a vu
        }
        catch { }
    }

    /// <summary>
    /// Lazy cache: make runs only on the first request for a key. Event subscriptions done inside a
    /// factory, such as NavigateTo += NavTo, are therefore attached exactly once.
    /// </summary>
    private UserControl GetView(string key, Func<UserControl> make)
    {
        if (!_views.TryGetValue(key, out var v)) { v = make(); _views[key] = v; }
        return v;
    }

    /// <summary>
    /// Target of the NavigateTo events of some pages. It runs on the UI thread through
    /// Dispatcher.Invoke and only checks a button, so Nav_Checked does the routing. Its keys are
    /// not those of ButtonForKey: "Optimize" checks NavOneClick, "Games" checks NavGameLauncher,
    /// and any other key does nothing.
    /// </summary>
    private void NavTo(string key)
        => Dispatcher.Invoke(() =>
        {
            switch (key)
            {
                case "Cleanup": NavCleanup.IsChecked = true; break;
                case "Memory": NavMemory.IsChecked = true; break;
                case "Startup": NavStartup.IsChecked = true; break;
                case "Protection": NavProtection.IsChecked = true; break;
                case "Disk": NavDisk.IsChecked = true; break;
                case "DiskHealth": NavDiskHealth.IsChecked = true; break;
                case "Optimize": NavOneClick.IsChecked = true; break;
                case "Drivers": NavDrivers.IsChecked = true; break;
                case "Boost": NavBoost.IsChecked = true; break;
                case "Services": NavServices.IsChecked = true; break;
                case "Debloat": NavDebloat.IsChecked = true; break;
                case "Programs": NavPrograms.IsChecked = true; break;
                case "Network": NavNetwork.IsChecked = true; break;
                case "Advanced": NavAdvanced.IsChecked = true; break;
                case "Games": NavGameLauncher.IsChecked = true; break;
            }
        });

    private void StartUpdateChecks()
    {
        // The startup check may install an .exe update without asking, while timer ticks pass
        // autoInstall: false and only notify, unless the update is mandatory.
        _ = CheckUpdateAsync(autoInstall: true);
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(20) };
        // Each tick awaits the check. An overlapping call from the push stream is dropped by
        // _checkingUpdate.
        _updateTimer.Tick += async (_, _) => await CheckUpdateAsync(autoInstall: false);
        _updateTimer.Start();
        // Notification instantanée : le serveur pousse une alerte de mise à jour.
        _ = ListenForServerPushAsync();
    }

    /// <summary>Écoute le flux SSE du serveur : dès qu\'il annonce une mise à jour
    /// (avec un lien direct .exe), l\'application se met à jour immédiatement. Se reconnecte
    /// automatiquement et garde une vérification périodique de secours.</summary>
    private async Task ListenForServerPushAsync()
    {
        // Le flux ne sert qu\'à déclencher une vérification de mise à jour.
        // On envoie le jeton d\'authentification s\'il existe.
        while (true)
        {
            try
            {
                // A new client is built for each connection, so the bearer token below is read
                // again on every reconnect. A login made after startup is therefore picked up at
                // the next reconnect.
                using var http = AuthService.CreateClient();
                // The default timeout would cut the long-lived event stream, so it is disabled for
                // this client.
                http.Timeout = System.Threading.Timeout.InfiniteTimeSpan; // flux permanent
                if (!string.IsNullOrEmpty(Session.Token))
                    http.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", Session.Token);
                // ResponseHeadersRead lets GetAsync return once the headers arrive instead of
                // waiting for a body that never ends.
                using var resp = await http.GetAsync("/api/events",
                    HttpCompletionOption.ResponseHeadersRead);
                resp.EnsureSuccessStatusCode();
                using var stream = await resp.Content.ReadAsStreamAsync();
                using var reader = new System.IO.StreamReader(stream);
                string? line;
                // ReadLineAsync returns null when the server closes the stream. The loop then ends
                // and the code falls through to the reconnect delay.
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    // Two line forms trigger a check: one starting with "event: update", or one
                    // equal to "data: now", both case-insensitive. Any other line is ignored.
                    if (line.StartsWith("event: update", StringComparison.OrdinalIgnoreCase)
                        || line.Equals("data: now", StringComparison.OrdinalIgnoreCase))
                        await Dispatcher.InvokeAsync(() => _ = CheckUpdateAsync(autoInstall: true));
                }
            }
            catch { /* pas de serveur / pas de réseau : silencieux */ }
            // Runs after a normal close and after any exception alike, so the loop reconnects
            // every 5 s for the life of the process.
            await Task.Delay(5000); // reconnexion
        }
    }

    /// <summary>Vérifie la mise à jour. Celle du serveur prime : un installateur .exe est
    /// téléchargé, vérifié (SHA-256) et lancé en arrière-plan — sans interaction. Le ZIP est
    /// seulement proposé (il ne peut pas s\'auto-appliquer).</summary>
    private async Task CheckUpdateAsync(bool autoInstall)
    {
        // Not atomic, but every caller is on the UI thread (timer tick, Dispatcher.InvokeAsync,
        // startup), so checks cannot overlap.
        if (_checkingUpdate) return;
        _checkingUpdate = true;
        try
        {
            var info = await UpdateService.CheckAsync();
            // The return still passes through finally, so the guard is cleared.
            if (!info.Available) return;
            // The URL counts as an installer if its trimmed text ends in ".exe" in any case. One
            // ending in "Setup.EXE " with a trailing space qualifies; one ending in ".zip" does
            // not.
            bool isInstaller = !string.IsNullOrWhiteSpace(info.Url)
                && info.Url.TrimEnd().EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

            // Mandatory wins over autoInstall, so even a timer or push check takes over the window
            // with the overlay.
            if (info.Mandatory)
            {
                await ForceMandatoryUpdate(info, isInstaller);
                return;
            }

            // A non-mandatory installer is installed silently only when autoInstall is set
            // (startup or push). Otherwise it falls through to the notification.
            if (autoInstall && isInstaller)
            {
                await DownloadAndInstallUpdate(info);
                return;
            }

            // Sinon : notification discrète, sans interruption brutale.
            TrayService.Notify("Mise à jour disponible",
                $"Version {info.Latest} — elle s\'installera au prochain démarrage.");
            // The prompt is only for non-installer URLs, and only while the window is visible, not
            // hidden to the tray. The tray notification above is sent in every case that reaches
            // this point.
            if (!isInstaller && IsVisible && !string.IsNullOrWhiteSpace(info.Url)
                && MessageBox.Show(
                    $"Une nouvelle version est disponible : {info.Latest}\n\nOuvrir la page de téléchargement ?",
                    "Mise à jour disponible", MessageBoxButton.YesNo, MessageBoxImage.Information)
                == MessageBoxResult.Yes)
            {
                // Opened with UseShellExecute so the default handler for the URL starts it. Any
                // failure is swallowed.
                try { Process.Start(new ProcessStartInfo(info.Url) { UseShellExecute = true }); } catch { }
            }
        }
        finally { _checkingUpdate = false; }
    }

    private async Task DownloadAndInstallUpdate(UpdateInfo info)
    {
        UpdateBar.Visibility = Visibility.Visible;
        UpdateProgress.Value = 0;
        UpdateStatus.Text = "Téléchargement et installation de la nouvelle mise à jour en cours…";
        // Progress<double> is created on the UI thread, so its callback posts back there and can
        // touch the controls. p is a fraction: 0.427 gives a bar value of 42.7 and the text "42
        // %", since the cast truncates.
        var progress = new Progress<double>(p =>
        {
            UpdateProgress.Value = p * 100;
            UpdateStatus.Text = $"Téléchargement et installation de la nouvelle mise à jour en cours…  {(int)(p * 100)} %";
        });

        bool ok = await UpdateService.DownloadAndInstallAsync(info.Url, progress, info.Sha256);
        if (ok)
        {
            UpdateProgress.Value = 100;
            UpdateStatus.Text = "Installation de la mise à jour… l\'application va redémarrer.";
            // The short pause lets the user read the final message before TrayService.Quit ends
            // the app.
            await Task.Delay(1200);
            TrayService.Quit();
        }
        else
        {
            // The failure shows LastError when it has text, then hides the bar after 5 s. No retry
            // is scheduled here; the next attempt comes from a later check.
            UpdateStatus.Text = (string.IsNullOrWhiteSpace(UpdateService.LastError)
                ? "Échec de la mise à jour" : "Échec : " + UpdateService.LastError) + " — nouvel essai au prochain démarrage.";
            await Task.Delay(5000);
            UpdateBar.Visibility = Visibility.Collapsed;
        }
    }

    // ---------------- Mise à jour OBLIGATOIRE ----------------
    // Un écran recouvre l'application pendant l'installation de la version requise.
    // Le téléchargement est tenté trois fois ; en cas d'échec, l'état et les boutons
    // de secours restent affichés.

    private async Task ForceMandatoryUpdate(UpdateInfo info, bool isInstaller)
    {
        // Stored before any await so the overlay buttons can act on this version while the wait
        // loop below is still running.
        _mandatoryInfo = info;
        MandatoryTitle.Text = "Mise à jour obligatoire — version " + info.Latest;
        MandatoryNotes.Text = string.IsNullOrWhiteSpace(info.Notes)
            ? "Cette mise à jour est requise pour continuer à utiliser LansaNex." : info.Notes;
        MandatoryProgress.Value = 0;
        MandatoryStatus.Text = "Préparation de la mise à jour…";
        MandatoryActions.Visibility = Visibility.Collapsed;
        // The overlay stays visible until an install quits the app or the user presses Continue.
        MandatoryOverlay.Visibility = Visibility.Visible;

        // Attend la fin d\'une opération en cours avant d\'installer.
        while (BusyState.IsBusy)
        {
            // Polled once per second with no upper bound. The install waits as long as BusyState
            // reports work in progress.
            MandatoryStatus.Text = $"Opération en cours ({BusyState.CurrentLabel})… la mise à jour démarrera juste après.";
            await Task.Delay(1000);
        }

        // A non-installer URL cannot be applied here, so the download page is opened and the
        // fallback buttons are shown instead of downloading.
        if (!isInstaller)
        {
            MandatoryStatus.Text = "Installez la mise à jour depuis la page ouverte pour continuer.";
            UpdateService.OpenDownloadPage(info.Url);
            MandatoryActions.Visibility = Visibility.Visible;
            return;
        }

        await RunMandatoryInstallAsync();
    }

    private async Task RunMandatoryInstallAsync()
    {
        // Reads the stored info so the Retry button can call this method with no arguments. It
        // returns at once if no mandatory update was recorded.
        var info = _mandatoryInfo;
        if (info == null) return;
        MandatoryActions.Visibility = Visibility.Collapsed;
        var progress = new Progress<double>(p =>
        {
            MandatoryProgress.Value = p * 100;
            MandatoryStatus.Text = $"Téléchargement de la mise à jour obligatoire…  {(int)(p * 100)} %";
        });
        // Up to three attempts with a 10 s wait between them and none after the last, so the worst
        // case adds 20 s of waiting to the download times. After attempt 1 fails, the status ends
        // with "(1/3) dans 10 s…".
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            if (await UpdateService.DownloadAndInstallAsync(info.Url, progress, info.Sha256))
            {
                MandatoryProgress.Value = 100;
                MandatoryStatus.Text = "Installation… l\'application va redémarrer.";
                await Task.Delay(1200);
                // Quit ends the app. The return keeps the failure text below from being written if
                // Quit comes back.
                TrayService.Quit();
                return;
            }
            MandatoryStatus.Text = (string.IsNullOrWhiteSpace(UpdateService.LastError)
                ? "Échec du téléchargement"
                : "Échec : " + UpdateService.LastError)
                + (attempt < 3 ? $"   Nouvelle tentative ({attempt}/3) dans 10 s…" : "");
            if (attempt < 3) await Task.Delay(10000);
        }
        MandatoryStatus.Text = "Windows a bloqué l\'installation automatique. "
            + "Installez la mise à jour manuellement ci-dessous.";
        // Reached only after all three attempts fail. The Retry, Manual and Page buttons become
        // the only way forward.
        MandatoryActions.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// async void because it is a click handler. It runs the same three-attempt loop again on the
    /// stored info.
    /// </summary>
    private async void MandatoryRetry_Click(object sender, RoutedEventArgs e)
        => await RunMandatoryInstallAsync();

    /// <summary>Secours : lance l\'installateur téléchargé en mode visible, sinon ouvre
    /// son dossier, sinon la page de téléchargement officielle.</summary>
    private void MandatoryManual_Click(object sender, RoutedEventArgs e)
    {
        // Short-circuit chain: the folder is opened only if the visible launch returned false, and
        // the page only if both returned false.
        if (!UpdateService.LaunchInstallerVisible() && !UpdateService.OpenInstallerFolder())
            UpdateService.OpenDownloadPage(_mandatoryInfo?.Url ?? "");
        MandatoryStatus.Text = "Suivez les étapes de l\'installateur. Si « Windows a protégé votre ordinateur » "
            + "s\'affiche : « Informations complémentaires » → « Exécuter quand même ».";
    }

    private void MandatoryPage_Click(object sender, RoutedEventArgs e)
        => UpdateService.OpenDownloadPage(_mandatoryInfo?.Url ?? "");

    /// <summary>
    /// Hides the overlay without installing anything. _mandatoryInfo stays set, so Retry still
    /// works if the overlay is shown again.
    /// </summary>
    private void MandatoryContinue_Click(object sender, RoutedEventArgs e)
        => MandatoryOverlay.Visibility = Visibility.Collapsed;

    /// <summary>Démarre (ou arrête) le nettoyage périodique selon les paramètres.
    /// Ne nettoie jamais pendant une session de jeu.</summary>
    private void ApplyAutoClean()
    {
        // The Tick handler is attached only once. Later calls reuse the timer, so handlers never
        // stack up.
        if (_autoTimer == null)
        {
            _autoTimer = new DispatcherTimer();
            _autoTimer.Tick += async (_, _) =>
            {
                try
                {
                    // Jamais pendant une session de jeu.
                    if (GameSessionService.IsAnyGameRunning()) return;
                    // The clean runs on a pool thread so the UI thread is not blocked. It uses the
                    // same arguments as QuickClean_Click. Errors are swallowed so a failed tick
                    // does not stop the timer.
                    await Task.Run(() => MemoryService.Clean(true, true, true, false));
                }
                catch { }
            };
        }
        // Stopping first resets the countdown. A new interval counts from now, not from the last
        // tick.
        _autoTimer.Stop();
        int min = SettingsStore.GetAutoCleanMinutes();
        // Zero or a negative value leaves the timer stopped, which turns auto-clean off. With 30
        // it fires every 30 minutes.
        if (min > 0) { _autoTimer.Interval = TimeSpan.FromMinutes(min); _autoTimer.Start(); }
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still being built and the content host is still null,
        // so such early events are ignored.
        if (ContentHost == null) return;
        _currentNav = sender as RadioButton;
        RouteCurrent();
    }

    /// <summary>Affiche la page du bouton actif (ou l\'écran de verrouillage).</summary>
    private void RouteCurrent()
    {
        if (ContentHost == null || _currentNav == null) return;
        // Resolve builds the page, or takes it from the cache, before the entitlement test. A
        // locked page is therefore still created and kept.
        var (view, reqKey) = Resolve(_currentNav);
        if (!Entitlements.Allowed(reqKey))
        {
            // One shared lock screen serves every locked section and is reconfigured on each
            // visit.
            var locked = (LockedView)GetView("Locked", () =>
            {
                var lv = new LockedView();
                // Bouton vers l\'espace Compte.
                lv.UpgradeRequested += () => NavAccount.IsChecked = true;
                return lv;
            });
            // The section name is the button's Content text, with "Section" when the content is
            // null.
            locked.Configure(((_currentNav.Content)?.ToString()) ?? "Section",
                Entitlements.RequiredLabel(reqKey));
            ContentHost.Content = locked;
            return;
        }
        ContentHost.Content = view;
        (view as IRefreshable)?.Refresh();
    }

    /// <summary>Vue + clé d\'accès requise pour chaque bouton de navigation.</summary>
    private (UserControl view, string key) Resolve(RadioButton? nav)
    {
        // Tested in order by reference. Any button not listed below, NavDashboard included, and a
        // null argument all fall through to the Dashboard page at the end.
        if (nav == NavOneClick) return (GetView("OneClick", () => new OneClickView()), "OneClick");
        if (nav == NavStream) return (GetView("Stream", () => new StreamGuideView()), "Stream");
        if (nav == NavGame) return (GetView("Game", () => new GameOptimizerView()), "Game");
        if (nav == NavFriends) return (GetView("Friends", () => new FriendsView()), "Friends");
        if (nav == NavGameLauncher) return (GetView("Launcher", () => new GamesLauncherView()), "Launcher");
        if (nav == NavOptimize) return (GetView("Optimize", () => new OptimizeView()), "Optimize");
        if (nav == NavAdvanced) return (GetView("Advanced", () => new AdvancedView()), "Advanced");
        if (nav == NavServices) return (GetView("Services", () => new ServicesView()), "Services");
        if (nav == NavStartup) return (GetView("Startup", () => new StartupView()), "Startup");
        if (nav == NavCleanup) return (GetView("Cleanup", () => new CleanupView()), "Cleanup");
        if (nav == NavDisk) return (GetView("Disk", () => new DiskAnalyzerView()), "Disk");
        if (nav == NavDiskHealth) return (GetView("DiskHealth", () =>
        {
            var dh = new DiskHealthView();
            // DiskHealth, Health and Ai are the only pages whose NavigateTo is wired to NavTo. It
            // is attached inside the factory, so it is attached once per window.
            dh.NavigateTo += NavTo;
            return dh;
        }), "DiskHealth");
        if (nav == NavDefrag) return (GetView("Defrag", () => new DiskOptimizeView()), "Defrag");
        if (nav == NavDebloat) return (GetView("Debloat", () => new DebloatView()), "Debloat");
        if (nav == NavPrograms) return (GetView("Programs", () => new ProgramsView()), "Programs");
        if (nav == NavMemory) return (GetView("Memory", () => new MemoryView()), "Memory");
        if (nav == NavBoost) return (GetView("Boost", () => new BoostView()), "Boost");
        if (nav == NavDrivers) return (GetView("Drivers", () => new DriverView()), "Drivers");
        if (nav == NavProtection) return (GetView("Protection", () => new ProtectionView()), "Protection");
        if (nav == NavBench) return (GetView("Bench", () => new BenchmarkView()), "Bench");
        if (nav == NavLeaderboard) return (GetView("Leaderboard", () => new LeaderboardView()), "Leaderboard");
        if (nav == NavNetwork) return (GetView("Network", () => new NetworkView()), "Network");
        if (nav == NavJournal) return (GetView("Journal", () => new JournalView()), "Journal");
        if (nav == NavHistory) return (GetView("History", () => new HistoryView()), "History");
        if (nav == NavSettings) return (GetView("Settings", () => new SettingsView()), "Settings");
        if (nav == NavAccount) return (GetView("Account", () => new AccountView()), "Account");
        if (nav == NavSupport) return (GetView("Support", () => new SupportView()), "Support");
        if (nav == NavAdmin) return (GetView("Admin", () => new AdminView()), "Admin");
        if (nav == NavAbout) return (GetView("About", () => new AboutView()), "About");
        if (nav == NavHealth) return (GetView("Health", () =>
        {
            var hv = new HealthView();
            hv.NavigateTo += NavTo;
            return hv;
        }), "Health");
        if (nav == NavAi) return (GetView("Ai", () =>
        {
            var av = new AiView();
            av.NavigateTo += NavTo;
            return av;
        }), "Ai");
        return (GetView("Dashboard", () => new DashboardView()), "Dashboard");
    }

    /// <summary>Le visiteur se connecte.</summary>
    private async void GuestSignup_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var w = new LoginWindow { Owner = this };
            // Both checks are needed: the dialog must return true and a token must now be set.
            if (w.ShowDialog() == true && !string.IsNullOrEmpty(Session.Token))
            {
                Session.IsGuest = false;
                GuestBar.Visibility = Visibility.Collapsed;
                // The profile is refreshed before TierChanged is raised so the handlers
                // (RouteCurrent, UpdateTierBadge) see the new tier. Since this runs on the UI
                // thread, the Dispatcher.Invoke in that handler runs synchronously.
                await AuthService.RefreshMeAsync();
                Session.RaiseTierChanged();
            }
        }
        catch { }
    }

    // ---------------- Recherche globale ----------------
    public class SearchEntry
    {
        public string Title { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public string NavKey { get; set; } = "";
        public string Keywords { get; set; } = "";
    }

    /// <summary>
    /// Fixed search index. Several entries share the "Boost" key, so each of them opens the same
    /// page.
    /// </summary>
    private static readonly List<SearchEntry> Catalog = new()
    {
        new() { Title = "Optimiser mon PC", Subtitle = "Optimisation en 1 clic", NavKey = "OneClick", Keywords = "optimiser booster accelerer rapide profil equilibre gaming bureautique un clic" },
        new() { Title = "Tableau de bord", Subtitle = "Vue d\'ensemble du PC", NavKey = "Dashboard", Keywords = "accueil resume infos systeme materiel configuration" },
        new() { Title = "Santé du PC", Subtitle = "Bilan complet et score", NavKey = "Health", Keywords = "diagnostic score bilan analyse temperature chaleur surchauffe etat evolution" },
        new() { Title = "Diagnostic IA", Subtitle = "Analyse par intelligence artificielle", NavKey = "Ai", Keywords = "ia intelligence artificielle rapport conseils analyse complete" },
        new() { Title = "Mémoire RAM", Subtitle = "Libérer et surveiller la mémoire", NavKey = "Memory", Keywords = "ram memoire vider nettoyer libere saturee automatique" },
        new() { Title = "Nettoyage", Subtitle = "Fichiers inutiles et caches", NavKey = "Cleanup", Keywords = "nettoyer fichiers temporaires cache espace disque menage corbeille ccleaner shaders jeux steam epic fortnite ranger bureau" },
        new() { Title = "Analyse disque", Subtitle = "Ce qui prend de la place", NavKey = "Disk", Keywords = "espace disque gros fichiers dossiers volumineux place stockage plein" },
        new() { Title = "Santé du disque", Subtitle = "Usure, température, erreurs SMART", NavKey = "DiskHealth", Keywords = "smart ssd hdd disque dur usure duree de vie temperature heures erreurs panne" },
        new() { Title = "Défragmentation", Subtitle = "Défragmenter ou TRIM selon le disque", NavKey = "Defrag", Keywords = "defragmenter defrag trim optimiser disque fragmentation" },
        new() { Title = "Pilotes", Subtitle = "Mise à jour des pilotes", NavKey = "Drivers", Keywords = "pilotes drivers nvidia amd intel carte graphique gpu mise a jour" },
        new() { Title = "Protection", Subtitle = "Antivirus et sécurité", NavKey = "Protection", Keywords = "antivirus virus defender securite malware analyse scan menace protection" },
        new() { Title = "Optimisation", Subtitle = "Réglages du registre", NavKey = "Optimize", Keywords = "registre tweaks reglages avances optimisations fps latence" },
        new() { Title = "Services", Subtitle = "Services Windows non essentiels", NavKey = "Services", Keywords = "services windows desactiver sysmain superfetch indexation" },
        new() { Title = "Démarrage", Subtitle = "Programmes lancés au démarrage", NavKey = "Startup", Keywords = "demarrage startup boot lancement automatique lent au demarrage" },
        new() { Title = "Debloat", Subtitle = "Applications Windows préinstallées", NavKey = "Debloat", Keywords = "debloat bloatware applications preinstallees supprimer apps windows" },
        new() { Title = "Programmes", Subtitle = "Désinstaller des logiciels", NavKey = "Programs", Keywords = "desinstaller programmes logiciels applications supprimer" },
        new() { Title = "Boost FPS", Subtitle = "Fermer les applications de fond", NavKey = "Boost", Keywords = "boost fps performance fermer applications fond" },
        new() { Title = "Affichage en jeu (FPS)", Subtitle = "Overlay FPS, températures, RAM", NavKey = "Boost", Keywords = "overlay fps compteur affichage en jeu superposition moniteur temperature" },
        new() { Title = "Session de jeu", Subtitle = "Préparer le PC avant de jouer", NavKey = "Boost", Keywords = "session jeu mode gaming notifications couper preparer jouer" },
        new() { Title = "Corriger les figements du navigateur", Subtitle = "Chrome, Edge, Brave qui se figent", NavKey = "Boost", Keywords = "chrome edge brave navigateur fige freeze bloque plante gel reduire agrandir" },
        new() { Title = "Avancé", Subtitle = "Réglages pour utilisateurs avancés", NavKey = "Advanced", Keywords = "avance expert hibernation timer latence msi telemetrie confidentialite" },
        new() { Title = "Mes jeux", Subtitle = "Lancer un jeu optimisé", NavKey = "Launcher", Keywords = "jeux lanceur launcher lancer demarrer jeu" },
        new() { Title = "Optimiser un jeu", Subtitle = "Réglages dédiés par jeu", NavKey = "Game", Keywords = "fortnite valorant cs2 apex warzone lol jeu optimiser reglages" },
        new() { Title = "Amis Fortnite", Subtitle = "Trier, supprimer, débloquer", NavKey = "Friends", Keywords = "amis fortnite epic supprimer amis bloques debloquer demandes liste" },
        new() { Title = "Stream", Subtitle = "Réglages pour le direct", NavKey = "Stream", Keywords = "stream streaming obs twitch live direct encodeur bitrate" },
        new() { Title = "Benchmark", Subtitle = "Tester les performances", NavKey = "Bench", Keywords = "benchmark test performance score gflops cpu gpu comparaison equilibre bottleneck" },
        new() { Title = "Classement", Subtitle = "Se comparer aux autres joueurs", NavKey = "Leaderboard", Keywords = "classement leaderboard rang comparer joueurs meilleur" },
        new() { Title = "Réseau & DNS", Subtitle = "Ping, DNS et débit", NavKey = "Network", Keywords = "reseau internet dns ping latence debit speed test connexion lag wifi" },
        new() { Title = "Journal", Subtitle = "Annuler les modifications", NavKey = "Journal", Keywords = "journal annuler revenir arriere restaurer modifications historique changements" },
        new() { Title = "Historique", Subtitle = "Vos actions récentes", NavKey = "History", Keywords = "historique activite actions passees" },
        new() { Title = "Paramètres", Subtitle = "Thème, entretien automatique, profils", NavKey = "Settings", Keywords = "parametres reglages theme couleur accent entretien automatique planifie export import config demarrage windows" },
        new() { Title = "Compte", Subtitle = "Abonnement et facturation", NavKey = "Account", Keywords = "compte abonnement pro premium payer facture resilier annuler carte cadeau parrainage" },
        new() { Title = "Support", Subtitle = "Contacter l\'équipe", NavKey = "Support", Keywords = "support aide ticket contact probleme question sav" },
        new() { Title = "À propos", Subtitle = "Version et informations", NavKey = "About", Keywords = "a propos version informations legal" },
    };

    private static string Normalize(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Lowercasing and then decomposing to FormD splits each accented letter into a base letter
        // plus a combining mark. Dropping the marks turns "Santé du disque" into "sante du
        // disque", so accented and plain queries match alike.
        var formD = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(formD.Length);
        foreach (var ch in formD)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
        return sb.ToString();
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // Normalization is applied to both the query and the catalog text, so the two compare in
        // the same form.
        var q = Normalize((SearchBox.Text ?? "").Trim());
        if (q.Length == 0)
        {
            SearchResults.Visibility = Visibility.Collapsed;
            NavScroll.Visibility = Visibility.Visible;
            return;
        }
        // Each word must appear somewhere in the title, subtitle or keywords, in any order.
        // "disque temperature" matches "Santé du disque" through its subtitle and keywords.
        var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var hits = new List<(SearchEntry e, int rank)>();
        foreach (var entry in Catalog)
        {
            if (entry.NavKey == "Admin" && !Session.IsAdmin) continue;  // masqué aux non-admins
            var title = Normalize(entry.Title);
            var hay = title + " " + Normalize(entry.Subtitle) + " " + Normalize(entry.Keywords);
            if (!words.All(w => hay.Contains(w))) continue;
            // The rank uses the whole query against the title only. For "disque", "Analyse disque"
            // and "Santé du disque" rank 1 (title contains it), while "Défragmentation" ranks 2
            // (keyword match only). Titles that start with the query rank 0.
            int rank = title.StartsWith(q) ? 0 : (title.Contains(q) ? 1 : 2);
            hits.Add((entry, rank));
        }
        // Sorted by rank, then alphabetically by the original title.
        var ordered = hits.OrderBy(h => h.rank).ThenBy(h => h.e.Title).Select(h => h.e).ToList();
        SearchResults.ItemsSource = ordered;
        SearchResults.Visibility = Visibility.Visible;
        NavScroll.Visibility = Visibility.Collapsed;
        // Selecting the first hit lets Enter open it at once without touching the list.
        if (ordered.Count > 0) SearchResults.SelectedIndex = 0;
    }

    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        // Handled on the search box so the arrows move the list selection while the keyboard focus
        // stays in the text field.
        if (e.Key == Key.Escape) { ClearSearch(); e.Handled = true; }
        else if (e.Key == Key.Enter) { OpenSelectedResult(); e.Handled = true; }   // Entrée → ouvre le résultat sélectionné
        else if (e.Key == Key.Down && SearchResults.Items.Count > 0)
        { SearchResults.SelectedIndex = Math.Min(SearchResults.SelectedIndex + 1, SearchResults.Items.Count - 1); e.Handled = true; }
        else if (e.Key == Key.Up && SearchResults.Items.Count > 0)
        { SearchResults.SelectedIndex = Math.Max(SearchResults.SelectedIndex - 1, 0); e.Handled = true; }
    }

    private void SearchResults_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { OpenSelectedResult(); e.Handled = true; }
        else if (e.Key == Key.Escape) { ClearSearch(); e.Handled = true; }
    }

    private void SearchResult_Click(object sender, MouseButtonEventArgs e) => OpenSelectedResult();

    private void OpenSelectedResult()
    {
        if (SearchResults.SelectedItem is not SearchEntry entry) return;
        var target = ButtonForKey(entry.NavKey);
        // The search is cleared before the button is checked, so the nav list is visible again
        // when Nav_Checked shows the page. An unknown key gives null and only clears the search.
        ClearSearch();
        if (target != null) target.IsChecked = true;
    }

    private void ClearSearch()
    {
        // Setting the text also raises Search_Changed, whose empty-query branch gives the same
        // visibility as the two lines below.
        SearchBox.Text = "";
        SearchResults.Visibility = Visibility.Collapsed;
        NavScroll.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Maps the keys used by Catalog and Resolve to their buttons. Any other key gives null.
    /// </summary>
    private RadioButton? ButtonForKey(string key) => key switch
    {
        "OneClick" => NavOneClick, "Dashboard" => NavDashboard, "Health" => NavHealth, "Ai" => NavAi, "Memory" => NavMemory,
        "Cleanup" => NavCleanup, "Disk" => NavDisk, "DiskHealth" => NavDiskHealth, "Defrag" => NavDefrag,
        "Drivers" => NavDrivers, "Protection" => NavProtection, "Optimize" => NavOptimize, "Services" => NavServices,
        "Startup" => NavStartup, "Debloat" => NavDebloat, "Programs" => NavPrograms,
        "Boost" => NavBoost, "Advanced" => NavAdvanced, "Launcher" => NavGameLauncher,
        "Game" => NavGame, "Friends" => NavFriends, "Stream" => NavStream,
        "Bench" => NavBench, "Leaderboard" => NavLeaderboard, "Network" => NavNetwork, "Journal" => NavJournal,
        "History" => NavHistory, "Settings" => NavSettings, "Account" => NavAccount,
        "Support" => NavSupport, "Admin" => NavAdmin, "About" => NavAbout, _ => null };
    // ---------------- Fin recherche ----------------

    private void UpdateTierBadge()
    {
        // Guarded against null because this is also called through the TierChanged handler, which
        // could run before the named controls exist.
        if (TierBadgeText != null) TierBadgeText.Text = Entitlements.TierLabel;
        // The admin header and the admin button are shown only while the session is an admin one,
        // and hidden again when the tier changes back.
        var vis = Session.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        if (AdminNavHeader != null) AdminNavHeader.Visibility = vis;   // section ADMINISTRATION
        if (NavAdmin != null) NavAdmin.Visibility = vis;
    }

    private void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Max_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        // Fermer la fenêtre la cache dans le tray : l'application continue de tourner.
        if (!TrayService.ReallyExit)
        {
            e.Cancel = true;
            Hide();
            TrayService.Notify("Valvovel tourne en arrière-plan",
                "Clic droit sur l\'icône près de l\'horloge pour quitter.");
        }
        base.OnClosing(e);
    }

    private async void QuickClean_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled during the clean so a second click cannot start an overlapping
        // run.
        QuickBtn.IsEnabled = false;
        QuickBtn.Content = "…";
        // Runs on a pool thread. The returned amount is shown as is, followed by the "Mo" label.
        var freed = await Task.Run(() => MemoryService.Clean(true, true, true, false));
        QuickBtn.Content = $"✓ {freed} Mo";
        // The result stays on the button for 2.5 s, then the label and the enabled state are
        // restored.
        await Task.Delay(2500);
        QuickBtn.Content = "Nettoyer la RAM";
        QuickBtn.IsEnabled = true;
    }

    private void Window_StateChanged(object sender, EventArgs e)
    {
        // The glyph follows the window state whether it changed through Max_Click or through the
        // system, such as a double-click on the title bar.
        if (MaxBtn != null)
            MaxBtn.Content = WindowState == WindowState.Maximized ? GlyphRestore : GlyphMaximize;
    }
}
