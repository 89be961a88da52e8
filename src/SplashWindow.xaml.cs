using System;
using System.Threading.Tasks;
using System.Windows;
using LansaNex.Services;

namespace LansaNex
{
    public partial class SplashWindow : Window
    {
        /// <summary>true si la session a été reconnectée automatiquement (connexion persistante).</summary>
        public bool AutoLoginOk { get; private set; }

        public SplashWindow()
        {
            InitializeComponent();
            VersionLabel.Text = $"v{AppVersion.Current} • by Valvovel";
            // The async lambda returns void, so RunAsync must catch its own errors; an unhandled
            // one would crash the dispatcher.
            Loaded += async (s, e) => await RunAsync();
        }

        private async Task RunAsync()
        {
            await Step("Démarrage de Valvovel…", 10, 220);

            // Reconnaissance matérielle UNE fois dès le démarrage (FPS, matériel…), en arrière-plan :
            // l'interface s'affiche tout de suite, les informations se remplissent au fur et à mesure.
            _ = Task.Run(() => { try { SystemInfoService.Get(); } catch { } });            // 1) carte mère / CPU / RAM / OS
            // Hardware info is started without awaiting so the splash stays responsive; only the
            // GPU and driver task is kept to be awaited below.
            var hwTask = Task.Run(() =>                                                     // 2) GPU + drivers, en PARALLÈLE
            {
                try { DriverService.GetGpu(false); } catch { }
                try { DriverService.GetKeyDrivers(false); } catch { }
            });

            await Step("Détection du matériel…", 34, 280);
            await Step("Connexion sécurisée au serveur…", 54, 120);
            var status = await AuthService.CheckSecureConnectionAsync();
            StatusText.Text = (status.Secure ? "🔒 " : "⚠ ") + status.Message;
            // This pause leaves the connection result readable before the next step overwrites it.
            await Task.Delay(450);

            // Restaure automatiquement le compte si "rester connecté" est actif.
            bool ok = false;
            try { ok = await AuthService.TryRestoreSessionAsync(); } catch { }
            AutoLoginOk = ok;

            // Catalogue + préchargement des logos : on attend que tout soit prêt
            // (catalogue + logos chargés, drivers détectés). Le timeout (6 s) est une sécurité
            // pour ne pas rester bloqué sur l'écran de démarrage si le réseau est à l'arrêt.
            await Step("Chargement des jeux…", 80, 120);
            // Starts as a completed task so the WhenAll below still works if the catalogue fails
            // to load and no prefetch is ever started.
            Task logosTask = Task.CompletedTask;
            try
            {
                await GameCatalog.LoadAsync();
                logosTask = LogoCache.Prefetch(GameCatalog.LogoUrls());   // attendu plus bas
            }
            catch { }

            try
            {
                // WhenAny never throws for the slower task; after 6 s the splash closes even if
                // drivers or logos are still loading, and they keep running in the background.
                await Task.WhenAny(
                    Task.WhenAll(hwTask, logosTask),     // attend TOUT (logos, catalogue, drivers)
                    Task.Delay(6000));                   // sécurité : jamais plus de 6 s
            }
            catch { }

            await Step(ok ? "Compte reconnecté ✓" : "Prêt.", 100, 380);
            await Task.Delay(200);
            // Callers read AutoLoginOk after Close, since it is set before this point on every
            // path.
            Close();
        }

        private async Task Step(string text, double value, int delay)
        {
            StatusText.Text = text;
            Bar.Value = value;
            await Task.Delay(delay);
        }
    }
}
