/*
 * Fetches the leaderboard for the chosen metric and rebuilds the list as one card per entry.
 * SetMetric stores the metric, restyles the two toggle buttons and calls Load; Refresh, Loaded and
 * the refresh button call Load directly. Load clears and refills ListPanel only if no newer Load
 * started while it awaited the cloud call. Each row is built by MakeRow from a rank badge, an
 * avatar decoded by FromDataUrl, the name with its device line, and the score. The unit label and
 * the device fallback also depend on _metric.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using LansaNex.Services;

namespace LansaNex.Views;

public partial class LeaderboardView : UserControl, IRefreshable
{
    /// <summary>
    /// "gpu" or "cpu"; it selects what Load requests, the unit under each score ("GFLOPS" only for
    /// "gpu") and which hardware name a row falls back to.
    /// </summary>
    private string _metric = "gpu";
    /// <summary>
    /// Incremented by every Load, so each call can tell whether it is still the latest one.
    /// </summary>
    private int _loadId;

    public LeaderboardView()
    {
        InitializeComponent();
        Loaded += (_, _) => Load();
    }

    public void Refresh() => Load();

    private void Gpu_Click(object sender, RoutedEventArgs e) => SetMetric("gpu");
    private void Cpu_Click(object sender, RoutedEventArgs e) => SetMetric("cpu");
    private void Refresh_Click(object sender, RoutedEventArgs e) => Load();

    private void SetMetric(string m)
    {
        _metric = m;
        GpuBtn.Style = (Style)FindResource(m == "gpu" ? "NeonButton" : "GhostButton");
        CpuBtn.Style = (Style)FindResource(m == "cpu" ? "NeonButton" : "GhostButton");
        // A local Height outranks any style setter, so both buttons stay 40 high whichever style
        // they just received.
        GpuBtn.Height = CpuBtn.Height = 40;
        Load();
    }

    private async void Load()
    {
        // Example: GPU then CPU clicked quickly gives ids 1 and 2; if the GPU reply arrives last,
        // 1 != 2 and it is dropped instead of overwriting the CPU list.
        int myId = ++_loadId;
        StatusText.Text = "Chargement du classement…";
        var list = await CloudService.GetLeaderboardAsync(_metric);
        if (myId != _loadId) return;

        // The old rows are removed only once a current response is in hand, so the previous list
        // stays visible while loading.
        ListPanel.Children.Clear();
        StatusText.Text = "";
        if (list.Count == 0)
        {
            ListPanel.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("Caption"),
                Text = "Personne dans le classement pour l'instant. Lancez un benchmark et activez votre participation dans l'onglet « Compte ».",
                Margin = new Thickness(2, 4, 0, 0)
            });
            return;
        }
        foreach (var e in list) ListPanel.Children.Add(MakeRow(e));
    }

    /// <summary>Badge de rang : médaille (or / argent / bronze) pour le top 3, numéro simple au-delà.</summary>
    private UIElement RankBadge(int rank)
    {
        // Only ranks above 3 get a plain number; any other rank reaches the medal code, where 1
        // and 2 have their own colours and every remaining value gets bronze.
        if (rank > 3)
        {
            return new TextBlock
            {
                Text = rank.ToString(), FontSize = 17, FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = (Brush)FindResource("TextMutedBrush")
            };
        }

        Color light, dark, glow;
        if (rank == 1)
        {   // Or
            light = Color.FromRgb(253, 230, 138); dark = Color.FromRgb(245, 158, 11); glow = Color.FromRgb(245, 158, 11);
        }
        else if (rank == 2)
        {   // Argent
            light = Color.FromRgb(241, 245, 249); dark = Color.FromRgb(148, 163, 184); glow = Color.FromRgb(203, 213, 225);
        }
        else
        {   // Bronze
            light = Color.FromRgb(253, 186, 116); dark = Color.FromRgb(180, 83, 9); glow = Color.FromRgb(234, 138, 58);
        }

        // StartPoint (0,0) to EndPoint (0,1) runs the gradient top to bottom, light colour at the
        // top.
        var gradient = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1)
        };
        gradient.GradientStops.Add(new GradientStop(light, 0));
        gradient.GradientStops.Add(new GradientStop(dark, 1));

        // A 30×30 border with CornerRadius 15 is a full circle; ShadowDepth 0 keeps the shadow
        // centred, so it reads as a glow.
        var badge = new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
            Background = gradient,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            Effect = new DropShadowEffect { Color = glow, BlurRadius = 13, ShadowDepth = 0, Opacity = 0.7 },
            Child = new TextBlock
            {
                Text = rank.ToString(), FontSize = 14, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(26, 16, 5)),   // texte sombre sur la médaille claire
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
            }
        };
        return badge;
    }

    private Border MakeRow(LeaderboardEntry e)
    {
        var grid = new Grid();
        // Fixed rank column, auto avatar, star name column taking the remaining width, auto score
        // column, which keeps the score pushed to the right edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Rang (badge médaille pour le top 3)
        var rank = RankBadge(e.Rank);
        Grid.SetColumn(rank, 0);

        // Avatar
        var avatarImage = FromDataUrl(e.Avatar);
        var avatar = new Ellipse
        {
            Width = 40, Height = 40, Margin = new Thickness(6, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Fill = avatarImage == null
                ? (Brush)FindResource("SurfaceAltBrush")
                : new ImageBrush(avatarImage) { Stretch = Stretch.UniformToFill }
        };
        Grid.SetColumn(avatar, 1);

        // Nom + badge "TOI" + appareil
        var namePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var nameLine = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        nameLine.Children.Add(new TextBlock
        {
            Text = e.Username, FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextBrush"), VerticalAlignment = VerticalAlignment.Center
        });
        if (e.IsMe)
            nameLine.Children.Add(new Border
            {
                Background = (Brush)FindResource("SurfaceAltBrush"), CornerRadius = new CornerRadius(5),
                Padding = new Thickness(6, 1, 6, 2), Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "TOI", FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("CyanBrush") }
            });
        namePanel.Children.Add(nameLine);
        // Appareil : CPU ou GPU selon le classement affiché (utile surtout pour le classement CPU,
        // pour distinguer des machines dont le CPU a le même nom).
        string device = !string.IsNullOrWhiteSpace(e.Device) ? e.Device : (_metric == "cpu" ? e.Cpu : e.Gpu);
        if (string.IsNullOrWhiteSpace(device) && e.IsMe)
        {
            // The local hardware is only used for the row flagged IsMe, since it describes this
            // machine alone.
            var spec = SystemInfoService.Get();
            device = _metric == "cpu" ? spec.CpuName : spec.GpuName;
        }
        // Repli gracieux : si le matériel du classement demandé est inconnu, retomber sur le GPU.
        if (string.IsNullOrWhiteSpace(device)) device = e.Gpu;
        if (!string.IsNullOrWhiteSpace(device))
            namePanel.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("Caption"), Text = device,
                Margin = new Thickness(0, 2, 0, 0)
            });
        Grid.SetColumn(namePanel, 2);

        // Score
        var scorePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        // "#,0" groups digits with the current culture's separator and shows no decimals.
        scorePanel.Children.Add(new TextBlock
        {
            Text = e.Score.ToString("#,0"), FontSize = 17, FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("TextBrush"), HorizontalAlignment = HorizontalAlignment.Right
        });
        scorePanel.Children.Add(new TextBlock
        {
            Style = (Style)FindResource("Caption"), Text = _metric == "gpu" ? "GFLOPS" : "M op/s",
            HorizontalAlignment = HorizontalAlignment.Right
        });
        Grid.SetColumn(scorePanel, 3);

        // Columns are assigned above; children are added in this order, which is also their
        // drawing order.
        grid.Children.Add(rank);
        grid.Children.Add(avatar);
        grid.Children.Add(namePanel);
        grid.Children.Add(scorePanel);

        var border = new Border
        {
            Style = (Style)FindResource("Card"),
            Padding = new Thickness(14, 10, 16, 10),
            Margin = new Thickness(0, 0, 0, 10),
            Child = grid,
            BorderBrush = e.IsMe ? (Brush)FindResource("CyanBrush") : (Brush)FindResource("BorderBrush"),
            BorderThickness = new Thickness(e.IsMe ? 1.6 : 1)
        };
        return border;
    }

    /// <summary>Décode une image data:…;base64,… en bitmap. Retourne null si absente/invalide.</summary>
    private static BitmapImage? FromDataUrl(string? dataUrl)
    {
        // Everything after the first comma is treated as base64; the part before it is not
        // checked.
        if (string.IsNullOrEmpty(dataUrl) || !dataUrl.Contains(",")) return null;
        // Any failure while decoding the base64 or the image returns null, and the avatar falls
        // back to the SurfaceAltBrush fill.
        try
        {
            var bytes = Convert.FromBase64String(dataUrl[(dataUrl.IndexOf(',') + 1)..]);
            var bmp = new BitmapImage();
            using (var ms = new MemoryStream(bytes))
            {
                bmp.BeginInit();
                // OnLoad makes EndInit read the whole stream, so the MemoryStream can be disposed
                // right after.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
            }
            // A frozen bitmap cannot be modified and can be shared across threads.
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }
}
