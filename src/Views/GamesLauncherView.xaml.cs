/*
 * Shows a tile per playable game: manually added games first, then catalog games that detection
 * found installed, each with a Play button. Detection runs on a background task capped at 15
 * seconds, and its result goes into a static cache that every later rebuild reuses until a rescan
 * is requested. Play first switches to high performance (or runs the full per-game optimization
 * for Pro), then resolves and launches the game while updating the status line. The _busy flag
 * keeps a second Play click from starting while a launch is still in progress.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using LansaNex.Services;

namespace LansaNex.Views;

public partial class GamesLauncherView : UserControl, IRefreshable
{
    /// <summary>
    /// Set for the whole of PlayProfile or PlayCustom so that overlapping clicks return at once;
    /// every path that finishes normally resets it.
    /// </summary>
    private bool _busy;
    // Mémoire : dernière détection connue (chemin par jeu), gardée pour toute
    // la session — ainsi revenir sur le lanceur est quasi instantané.
    private static Dictionary<string, string>? _detCache;

    public GamesLauncherView()
    {
        InitializeComponent();
        // Construction asynchrone : l'UI reste fluide dès l'ouverture.
        Loaded += (_, _) => Build(false);
    }

    /// <summary>
    /// Reuses the cached detection; only the refresh button passes true to force a new scan.
    /// </summary>
    public void Refresh() => Build(false);

    private void RefreshGames_Click(object sender, RoutedEventArgs e) => Build(true);

    /// <summary>
    /// Without a rescan and with a cache present, no await runs and the tiles are rebuilt
    /// synchronously from the cache.
    /// </summary>
    private async void Build(bool rescan)
    {
        var catalog = GameOptimizerService.GetGames();
        var customs = CustomGamesService.List();

        if (_detCache == null || rescan)
        {
            // Empties the panel before the await so stale tiles are not shown while the scan runs.
            GamesPanel.Children.Clear();
            LauncherStatus.Text = "Détection des jeux installés…";
            // On n'attend jamais plus de 15 s la détection : si elle ne répond
            // pas à temps, on affiche quand même les jeux ajoutés à la main,
            // qui eux ne dépendent pas du scan.
            var detTask = Task.Run(() => GameLauncherService.DetectAll(catalog));
            // If the delay finishes first, or detection faults or is cancelled, an empty
            // dictionary is cached and the scan's late result is discarded. For example, a
            // 20-second scan leaves only custom tiles and "0 jeu(x)" until the next rescan.
            _detCache = await Task.WhenAny(detTask, Task.Delay(15000)) == detTask && detTask.Status == TaskStatus.RanToCompletion
                ? detTask.Result
                : new Dictionary<string, string>();
        }
        // Needed again because the cached path skips the clear above, and a rescan may have been
        // awaited.
        GamesPanel.Children.Clear();

        // Jeux ajoutés manuellement en premier.
        foreach (var c in customs)
            GamesPanel.Children.Add(CustomTile(c));

        // Catalogue : seuls les jeux réellement installés.
        int installed = 0;
        foreach (var g in catalog)
        {
            // Catalog games absent from the detection result get no tile; the found path feeds the
            // icon lookup.
            if (!_detCache.TryGetValue(g.Id, out var exe)) continue;
            installed++;
            GamesPanel.Children.Add(CatalogTile(g, exe));
        }

        // For example, 3 detected and 2 added gives "3 jeu(x) installé(s) · 2 ajouté(s). Clique
        // sur Jouer…".
        if (installed == 0 && customs.Count == 0)
            LauncherStatus.Text = "Aucun jeu installé détecté. Clique sur « + Ajouter un jeu » pour pointer vers le raccourci ou le .exe d'un jeu.";
        else
            LauncherStatus.Text = $"{installed} jeu(x) installé(s)" + (customs.Count > 0 ? $" · {customs.Count} ajouté(s)" : "") + ". Clique sur Jouer pour optimiser puis lancer.";
    }

    private Border CatalogTile(GameProfile g, string exePath)
    {
        var panel = new StackPanel();
        panel.Children.Add(GameIcon(exePath, g.Emoji));
        panel.Children.Add(Title(g.Name));
        panel.Children.Add(Status("● Installé", Color.FromRgb(34, 197, 94)));
        var play = PlayButton();
        play.Tag = g;
        // The handler reads the profile back from the button's Tag rather than capturing it.
        play.Click += async (s, _) => await PlayProfile((GameProfile)((Button)s).Tag);
        panel.Children.Add(play);
        return Tile(panel);
    }

    private Border CustomTile(CustomGame c)
    {
        var panel = new StackPanel();
        panel.Children.Add(GameIcon(c.Path, "🎮"));
        panel.Children.Add(Title(c.Name));
        panel.Children.Add(Status("● Ajouté", Color.FromRgb(34, 197, 94)));
        var play = PlayButton();
        play.Tag = c;
        play.Click += async (s, _) => await PlayCustom((CustomGame)((Button)s).Tag);
        panel.Children.Add(play);
        var rm = new Button { Style = (Style)FindResource("GhostButton"), Content = "Retirer", Height = 32, Margin = new Thickness(0, 8, 0, 0), Tag = c };
        // After removal, the rebuild uses the cached detection, so no rescan happens.
        rm.Click += (s, _) => { CustomGamesService.Remove(((CustomGame)((Button)s).Tag).Id); Build(false); };
        panel.Children.Add(rm);
        return Tile(panel);
    }

    private async Task PlayProfile(GameProfile g)
    {
        if (_busy) return;
        _busy = true;
        LauncherStatus.Text = $"Optimisation pour {g.Name}…";
        // Pro : optimisation complète + spécifique au jeu. Gratuit : on bascule
        // quand même en haute performance (sans chercher les processus à couper),
        // ce qui rend le lancement « jeu » gratuit complet sans perdre la valeur Pro.
        string optMsg;
        if (Session.IsPro)
        {
            var res = await GameOptimizerService.OptimizeAsync(g, Entitlements.CanAggressive);
            optMsg = $"{res.Applied.Count} optimisation(s) appliquée(s)";
        }
        else
        {
            // Any failure to change the power plan is swallowed so the launch still goes ahead.
            await Task.Run(() => { try { PowerService.SetHighPerformance(); } catch { } });
            optMsg = "mode haute performance (optimisation complète par jeu avec Pro)";
        }
        LauncherStatus.Text = $"Lancement de {g.Name}…";
        // Résolution hors du thread UI : ne fige jamais la fenêtre.
        // Seul le lancement final retouche l'UI.
        var target = await Task.Run(() => GameLauncherService.Resolve(g));
        // Clears _busy before the early return; otherwise every later Play click would be ignored.
        if (!target.Ok) { LauncherStatus.Text = "⚠ " + target.Error; _busy = false; return; }
        bool ok = GameLauncherService.Launch(target);
        LauncherStatus.Text = ok ? $"✓ {g.Name} lancé — {optMsg}." : $"⚠ Impossible de lancer {g.Name}.";
        // The history log is not awaited, so a slow or failing call does not hold back the
        // finished launch.
        if (ok) _ = CloudService.LogHistoryAsync("game", $"Lancement de {g.Name} (optimisé)", optMsg, null);
        _busy = false;
    }

    private async Task PlayCustom(CustomGame c)
    {
        if (_busy) return;
        _busy = true;
        LauncherStatus.Text = "Optimisation…";
        await Task.Run(() => { try { PowerService.SetHighPerformance(); } catch { } });
        // Any path containing "://" is treated as a URL-style link and flagged as such to
        // LaunchRaw.
        bool url = c.Path.Contains("://");
        bool ok = GameLauncherService.LaunchRaw(c.Path, c.Args, url);
        LauncherStatus.Text = ok ? $"✓ {c.Name} lancé (mode haute performance)." : $"⚠ Impossible de lancer {c.Name} — vérifie le chemin.";
        _busy = false;
    }

    private void AddGame_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choisissez le jeu (.exe ou raccourci .lnk)",
            Filter = "Jeux et raccourcis (*.exe;*.lnk;*.url)|*.exe;*.lnk;*.url|Tous les fichiers (*.*)|*.*"
        };
        if (dlg.ShowDialog() != true) return;
        // The tile name comes from the chosen file, e.g. "Jeu.lnk" becomes "Jeu"; arguments are
        // stored empty.
        string name = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);
        // Only IO errors are caught; on failure the status explains why and the tiles are not
        // rebuilt.
        try { CustomGamesService.Add(name, dlg.FileName, ""); }
        catch (System.IO.IOException) { LauncherStatus.Text = $"⚠ « {name} » n'a pas pu être enregistré (fichier verrouillé ou disque plein ?)."; return; }
        LauncherStatus.Text = $"✓ « {name} » ajouté.";
        Build(false);
    }

    // --- Helpers visuels ------------------------------------------------
    private UIElement GameIcon(string path, string emoji)
    {
        // Requests a 64-pixel icon that is shown at 46 pixels; a null result falls back to the
        // emoji.
        var icon = Helpers.IconExtractor.FromFile(path, 64);
        if (icon != null)
            return new Image { Source = icon, Width = 46, Height = 46, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        return Emoji(emoji);
    }
    /// <summary>
    /// A null or empty emoji falls back to the controller glyph.
    /// </summary>
    private TextBlock Emoji(string e) => new() { Text = string.IsNullOrEmpty(e) ? "🎮" : e, FontSize = 34, HorizontalAlignment = HorizontalAlignment.Left };
    private TextBlock Title(string name) => new() { Text = name, FontWeight = FontWeights.SemiBold, FontSize = 15, Foreground = (Brush)FindResource("TextBrush"), Margin = new Thickness(0, 8, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
    private TextBlock Status(string text, Color col) => new() { Text = text, FontSize = 12, Foreground = new SolidColorBrush(col), Margin = new Thickness(0, 3, 0, 0) };
    private Button PlayButton() => new() { Style = (Style)FindResource("NeonButton"), Content = "▶  Jouer (optimisé)", Margin = new Thickness(0, 12, 0, 0) };
    /// <summary>
    /// Every tile gets the same fixed width and margins, so cards line up regardless of title
    /// length.
    /// </summary>
    private Border Tile(UIElement child) => new() { Style = (Style)FindResource("Card"), Width = 224, Padding = new Thickness(16), Margin = new Thickness(0, 0, 14, 14), Child = child };
}
