using System;
using System.Windows;
using LansaNex.Services;

namespace LansaNex;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Vrai si le raccourci Windows (démarrage auto) demande l'ouverture réduite.
        bool startMinimized = e.Args != null &&
            e.Args.Any(a => a.Equals("--minimized", StringComparison.OrdinalIgnoreCase)
                        || a.Equals("/tray", StringComparison.OrdinalIgnoreCase));
        // Appliquer le thème choisi AVANT d'afficher la première fenêtre (sinon elle
        // s'ouvre brièvement en teinte claire).
        ThemeService.LoadAndApply();
        // Backend : décide distant/local en direct (sans rebrancher le câble).
        Session.ServerUrl = ServerConfig.Resolve();
        DispatcherUnhandledException += OnUnhandledException;

        // Capture aussi les exceptions hors du thread UI (Task non observée, thread de fond) — silencieuses par défaut.
        AppDomain.CurrentDomain.UnhandledException += (s, ev) =>
        {
            // Non-Exception throw objects are wrapped so CrashLog.Write always gets an Exception;
            // logging failures are swallowed.
            try { CrashLog.Write("AppDomain", ev.ExceptionObject as Exception ?? new Exception("exception inconnue")); } catch { }
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, ev) =>
        {
            // SetObserved runs only after logging succeeds; if the write throws, the exception
            // stays unobserved.
            try { CrashLog.Write("Task", ev.Exception); ev.SetObserved(); } catch { }
        };

        // Il faut passer l'écran de connexion pour accéder à l'app.
        // La MainWindow est créée MAINTENANT (cachée) et assignée comme fenêtre principale :
        // sous ShutdownMode=OnLastWindowClose l'app ne peut plus se fermer tant que la
        // fenêtre principale n'a pas réellement existé. Sans ça, le login fermé juste après
        // faisait conclure l'app « aucune fenêtre principale » avant l'affichage de MainWindow.
        // Ordre : splash → auto-login → login manuel, chacun pouvant déclarer la session valide.
        ShutdownMode = ShutdownMode.OnExplicitShutdown; // pas d'auto-close pendant le login
        // The splash runs modally first; only when it reports no auto-login does the manual login
        // window open.
        var splash = new SplashWindow();
        splash.ShowDialog();
        var loggedIn = splash.AutoLoginOk;
        if (!loggedIn)
            loggedIn = new LoginWindow().ShowDialog() == true;

        if (loggedIn)
        {
            // Premier lancement : assistant de configuration initial (bloquant, avant l'app).
            if (WelcomeWizard.ShouldShow())
            {
                try { new WelcomeWizard().ShowDialog(); } catch { }
                WelcomeWizard.MarkDone();
            }
            // Switched back only after login succeeds, so closing the splash or login window
            // earlier never ends the process.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            var main = new MainWindow();
            // Assigned before Show so OnLastWindowClose counts this window as the main one from
            // the start.
            MainWindow = main;
            main.Show();
            // Démarre l'optimisation automatique.
            MemoryAutoService.Start();
            GameSessionService.Start();
            IntegrityService.Start();
            AlertService.Start();
            ScheduledOptimizeService.Start();
            OverlaySettings.Start();
            MouseLockService.Start();
            // Registered only on the signed-in path, so a refused login never calls
            // MouseLockService.Shutdown.
            Exit += (s2, e2) => { try { MouseLockService.Shutdown(); } catch { } };
            // Filet : si l'app a été fermée/crashée alors qu'un Mode Jeu était actif,
            // on restaure la configuration à l'ouverture.
            GameModeService.RestoreIfPendingAsync();
            // Icône de zone de notification + notifications système.
            TrayService.Init(main);
            // The handler ignores zero or negative amounts so a cleanup that freed nothing raises
            // no notification.
            MemoryAutoService.Cleaned += (mb, trigger) =>
            {
                if (mb > 0)
                    TrayService.Notify("RAM libérée", $"{mb} Mo récupérés automatiquement.");
            };
            // Démarrage auto via le raccourci : démarrer en tray, sans fenêtre.
            if (startMinimized) main.Hide();
        }
        else
        {
            // Needed because ShutdownMode is still OnExplicitShutdown here; without it the process
            // would keep running with no window.
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Each cleanup has its own try so a failure in one never skips the next or base.OnExit.
        try { GameSessionService.ReleaseAll(); } catch { }
        try { OverlaySettings.Shutdown(); } catch { }
        try { TrayService.Dispose(); } catch { }
        base.OnExit(e);
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        CrashLog.Write("UI", e.Exception);
        MessageBox.Show("Une erreur est survenue :\n\n" + e.Exception.Message +
                        "\n\nLe détail a été enregistré dans le journal d'erreurs.",
                        "LansaNex", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking it handled keeps the app running after the message box instead of terminating.
        e.Handled = true;
    }
}
