/*
 * Manages the signed-in Epic account's Fortnite friend lists inside a WPF page. Epic calls go
 * through EpicFriendsService, and the lists it returns are cached in _lists and drawn by Render.
 * Connecting gets a code from EpicLoginWindow, exchanges it and then loads the lists. Each load,
 * removal or unblock sets _busy and disables the controls until the call returns. Render rebuilds
 * all three panels from _lists and refills _checks, which ties each checkbox to its player for the
 * bulk actions. Successful removals and unblocks edit _lists in place instead of reloading from
 * Epic.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LansaNex.Services;

namespace LansaNex.Views;

/// <summary>
/// Amis Fortnite : connexion Epic (EpicLoginWindow donne le code), liste d'amis triable,
/// suppression d'un ou plusieurs amis et des demandes en attente, déblocage des joueurs bloqués.
/// </summary>
public partial class FriendsView : UserControl, IRefreshable
{
    /// <summary>
    /// Null until a load succeeds; Render draws nothing while it is null, and a failed load leaves
    /// the previous value in place.
    /// </summary>
    private EpicFriendLists? _lists;
    private FriendSort _sort = FriendSort.Name;
    /// <summary>
    /// Rebuilt on every Render. It holds only friend and request rows, because blocked rows have no
    /// checkbox.
    /// </summary>
    private readonly List<(CheckBox box, EpicFriend f)> _checks = new();
    /// <summary>
    /// Checked by LoadAsync, RemoveAsync and UnblockAsync, which return at once while it is set.
    /// Connect_Click does not check it and relies on its button being disabled while busy.
    /// </summary>
    private bool _busy;

    public FriendsView()
    {
        InitializeComponent();
        // Only sets the account text and visibility; the lists are loaded later, by Refresh or
        // after a connection.
        ShowAccount();
    }

    /// <summary>Relit les listes à chaque affichage de la page, si un compte Epic est connecté.</summary>
    public void Refresh() { if (EpicFriendsService.IsConnected) _ = LoadAsync(); }

    private void ShowAccount()
    {
        bool on = EpicFriendsService.IsConnected;
        AccountText.Text = on
            ? "Connecté à Epic : " + (EpicFriendsService.DisplayName ?? EpicFriendsService.AccountId)
            : "Connectez-vous avec votre compte Epic pour gérer vos amis Fortnite.";
        ConnectBtn.Content = on ? "Changer de compte" : "Se connecter avec Epic";
        // The refresh button, toolbar and lists share one visibility, so without an account only
        // the connect button and the status remain.
        RefreshBtn.Visibility = Toolbar.Visibility = ListsPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // Disables the connect and refresh buttons, the toolbar and the lists panel, which
        // complements the _busy checks in the async methods.
        ConnectBtn.IsEnabled = RefreshBtn.IsEnabled = Toolbar.IsEnabled = ListsPanel.IsEnabled = !busy;
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        var w = new EpicLoginWindow(EpicFriendsService.RedirectUrl) { Owner = Window.GetWindow(this) };
        // A closed or cancelled window, or one that returned no code, stops here and leaves the
        // current account untouched.
        if (w.ShowDialog() != true || string.IsNullOrEmpty(w.Code))
        {
            StatusText.Text = "Connexion Epic annulée.";
            return;
        }
        SetBusy(true);
        StatusText.Text = "Connexion à Epic…";
        var err = await EpicFriendsService.ConnectAsync(w.Code);
        // Must come before LoadAsync, which returns immediately while _busy is still true.
        SetBusy(false);
        // Runs before the error check so the account text follows whatever state ConnectAsync
        // left, even when it failed.
        ShowAccount();
        if (err != null) { StatusText.Text = "⚠ " + err; return; }
        await LoadAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async Task LoadAsync()
    {
        // A load requested during another Epic call is dropped, not queued.
        if (_busy) return;
        SetBusy(true);
        StatusText.Text = "Chargement des listes Epic…";
        var (lists, err) = await EpicFriendsService.GetListsAsync();
        SetBusy(false);
        // Runs even on error, so the toolbar and lists follow IsConnected after the call.
        ShowAccount();
        if (err != null) { StatusText.Text = "⚠ " + err; return; }
        _lists = lists;
        Render();
        // Pending requests count incoming and outgoing together; for example, 2 received and 1
        // sent show as 3 demande(s).
        StatusText.Text = $"{_lists!.Friends.Count} ami(s), {_lists.Incoming.Count + _lists.Outgoing.Count} demande(s) en attente, {_lists.Blocked.Count} joueur(s) bloqué(s).";
    }

    private void Render()
    {
        // Clearing _checks together with the panels keeps the bulk actions from reaching boxes
        // that are no longer shown.
        FriendsPanel.Children.Clear(); RequestsPanel.Children.Clear(); BlockedPanel.Children.Clear(); _checks.Clear();
        if (_lists == null) return;

        FriendsTitle.Text = $"Amis ({_lists.Friends.Count})";
        // Friends and requests follow the chosen sort, while the blocked list is always sorted by
        // name.
        foreach (var f in EpicFriendsService.Sort(_lists.Friends, _sort))
            FriendsPanel.Children.Add(MakeRow(f, Since("Ami ajouté", f), "Supprimer", true));
        if (_lists.Friends.Count == 0) FriendsPanel.Children.Add(Caption("Aucun ami."));

        RequestsTitle.Text = $"Demandes en attente ({_lists.Incoming.Count + _lists.Outgoing.Count})";
        foreach (var f in EpicFriendsService.Sort(_lists.Incoming, _sort))
            RequestsPanel.Children.Add(MakeRow(f, Since("Demande reçue", f), "Refuser", true));
        foreach (var f in EpicFriendsService.Sort(_lists.Outgoing, _sort))
            RequestsPanel.Children.Add(MakeRow(f, Since("Demande envoyée", f), "Annuler", true));
        if (_lists.Incoming.Count + _lists.Outgoing.Count == 0) RequestsPanel.Children.Add(Caption("Aucune demande en attente."));

        BlockedTitle.Text = $"Joueurs bloqués ({_lists.Blocked.Count})";
        foreach (var f in EpicFriendsService.Sort(_lists.Blocked, FriendSort.Name))
            BlockedPanel.Children.Add(MakeRow(f, "Bloqué", "Débloquer", false));
        if (_lists.Blocked.Count == 0) BlockedPanel.Children.Add(Caption("Aucun joueur bloqué."));
    }

    /// <summary>
    /// DateTime.MinValue marks an entry with no creation date, which gets the bare label; otherwise
    /// the date is appended in day/month/year form.
    /// </summary>
    private static string Since(string label, EpicFriend f) =>
        f.Created == DateTime.MinValue ? label : label + " le " + f.Created.ToString("dd/MM/yyyy");

    /// <summary>Ligne d'un joueur ; les amis et les demandes ont une case de sélection, les bloqués un bouton Débloquer.</summary>
    private Border MakeRow(EpicFriend f, string detail, string action, bool selectable)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        if (selectable)
        {
            var box = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            // Registered here so SelectAll_Click and RemoveSelected_Click can find this player
            // from its box.
            _checks.Add((box, f));
            grid.Children.Add(box);
        }

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Style = (Style)FindResource("Subtitle"), Text = f.DisplayName, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Style = (Style)FindResource("Caption"), Text = detail, Margin = new Thickness(0, 3, 12, 0) });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var btn = new Button { Style = (Style)FindResource("GhostButton"), Content = action, Height = 32, VerticalAlignment = VerticalAlignment.Center };
        // Acts on this one player with no confirmation: a selectable row removes it through
        // RemoveAsync, and a blocked row unblocks it.
        btn.Click += async (_, _) =>
        {
            if (selectable) await RemoveAsync(new List<EpicFriend> { f });
            else await UnblockAsync(f);
        };
        Grid.SetColumn(btn, 2);
        grid.Children.Add(btn);

        return new Border
        {
            Style = (Style)FindResource("Card"),
            Padding = new Thickness(16, 10, 16, 10),
            Margin = new Thickness(0, 0, 0, 8),
            Child = grid
        };
    }

    private TextBlock Caption(string text) =>
        new TextBlock { Style = (Style)FindResource("Caption"), Text = text, Margin = new Thickness(2, 0, 0, 6) };

    private void Sort_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag must be the name of a FriendSort member, because Enum.Parse
        // throws otherwise.
        _sort = Enum.Parse<FriendSort>((string)((Button)sender).Tag);
        foreach (var b in new[] { SortNameBtn, SortNewestBtn, SortOldestBtn })
            b.Style = (Style)FindResource((string)b.Tag == _sort.ToString() ? "NeonButton" : "GhostButton");
        // Render recreates every checkbox, so changing the sort clears all ticks.
        Render();
    }

    /// <summary>Coche tous les amis, ou décoche tout quand ils le sont déjà.</summary>
    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // The _lists! dereference runs only per checkbox, and checkboxes exist only after Render
        // has drawn non-null lists. Request rows are left as they are.
        var friends = _checks.Where(c => _lists!.Friends.Contains(c.f)).Select(c => c.box).ToList();
        // If any friend box is unticked, all get ticked; they are cleared only when all are
        // already ticked. With no friends, nothing changes.
        bool check = friends.Any(b => b.IsChecked != true);
        foreach (var b in friends) b.IsChecked = check;
    }

    private async void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        // Ticked friends and ticked requests are removed alike.
        var selected = _checks.Where(c => c.box.IsChecked == true).Select(c => c.f).ToList();
        if (selected.Count == 0) { StatusText.Text = "Cochez au moins un ami ou une demande."; return; }
        if (MessageBox.Show($"Supprimer {selected.Count} ami(s) ou demande(s) de votre compte Epic ?", "Confirmer",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await RemoveAsync(selected);
    }

    /// <summary>Supprime les amis / demandes un par un ; ceux qu'Epic a retirés disparaissent de la page.</summary>
    private async Task RemoveAsync(List<EpicFriend> targets)
    {
        if (_busy || _lists == null) return;
        SetBusy(true);
        int done = 0;
        string? err = null;
        foreach (var f in targets)
        {
            // The count uses successes only, so after a failure the next player shows the same
            // number; with 3 targets and a first failure, the second shows 1/3 again.
            StatusText.Text = $"Suppression de {f.DisplayName}… ({done + 1}/{targets.Count})";
            var e = await EpicFriendsService.RemoveAsync(f.AccountId);
            // A failure keeps the latest error and moves on to the next player. If the service
            // reports the Epic session as disconnected, the remaining players are skipped.
            if (e != null) { err = e; if (!EpicFriendsService.IsConnected) break; continue; }
            done++;
            // Removed from all three lists because a row may be a friend or a pending request;
            // lists that don't hold it are unchanged.
            _lists.Friends.Remove(f); _lists.Incoming.Remove(f); _lists.Outgoing.Remove(f);
        }
        SetBusy(false);
        ShowAccount();
        // Rendered once after the loop, so the rows change only when the whole batch ends.
        Render();
        // For example, 5 targets with 2 failures give "⚠ 3/5 supprimé(s)" followed by the last
        // error met.
        StatusText.Text = err == null ? $"✓ {done} supprimé(s)." : $"⚠ {done}/{targets.Count} supprimé(s) — {err}";
    }

    private async Task UnblockAsync(EpicFriend f)
    {
        if (_busy || _lists == null) return;
        SetBusy(true);
        StatusText.Text = "Déblocage de " + f.DisplayName + "…";
        var err = await EpicFriendsService.UnblockAsync(f.AccountId);
        SetBusy(false);
        ShowAccount();
        // On failure _lists stays unchanged and the rows are not redrawn.
        if (err != null) { StatusText.Text = "⚠ " + err; return; }
        // The player is dropped locally instead of reloading all lists from Epic.
        _lists.Blocked.Remove(f);
        Render();
        StatusText.Text = "✓ Débloqué : " + f.DisplayName;
    }
}
