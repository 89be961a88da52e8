/*
 * Modal sign-in dialog that collects an email and password, calls AuthService to log in or
 * register, and reports the outcome through DialogResult. It returns true when a login succeeds or
 * guest mode is chosen, and false when the window is closed. If a login needs two-factor, the code
 * row is shown, and the next Login click sends that code along with the same email and password.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using LansaNex.Services;

namespace LansaNex;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
    }

    private void Drag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void Login_Click(object sender, RoutedEventArgs e) => await Do(login: true);

    private async void Register_Click(object sender, RoutedEventArgs e) => await Do(login: false);

    private async Task Do(bool login)
    {
        string email = EmailBox.Text.Trim();
        string pw = PwBox.Password;
        // An empty email after trimming, or an empty password, stops here before any call. The
        // password itself is not trimmed.
        if (email.Length == 0 || pw.Length == 0)
        {
            StatusText.Text = login ? "Renseignez votre identifiant et votre mot de passe."
                                    : "Renseignez votre email et votre mot de passe.";
            return;
        }
        if (!login && ConsentBox.IsChecked != true)
        {
            StatusText.Text = "Pour vous inscrire, acceptez la politique de confidentialité.";
            return;
        }

        // Both buttons are disabled while the request runs so a second click cannot start a
        // parallel attempt. They are re-enabled once the call returns.
        LoginBtn.IsEnabled = RegisterBtn.IsEnabled = false;
        StatusText.Text = login ? "Connexion…" : "Création du compte…";

        AuthResult res;
        if (login)
        {
            // A code is sent only after a previous attempt reported MfaRequired and revealed the
            // row; before that, null is passed.
            string? code = (MfaRow.Visibility == Visibility.Visible) ? CodeBox.Text.Trim() : null;
            res = await AuthService.LoginAsync(email, pw, code);
        }
        else
        {
#pragma warning disable CS0618
            res = await AuthService.RegisterAsync(email, pw, consent: true, consentPolicyVersion: null);
#pragma warning restore CS0618
        }

        LoginBtn.IsEnabled = RegisterBtn.IsEnabled = true;

        if (res.Ok)
        {
            DialogResult = true;
            Close();
            return;
        }
        if (res.MfaRequired)
        {
            // Le compte a la 2FA : on affiche le champ code et on l'envoie à la seconde tentative.
            MfaRow.Visibility = Visibility.Visible;
            CodeBox.Focus();
            StatusText.Text = "Saisissez le code de votre application d'authentification, puis « Se connecter ».";
            return;
        }
        if (res.NeedVerify)
        {
            // A verification notice is shown as is, without the warning prefix used for other
            // errors.
            StatusText.Text = res.Error;
            return;
        }
        StatusText.Text = "⚠ " + res.Error;
    }

    // Continuer sans compte : accès en mode invité (Free).
    private void Guest_Click(object sender, RoutedEventArgs e)
    {
        // Token, email and admin flag are cleared so no earlier session state carries into guest
        // mode.
        Session.IsGuest = true;
        Session.Token = null; Session.Email = null; Session.Tier = "Free"; Session.IsAdmin = false;
        DialogResult = true; Close();
    }

    private void OpenSite(object sender, MouseButtonEventArgs e)
    {
        // Opens the resolved server address in the default browser; any failure is ignored.
        try { Process.Start(new ProcessStartInfo(Session.ServerUrl) { UseShellExecute = true }); } catch { }
    }
}
