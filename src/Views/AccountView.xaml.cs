/*
 * Shows the signed-in account page: email, tier, subscription state, profile, plan prices,
 * referral stats and gift-card redemption. It reads the shared Session and calls AuthService and
 * CloudService. Refresh runs on every Loaded event. It fills text from Session at once, then
 * starts four server loads that each fill their own controls when they finish. Handlers show
 * progress and then the result in a status text, and raise Session's tier-changed event when the
 * tier switches so the rest of the app follows. Logout restarts the whole process.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LansaNex.Services;

namespace LansaNex.Views;

public partial class AccountView : UserControl, IRefreshable
{
    public AccountView()
    {
        InitializeComponent();
        // Refresh runs on every Loaded, not just the first, so the page picks up server-side
        // changes each time it is shown again.
        Loaded += (_, _) => { Refresh(); };
    }

    /// <summary>
    /// Cached Session values appear immediately. The four tasks are started without awaiting, so
    /// they overlap and may complete in any order, each touching only its own controls.
    /// </summary>
    public void Refresh()
    {
        EmailText.Text = string.IsNullOrEmpty(Session.Email) ? "—" : Session.Email;
        TierText.Text = Session.Tier;
        UpdateSubPanel();
        RefreshSubAsync();
        LoadProfileAsync();
        LoadPlansAsync();
        LoadReferralAsync();
    }

    private async System.Threading.Tasks.Task RefreshSubAsync()
    {
        // The tier is captured before the server refresh so a change made elsewhere can be
        // detected and broadcast afterwards.
        string? before = Session.Tier;
        await AuthService.RefreshMeAsync();
        TierText.Text = Session.Tier;
        UpdateSubPanel();
        // A tier changed on the server (payment finished in the browser) reaches the shell too.
        if (Session.Tier != before) Session.RaiseTierChanged();
    }

    private void UpdateSubPanel()
    {
        // The banner appears only for a subscription that is still active but set to stop at
        // period end. SubPeriodEnd is read as Unix seconds, and 0 or less falls back to a generic
        // phrase instead of a date.
        if (Session.SubActive && Session.SubCancelAtPeriodEnd)
        {
            string end = Session.SubPeriodEnd > 0
                ? System.DateTimeOffset.FromUnixTimeSeconds(Session.SubPeriodEnd).LocalDateTime.ToString("dd/MM/yyyy")
                : "la fin de la période";
            SubStatusText.Text =
                "Abonnement résilié. Vous conservez votre accès jusqu'au " + end +
                ", puis retour automatique en Gratuit.";
            SubPanel.Visibility = Visibility.Visible;
        }
        else SubPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>Annule la résiliation (AVANT que ça n'expire) : l'abonnement reprend à l'identique.</summary>
    private async void Resume_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled for the whole call to block a duplicate request, and is
        // re-enabled whatever the outcome.
        ResumeBtn.IsEnabled = false;
        StatusText.Text = "Reprise de l'abonnement…";
        var (ok, err) = await AuthService.ResumeSubscriptionAsync();
        StatusText.Text = ok
            ? "✓ Abonnement repris — il se renouvellera normalement."
            : "⚠ " + err;
        // The panel re-reads Session, so the banner disappears only if the resume call cleared the
        // cancel flag there.
        UpdateSubPanel();
        ResumeBtn.IsEnabled = true;
    }

    private async System.Threading.Tasks.Task LoadReferralAsync()
    {
        var r = await CloudService.GetReferralAsync();
        if (r == null) return;                 // pas connecté / échec : on laisse les valeurs par défaut
        RefLinkBox.Text = r.Link;
        // The "0.##" format drops trailing zeros: 12.5 shows as "12.5" and 12 shows as "12".
        string s = $"{r.Filleuls} personne(s) parrainée(s)   ·   {r.BonusDays} jours de Pro gagnés   ·   {r.MoneySaved:0.##} € économisés";
        if (r.BonusActive && r.BonusProUntil > 0)
        {
            // BonusProUntil is Unix milliseconds, unlike SubPeriodEnd which is seconds, so a
            // different conversion is used.
            var dt = System.DateTimeOffset.FromUnixTimeMilliseconds((long)r.BonusProUntil).LocalDateTime;
            s += $"   ·   Pro actif jusqu'au {dt:dd/MM/yyyy}";
        }
        RefStats.Text = s;
    }

    private void CopyRef_Click(object sender, RoutedEventArgs e)
    {
        // An empty box means the referral load has not filled a link yet, so there is nothing to
        // copy.
        if (string.IsNullOrWhiteSpace(RefLinkBox.Text)) return;
        try
        {
            // Clipboard errors are swallowed, and the stats text then keeps its previous value.
            System.Windows.Clipboard.SetText(RefLinkBox.Text);
            RefStats.Text = "✓ Lien de parrainage copié dans le presse-papiers.";
        }
        catch { }
    }

    private async void GiftRedeem_Click(object sender, RoutedEventArgs e)
    {
        // The code is normalised before sending: " abcd-12 " becomes "ABCD-12", and null text
        // counts as empty.
        string raw = (GiftCodeBox.Text ?? "").Trim().ToUpperInvariant();
        if (raw.Length == 0) { GiftStatus.Text = "Saisissez le code de votre carte cadeau."; return; }
        GiftRedeemBtn.IsEnabled = false;              // anti double-clic : le code est à usage unique
        GiftStatus.Text = "Validation…";
        var res = await CloudService.RedeemGiftCardAsync(raw);
        if (res.Ok)
        {
            GiftCodeBox.Text = "";
            // This shows whatever Session holds after the redeem call.
            TierText.Text = Session.Tier;              // le palier a basculé : bienvenue Pro / Premium
            GiftStatus.Text = $"✓ Carte validée : {res.Days} jours de {res.Tier} ajoutés à votre compte.";
            try { CloudService.LogHistoryAsync("giftcard", "Carte cadeau utilisée", "+" + res.Days + " jours de " + res.Tier); } catch {}
        }
        else GiftStatus.Text = "⚠ " + res.Error;
        GiftRedeemBtn.IsEnabled = true;
    }

    private async System.Threading.Tasks.Task LoadProfileAsync()
    {
        var (username, isPublic) = await CloudService.GetMyProfileAsync();
        // A missing username shows an empty box rather than null.
        UsernameBox.Text = username ?? "";
        ShareToggle.IsChecked = isPublic;
    }

    private async System.Threading.Tasks.Task LoadPlansAsync()
    {
        var plans = await CloudService.GetPlansAsync();
        if (plans is null || plans.Count == 0) return;            // réseau KO : on garde les libellés du XAML
        foreach (var pl in plans)
        {
            // A Price of "9,99 €" with Period "/mois" gives "9,99 € /mois". An empty period leaves
            // just the price.
            string price = pl.Price + (string.IsNullOrEmpty(pl.Period) ? "" : " " + pl.Period);
            string feats = string.Join("\n", pl.Features ?? System.Array.Empty<string>());
            // Ids match case-insensitively. Unknown ids are ignored, and blank feature lists keep
            // the XAML text.
            switch ((pl.Id ?? "").ToLowerInvariant())
            {
                case "free":    FreePrice.Text    = price; if (!string.IsNullOrWhiteSpace(feats)) FreeFeat.Text    = feats; break;
                case "pro":     ProPrice.Text     = price; if (!string.IsNullOrWhiteSpace(feats)) ProFeat.Text     = feats; break;
                case "premium": PremiumPrice.Text = price; if (!string.IsNullOrWhiteSpace(feats)) PremiumFeat.Text = feats; break;
            }
        }
    }

    private async void SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        SaveProfileBtn.IsEnabled = false;
        ProfileStatus.Text = "Enregistrement…";
        // Only an explicit true counts as public, because IsChecked can be null. A null error
        // means the save succeeded.
        string? err = await CloudService.SetProfileAsync(UsernameBox.Text.Trim(), ShareToggle.IsChecked == true);
        ProfileStatus.Text = err is null ? "✓ Profil enregistré." : "⚠ " + err;
        SaveProfileBtn.IsEnabled = true;
    }

    private async void Choose_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the tier name, and "Free" is compared case-sensitively.
        string tier = (string)((Button)sender).Tag;
        if (tier == "Free")
        {
            // With an active subscription, choosing Free schedules cancellation at period end
            // instead of downgrading immediately.
            if (Session.SubActive)
            {
                // RÉSILIATION : fin de période (pas de remboursement au prorata). Aucun accès retiré
                // avant l'expiration.
                var go = MessageBox.Show(
                    "Résilier votre abonnement ?\n\n" +
                    "Vous conservez votre accès jusqu'à la fin de la période déjà payée, puis vous " +
                    "repassez en Gratuit. Aucun remboursement. Vous pouvez reprendre votre abonnement " +
                    "à tout moment avant cette date.",
                    "Résilier l'abonnement", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (go != MessageBoxResult.Yes) return;
                StatusText.Text = "Résiliation en cours…";
                var (ok, err) = await AuthService.CancelSubscriptionAsync();
                if (ok)
                {
                    // The end date uses the same seconds-based formatting as UpdateSubPanel.
                    string end = Session.SubPeriodEnd > 0
                        ? System.DateTimeOffset.FromUnixTimeSeconds(Session.SubPeriodEnd).LocalDateTime.ToString("dd/MM/yyyy")
                        : "la fin de la période";
                    StatusText.Text = "✓ Résiliation enregistrée — accès actif jusqu'au " + end + ".";
                    UpdateSubPanel();
                }
                else StatusText.Text = "⚠ " + err;
                return;
            }
            // Without an active subscription, the tier is switched directly on the server.
            StatusText.Text = "Retour en Gratuit…";
            bool okConfirm = await AuthService.SetTierAsync("Free");
            TierText.Text = Session.Tier;
            StatusText.Text = okConfirm ? "✓ Retour en Gratuit." : "⚠ Échec (serveur injoignable ?).";
            if (okConfirm) Session.RaiseTierChanged();
            return;
        }

        StatusText.Text = "Préparation du paiement…";
        var checkout = await AuthService.CheckoutAsync(tier);
        // A checkout error takes precedence over any URL.
        if (checkout.Error is not null) { StatusText.Text = "⚠ " + checkout.Error; return; }

        // A URL means payment happens in the browser. The tier changes later, when RefreshSubAsync
        // notices it on a following Refresh.
        if (checkout.Url is not null)
        {
            try { Process.Start(new ProcessStartInfo(checkout.Url) { UseShellExecute = true }); } catch { }
            StatusText.Text = "Terminez le paiement dans votre navigateur, puis revenez ici : votre palier se mettra à jour.";
            return;
        }

        // When checkout returns neither an error nor a URL, the tier is set directly, which the
        // message labels as a demo.
        bool okTier = await AuthService.SetTierAsync(tier);
        TierText.Text = Session.Tier;
        StatusText.Text = okTier
            ? "✓ Offre activée : " + Session.Tier + " (démo)."
            : "⚠ Échec (serveur injoignable ?).";
        if (okTier) Session.RaiseTierChanged();
    }

    private async void OpenSite(object sender, MouseButtonEventArgs e)
    {
        // The manage URL is fetched, then opened in the default browser. Any failure is silently
        // ignored.
        try { Process.Start(new ProcessStartInfo(await CloudService.GetManageUrlAsync()) { UseShellExecute = true }); } catch { }
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        var go = MessageBox.Show("Vous déconnecter de votre compte Valvovel ?", "Déconnexion",
                                 MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (go != MessageBoxResult.Yes) return;
        StatusText.Text = "Déconnexion…";
        await AuthService.LogoutAsync();
        // Redémarre proprement l'app : la porte de connexion s'affiche, l'état est réinitialisé.
        try
        {
            // The app restarts by launching the current executable and then shutting this instance
            // down. If the path cannot be read, the app simply closes.
            string? exe = Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(exe)) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        }
        catch { }
        System.Windows.Application.Current.Shutdown();
    }
}
