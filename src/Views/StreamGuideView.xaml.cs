/*
 * Backs the streaming guide screen. The Live button is gated on Session.IsPro and runs
 * LiveModeService.ActivateAsync, showing progress in LiveStatus and the returned log in LiveLog.
 * The quick-access buttons launch a target through the shell and report any failure in
 * QuickStatus.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using LansaNex.Services;

namespace LansaNex.Views;

public partial class StreamGuideView : UserControl
{
    public StreamGuideView()
    {
        InitializeComponent();
    }

    private async void Live_Click(object sender, RoutedEventArgs e)
    {
        if (!Session.IsPro)
        {
            LiveStatus.Text = "🔒 Le Mode Live est réservé au plan Pro. Va dans l'onglet « Compte » pour passer Pro.";
            return;
        }
        LiveBtn.IsEnabled = false;
        LiveLog.Text = "";
        // The Progress object is created on the UI thread, so its reports are posted back there
        // and can set LiveStatus.Text directly.
        string log = await LiveModeService.ActivateAsync(new Progress<string>(s => LiveStatus.Text = s));
        LiveStatus.Text = "✓ Mode Live activé — bon stream !";
        LiveLog.Text = log;
        LiveBtn.IsEnabled = true;
    }

    /// <summary>
    /// The target to open is the clicked button's Tag, cast to string.
    /// </summary>
    private void QuickOpen_Click(object sender, RoutedEventArgs e) => Open((string)((Button)sender).Tag);

    private void Nvidia_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // If the shell cannot start nvcplui.exe, a hint on opening the panel by hand replaces
            // the error.
            Process.Start(new ProcessStartInfo("nvcplui.exe") { UseShellExecute = true });
        }
        catch
        {
            QuickStatus.Text = "Ouvre le Panneau NVIDIA depuis le menu Démarrer (ou clic droit sur le bureau → Panneau NVIDIA).";
        }
    }

    private void Open(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            QuickStatus.Text = "⚠ Impossible d'ouvrir : " + ex.Message;
        }
    }
}
