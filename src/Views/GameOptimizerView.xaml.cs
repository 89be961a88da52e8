/*
 * Shows the game catalog as clickable cards and runs system and per-game optimizations for the
 * selected title. Build loads the catalog once and records each card in _cards, so Select can move
 * the highlight and fill the detail area. Optimize_Click chains system tweaks, game config, a
 * launch-option copy and a priority boost, while Deep_Click runs only the config step. Each async
 * handler captures the selected game and compares it by reference to _selected after awaiting, so
 * results for a game the user has since left are dropped. The session toggles write straight into
 * GameSessionService and save at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using LansaNex.Services;

namespace LansaNex.Views;

/// <summary>Optimiseur de jeu : un clic applique un booster complet adapté au titre sélectionné.</summary>
public partial class GameOptimizerView : UserControl, IRefreshable
{
    /// <summary>
    /// Stays null until the first Build, which makes it a flag that stops later Loaded events from
    /// rebuilding the cards.
    /// </summary>
    private List<GameProfile>? _games;
    /// <summary>
    /// Async handlers compare this by reference with the game they captured, to tell whether a
    /// newer card was picked while they awaited.
    /// </summary>
    private GameProfile? _selected;
    /// <summary>
    /// Filled by MakeCard and cleared together with GamesPanel, so every card on screen has exactly
    /// one entry for Select to restyle.
    /// </summary>
    private readonly Dictionary<GameProfile, Border> _cards = new();

    public GameOptimizerView()
    {
        InitializeComponent();
        // Loaded can fire again when the view re-enters the visual tree; Build then only reapplies
        // tier state, and LoadSession resubscribes.
        Loaded += (_, _) => { Build(); LoadSession(); };
        // Detaching from the static event on Unloaded stops it from keeping this view alive and
        // updating a control that is off screen.
        Unloaded += (_, _) => GameSessionService.SessionChanged -= OnSessionChanged;
    }

    #region Session (optimisation auto en tâche de fond)

    /// <summary>
    /// Guards the Click handlers so they do not write settings back while LoadSession copies those
    /// settings into the toggles.
    /// </summary>
    private bool _sessLoading;

    private void LoadSession()
    {
        _sessLoading = true;
        SessAutoToggle.IsChecked = GameSessionService.AutoEnabled;
        SessFocusToggle.IsChecked = GameSessionService.FocusEnabled;
        _sessLoading = false;
        // Removing before adding keeps a single subscription however many times Loaded fires.
        GameSessionService.SessionChanged -= OnSessionChanged;
        GameSessionService.SessionChanged += OnSessionChanged;
    }

    /// <summary>
    /// Dispatcher.Invoke runs the text update on the UI thread whichever thread raises
    /// SessionChanged.
    /// </summary>
    private void OnSessionChanged(string msg) => Dispatcher.Invoke(() => { if (SessStatus is not null) SessStatus.Text = msg; });

    private void SessAuto_Click(object sender, RoutedEventArgs e)
    {
        if (_sessLoading) return;
        // IsChecked is a nullable bool, so comparing with true turns the indeterminate state into
        // false.
        GameSessionService.AutoEnabled = SessAutoToggle.IsChecked == true;
        GameSessionService.Save();
        SessStatus.Text = GameSessionService.AutoEnabled
            ? "Auto-optimisation activée — lance un jeu, Valvovel s'occupe du reste."
            : "Auto-optimisation désactivée.";
    }

    private void SessFocus_Click(object sender, RoutedEventArgs e)
    {
        if (_sessLoading) return;
        GameSessionService.FocusEnabled = SessFocusToggle.IsChecked == true;
        GameSessionService.Save();
    }

    private void Agg_Changed(object sender, RoutedEventArgs e)
    {
        // ApplyTierUi reads this saved preference back when it rebuilds the checkbox state.
        GameSessionService.Aggressive = AggCheck.IsChecked == true;
        GameSessionService.Save();
    }

    #endregion

    public void Refresh()
    {
        // Recalcule l'état des boutons premium (optimisation agressive) quand le palier change.
        ApplyTierUi();
    }

    private async void Build()
    {
        // Only the first call loads the catalog and creates cards; later calls go straight to
        // ApplyTierUi.
        if (_games == null)
        {
            _games = await GameCatalog.LoadAsync();
            GamesPanel.Children.Clear();
            _cards.Clear();
            foreach (GameProfile g in _games)
                GamesPanel.Children.Add(MakeCard(g));
        }
        ApplyTierUi();
    }

    private Border MakeCard(GameProfile g)
    {
        var content = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var logoArea = new Grid { Height = 46, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        var emoji = new TextBlock { Text = g.Emoji, FontSize = 30, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        logoArea.Children.Add(emoji);
        if (!string.IsNullOrWhiteSpace(g.Logo))
        {
            // URLs containing "steamstatic" are treated as wide banners limited to 128×46; other
            // logos are capped at 92×30 and wrapped in a light badge.
            bool wide = g.Logo.Contains("steamstatic");
            var img = new Image { MaxHeight = wide ? 46 : 30, MaxWidth = wide ? 128 : 92, Stretch = Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            FrameworkElement logoEl = img;
            if (!wide)   // logos transparents → petit badge clair pour la lisibilité
            {
                logoEl = new Border
                {
                    Child = img, CornerRadius = new CornerRadius(8),
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(238, 239, 245)),
                    Padding = new Thickness(8, 5, 8, 5),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
            }
            // The logo starts collapsed behind the emoji, so if loading fails the emoji simply
            // remains as the fallback.
            logoEl.Visibility = Visibility.Collapsed;
            logoArea.Children.Add(logoEl);
            // The task is discarded so card creation does not wait for the download; LoadLogoAsync
            // swaps the visuals when it completes.
            _ = LoadLogoAsync(g.Logo, img, logoEl, emoji);
        }
        content.Children.Add(logoArea);
        content.Children.Add(new TextBlock { Text = g.Name, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextBrush"), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
        var card = new Border
        {
            Style = (Style)FindResource("Card"), Width = 150, Height = 98,
            Margin = new Thickness(0, 0, 12, 12), Padding = new Thickness(8),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        card.Child = content;
        card.Tag = g;
        // The lambda captures this card's profile, so each card selects its own game.
        card.MouseLeftButtonUp += (_, _) => Select(g);
        _cards[g] = card;
        return card;
    }

    /// <summary>Charge un logo distant et l'affiche à la place de l'emoji (s'il est chargeable).</summary>
    private static async Task LoadLogoAsync(string url, Image img, FrameworkElement logoEl, TextBlock emoji)
    {
        BitmapImage? bmp = await LogoCache.GetAsync(url);
        // A null bitmap leaves the emoji visible and the logo collapsed.
        if (bmp is not null)
        {
            img.Source = bmp;
            logoEl.Visibility = Visibility.Visible;
            emoji.Visibility = Visibility.Collapsed;
        }
    }

    private async void Select(GameProfile g)
    {
        _selected = g;
        // Surlignage de la carte sélectionnée.
        foreach (var kv in _cards)
        {
            // ReferenceEquals means the highlight follows the exact profile instance used as the
            // dictionary key, not any equality override.
            kv.Value.BorderBrush = (Brush)FindResource(ReferenceEquals(kv.Key, g) ? "CyanBrush" : "BorderBrush");
            kv.Value.BorderThickness = new Thickness(ReferenceEquals(kv.Key, g) ? 1.6 : 1.0);
        }

        DetailCard.Visibility = Visibility.Visible;
        GameTitle.Text = g.Emoji + "  " + g.Name;
        OptStatus.Text = "";
        // Clears result lines left from the previously selected game.
        ResultPanel.Children.Clear();

        if (!string.IsNullOrWhiteSpace(g.LaunchOptions))
        {
            LaunchText.Text = g.LaunchOptions;
            LaunchBox.Visibility = Visibility.Visible;
        }
        else LaunchBox.Visibility = Visibility.Collapsed;

        TipsPanel.Children.Clear();
        foreach (string t in g.Tips) TipsPanel.Children.Add(MakeTip(t));

        ApplyTierUi();

        DetectText.Text = "Recherche de l'installation…";
        // The disk search runs on the thread pool so the UI stays responsive.
        string? exe = await Task.Run(() => GameOptimizerService.LocateExe(g));
        // If another card was chosen during the search, this result is dropped; the newer Select
        // call writes its own detection text.
        if (!ReferenceEquals(_selected, g)) return;
        DetectText.Text = exe is not null
            ? "✓ Jeu détecté : " + exe
            : "Jeu non détecté sur le disque — les réglages système seront quand même appliqués (lance le jeu une fois pour activer le réglage GPU par jeu).";
    }

    private Border MakeTip(string text)
    {
        // Builds one bullet row, a cyan dot followed by wrapping muted text, used both for tips
        // and for result lines.
        var dot = new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Margin = new Thickness(0, 7, 10, 0), VerticalAlignment = VerticalAlignment.Top, Fill = (Brush)FindResource("CyanBrush") };
        var tb = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = (Brush)FindResource("TextMutedBrush") };
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 7) };
        sp.Children.Add(dot);
        sp.Children.Add(tb);
        return new Border { Child = sp };
    }

    // ------------------------------------------------------------------ Palier / optimisation agressive

    private void ApplyTierUi()
    {
        // Only premium users see their saved preference; others get a disabled, unchecked box and
        // a Premium label on the priority button.
        bool premium = Session.IsPremium;
        AggCheck.IsEnabled = premium;
        AggCheck.IsChecked = premium && GameSessionService.Aggressive;
        AggSub.Text = premium ? "Priorité système max + planification GPU." : "Réservé au plan Premium.";
        PriorityBtn.Content = premium ? "Booster la priorité maintenant" : "Booster la priorité (Premium)";
    }

    // ------------------------------------------------------------------ Actions

    private async void Optimize_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null) return;
        GameProfile g = _selected;
        // The tier is checked again here, so a box left checked cannot turn on aggressive mode
        // without Premium.
        bool aggressive = AggCheck.IsChecked == true && Session.IsPremium;
        // Disabling the button prevents a second overlapping run; every exit path below re-enables
        // it.
        OptBtn.IsEnabled = false;
        OptStatus.Text = "Optimisation complète de " + g.Name + "…";
        ResultPanel.Children.Clear();
        // The user may pick another card during the awaits; only the still-selected game may add
        // its result lines, otherwise they would land in the newer game's panel.
        void Show(string line) { if (ReferenceEquals(_selected, g)) ResultPanel.Children.Add(MakeTip(line)); }

        // Réglages système, en mode agressif si Premium.
        GameOptimizeResult res = await GameOptimizerService.OptimizeAsync(g, aggressive);
        // Lines go through Show, so they are skipped if the user switched games during
        // OptimizeAsync.
        foreach (string a in res.Applied) Show("✓ " + a);

        // Config propre au jeu.
        GameConfigService.DeepResult deep = await Task.Run(() => GameConfigService.Apply(g));
        foreach (string a in deep.Applied) Show("✓ " + a);
        // A revert entry is recorded only when the config really changed and a revert action
        // exists.
        if (deep.Changed && deep.Revert != null)
            ActivityLog.Record("Config jeu : " + g.Name, deep.Revert);

        // Copie les options de lancement dans le presse-papiers.
        if (!string.IsNullOrWhiteSpace(g.LaunchOptions))
        {
            // Clipboard access can throw while another process holds it; the failure is swallowed
            // and the confirmation line is not shown.
            try
            {
                System.Windows.Clipboard.SetText(g.LaunchOptions);
                Show("✓ Options de lancement copiées — colle-les dans Steam/Epic");
            }
            catch { }
        }

        // Boost de priorité en jeu (Premium, processus déjà lancé).
        if (Session.IsPremium && GameOptimizerService.BoostPriority(g))
            Show("✓ Priorité du jeu passée en « Haute »");

        // After a switch the button is re-enabled but the status text is left to the newly
        // selected game.
        if (!ReferenceEquals(_selected, g)) { OptBtn.IsEnabled = true; return; }
        // The config note is shown only when the config step changed nothing; for example Ok true,
        // Changed false and Note "n" give "✓ Name optimisé de A à Z. Bon stream !  n".
        string note = !deep.Changed && !string.IsNullOrEmpty(deep.Note) ? "  " + deep.Note : "";
        // Counts as success when either the system step or the config step applied something.
        OptStatus.Text = (res.Ok || deep.Changed)
            ? "✓ " + g.Name + " optimisé de A à Z." + (res.RebootHint ? " Un redémarrage est conseillé." : " Bon stream !") + note
            : "⚠ Rien n'a pu être appliqué (lance l'app en administrateur ?)." + note;
        OptBtn.IsEnabled = true;
    }

    private void Priority_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null) return;
        // The tier is checked before calling BoostPriority, so non-premium users get the lock
        // message instead.
        if (!Session.IsPremium)
        {
            OptStatus.Text = "🔒 Le boost de priorité en jeu est réservé au plan Premium (onglet Compte).";
            return;
        }
        // A false result is reported as the game not running.
        bool ok = GameOptimizerService.BoostPriority(_selected);
        OptStatus.Text = ok
            ? "✓ Priorité du jeu passée en « Haute »."
            : "Le jeu n'est pas en cours d'exécution — lance-le puis réessaie.";
    }

    private async void Deep_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null) return;
        GameProfile g = _selected;
        DeepBtn.IsEnabled = false;
        OptStatus.Text = "Optimisation poussée de " + g.Name + "…";
        var res = await Task.Run(() => GameConfigService.Apply(g));
        // Drops results that belong to a game the user has since left.
        if (!ReferenceEquals(_selected, g)) { DeepBtn.IsEnabled = true; return; }
        // Unlike Optimize_Click, the panel is not cleared first, so lines add up across repeated
        // runs for the same game.
        foreach (string a in res.Applied) ResultPanel.Children.Add(MakeTip("✓ " + a));
        if (res.Changed && res.Revert != null)
            ActivityLog.Record("Config jeu : " + g.Name, res.Revert);
        // Three outcomes: changed with an optional note, unchanged with a note, or unchanged with
        // no note, which shows the no-config message.
        OptStatus.Text = res.Changed
            ? "✓ Config de " + g.Name + " optimisée." + (string.IsNullOrEmpty(res.Note) ? "" : "  " + res.Note)
            : (string.IsNullOrEmpty(res.Note) ? "Aucune config auto pour ce jeu." : res.Note);
        DeepBtn.IsEnabled = true;
    }

    private void CopyLaunch_Click(object sender, RoutedEventArgs e)
    {
        // Copies the text shown in the launch box, which Select filled from the profile's
        // LaunchOptions.
        if (string.IsNullOrWhiteSpace(LaunchText.Text)) return;
        try
        {
            System.Windows.Clipboard.SetText(LaunchText.Text);
            OptStatus.Text = "✓ Options de lancement copiées dans le presse-papiers.";
        }
        catch { OptStatus.Text = "⚠ Copie impossible."; }
    }
}
