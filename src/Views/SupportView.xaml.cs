/*
 * Lets the user send new support tickets, read their own tickets and reply to them. LoadTickets
 * fetches the ticket list through CloudService and rebuilds every card. It runs from Refresh, from
 * the refresh button, and after each successful send or reply. The _busy flag makes a load that
 * starts while another is waiting return at once. TicketCard builds each card from a status badge,
 * one MessageBubble per message and its own reply box and button.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LansaNex.Services;

namespace LansaNex.Views;

public partial class SupportView : UserControl, IRefreshable
{
    /// <summary>
    /// Stays true for the whole of a load. A refresh that arrives during a load is dropped, not
    /// queued, so two loads never clear and fill the panel in turn.
    /// </summary>
    private bool _busy;

    public SupportView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The load task is discarded, so Refresh returns before the tickets arrive.
    /// </summary>
    public void Refresh() => _ = LoadTickets();

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        string subject = (SubjectBox.Text ?? "").Trim();
        string message = (MsgBox.Text ?? "").Trim();
        // Both lengths are counted after trimming. A subject needs at least 3 characters and a
        // message at least 5, so a subject of "Hi" is rejected.
        if (subject.Length < 3 || message.Length < 5)
        {
            SendStatus.Text = "⚠ Indique un sujet et un message.";
            return;
        }
        // Disabling the button while the request runs stops a double click from creating two
        // tickets.
        SendBtn.IsEnabled = false;
        SendStatus.Text = "Envoi…";
        bool ok = await CloudService.CreateTicketAsync(subject, message);
        SendBtn.IsEnabled = true;
        if (ok)
        {
            SendStatus.Text = "✓ Ticket envoyé. On te répond vite !";
            // The boxes are cleared only after success, so a failed send keeps what the user
            // typed.
            SubjectBox.Text = "";
            MsgBox.Text = "";
            await LoadTickets();
        }
        else
        {
            SendStatus.Text = "⚠ Échec de l'envoi (vérifiez votre connexion).";
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadTickets();

    private async Task LoadTickets()
    {
        if (_busy) return;
        _busy = true;
        TicketList.Children.Clear();
        // This caption is only visible while waiting; the second Clear below removes it before the
        // results are drawn.
        TicketList.Children.Add(Caption("Chargement…"));
        var tickets = await CloudService.GetMyTicketsAsync();
        TicketList.Children.Clear();
        // An empty list gets a single caption instead of cards.
        if (tickets.Count == 0)
        {
            TicketList.Children.Add(Caption("Vous n'avez pas encore de ticket."));
            _busy = false;
            return;
        }
        foreach (var t in tickets) TicketList.Children.Add(TicketCard(t));
        _busy = false;
    }

    private Border TicketCard(CloudService.Ticket t)
    {
        var body = new StackPanel();

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var subject = new TextBlock
        {
            Text = t.Subject, FontWeight = FontWeights.SemiBold, FontSize = 15,
            Foreground = (Brush)FindResource("TextBrush"), TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(subject, 0);

        // Only the exact status "open" counts as open. Any other value shows "Clos" with a grey
        // badge.
        bool open = t.Status == "open";
        var badge = StatusBadge(open ? "Ouvert" : "Clos", open ? Color.FromRgb(34, 197, 94) : Color.FromRgb(130, 130, 140));
        Grid.SetColumn(badge, 1);

        header.Children.Add(subject);
        header.Children.Add(badge);
        body.Children.Add(header);

        var messages = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Messages are shown in the order the ticket holds them.
        foreach (var m in t.Messages) messages.Children.Add(MessageBubble(m));
        body.Children.Add(messages);

        // Each card builds its own reply box, so typed replies live only inside that card until
        // the next reload.
        var replyBox = new TextBox
        {
            Height = 60,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = (Brush)FindResource("SurfaceAltBrush"),
            BorderBrush = (Brush)FindResource("BorderBrush"),
            BorderThickness = new Thickness(1),
            Foreground = (Brush)FindResource("TextBrush"),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 10, 0, 0),
            CaretBrush = (Brush)FindResource("CyanBrush"),
            FontSize = 13
        };
        body.Children.Add(replyBox);

        var replyBtn = new Button
        {
            Style = (Style)FindResource("GhostButton"),
            Height = 34,
            Content = "Répondre",
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Closes over this ticket's Id and its own reply box. Replies under 2 characters after
        // trimming are ignored. A sent reply reloads the list, which rebuilds every card and so
        // clears the reply box; a failed one is reported on the button and keeps the typed text.
        replyBtn.Click += async (_, _) =>
        {
            string text = (replyBox.Text ?? "").Trim();
            if (text.Length < 2) return;
            replyBtn.IsEnabled = false;
            bool ok = await CloudService.ReplyTicketAsync(t.Id, text);
            replyBtn.IsEnabled = true;
            if (!ok) { replyBtn.Content = "⚠ Échec de l'envoi — réessayer"; return; }
            await LoadTickets();
        };
        body.Children.Add(replyBtn);

        return new Border
        {
            Style = (Style)FindResource("Card"),
            Margin = new Thickness(0, 0, 0, 12),
            Child = body
        };
    }

    private Border MessageBubble(CloudService.TicketMessage m)
    {
        var panel = new StackPanel();
        // The sender label and its colour come from FromAdmin: purple for support, green for the
        // user.
        panel.Children.Add(new TextBlock
        {
            Text = m.FromAdmin ? "Valvovel (support)" : "Vous", FontSize = 11.5, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(m.FromAdmin ? Color.FromRgb(124, 93, 250) : Color.FromRgb(34, 197, 94))
        });
        panel.Children.Add(new TextBlock
        {
            Text = m.Text, Foreground = (Brush)FindResource("TextBrush"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
        });
        return new Border
        {
            Background = (Brush)FindResource("SurfaceAltBrush"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 8),
            Child = panel
        };
    }

    /// <summary>
    /// The badge fill uses the given colour at alpha 38 of 255 and the border uses alpha 120. Green
    /// 34,197,94 therefore gives a faint green tint with a stronger outline, while the text keeps
    /// the theme's TextBrush.
    /// </summary>
    private Border StatusBadge(string text, Color col) => new Border
    {
        CornerRadius = new CornerRadius(7),
        Padding = new Thickness(10, 4, 10, 4),
        Background = new SolidColorBrush(Color.FromArgb(38, col.R, col.G, col.B)),
        BorderBrush = new SolidColorBrush(Color.FromArgb(120, col.R, col.G, col.B)),
        BorderThickness = new Thickness(1),
        Child = new TextBlock
        {
            Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextBrush")
        }
    };

    /// <summary>
    /// Builds a wrapping caption for the loading and empty messages in the ticket list.
    /// </summary>
    private TextBlock Caption(string text) =>
        new TextBlock { Text = text, Style = (Style)FindResource("Caption"), TextWrapping = TextWrapping.Wrap };
}
