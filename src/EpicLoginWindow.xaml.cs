using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using LansaNex.Services;
using Microsoft.Web.WebView2.Core;

namespace LansaNex;

/// <summary>
/// Connexion Epic : affiche la page de login Epic (l'utilisateur s'y connecte si besoin).
/// Dès que la session est valide, la page bascule sur l'adresse de redirection, dont la
/// réponse JSON affichée contient l'authorizationCode, extrait directement du texte de la page.
/// Si Epic ne redirige pas tout seul, un recours manuel « Récupérer mon code »
/// relance la page de destination.
/// </summary>
public partial class EpicLoginWindow : Window
{
    public string Code { get; private set; } = "";
    private const string LoginUrl = "https://www.epicgames.com/id/login";
    private readonly string _redirectUrl;
    private bool _done;
    private bool _autoTried;

    public EpicLoginWindow(string redirectUrl)
    {
        InitializeComponent();
        _redirectUrl = redirectUrl;
        Loaded += async (s, e) => await InitAsync();
    }

    // WebView2 is initialised with a dedicated, ALWAYS user-writable data folder.
    // Without one the control falls back to the install directory and fails
    // whenever the app runs from a read-only location. The same folder is reused
    // every time, so the Epic session is kept between runs.
    private async Task InitAsync()
    {
        try
        {
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                        "LansaNex", "WebView2");
            Directory.CreateDirectory(userData);
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await Web.EnsureCoreWebView2Async(env);

            // Handlers are attached only after the core is ready; CoreWebView2 is null before
            // EnsureCoreWebView2Async completes.
            Web.CoreWebView2.NavigationCompleted += async (s, e) => await OnNavAsync();
            Web.CoreWebView2.Navigate(LoginUrl);
        }
        catch
        {
            // Setting DialogResult throws when the window was not shown as a dialog, so it is
            // guarded and Close still runs.
            try { DialogResult = false; } catch { }
            Close();
        }
    }

    private async Task OnNavAsync()
    {
        // Once a code is taken, later navigation events (including ones raised while closing) are
        // ignored.
        if (_done) return;
        string u = "";
        try { u = Web.CoreWebView2.Source ?? ""; } catch { }

        // Deuxième étape : la page de redirection affiche un JSON contenant
        // authorizationCode, qu'on extrait depuis la page elle-même.
        if (u.IndexOf("api/redirect", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            var fromPage = await TryExtractCodeAsync();
            if (!string.IsNullOrEmpty(fromPage))
            {
                _done = true;
                Code = fromPage;
                try { DialogResult = true; } catch { }
                Close();
            }
            else
            {
                Hint.Text = "Connectez-vous à votre compte Epic, puis cliquez sur « Récupérer mon code ».";
                // Going back to the login page avoids re-triggering the redirect in a loop; the
                // user retries with the button.
                try { Web.CoreWebView2.Navigate(LoginUrl); } catch { }
            }
            return;
        }

        // Login / register / 2FA : formulaire démasqué, on laisse l'utilisateur saisir.
        if (u.IndexOf("/id/login", StringComparison.OrdinalIgnoreCase) >= 0 ||
            u.IndexOf("/id/register", StringComparison.OrdinalIgnoreCase) >= 0 ||
            u.IndexOf("/id/two-factor", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            Loading.Visibility = Visibility.Collapsed;
            return;
        }

        // Chargement initial de la page Epic (hors login) : auto-tenter la
        // page de redirection, qui retourne le code d'authentification.
        if (u.IndexOf("epicgames.com", StringComparison.OrdinalIgnoreCase) >= 0 && !_autoTried)
        {
            _autoTried = true;
            Loading.Visibility = Visibility.Visible;
            try { Web.CoreWebView2.Navigate(_redirectUrl); } catch { }
            return;
        }

        Loading.Visibility = Visibility.Collapsed;
    }

    private async Task<string> TryExtractCodeAsync()
    {
        // Reads the visible page text (the JSON returned by the redirect) and
        // extracts the authorizationCode value from it.
        try
        {
            // ExecuteScriptAsync returns the result JSON-encoded, so the string is deserialized
            // before matching.
            var raw = await Web.CoreWebView2.ExecuteScriptAsync("document.body ? document.body.innerText : ''");
            var text = JsonSerializer.Deserialize<string>(raw) ?? "";
            var m = Regex.Match(text, "\"authorizationCode\"\\s*:\\s*\"([^\"]+)\"");
            // Codes shorter than 8 characters are rejected, so a placeholder or truncated value is
            // not accepted as a code.
            if (m.Success && m.Groups[1].Value.Length >= 8) return m.Groups[1].Value;
        }
        catch { }

        return "";
    }

    private void Grab_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Loading.Visibility = Visibility.Visible;
            // The null-conditional covers clicks before WebView2 initialization finishes; the
            // click then only shows the overlay.
            Web.CoreWebView2?.Navigate(_redirectUrl);
        }
        catch { }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        try { DialogResult = false; } catch { }
        Close();
    }
}
