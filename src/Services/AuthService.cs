/*
 * Sends every client call to the server API. Each method builds its own HttpClient through
 * CreateClient, sends one request, reads the JSON reply with JsonDocument and copies fields into
 * the static Session. Login and registration go through PostAuth, which on success fills Session
 * and persists token and email with SessionStore. TryRestoreSessionAsync reloads those at startup
 * and checks them against /api/me. Authenticated calls send Session.Token as a Bearer header, so
 * they depend on a prior login or restore having set it. Most failures come back as result
 * objects, false or a silent return rather than as exceptions.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;

namespace LansaNex.Services;

/// Sécurité réseau : vérification TLS, détection du certificat refusé (connexion non sécurisée),
/// session persistée, déconnexion côté serveur, visibilité admin.
/// Client HTTP vers le serveur.
public static class AuthService
{
    public static HttpClient CreateClient()
    {
        // Only TLS 1.2 and 1.3 are offered. For a server that ServerConfig.IsLocal recognises, the
        // callback accepts any certificate, so normal chain validation applies only to other
        // servers.
        var handler = new HttpClientHandler { SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13 };
        if (ServerConfig.IsLocal(Session.ServerUrl))
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
        // Each call gets a new handler and client with a 15-second timeout, and callers dispose it
        // with using.
        return new HttpClient(handler) { BaseAddress = new Uri(Session.ServerUrl), Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// GetAsync does not throw on error status codes, so any HTTP reply from /api/version counts as
    /// reachable and secure. A refused TLS handshake arrives as HttpRequestException wrapping
    /// AuthenticationException and is reported as reachable but not secure. Any other exception,
    /// including the timeout, is reported as unreachable.
    /// </summary>
    public static async Task<ServerStatus> CheckSecureConnectionAsync()
    {
        var local = ServerConfig.IsLocal(Session.ServerUrl);
        try
        {
            using var http = CreateClient();
            using var resp = await http.GetAsync("/api/version");
            return new ServerStatus { Reachable = true, Secure = true, Local = local,
                Message = local ? "Connexion locale établie (HTTPS, certificat auto-signé)" : "Connexion sécurisée établie (HTTPS, certificat validé)" };
        }
        catch (HttpRequestException hex) when (hex.InnerException is System.Security.Authentication.AuthenticationException)
        {
            return new ServerStatus { Reachable = true, Secure = false, Local = local, Message = "Certificat TLS refusé — connexion NON sécurisée" };
        }
        catch
        {
            return new ServerStatus { Reachable = false, Secure = false, Local = local, Message = "Serveur injoignable" };
        }
    }

    /// <summary>
    /// The anonymous object is serialised with the property names identifier, password and code,
    /// and code is sent as null when omitted.
    /// </summary>
    public static Task<AuthResult> LoginAsync(string identifier, string password, string? code = null) => PostAuth("/api/login", new { identifier, password, code });

    public static Task<AuthResult> RegisterAsync(string email, string password, bool consent, string? username = null) => PostAuth("/api/register", new { email, password, consent, username });

    /// <summary>
    /// Sends the same request as the other overload plus a consentPolicyVersion field.
    /// </summary>
    [Obsolete("Le serveur enregistre lui-même la version de la politique en vigueur : préférer RegisterAsync(email, password, consent, username).")]
    public static Task<AuthResult> RegisterAsync(string email, string password, bool consent, string? consentPolicyVersion, string? username = null)
        => PostAuth("/api/register", new { email, password, consent, consentPolicyVersion, username });

    /// <summary>
    /// The checks run in a fixed order. needVerify is tested before the status code, so it wins
    /// even on an error status; after that a non-success status gives Error, then mfaRequired gives
    /// MfaRequired. Only a successful reply without those flags writes the session.
    /// </summary>
    private static async Task<AuthResult> PostAuth(string path, object body)
    {
        try
        {
            using var http = CreateClient();
            var resp = await http.PostAsJsonAsync(path, body);
            // The body is parsed before the status is checked, so a non-JSON reply throws and ends
            // in the catch as the unreachable message with the parser's text.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            // Compte créé mais non activé -> pas de session, e-mail de vérification envoyé.
            if (root.TryGetProperty("needVerify", out var nv) && nv.ValueKind == JsonValueKind.True)
            {
                var hint  = root.TryGetProperty("email", out var ehEl) ? ehEl.GetString() : null;
                // A string error property from the server replaces the default activation message.
                var msg   = root.TryGetProperty("error", out var merr) && merr.ValueKind == JsonValueKind.String ? merr.GetString()! : "Compte créé ! Un email d'activation vous a été envoyé. Cliquez sur le lien reçu pour activer votre compte (pensez à vérifier vos spams).";
                return new AuthResult { Ok = false, NeedVerify = true, Email = hint, Error = msg };
            }
            if (!resp.IsSuccessStatusCode)
            {
                // Without an error property the message is built from the status code, so a 429
                // reply gives "Erreur 429".
                string e = root.TryGetProperty("error", out var ex) ? ex.GetString()! : "Erreur " + (int)resp.StatusCode;
                return new AuthResult { Ok = false, Error = e };
            }
            if (root.TryGetProperty("mfaRequired", out var mfa) && mfa.ValueKind == JsonValueKind.True)
                return new AuthResult { Ok = false, MfaRequired = true };
            // GetProperty throws if token, email or tier is missing. The catch then reports the
            // server as unreachable, while fields assigned before the missing one stay set.
            Session.Token = root.GetProperty("token").GetString();
            Session.Email = root.GetProperty("email").GetString();
            Session.Tier = root.GetProperty("tier").GetString();
            Session.IsAdmin = root.TryGetProperty("isAdmin", out var adm) && adm.ValueKind == JsonValueKind.True;
            // Only token and email are persisted; tier, username and the admin flag are fetched
            // again from /api/me on restore.
            SessionStore.Save(Session.Token, Session.Email);
            return new AuthResult { Ok = true };
        }
        catch (Exception ex)
        {
            return new AuthResult { Ok = false, Error = "Serveur injoignable. Vérifiez votre connexion internet et réessayez.\n(" + ex.Message + ")" };
        }
    }

    /// <summary>
    /// The server call is best effort and any failure is swallowed. Local state is then cleared in
    /// every case: Tier goes back to "Free" and the stored session is removed.
    /// </summary>
    public static async Task LogoutAsync()
    {
        try
        {
            using var http = CreateClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Session.Token);
            await http.PostAsJsonAsync("/api/logout", new { });
        }
        catch { }
        Session.Token = null; Session.Email = null; Session.Username = null; Session.Tier = "Free"; Session.IsAdmin = false;
        SessionStore.Clear();
    }

    /// Restaure une session persistée (démarrage)
    public static async Task<bool> TryRestoreSessionAsync()
    {
        // Returns false only when nothing is stored or the server answers 401 or 403. Any other
        // status, or an exception such as no network, keeps the loaded token and returns true.
        var (token, email) = SessionStore.Load();
        if (string.IsNullOrEmpty(token)) return false;
        // Session is filled before the server check, so the token is already in place when the
        // server cannot be reached.
        Session.Token = token; Session.Email = email;
        try
        {
            using var http = CreateClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var resp = await http.GetAsync("/api/me");
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized || resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            { SessionStore.Clear(); Session.Token = null; Session.Email = null; return false; }
            if (resp.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                var root = doc.RootElement;
                // Each field is overwritten only when present with the expected JSON kind, but
                // isAdmin is reset to false when absent.
                if (root.TryGetProperty("email", out var em) && em.ValueKind == JsonValueKind.String) Session.Email = em.GetString();
                if (root.TryGetProperty("tier", out var tr) && tr.ValueKind == JsonValueKind.String) Session.Tier = tr.GetString();
                if (root.TryGetProperty("username", out var un) && un.ValueKind == JsonValueKind.String) Session.Username = un.GetString();
                Session.IsAdmin = root.TryGetProperty("isAdmin", out var adm) && adm.ValueKind == JsonValueKind.True;
                if (root.TryGetProperty("subscription", out var sub) && sub.ValueKind == JsonValueKind.Object)
                {
                    Session.SubActive = sub.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True;
                    Session.SubCancelAtPeriodEnd = sub.TryGetProperty("cancelAtPeriodEnd", out var c) && c.ValueKind == JsonValueKind.True;
                    // periodEnd must be a JSON integer that fits in 64 bits; otherwise it becomes
                    // 0.
                    Session.SubPeriodEnd = sub.TryGetProperty("periodEnd", out var pe) && pe.TryGetInt64(out var peV) ? peV : 0;
                }
            }
            return true;   // session valide OU serveur indisponible
        }
        catch { return true; }  // hors-ligne : on garde la session pour le mode dégradé
    }

    /// Admin : changer le palier d'un compte
    public static async Task<bool> SetTierAsync(string tier)
    {
        // Returns false on a non-success status or any exception. On success Session.Tier takes
        // the tier the server returns, not the one requested.
        try
        {
            using var http = CreateClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Session.Token);
            var resp = await http.PostAsJsonAsync("/api/set-tier", new { tier });
            if (!resp.IsSuccessStatusCode) return false;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            Session.Tier = doc.RootElement.GetProperty("tier").GetString();
            return true;
        }
        catch { return false; }
    }

    /// Résilier l'abonnement (reste actif jusqu'à la fin de la période) ;
    /// Reprendre l'abonnement si résilié mais pas encore expiré. Met à jour la Session.
    public static Task<(bool ok, string error)> CancelSubscriptionAsync() => PostSubAsync("/api/subscription/cancel", true);
    public static Task<(bool ok, string error)> ResumeSubscriptionAsync() => PostSubAsync("/api/subscription/resume", false);
    /// <summary>
    /// cancelExpected is the state the action should produce, true for cancel and false for resume.
    /// It is used when the success reply lacks cancelAtPeriodEnd or is not JSON.
    /// </summary>
    private static async Task<(bool, string)> PostSubAsync(string path, bool cancelExpected)
    {
        try
        {
            using var http = CreateClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Session.Token);
            var resp = await http.PostAsJsonAsync(path, new { });
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                string e = "Serveur injoignable.";
                // The error body is parsed separately, so a non-JSON body keeps the default
                // message.
                try { var d = JsonDocument.Parse(body); if (d.RootElement.TryGetProperty("error", out var ex)) e = ex.GetString()!; } catch { }
                return (false, e);
            }
            // If the success body is not JSON, only the cancel flag is set, from cancelExpected,
            // and SubActive and SubPeriodEnd keep their values.
            try
            {
                var root = JsonDocument.Parse(body).RootElement;
                // A cancel answered with {} sets SubCancelAtPeriodEnd to true from cancelExpected
                // and leaves SubPeriodEnd unchanged.
                Session.SubCancelAtPeriodEnd = root.TryGetProperty("cancelAtPeriodEnd", out var ca) ? ca.ValueKind == JsonValueKind.True : cancelExpected;
                if (root.TryGetProperty("periodEnd", out var pe) && pe.TryGetInt64(out var peV)) Session.SubPeriodEnd = peV;
                Session.SubActive = true;
            }
            catch { Session.SubCancelAtPeriodEnd = cancelExpected; }
            return (true, "");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// Rafraîchit le statut Abonnement (palier + état de l'abonnement) depuis le serveur.
    public static async Task RefreshMeAsync()
    {
        // Does nothing on a non-success status or an exception. It updates only the tier and the
        // subscription fields, and a 401 does not clear the session.
        try
        {
            using var http = CreateClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Session.Token);
            var resp = await http.GetAsync("/api/me");
            if (!resp.IsSuccessStatusCode) return;
            var root = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;
            if (root.TryGetProperty("tier", out var tr) && tr.ValueKind == JsonValueKind.String) Session.Tier = tr.GetString();
            if (root.TryGetProperty("subscription", out var sub) && sub.ValueKind == JsonValueKind.Object)
            {
                Session.SubActive = sub.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True;
                Session.SubCancelAtPeriodEnd = sub.TryGetProperty("cancelAtPeriodEnd", out var c) && c.ValueKind == JsonValueKind.True;
                Session.SubPeriodEnd = sub.TryGetProperty("periodEnd", out var pe) && pe.TryGetInt64(out var peV) ? peV : 0;
            }
        }
        catch { }
    }

    public static async Task<CheckoutResult> CheckoutAsync(string tier)
    {
        try
        {
            using var http = CreateClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Session.Token);
            var resp = await http.PostAsJsonAsync("/api/checkout", new { tier });
            // The body is parsed before the status is checked, so a non-JSON reply ends in the
            // generic unreachable error.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            // There are three outcomes: Error on a non-success status, Simulated when the reply
            // has simulated true, and otherwise Url from the reply, which is null if absent.
            if (!resp.IsSuccessStatusCode) return new CheckoutResult { Error = root.TryGetProperty("error", out var e) ? e.GetString() : "Erreur " + (int)resp.StatusCode };
            if (root.TryGetProperty("simulated", out var sim) && sim.ValueKind == JsonValueKind.True)
                return new CheckoutResult { Simulated = true };
            return new CheckoutResult { Url = root.TryGetProperty("url", out var l) ? l.GetString() : null };
        }
        catch { return new CheckoutResult { Error = "Serveur injoignable. Réessayez dans un instant." }; }
    }
}
