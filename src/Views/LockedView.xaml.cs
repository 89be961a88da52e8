using System.Windows;
using System.Windows.Controls;

namespace LansaNex.Views;

/// <summary>Écran « section verrouillée » — affiché pour les sections hors du forfait.</summary>
public partial class LockedView : UserControl
{
    /// <summary>
    /// A public field rather than an event; the Upgrade button does nothing while it is null.
    /// </summary>
    public Action? UpgradeRequested;

    public LockedView()
    {
        InitializeComponent();
    }

    /// <summary>Renseigne le nom de la section et le forfait requis.</summary>
    public void Configure(string sectionName, string requiredTier)
    {
        LockTitle.Text = sectionName;
        // The badge shows the tier in upper case, while the message keeps the spelling that was
        // passed in.
        TierBadge.Text = requiredTier.ToUpperInvariant();
        LockMsg.Text = $"Cette section est réservée au plan {requiredTier}. " +
                       $"Passe à l'offre {requiredTier} dans l'onglet « Compte » pour la débloquer.";
    }

    private void Upgrade_Click(object sender, RoutedEventArgs e) => UpgradeRequested?.Invoke();
}
