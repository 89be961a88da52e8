/*
 * Implements a WPF admin panel: a row of section buttons above a content area that is rebuilt for
 * whichever section is selected. Render redraws the buttons and starts that section's loader
 * without awaiting it. Each loader shows a loading caption through Info, awaits CloudService or
 * AdminService, and fills ContentHost only if it is still the latest load. Actions on the
 * generated cards call a service and then rerun the same loader. Shared state is the selected
 * section, the load counter compared by each loader, and the gift card tier kept between reloads.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LansaNex.Services;

namespace LansaNex.Views;

/// <summary>
/// Menu admin : tickets, statistiques, utilisateurs (palier, suppression), paiements,
/// cartes cadeaux et historique.
/// </summary>
public partial class AdminView : UserControl, IRefreshable
{
    /// <summary>
    /// The XAML-generated InitializeComponent must run first, because it creates SubNav and
    /// ContentHost, which every rendering method fills.
    /// </summary>
    public AdminView()
    {
        InitializeComponent();
    }

    /// <summary>Rechargé à chaque ouverture de la page.</summary>
    public void Refresh() => Render();

    /// <summary>
    /// Redraws the current section without changing _section, so the same loader fetches fresh
    /// data.
    /// </summary>
    private void Reload_Click(object sender, RoutedEventArgs e) => Render();

    // Sous-sections du menu admin (clé code, libellé)
    private static readonly (string Tag, string Label)[] Sections = new[]
    {
        ("tickets",  "Tickets"),
        ("stats",    "Statistiques"),
        ("users",    "Utilisateurs"),
        ("payments", "Paiements"),
        ("gifts",    "Cartes cadeaux"),
        ("history",  "Historique"),
    };

    /// <summary>
    /// Selected section tag; it starts on tickets, and it changes only through the section buttons
    /// built in BuildSubNav.
    /// </summary>
    private string _section = "tickets";

    /// <summary>
    /// Always rebuilds the section buttons so the highlight follows _section, then clears the
    /// content and starts exactly one loader for the selected tag.
    /// </summary>
    private void Render()
    {
        BuildSubNav();
        ContentHost.Children.Clear();
        // Each loader's task is discarded, so Render returns at once; an older loader still
        // running is held back by the _load check rather than by awaiting here.
        switch (_section)
        {
            case "stats":    _ = LoadStats();    break;
            case "users":    _ = LoadUsers();    break;
            case "payments": _ = LoadPayments(); break;
            case "gifts":    _ = LoadGifts();    break;
            case "history":  _ = LoadHistory();  break;
            // Any tag not matched above, including "tickets", falls through to the ticket list.
            default:         _ = LoadTickets();  break;
        }
    }

    /// <summary>Onglets de sous-menu, dans le contenu, pour éviter la rangée du haut.</summary>
    private void BuildSubNav()
    {
        // Clearing first stops each Render from appending a second set of buttons.
        SubNav.Children.Clear();
        foreach (var (tag, label) in Sections)
        {
            // Only the button whose tag equals _section gets the NeonButton style; every other
            // button gets GhostButton.
            var active = tag == _section;
            var b = new Button
            {
                Style = (Style)FindResource(active ? "NeonButton" : "GhostButton"),
                Height = 38,
            };
            b.Content = label;
            b.Margin = new Thickness(0, 0, 10, 10);
            b.Tag = tag;
            // The handler reads the tag from the clicked button itself, stores it as the new
            // section and re-renders.
            b.Click += (s, _) => { _section = (string)((Button)s).Tag; Render(); };
            SubNav.Children.Add(b);
        }
    }

    // ── Tickets ────────────────────────────────────────────────────────────
    private async Task LoadTickets()
    {
        var load = Info("Chargement des tickets…");
        // Each loader clears the content twice: Info shows a loading caption, and the content is
        // cleared again after the await. A load that another load (another tab, or a reload) has
        // started after it drops its results, so it cannot replace those of the tab now selected.
        var (tickets, openCount) = await CloudService.GetAdminTicketsAsync();
        if (load != _load) return;
        ContentHost.Children.Clear();
        ContentHost.Children.Add(Caption($"{tickets.Count} ticket(s)  ·  {openCount} ouvert(s)"));
        // With no tickets, a second caption follows the count line, and the method returns before
        // building cards.
        if (tickets.Count == 0) { ContentHost.Children.Add(Caption("Aucun ticket pour l'instant.")); return; }

        // Tickets are shown in the order the service returns them.
        foreach (var t in tickets) ContentHost.Children.Add(AdminTicketCard(t));
    }

    /// <summary>
    /// Builds one ticket card: subject and email with a status badge, the message thread, a reply
    /// box, and buttons to reply and to toggle the status.
    /// </summary>
    private Border AdminTicketCard(CloudService.Ticket t)
    {
        var root = new StackPanel();

        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var info = new StackPanel();
        info.Children.Add(new TextBlock { Text = t.Subject, FontWeight = FontWeights.SemiBold, FontSize = 15, Foreground = (Brush)FindResource("TextBrush"), TextWrapping = TextWrapping.Wrap });
        info.Children.Add(new TextBlock { Text = t.Email, Style = (Style)FindResource("Caption"), Margin = new Thickness(0, 2, 0, 0) });
        Grid.SetColumn(info, 0);
        // Only the exact status "open" counts as open; any other value is shown as closed, and its
        // toggle offers reopening.
        bool open = t.Status == "open";
        var badge = Badge(open ? "Ouvert" : "Clos",
            open ? System.Windows.Media.Color.FromRgb(34, 197, 94) : System.Windows.Media.Color.FromRgb(130, 130, 140));
        badge.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(badge, 1);
        head.Children.Add(info); head.Children.Add(badge);
        root.Children.Add(head);

        var thread = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Messages are shown in list order, labelled from the admin's point of view.
        foreach (var m in t.Messages) thread.Children.Add(Bubble(m, adminView: true));
        root.Children.Add(thread);

        // The reply box belongs to this card only, so each ticket keeps its own draft until the
        // list is rebuilt.
        var reply = MultilineBox(60);
        root.Children.Add(reply);
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var send = new Button { Style = (Style)FindResource("NeonButton"), Height = 34 };
        send.Content = "Répondre";
        // Blank or whitespace-only replies are ignored. The button is disabled before the call to
        // block double sends. After a sent reply LoadTickets rebuilds every card, including a
        // fresh button; a failed one re-enables the button and keeps the typed text.
        send.Click += async (_, _) =>
        {
            var text = (reply.Text ?? "").Trim();
            if (text.Length < 1) return;
            send.IsEnabled = false;
            bool ok = await CloudService.AdminReplyTicketAsync(t.Id, text);
            if (!ok) { send.IsEnabled = true; send.Content = "⚠ Échec de l'envoi — réessayer"; return; }
            await LoadTickets();
        };
        row.Children.Add(send);
        var toggle = new Button { Style = (Style)FindResource("GhostButton"), Height = 34, Margin = new Thickness(10, 0, 0, 0) };
        // The toggle label and its target status both come from the open flag captured when the
        // card was built.
        toggle.Content = open ? "Clore" : "Rouvrir";
        toggle.Click += async (_, _) =>
        {
            // Sends the opposite of the status captured at build time, then reloads the ticket
            // list so the badge and label match the stored state.
            await CloudService.AdminSetTicketStatusAsync(t.Id, open ? "closed" : "open");
            await LoadTickets();
        };
        row.Children.Add(toggle);
        root.Children.Add(row);

        return CardOf(root, 14);
    }

    /// <summary>
    /// Builds one message bubble; the sender label depends on both the viewer and the message
    /// author, and admin messages get a violet name while client messages get a green one.
    /// </summary>
    private Border Bubble(CloudService.TicketMessage m, bool adminView)
    {
        var p = new StackPanel();
        string who = adminView ? (m.FromAdmin ? "Vous (admin)" : "Client")
                               : (m.FromAdmin ? "Valvovel (support)" : "Vous");
        p.Children.Add(new TextBlock
        {
            Text = who, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(m.FromAdmin ? System.Windows.Media.Color.FromRgb(124, 93, 250) : System.Windows.Media.Color.FromRgb(34, 197, 94))
        });
        p.Children.Add(new TextBlock
        {
            Text = m.Text, Foreground = (Brush)FindResource("TextBrush"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
        });
        return new Border
        {
            Background = (Brush)FindResource("SurfaceAltBrush"), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 8), Child = p
        };
    }

    // ── Statistiques ───────────────────────────────────────────────────────
    private async Task LoadStats()
    {
        // Same stale-load pattern as LoadTickets: the counter returned by Info is compared with
        // _load after the await.
        var load = Info("Chargement des statistiques…");
        var s = await AdminService.GetStatsAsync();
        if (load != _load) return;
        ContentHost.Children.Clear();
        // A WrapPanel lets the fixed-width stat cards flow onto several rows when the view is
        // narrow.
        var wrap = new WrapPanel();
        wrap.Children.Add(Stat("Utilisateurs", s.Users.ToString()));
        wrap.Children.Add(Stat("Payants", s.Paying.ToString()));
        wrap.Children.Add(Stat("Pro", s.Pro.ToString()));
        wrap.Children.Add(Stat("Premium", s.Premium.ToString()));
        wrap.Children.Add(Stat("Gratuit", s.Free.ToString()));
        wrap.Children.Add(Stat("Benchmarks", s.Benchmarks.ToString()));
        wrap.Children.Add(Stat("Appareils liés", s.Devices.ToString()));
        wrap.Children.Add(Stat("Parrainages", s.Referrals.ToString()));
        ContentHost.Children.Add(wrap);
    }

    /// <summary>
    /// Builds a card with a large value above a small label; the fixed width of 158 keeps every
    /// tile the same size inside a WrapPanel.
    /// </summary>
    private Border Stat(string label, string val)
    {
        var p = new StackPanel();
        p.Children.Add(new TextBlock { Text = val, FontSize = 26, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("TextBrush") });
        p.Children.Add(new TextBlock { Text = label, Style = (Style)FindResource("Caption"), Margin = new Thickness(0, 2, 0, 0) });
        return new Border
        {
            Style = (Style)FindResource("Card"), Width = 158,
            Margin = new Thickness(0, 0, 12, 12), Padding = new Thickness(16, 14, 16, 14), Child = p
        };
    }

    /// <summary>
    /// Lists every user as a card, preceded by a count line; unlike tickets, an empty list shows
    /// only "0 utilisateur(s)".
    /// </summary>
    private async Task LoadUsers()
    {
        var load = Info("Chargement des utilisateurs…");
        var users = await AdminService.GetUsersAsync();
        if (load != _load) return;
        ContentHost.Children.Clear();
        ContentHost.Children.Add(Caption($"{users.Count} utilisateur(s)"));
        foreach (var u in users) ContentHost.Children.Add(UserRow(u));
    }

    /// <summary>
    /// Builds one user card: email with an admin marker, a summary line, a delete button, and one
    /// button per tier.
    /// </summary>
    private Border UserRow(AdminUser u)
    {
        var root = new StackPanel();
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var info = new StackPanel();
        info.Children.Add(new TextBlock
        {
            Text = u.Email + (u.IsAdmin ? "  ★ admin" : ""),
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // Short cuts CreatedAt to its first ten characters, so the line shows only the leading
        // part of the timestamp.
        info.Children.Add(new TextBlock
        {
            Text = $"Palier {u.Tier}  ·  {u.Devices} PC  ·  {u.Benches} benchs  ·  inscrit le {Short(u.CreatedAt)}",
            Style = (Style)FindResource("Caption"), Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap
        });
        Grid.SetColumn(info, 0);

        var delBtn = new Button { Style = (Style)FindResource("GhostButton"), Height = 32, Tag = u, VerticalAlignment = VerticalAlignment.Top };
        delBtn.Content = "Supprimer";
        delBtn.IsEnabled = !u.IsAdmin;   // on ne supprime pas l'admin lui-même
        delBtn.Click += async (s, _) =>
        {
            // The user to delete comes from the Tag set on this button, not from the outer
            // variable.
            var target = (AdminUser)((Button)s).Tag;
            // After the delete call the whole user list is reloaded, so the removed card
            // disappears and the count line is recomputed.
            await AdminService.DeleteUserAsync(target.Id);
            await LoadUsers();
        };
        Grid.SetColumn(delBtn, 1);

        head.Children.Add(info);
        head.Children.Add(delBtn);
        root.Children.Add(head);

        // Sélecteur de palier
        var tierRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        // The tier names are fixed here; the button whose name equals u.Tier exactly is
        // highlighted, and a tier outside these three leaves none highlighted.
        foreach (var t in new[] { "Free", "Pro", "Premium" })
        {
            bool isOn = u.Tier == t;
            var tb = new Button
            {
                Style = (Style)FindResource(isOn ? "NeonButton" : "GhostButton"),
                Height = 30, Margin = new Thickness(0, 0, 8, 0), Tag = t
            };
            tb.Content = t;
            // The user id comes from the captured u and the tier from the clicked button's Tag;
            // clicking the highlighted tier still calls SetTierAsync before reloading.
            tb.Click += async (s, _) => { await AdminService.SetTierAsync(u.Id, (string)((Button)s).Tag); await LoadUsers(); };
            tierRow.Children.Add(tb);
        }
        root.Children.Add(tierRow);

        return CardOf(root, 14);
    }

    // ── Paiements ──────────────────────────────────────────────────────────
    private async Task LoadPayments()
    {
        var load = Info("Chargement des paiements…");
        // One call returns the subscriber list, the Pro and Premium counts, and the monthly
        // revenue estimate, deconstructed into four locals.
        var (subs, pro, prem, mrr) = await AdminService.GetPaymentsAsync();
        if (load != _load) return;
        ContentHost.Children.Clear();
        var wrap = new WrapPanel();
        wrap.Children.Add(Stat("Abonnés Pro", pro.ToString()));
        wrap.Children.Add(Stat("Abonnés Premium", prem.ToString()));
        // The format "0.##" drops trailing zeros and keeps at most two decimals, so 40 shows as
        // "40 €" and 12.5 as "12.5 €", using the current culture's decimal separator.
        wrap.Children.Add(Stat("MRR estimé", mrr.ToString("0.##") + " €"));
        ContentHost.Children.Add(wrap);

        ContentHost.Children.Add(Caption("ABONNÉS"));
        // The three stat tiles and the heading stay visible even when there are no paying
        // subscribers.
        if (subs.Count == 0) { ContentHost.Children.Add(Caption("Aucun abonné payant pour l'instant.")); return; }
        foreach (var a in subs)
        {
            var s = new StackPanel();
            s.Children.Add(new TextBlock { Text = a.Email, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextBrush") });
            s.Children.Add(new TextBlock { Text = $"{a.Tier}  ·  depuis le {Short(a.CreatedAt)}", Style = (Style)FindResource("Caption"), Margin = new Thickness(0, 2, 0, 0) });
            ContentHost.Children.Add(CardOf(s, 10));
        }
    }

    // ── Cartes cadeaux ─────────────────────────────────────────────────────
    private string _gTier = "Pro";

    /// <summary>
    /// Builds a generation form above the card list; the chosen tier lives in _gTier, a field, so
    /// it survives the reloads that follow generation or deletion.
    /// </summary>
    private async Task LoadGifts()
    {
        var load = Info("Chargement des cartes cadeaux…");
        var (codes, total, active, used) = await AdminService.GetGiftcardsAsync();
        if (load != _load) return;
        ContentHost.Children.Clear();

        var gen = new StackPanel();
        gen.Children.Add(new TextBlock { Style = (Style)FindResource("H2"), Text = "Générer un lot de cartes" });

        var tierBtn = new Button { Style = (Style)FindResource("GhostButton"), Height = 38, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        tierBtn.Content = "Palier : " + _gTier;
        // Switches only between Pro and Premium and updates the label in place, with no reload.
        tierBtn.Click += (_, _) => { _gTier = _gTier == "Pro" ? "Premium" : "Pro"; tierBtn.Content = "Palier : " + _gTier; };
        gen.Children.Add(tierBtn);

        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        // The second argument is stored in the box's Tag; the SearchBox style may show it as a
        // hint, and the code here never reads it.
        var days = SmallBox("30", "jours");
        var qty = SmallBox("1", "quantité");
        row.Children.Add(LabeledBox("Durée (jours)", days));
        row.Children.Add(LabeledBox("Quantité", qty));
        var genBtn = new Button { Style = (Style)FindResource("NeonButton"), Height = 42, Margin = new Thickness(4, 18, 0, 0), VerticalAlignment = VerticalAlignment.Bottom };
        genBtn.Content = "Générer";
        var genOut = new TextBlock { Style = (Style)FindResource("Caption"), Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap };
        genBtn.Click += async (_, _) =>
        {
            // A duration that is not an integer, or is below 1, such as "0" or "abc", shows a
            // warning and sends nothing.
            if (!int.TryParse((days.Text ?? "").Trim(), out int d) || d < 1) { genOut.Text = "⚠ Durée invalide."; return; }
            // A bad quantity does not block the request: an empty box, "abc" or "-3" each become
            // 1.
            if (!int.TryParse((qty.Text ?? "").Trim(), out int q) || q < 1) q = 1;
            // The button stays disabled for the whole service call, so a second click cannot start
            // another batch at the same time.
            genBtn.IsEnabled = false;
            var made = await AdminService.GenGiftcardsAsync(_gTier, d, q);
            genBtn.IsEnabled = true;
            // Generated codes are joined with three spaces; an empty result list is reported as a
            // failure.
            genOut.Text = made.Count > 0 ? "✓ Généré : " + string.Join("   ", made) : "⚠ Échec de la génération.";
            // LoadGifts rebuilds the whole section, including genOut, so the generated codes
            // written just above are replaced by the fresh form once the reload finishes; the list
            // itself will show the new codes. A failure does not reload, so its warning stays.
            if (made.Count > 0) await LoadGifts();   // recharge la liste
        };
        row.Children.Add(genBtn);
        gen.Children.Add(row);
        gen.Children.Add(genOut);
        ContentHost.Children.Add(new Border { Style = (Style)FindResource("Card"), Child = gen, Margin = new Thickness(0, 0, 0, 16) });

        // The totals come from the service, not from counting the list below.
        ContentHost.Children.Add(Caption($"{total} carte(s)  ·  {active} active(s)  ·  {used} utilisée(s)"));
        foreach (var g in codes)
        {
            var s = new StackPanel();
            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var info = new StackPanel();
            info.Children.Add(new TextBlock { Text = g.Code, FontWeight = FontWeights.SemiBold, FontFamily = new FontFamily("Consolas"), Foreground = (Brush)FindResource("TextBrush") });
            info.Children.Add(new TextBlock
            {
                Text = $"{g.Tier} · {g.Days} j · {(g.Status == "redeemed" ? "utilisée par " + g.RedeemedEmail : "active")}",
                Style = (Style)FindResource("Caption"), Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap
            });
            Grid.SetColumn(info, 0);
            var delBtn = new Button { Style = (Style)FindResource("GhostButton"), Height = 30, Tag = g.Code, VerticalAlignment = VerticalAlignment.Top };
            delBtn.Content = "Supprimer";
            // The code to delete is read from the button's Tag, then the whole section, including
            // the form, is rebuilt.
            delBtn.Click += async (sender, _) => { await AdminService.DeleteGiftcardAsync((string)((Button)sender).Tag); await LoadGifts(); };
            Grid.SetColumn(delBtn, 1);
            head.Children.Add(info);
            head.Children.Add(delBtn);
            s.Children.Add(head);
            ContentHost.Children.Add(CardOf(s, 10));
        }
    }

    // ── Historique ─────────────────────────────────────────────────────────
    private async Task LoadHistory()
    {
        // Loads recent events for all users, using the same stale-load check as the other
        // sections.
        var load = Info("Chargement de l'historique…");
        var items = await CloudService.AdminGetHistoryAsync();
        if (load != _load) return;
        ContentHost.Children.Clear();
        ContentHost.Children.Add(Caption($"{items.Count} événement(s) récents (tous les utilisateurs)"));
        if (items.Count == 0) { ContentHost.Children.Add(Caption("Aucune activité enregistrée.")); return; }
        foreach (var h in items)
        {
            var s = new StackPanel();
            s.Children.Add(new TextBlock { Text = h.Title, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextBrush"), TextWrapping = TextWrapping.Wrap });
            // Detail is appended only when non-empty; Trim removes the leading spaces when Email
            // is empty, so such a line starts with the separator.
            string meta = ($"{h.Email}  ·  {Short(h.CreatedAt)}" + (string.IsNullOrEmpty(h.Detail) ? "" : $"  ·  {h.Detail}")).Trim();
            s.Children.Add(new TextBlock { Text = meta, Style = (Style)FindResource("Caption"), Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap });
            ContentHost.Children.Add(CardOf(s, 10));
        }
    }

    // ── Aides d'affichage ──────────────────────────────────────────────────
    private int _load;

    /// <summary>Shows the loading caption and returns the number of this load, the latest one.</summary>
    private int Info(string text)
    {
        // Clears the previous section's content, or an older loading caption, before showing the
        // new one.
        ContentHost.Children.Clear();
        ContentHost.Children.Add(Caption(text));
        // Pre-increment returns the new value: the first load gets 1, the next 2, and so on. A
        // loader whose number no longer equals _load knows a newer load has started.
        return ++_load;
    }

    /// <summary>
    /// Wraps content in a Card-styled border with horizontal padding of 16 and vertical padding
    /// padY; tickets and users use 14, while the list rows use 10.
    /// </summary>
    private Border CardOf(UIElement child, double padY = 14) => new()
    {
        Style = (Style)FindResource("Card"), Padding = new Thickness(16, padY, 16, padY),
        Margin = new Thickness(0, 0, 0, 10), Child = child
    };

    /// <summary>
    /// Shared caption used for counts, headings, empty states and loading text; it wraps long text.
    /// </summary>
    private TextBlock Caption(string text) => new()
    {
        Text = text, Style = (Style)FindResource("Caption"), Margin = new Thickness(2, 0, 0, 10), TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Derives a translucent badge from one colour: the fill uses alpha 38 and the border alpha 120
    /// of the same RGB, while the text keeps the theme's TextBrush.
    /// </summary>
    private Border Badge(string text, System.Windows.Media.Color col) => new()
    {
        CornerRadius = new CornerRadius(7), Padding = new Thickness(10, 4, 10, 4),
        Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(38, col.R, col.G, col.B)),
        BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(120, col.R, col.G, col.B)),
        BorderThickness = new Thickness(1),
        Child = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextBrush") }
    };

    /// <summary>
    /// Multi-line input for ticket replies; AcceptsReturn lets Enter insert a newline rather than
    /// trigger a button.
    /// </summary>
    private TextBox MultilineBox(double height)
    {
        var box = new TextBox
        {
            Height = height, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = (Brush)FindResource("SurfaceAltBrush"), BorderBrush = (Brush)FindResource("BorderBrush"),
            BorderThickness = new Thickness(1), Foreground = (Brush)FindResource("TextBrush"),
            Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 10, 0, 0), CaretBrush = (Brush)FindResource("CyanBrush"), FontSize = 13
        };
        return box;
    }

    /// <summary>
    /// Compact numeric input for the gift form; the caller's initial text is the default value that
    /// is parsed on click.
    /// </summary>
    private TextBox SmallBox(string text, string tag) => new()
    {
        Text = text, Width = 90, Height = 40,
        Style = (Style)FindResource("SearchBox"), Tag = tag
    };

    /// <summary>
    /// Stacks a caption above the box and overrides the box's margin, so any margin set earlier is
    /// replaced.
    /// </summary>
    private StackPanel LabeledBox(string label, TextBox box)
    {
        var col = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        col.Children.Add(new TextBlock { Text = label, Style = (Style)FindResource("Caption") });
        box.Margin = new Thickness(0, 4, 0, 0);
        col.Children.Add(box);
        return col;
    }

    /// <summary>
    /// Keeps the first ten characters of a timestamp string: a 25-character value is cut to ten, a
    /// 7-character value is returned whole, and null gives an empty string.
    /// </summary>
    private string Short(string? iso) => iso != null && iso.Length >= 10 ? iso.Substring(0, 10) : iso ?? "";
}
