/*
 * Builds release-note content in code from Changelog, either the latest release alone or every
 * release in list order. Each release becomes a stacked block, and in full-history mode that block
 * has a version badge, a date and a headline. It then gets up to three colour-coded bullet
 * sections for added, improved and fixed items. Opening the window also calls Changelog.MarkSeen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LansaNex.Services;

namespace LansaNex;

/// <summary>
/// Fenêtre « Quoi de neuf » : la dernière version seule, ou l'historique complet.
/// </summary>
public partial class WhatsNewWindow : Window
{
    /// <summary>
    /// Shared static brushes: Purple is used both for version badges and for the "Corrections"
    /// section, while Line draws the separator between releases.
    /// </summary>
    private static readonly Brush Purple = new SolidColorBrush(Color.FromRgb(168, 85, 247));
    private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(52, 211, 153));
    private static readonly Brush Blue = new SolidColorBrush(Color.FromRgb(96, 165, 250));
    private static readonly Brush Text = new SolidColorBrush(Color.FromRgb(229, 231, 235));
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(156, 163, 175));
    private static readonly Brush Line = new SolidColorBrush(Color.FromRgb(31, 32, 48));

    public WhatsNewWindow(bool onlyLatest = false)
    {
        InitializeComponent();

        if (onlyLatest)
        {
            // In latest-only mode the version and headline go into the window title and subtitle,
            // which is why BuildRelease leaves out its own header in that mode.
            TitleLabel.Text = $"Quoi de neuf en {Changelog.Latest?.Version} ?";
            SubtitleLabel.Text = Changelog.Latest?.Headline ?? "";
            FootLabel.Text = "Retrouvez l'historique complet dans l'onglet À propos.";
        }
        else
        {
            TitleLabel.Text = "Historique des versions";
            SubtitleLabel.Text = "Tout ce qui a changé dans LansaNex, de la première version à aujourd'hui.";
            FootLabel.Text = $"Version installée : {AppVersion.Current}";
        }

        List<ReleaseNote> releases;
        // When there is no latest release, even a latest-only request falls back to showing the
        // full list.
        if (!onlyLatest || Changelog.Latest == null)
            releases = Changelog.Releases;
        else
            releases = new List<ReleaseNote> { Changelog.Latest };

        // Only the first block is treated differently: it gets a smaller top margin and no
        // separator line above it.
        bool first = true;
        foreach (var rel in releases)
        {
            Body.Children.Add(BuildRelease(rel, first, onlyLatest));
            first = false;
        }

        // Marque comme vu : le popup ne se réaffichera pas pour cette version.
        Changelog.MarkSeen();
    }

    private UIElement BuildRelease(ReleaseNote r, bool first, bool onlyLatest)
    {
        // Example: the first release gets 14 of top margin; each later one gets 26 plus a 1 px
        // line with 20 below it, which separates the entries.
        var panel = new StackPanel { Margin = new Thickness(0, first ? 14 : 26, 0, 0) };
        if (!first)
            panel.Children.Add(new Border { Height = 1, Background = Line, Margin = new Thickness(0, 0, 0, 20) });

        if (!onlyLatest)
        {
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(new Border
            {
                Background = Purple, CornerRadius = new CornerRadius(7), Padding = new Thickness(9, 3, 9, 4),
                Child = new TextBlock { Text = r.Version, Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 13 },
            });
            header.Children.Add(new TextBlock
            {
                Text = r.Date, Foreground = Muted, FontSize = 12.5,
                Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            });
            panel.Children.Add(header);
            panel.Children.Add(new TextBlock
            {
                Text = r.Headline, Foreground = Text, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 9, 0, 0),
            });
        }

        // Sections are always in this order, and empty ones add nothing, so a release with no
        // items shows only its header.
        AddSection(panel, "Nouveautés", r.Added, Green);
        AddSection(panel, "Améliorations", r.Improved, Blue);
        AddSection(panel, "Corrections", r.Fixed, Purple);
        return panel;
    }

    private void AddSection(StackPanel parent, string title, List<string> items, Brush color)
    {
        // Null and empty lists are treated the same way, so neither adds a section title.
        if (items == null || items.Count == 0) return;

        parent.Children.Add(new TextBlock
        {
            Text = title, Foreground = color, FontSize = 11.5, FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 16, 0, 6),
        });

        foreach (var item in items)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 7) };
            // A fixed 16-wide column holds the bullet, and the star column lets the text wrap
            // across the remaining width.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var dot = Dot(color);
            Grid.SetColumn(dot, 0);
            row.Children.Add(dot);

            var label = new TextBlock
            {
                Text = item, Foreground = Muted, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                LineHeight = 19, Margin = new Thickness(0, -1, 6, 0),
            };
            Grid.SetColumn(label, 1);
            row.Children.Add(label);

            parent.Children.Add(row);
        }
    }

    /// <summary>
    /// The 5×5 dot sits 7 from the top, so it lines up with the first text line of a wrapped item
    /// and not with its vertical centre.
    /// </summary>
    private static UIElement Dot(Brush color) => new System.Windows.Shapes.Ellipse
    {
        Width = 5, Height = 5, Fill = color,
        VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(2, 7, 0, 0),
    };

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();
}
