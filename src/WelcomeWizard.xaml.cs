/*
 * A first-run welcome window with three steps that ends by applying an optimisation preset and
 * per-game settings. Step 1 introduces the app. Step 2 shows the game catalog as clickable cards
 * whose ids build up a selection set. Step 3's button saves that selection, turns on automatic
 * game sessions, runs the balanced preset and then each selected game's config, recording reverts
 * in the activity log. A file under the user's AppData folder, checked by ShouldShow and written
 * by MarkDone, decides whether the wizard appears at all.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LansaNex.Services;

namespace LansaNex;

/// <summary>
/// Assistant d'accueil : premier lancement uniquement (fichier flag).
/// Accompagne à travers l'app, coche ses jeux puis applique l'optimisation
/// recommandée + les réglages par jeu. Tout est réversible via Journal.
/// </summary>
public partial class WelcomeWizard : Window
{
    /// <summary>
    /// Ids of the games whose cards are currently toggled on; it is written to mygames.txt and read
    /// again in Go_Click.
    /// </summary>
    private readonly HashSet<string> _selected = new();
    /// <summary>
    /// _built keeps the game grid from being rebuilt each time step 2 is entered; _done turns the
    /// Go button into a plain close button once the optimisation has run.
    /// </summary>
    private bool _built, _done;

    public WelcomeWizard()
    {
        InitializeComponent();
        SetupHandVideo();
    }

    /// <summary>
    /// La vidéo montre une main déjà animée (signe bonjour). La lire tel quel en
    /// boucle = garder l'effet naturel. Si assets/wave.mp4 est absent, le Path
    /// vectoriel de secours reste visible.
    /// </summary>
    private void SetupHandVideo()
    {
        try
        {
            var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "wave.mp4");
            // Without the video file nothing changes, so the vector hand declared in XAML stays
            // the one shown.
            if (!System.IO.File.Exists(path)) return;
            HandVideo.Source = new Uri(path, UriKind.Absolute);
            HandVideo.Visibility = Visibility.Visible;
            VectorHand.Visibility = Visibility.Collapsed;
            // Playback starts on Loaded rather than here, because the element is not yet in a live
            // tree while the constructor runs.
            Loaded += (_, _) => { try { HandVideo.Position = TimeSpan.Zero; HandVideo.Play(); } catch { } };
        }
        catch { }
    }

    private void HandVideo_Ended(object sender, RoutedEventArgs e)
    {
        // Rewinding to zero on each end is what makes the clip loop.
        try { HandVideo.Position = TimeSpan.Zero; HandVideo.Play(); } catch { }
    }

    private void HandVideo_Failed(object sender, ExceptionRoutedEventArgs e)
    {
        try
        {
            // If the media fails to open or decode after being made visible, this swaps back to
            // the vector hand.
            HandVideo.Visibility = Visibility.Collapsed;
            VectorHand.Visibility = Visibility.Visible;
        }
        catch { }
    }

    private void Step1Next_Click(object sender, RoutedEventArgs e)
    {
        Step1.Visibility = Visibility.Collapsed;
        Step2.Visibility = Visibility.Visible;
        // Loading runs in the background, so step 2 can appear before its cards are filled in.
        BuildGames();
    }

    private void Step2Back_Click(object sender, RoutedEventArgs e)
    {
        Step2.Visibility = Visibility.Collapsed;
        Step1.Visibility = Visibility.Visible;
    }

    private void Step2Next_Click(object sender, RoutedEventArgs e)
    {
        Step2.Visibility = Visibility.Collapsed;
        Step3.Visibility = Visibility.Visible;
        // The text depends only on the selection count, for example three ticked cards give "3
        // jeu(x) sélectionné(s)…"; with none, only the general preset is described.
        Step3Sub.Text = _selected.Count > 0
            ? $"{_selected.Count} jeu(x) sélectionné(s). J'applique l'optimisation recommandée + leurs réglages spécifiques. Tout est réversible."
            : "Optimisation recommandée : confort Windows, confidentialité, nettoyage RAM et hautes performances.";
    }

    private void Skip_Click(object sender, RoutedEventArgs e) => Close();

    private async void BuildGames()
    {
        if (_built) return;
        // The flag is set before the await, so a quick back-and-next while the catalog is still
        // loading does not start a second load.
        _built = true;
        try
        {
            var games = await GameCatalog.LoadAsync();
            // Clearing first drops any placeholder children that the XAML may have put in the
            // panel.
            GamesPanel.Children.Clear();
            foreach (var g in games)
                GamesPanel.Children.Add(MakeGameCard(g));
        }
        catch { }
    }

    private Border MakeGameCard(GameProfile g)
    {
        var logoCell = new Grid { Height = 44 };
        var emoji = new TextBlock
        {
            Text = string.IsNullOrEmpty(g.Emoji) ? "🎮" : g.Emoji,
            FontSize = 24, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        logoCell.Children.Add(emoji);
        // The emoji is always added first, so a card with no logo, or whose logo never loads,
        // still shows an icon.
        if (!string.IsNullOrWhiteSpace(g.Logo))
        {
            // Logo Steam = bannière paysage : plus large.
            // Logo carré : contenu plus petit + halo clair discret.
            var isSteam = g.Logo.Contains("steamstatic");
            var img = new Image
            {
                MaxHeight = isSteam ? 42 : 26,
                MaxWidth = isSteam ? 116 : 86,
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            FrameworkElement shown = img;
            if (!isSteam)
            {
                var halo = new Border
                {
                    Child = img, CornerRadius = new CornerRadius(7),
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(238, 239, 245)),
                    Padding = new Thickness(7, 4, 7, 4),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                };
                shown = halo;
            }
            // The logo stays collapsed until LoadLogoAsync has a bitmap, so a failed download
            // leaves only the emoji and no empty frame.
            shown.Visibility = Visibility.Collapsed;
            logoCell.Children.Add(shown);
            // The task is discarded on purpose: the card is returned at once and the logo fills in
            // later.
            _ = LoadLogoAsync(g.Logo, img, shown, emoji);
        }
        var stack = new StackPanel();
        stack.Children.Add(logoCell);
        stack.Children.Add(new TextBlock
        {
            Text = g.Name, FontSize = 11.5, Foreground = (System.Windows.Media.Brush)FindResource("TextBrush"),
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 5, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
        });

        var card = new Border
        {
            Style = (Style)FindResource("Card"),
            Width = 132, Height = 94, Margin = new Thickness(0, 0, 10, 10),
            Padding = new Thickness(6), Cursor = System.Windows.Input.Cursors.Hand,
            Child = stack, Tag = g,
            BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush"), BorderThickness = new Thickness(1),
        };
        // Each click flips the game's membership in _selected and shows the state as a 2 px cyan
        // border for selected and a 1 px normal border otherwise.
        card.MouseLeftButtonUp += (s, e) =>
        {
            if (_selected.Contains(g.Id))
            {
                _selected.Remove(g.Id);
                card.BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush");
                card.BorderThickness = new Thickness(1);
            }
            else
            {
                _selected.Add(g.Id);
                card.BorderBrush = (System.Windows.Media.Brush)FindResource("CyanBrush");
                card.BorderThickness = new Thickness(2);
            }
        };
        return card;
    }

    private static async Task LoadLogoAsync(string url, Image img, FrameworkElement logoEl, TextBlock emoji)
    {
        // A null result leaves the emoji visible and the logo collapsed; the image and its wrapper
        // are only shown together once there is a bitmap.
        var bmp = await LogoCache.GetAsync(url);
        if (bmp != null)
        {
            img.Source = bmp;
            logoEl.Visibility = Visibility.Visible;
            emoji.Visibility = Visibility.Collapsed;
        }
    }

    private async void Go_Click(object sender, RoutedEventArgs e)
    {
        // A second click after a finished run only closes the window, so the optimisation is never
        // applied twice from one wizard.
        if (_done) { Close(); return; }
        // The button stays disabled for the whole run, which blocks re-entry while awaits are
        // pending.
        GoBtn.IsEnabled = false;
        WizStatus.Text = "Optimisation en cours…";
        try
        {
            // Saving happens in its own try, so a write failure here still lets the optimisation
            // below go ahead.
            SaveSelection();
            GameSessionService.AutoEnabled = true;
            GameSessionService.Save();
        }
        catch { }

        // The result's Summary is reused in the final status text.
        var r = await QuickOptimize.ApplyAsync(QuickOptimize.Preset.Equilibre, true);

        // Réglages spécifiques par jeu.
        int gamesDone = 0;
        try
        {
            var games = await GameCatalog.LoadAsync();
            foreach (var id in _selected)
            {
                // Ids come from the same catalog load, so a lookup only misses if the catalog has
                // changed since the cards were built; such ids are skipped.
                var g = games.FirstOrDefault(x => x.Id == id);
                if (g == null) continue;
                // Each game is configured on a thread pool thread, one after another, so the
                // window keeps responding.
                var res = await Task.Run(() => GameConfigService.Apply(g));
                // Only games where something actually changed are counted, and a revert is logged
                // only when one was returned.
                if (res.Changed)
                {
                    gamesDone++;
                    if (res.Revert != null)
                        ActivityLog.Record("Config jeu : " + g.Name, res.Revert);
                }
            }
        }
        catch { }

        WizStatus.Text = "✓ Votre PC est prêt. " + r.Summary
                         + (gamesDone > 0 ? $" {gamesDone} jeu(x) configuré(s)." : "")
                         + "  Vous pouvez tout annuler dans le Journal.";
        GoBtn.Content = "Terminer  ✓";
        GoBtn.IsEnabled = true;
        _done = true;
    }

    private void SaveSelection()
    {
        var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LansaNex");
        System.IO.Directory.CreateDirectory(dir);
        // Ids are joined with commas, so an empty selection writes an empty file.
        System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "mygames.txt"), string.Join(",", _selected));
    }

    private void Drag(object sender, MouseButtonEventArgs e)
    {
        // Step 2 is the scrollable game grid, so dragging the window is turned off while it is
        // visible.
        if (Step2.Visibility == Visibility.Visible) return; // pas de drag en plein scroll
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    // ---- Flag : affiché une seule fois ------------------------------------
    private static string FlagPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LansaNex", "onboarded.txt");

    public static bool ShouldShow()
    {
        // If the check itself throws, the wizard is not shown.
        try { return !System.IO.File.Exists(FlagPath); }
        catch { return false; }
    }

    public static void MarkDone()
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FlagPath)!);
            // Only the file's existence matters to ShouldShow; the timestamp inside is
            // informational.
            System.IO.File.WriteAllText(FlagPath, DateTime.Now.ToString("o"));
        }
        catch { }
    }
}
