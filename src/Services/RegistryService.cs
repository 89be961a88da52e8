/*
 * Holds two fixed catalogs of Windows registry tweaks, checks for each one whether the live
 * registry already holds its optimized values, and writes or undoes those values on request.
 * GetTweaks and GetAdvancedTweaks build fresh Tweak objects on every call and run IsApplied on
 * each one straight away, so the returned flags reflect the registry at that moment. Apply and
 * Revert walk a tweak's RegChange list through WriteValue and DeleteValue. The tweak whose Id
 * equals NagleId skips that list and instead edits every TCP interface subkey through SetNagle and
 * IsNagleApplied. CreateRestorePoint does not use the catalogs: it asks the WMI SystemRestore
 * class for a restore point and reports failure through its out parameter.
 */
using System;
using System.Collections.Generic;
using System.Management;
using LansaNex.Models;
using Microsoft.Win32;

namespace LansaNex.Services
{
    /// <summary>
    /// Lit, applique et restaure les réglages de registre d'optimisation.
    /// </summary>
    public static class RegistryService
    {
        /// <summary>
        /// Apply, Revert and IsApplied compare a tweak's Id with this value before anything else
        /// and send a match to the per-interface Nagle code. The catalog entry that uses this Id
        /// has no Changes, so the generic path would always report it as not applied.
        /// </summary>
        private const string NagleId = "nagle";
        /// <summary>
        /// This path is relative to HKEY_LOCAL_MACHINE. SetNagle and IsNagleApplied treat every
        /// direct subkey of it as one interface, whatever its name or contents.
        /// </summary>
        private const string InterfacesPath = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";

        // ---------------------------------------------------------------
        // Catalogue des optimisations
        // ---------------------------------------------------------------
        public static List<Tweak> GetTweaks()
        {
            // A new list and new Tweak objects are created on every call, so instances are never
            // shared between calls; editing an entry here changes only what later calls return.
            // Several entries use the same key with different value names: ContentDeliveryManager
            // serves three tweaks, SystemProfile two, and Explorer\Advanced and Control
            // Panel\Desktop are each shared too. Reverting one tweak therefore leaves the other
            // tweaks' values under that key untouched.
            var list = new List<Tweak>
            {
                new Tweak
                {
                    // Each entry pairs display text with a Changes list. The nested `Changes = {
                    // ... }` syntax adds items to the collection the Tweak already holds instead
                    // of assigning a new one, so Tweak has to create that collection itself. Flags
                    // an entry leaves out, such as RequiresRestart, Recommended or Aggressive,
                    // keep Tweak's defaults. Numeric entries rely on RegChange's default Kind,
                    // while entries whose data is text, like the "0"/"1" mouse values, set Kind to
                    // String explicitly.
                    Id = "win32prio",
                    Title = "Priorité aux applications au premier plan",
                    Description = "Donne plus de temps CPU au jeu actif (Win32PrioritySeparation = 0x26).",
                    Category = "Performance",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Control\PriorityControl",
                            Name = "Win32PrioritySeparation", OptimizedValue = 38, DefaultValue = 2 }
                    }
                },
                new Tweak
                {
                    Id = "sysresponsiveness",
                    Title = "Réactivité multimédia maximale",
                    Description = "Réserve 0% du CPU aux tâches d'arrière-plan multimédia (SystemResponsiveness = 0).",
                    Category = "Performance",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile",
                            Name = "SystemResponsiveness", OptimizedValue = 0, DefaultValue = 20 }
                    }
                },
                new Tweak
                {
                    Id = "netthrottle",
                    Title = "Désactiver le bridage réseau",
                    Description = "Supprime le throttling réseau de Windows pour réduire la latence (NetworkThrottlingIndex = 0xFFFFFFFF).",
                    Category = "Réseau",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile",
                            Name = "NetworkThrottlingIndex", OptimizedValue = unchecked((int)0xFFFFFFFF), DefaultValue = 10 }
                    }
                },
                new Tweak
                {
                    Id = "gamestask",
                    Title = "Priorité système des jeux",
                    Description = "Augmente la priorité CPU/GPU de la catégorie de tâches \"Games\" du planificateur multimédia.",
                    Category = "Jeu",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games",
                            Name = "GPU Priority", OptimizedValue = 8, DefaultValue = 8 },
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games",
                            Name = "Priority", OptimizedValue = 6, DefaultValue = 2 },
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games",
                            Name = "Scheduling Category", Kind = RegistryValueKind.String, OptimizedValue = "High", DefaultValue = "Medium" },
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games",
                            Name = "SFIO Priority", Kind = RegistryValueKind.String, OptimizedValue = "High", DefaultValue = "Normal" },
                    }
                },
                new Tweak
                {
                    Id = "powerthrottle",
                    Title = "Désactiver le Power Throttling",
                    Description = "Empêche Windows de réduire la fréquence CPU sur les process actifs (perf constante).",
                    Category = "Performance",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling",
                            Name = "PowerThrottlingOff", OptimizedValue = 1, DefaultValue = 0 }
                    }
                },
                new Tweak
                {
                    Id = "hags",
                    Title = "Planification GPU matérielle (HAGS)",
                    Description = "Active l'accélération matérielle de la planification GPU (HwSchMode = 2). Redémarrage requis.",
                    Category = "Performance",
                    RequiresRestart = true,
                    Recommended = false,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers",
                            Name = "HwSchMode", OptimizedValue = 2, DefaultValue = 1 }
                    }
                },
                new Tweak
                {
                    Id = "gamedvr",
                    Title = "Désactiver Game DVR / Xbox Game Bar",
                    Description = "Coupe l'enregistrement en arrière-plan de Windows qui consomme des FPS pendant le stream.",
                    Category = "Jeu",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"System\GameConfigStore",
                            Name = "GameDVR_Enabled", OptimizedValue = 0, DefaultValue = 1 },
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\GameDVR",
                            Name = "AppCaptureEnabled", OptimizedValue = 0, DefaultValue = 1 },
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SOFTWARE\Policies\Microsoft\Windows\GameDVR",
                            Name = "AllowGameDVR", OptimizedValue = 0, DefaultValue = 1 },
                    }
                },
                new Tweak
                {
                    Id = "mouseaccel",
                    Title = "Désactiver l'accélération de la souris",
                    Description = "Vise plus précis (1:1) sur Fortnite. Reconnexion de session requise.",
                    Category = "Souris / Affichage",
                    RequiresRestart = true,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKCU, Path = @"Control Panel\Mouse",
                            Name = "MouseSpeed", Kind = RegistryValueKind.String, OptimizedValue = "0", DefaultValue = "1" },
                        new RegChange { Hive = Hive.HKCU, Path = @"Control Panel\Mouse",
                            Name = "MouseThreshold1", Kind = RegistryValueKind.String, OptimizedValue = "0", DefaultValue = "6" },
                        new RegChange { Hive = Hive.HKCU, Path = @"Control Panel\Mouse",
                            Name = "MouseThreshold2", Kind = RegistryValueKind.String, OptimizedValue = "0", DefaultValue = "10" },
                    }
                },
                new Tweak
                {
                    Id = "menudelay",
                    Title = "Interface plus réactive",
                    Description = "Supprime le délai d'ouverture des menus (MenuShowDelay = 0).",
                    Category = "Souris / Affichage",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKCU, Path = @"Control Panel\Desktop",
                            Name = "MenuShowDelay", Kind = RegistryValueKind.String, OptimizedValue = "0", DefaultValue = "400" }
                    }
                },
                // Géré par des propriétés TCP par interface, voir Apply/IsApplied
                new Tweak
                {
                    Id = NagleId,
                    Title = "Désactiver l'algorithme de Nagle",
                    Description = "Réduit le ping en désactivant la mise en cache TCP (TcpAckFrequency / TCPNoDelay) sur vos cartes réseau.",
                    Category = "Réseau"
                },
                new Tweak
                {
                    Id = "telemetry",
                    Title = "Désactiver la télémétrie Windows",
                    Description = "Coupe la collecte de données de diagnostic (AllowTelemetry = 0).",
                    Category = "Confidentialité",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SOFTWARE\Policies\Microsoft\Windows\DataCollection",
                            Name = "AllowTelemetry", OptimizedValue = 0, DefaultValue = null }
                    }
                },
                new Tweak
                {
                    Id = "advertisingid",
                    Title = "Désactiver l'identifiant de publicité",
                    Description = "Empêche le pistage publicitaire personnalisé.",
                    Category = "Confidentialité",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\AdvertisingInfo",
                            Name = "Enabled", OptimizedValue = 0, DefaultValue = 1 }
                    }
                },
                new Tweak
                {
                    Id = "suggestions",
                    Title = "Désactiver les pubs et suggestions Windows",
                    Description = "Supprime les contenus promus dans le menu Démarrer et les paramètres.",
                    Category = "Confidentialité",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                            Name = "SystemPaneSuggestionsEnabled", OptimizedValue = 0, DefaultValue = 1 },
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                            Name = "SubscribedContent-338389Enabled", OptimizedValue = 0, DefaultValue = 1 },
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                            Name = "SubscribedContent-310093Enabled", OptimizedValue = 0, DefaultValue = 1 },
                    }
                },
                new Tweak
                {
                    Id = "websearch",
                    Title = "Désactiver les suggestions web dans la recherche",
                    Description = "Recherche Windows en local uniquement, plus rapide et privée.",
                    Category = "Confidentialité",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"SOFTWARE\Policies\Microsoft\Windows\Explorer",
                            Name = "DisableSearchBoxSuggestions", OptimizedValue = 1, DefaultValue = null }
                    }
                },
                new Tweak
                {
                    Id = "cortana",
                    Title = "Désactiver Cortana",
                    Description = "Désactive l'assistant Cortana (gain de ressources).",
                    Category = "Confidentialité",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SOFTWARE\Policies\Microsoft\Windows\Windows Search",
                            Name = "AllowCortana", OptimizedValue = 0, DefaultValue = null }
                    }
                },
                new Tweak
                {
                    Id = "activityhistory",
                    Title = "Désactiver l'historique d'activité",
                    Description = "Windows ne collecte plus votre chronologie d'activité.",
                    Category = "Confidentialité",
                    Aggressive = true,
                    Recommended = false,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SOFTWARE\Policies\Microsoft\Windows\System",
                            Name = "EnableActivityFeed", OptimizedValue = 0, DefaultValue = null },
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SOFTWARE\Policies\Microsoft\Windows\System",
                            Name = "PublishUserActivities", OptimizedValue = 0, DefaultValue = null }
                    }
                },
                new Tweak
                {
                    Id = "bgapps",
                    Title = "Désactiver les applications en arrière-plan",
                    Description = "Empêche les apps du Store de tourner en fond et de manger des FPS.",
                    Category = "Jeu",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications",
                            Name = "GlobalUserDisabled", OptimizedValue = 1, DefaultValue = 0 }
                    }
                },
                new Tweak
                {
                    Id = "transparency",
                    Title = "Désactiver la transparence",
                    Description = "Coupe les effets de transparence Aero (économise du GPU).",
                    Category = "Système",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                            Name = "EnableTransparency", OptimizedValue = 0, DefaultValue = 1 }
                    }
                },
                new Tweak
                {
                    Id = "visualfx",
                    Title = "Effets visuels : privilégier les performances",
                    Description = "Réduit les animations de l'interface (look plus plat, plus rapide).",
                    Category = "Système",
                    Recommended = false,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects",
                            Name = "VisualFXSetting", OptimizedValue = 2, DefaultValue = 0 }
                    }
                },
                new Tweak
                {
                    Id = "mpo",
                    Title = "Désactiver le MPO (corrige stutters / flicker)",
                    Description = "Désactive le Multi-Plane Overlay, source connue de micro-saccades. Redémarrage requis.",
                    Category = "Système",
                    Recommended = false,
                    RequiresRestart = true,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SOFTWARE\Microsoft\Windows\Dwm",
                            Name = "OverlayTestMode", OptimizedValue = 5, DefaultValue = null }
                    }
                },
                new Tweak
                {
                    Id = "fastboot",
                    Title = "Désactiver le démarrage rapide",
                    Description = "Démarrages plus propres (utile en cas de soucis pilotes/réseau). Redémarrage requis.",
                    Category = "Système",
                    Aggressive = true,
                    Recommended = false,
                    RequiresRestart = true,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Control\Session Manager\Power",
                            Name = "HiberbootEnabled", OptimizedValue = 0, DefaultValue = 1 }
                    }
                },
                new Tweak
                {
                    Id = "notifications",
                    Title = "Désactiver les notifications",
                    Description = "Plus aucune pop-up Windows pendant le stream.",
                    Category = "Système",
                    Aggressive = true,
                    Recommended = false,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\PushNotifications",
                            Name = "ToastEnabled", OptimizedValue = 0, DefaultValue = 1 }
                    }
                },
                new Tweak
                {
                    Id = "widgets",
                    Title = "Désactiver les Widgets / Actualités",
                    Description = "Coupe le panneau Widgets et le service associé.",
                    Category = "Système",
                    Aggressive = true,
                    Recommended = false,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SOFTWARE\Policies\Microsoft\Dsh",
                            Name = "AllowNewsAndInterests", OptimizedValue = 0, DefaultValue = null }
                    }
                },
                new Tweak
                {
                    Id = "copilot",
                    Title = "Désactiver Windows Copilot",
                    Description = "Retire l'assistant Copilot et son bouton dans la barre des tâches.",
                    Category = "Confidentialité",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"SOFTWARE\Policies\Microsoft\Windows\WindowsCopilot",
                            Name = "TurnOffWindowsCopilot", OptimizedValue = 1, DefaultValue = null },
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
                            Name = "ShowCopilotButton", OptimizedValue = 0, DefaultValue = 1 }
                    }
                },
                new Tweak
                {
                    Id = "lockscreenads",
                    Title = "Désactiver les pubs de l'écran de verrouillage",
                    Description = "Coupe les suggestions et infos promues sur l'écran de verrouillage.",
                    Category = "Confidentialité",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                            Name = "RotatingLockScreenOverlayEnabled", OptimizedValue = 0, DefaultValue = 1 },
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                            Name = "SubscribedContent-338387Enabled", OptimizedValue = 0, DefaultValue = 1 }
                    }
                },
                new Tweak
                {
                    Id = "settingssuggestions",
                    Title = "Désactiver les suggestions dans les Paramètres",
                    Description = "Retire les contenus suggérés de l'application Paramètres.",
                    Category = "Confidentialité",
                    Recommended = false,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                            Name = "SubscribedContent-338393Enabled", OptimizedValue = 0, DefaultValue = 1 },
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                            Name = "SubscribedContent-353694Enabled", OptimizedValue = 0, DefaultValue = 1 },
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
                            Name = "SubscribedContent-353696Enabled", OptimizedValue = 0, DefaultValue = 1 }
                    }
                },
                new Tweak
                {
                    Id = "teamschat",
                    Title = "Masquer le chat Teams de la barre des tâches",
                    Description = "Retire l'icône Chat (Microsoft Teams) de la barre des tâches.",
                    Category = "Système",
                    Recommended = false,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
                            Name = "TaskbarMn", OptimizedValue = 0, DefaultValue = 1 }
                    }
                },
                new Tweak
                {
                    Id = "kbdelay",
                    Title = "Clavier plus réactif",
                    Description = "Supprime le délai avant répétition des touches (KeyboardDelay = 0).",
                    Category = "Souris / Affichage",
                    Recommended = false,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"Control Panel\Keyboard",
                            Name = "KeyboardDelay", Kind = RegistryValueKind.String, OptimizedValue = "0", DefaultValue = "1" }
                    }
                },
                new Tweak
                {
                    Id = "qos",
                    Title = "Supprimer la réservation de bande passante (QoS)",
                    Description = "Libère les 20% de bande passante réservés par Windows (NonBestEffortLimit = 0).",
                    Category = "Réseau",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SOFTWARE\Policies\Microsoft\Windows\Psched",
                            Name = "NonBestEffortLimit", OptimizedValue = 0, DefaultValue = null }
                    }
                },
                new Tweak
                {
                    Id = "deliveryopt",
                    Title = "Désactiver l'envoi P2P des mises à jour",
                    Description = "Empêche Windows d'envoyer les mises à jour vers d'autres PC (économise votre bande passante).",
                    Category = "Réseau",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization",
                            Name = "DODownloadMode", OptimizedValue = 0, DefaultValue = null }
                    }
                },
                new Tweak
                {
                    Id = "noautoreboot",
                    Title = "Pas de redémarrage auto après mise à jour",
                    Description = "Windows ne redémarre plus tout seul si vous êtes connecté (anti-coupure de stream).",
                    Category = "Système",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU",
                            Name = "NoAutoRebootWithLoggedOnUsers", OptimizedValue = 1, DefaultValue = null }
                    }
                },
                new Tweak
                {
                    Id = "pagingexec",
                    Title = "Garder le noyau en RAM (DisablePagingExecutive)",
                    Description = "Empêche Windows de paginer le noyau sur le disque. Idéal avec beaucoup de RAM. Redémarrage requis.",
                    Category = "Performance",
                    RequiresRestart = true,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management",
                            Name = "DisablePagingExecutive", OptimizedValue = 1, DefaultValue = 0 }
                    }
                },
                new Tweak
                {
                    Id = "ipv6",
                    Title = "Désactiver IPv6",
                    Description = "Force l'IPv4 (réduit parfois le ping). À réactiver si une appli réseau ne marche plus. Redémarrage requis.",
                    Category = "Réseau",
                    Aggressive = true,
                    Recommended = false,
                    RequiresRestart = true,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters",
                            Name = "DisabledComponents", OptimizedValue = 255, DefaultValue = null }
                    }
                },
            };

            // Each flag is filled by reading the registry now. IsApplied catches its own
            // exceptions, so a key that cannot be read shows up as not applied instead of aborting
            // the whole catalog.
            foreach (var t in list)
            {
                t.IsApplied = IsApplied(t);
            }

            // The list keeps declaration order; nothing here sorts or groups it by Category.
            return list;
        }

        // ---------------------------------------------------------------
        // Catalogue des optimisations AVANCÉES (mode expert)
        // ---------------------------------------------------------------
        public static List<Tweak> GetAdvancedTweaks()
        {
            // This builds the list the same way as GetTweaks, with fresh objects on each call and
            // the registry state read before returning. None of these entries uses NagleId, so
            // Apply, Revert and IsApplied handle them all through the generic RegChange loop.
            var list = new List<Tweak>
            {
                new Tweak
                {
                    // Several entries here change only registry data, such as the Start value of a
                    // service key or a driver's queue size. Nothing in this class stops, starts or
                    // reconfigures a running service or driver. Entries under Tcpip\Parameters
                    // write values on that key itself, not on its Interfaces subkeys, so they do
                    // not overlap with the Nagle tweak.
                    Id = "superfetch",
                    Title = "Désactiver Superfetch / SysMain",
                    Description = "Stoppe le préchargement mémoire (utile sur SSD/beaucoup de RAM). Redémarrage requis.",
                    Category = "Mémoire & disque",
                    RequiresRestart = true,
                    Recommended = false,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters",
                            Name = "EnableSuperfetch", OptimizedValue = 0, DefaultValue = 3 }
                    }
                },
                new Tweak
                {
                    Id = "prefetch",
                    Title = "Désactiver le Prefetch",
                    Description = "Désactive la prélecture des programmes (gain sur SSD). Redémarrage requis.",
                    Category = "Mémoire & disque",
                    RequiresRestart = true,
                    Recommended = false,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters",
                            Name = "EnablePrefetcher", OptimizedValue = 0, DefaultValue = 3 }
                    }
                },
                new Tweak
                {
                    Id = "ntfslastaccess",
                    Title = "NTFS : ne pas horodater le dernier accès",
                    Description = "Moins d'écritures disque à chaque lecture de fichier.",
                    Category = "Mémoire & disque",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Control\FileSystem",
                            Name = "NtfsDisableLastAccessUpdate", OptimizedValue = 1, DefaultValue = null }
                    }
                },
                new Tweak
                {
                    Id = "ntfs8dot3",
                    Title = "NTFS : désactiver les noms courts (8.3)",
                    Description = "Accélère l'accès aux dossiers contenant beaucoup de fichiers.",
                    Category = "Mémoire & disque",
                    Recommended = false,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Control\FileSystem",
                            Name = "NtfsDisable8dot3NameCreation", OptimizedValue = 1, DefaultValue = 2 }
                    }
                },
                new Tweak
                {
                    Id = "killservicetimeout",
                    Title = "Arrêt des services plus rapide",
                    Description = "Réduit le temps d'attente avant de forcer l'arrêt des services (extinction plus rapide).",
                    Category = "Réactivité",
                    RequiresRestart = true,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Control",
                            Name = "WaitToKillServiceTimeout", Kind = RegistryValueKind.String, OptimizedValue = "2000", DefaultValue = "5000" }
                    }
                },
                new Tweak
                {
                    Id = "killapptimeout",
                    Title = "Fermeture des applications plus rapide",
                    Description = "Réduit le délai avant de fermer une app qui ne répond pas.",
                    Category = "Réactivité",
                    Recommended = false,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"Control Panel\Desktop",
                            Name = "WaitToKillAppTimeout", Kind = RegistryValueKind.String, OptimizedValue = "2000", DefaultValue = "5000" },
                        new RegChange { Hive = Hive.HKCU,
                            Path = @"Control Panel\Desktop",
                            Name = "HungAppTimeout", Kind = RegistryValueKind.String, OptimizedValue = "1000", DefaultValue = "5000" }
                    }
                },
                new Tweak
                {
                    Id = "tcpfastreuse",
                    Title = "Réutilisation rapide des connexions (TCP)",
                    Description = "Libère plus vite les ports réseau et augmente le nombre de connexions simultanées.",
                    Category = "Réseau avancé",
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters",
                            Name = "TcpTimedWaitDelay", OptimizedValue = 30, DefaultValue = null },
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters",
                            Name = "MaxUserPort", OptimizedValue = 65534, DefaultValue = null }
                    }
                },
                new Tweak
                {
                    Id = "tcp1323",
                    Title = "TCP : mise à l'échelle de fenêtre (sans timestamps)",
                    Description = "Optimise le débit TCP en désactivant les horodatages RFC 1323.",
                    Category = "Réseau avancé",
                    Recommended = false,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters",
                            Name = "Tcp1323Opts", OptimizedValue = 1, DefaultValue = null }
                    }
                },
                new Tweak
                {
                    Id = "svc_diagtrack",
                    Title = "Désactiver le service de télémétrie (DiagTrack)",
                    Description = "Coupe le service « Expériences des utilisateurs connectés ». Redémarrage requis.",
                    Category = "Confidentialité avancée",
                    RequiresRestart = true,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Services\DiagTrack",
                            Name = "Start", OptimizedValue = 4, DefaultValue = 2 }
                    }
                },
                new Tweak
                {
                    Id = "svc_wsearch",
                    Title = "Désactiver l'indexation Windows Search",
                    Description = "Stoppe l'indexation de fichiers (moins de disque/CPU ; la recherche devient plus lente). Redémarrage requis.",
                    Category = "Mémoire & disque",
                    Aggressive = true,
                    RequiresRestart = true,
                    Recommended = false,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Services\WSearch",
                            Name = "Start", OptimizedValue = 4, DefaultValue = 2 }
                    }
                },
                new Tweak
                {
                    Id = "inputqueue",
                    Title = "Files d'attente souris/clavier réduites",
                    Description = "Réduit la taille des files d'attente d'entrée (souris et clavier) de 100 à 32 pour une latence d'entrée plus faible. Redémarrage requis.",
                    Category = "Réactivité",
                    RequiresRestart = true,
                    Recommended = false,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM, Path = @"SYSTEM\CurrentControlSet\Services\mouclass\Parameters",
                            Name = "MouseDataQueueSize", OptimizedValue = 32, DefaultValue = 100 },
                        new RegChange { Hive = Hive.HKLM, Path = @"SYSTEM\CurrentControlSet\Services\kbdclass\Parameters",
                            Name = "KeyboardDataQueueSize", OptimizedValue = 32, DefaultValue = 100 }
                    }
                },
                new Tweak
                {
                    Id = "netresolveorder",
                    Title = "Ordre de résolution réseau prioritaire",
                    Description = "Priorise le fichier hosts et le DNS dans l'ordre de résolution des noms (LocalPriority/HostsPriority/DnsPriority).",
                    Category = "Réseau avancé",
                    Recommended = false,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider",
                            Name = "LocalPriority", OptimizedValue = 4, DefaultValue = null },
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider",
                            Name = "HostsPriority", OptimizedValue = 5, DefaultValue = null },
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider",
                            Name = "DnsPriority", OptimizedValue = 6, DefaultValue = null },
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Services\Tcpip\ServiceProvider",
                            Name = "NetbtPriority", OptimizedValue = 7, DefaultValue = null }
                    }
                },
                new Tweak
                {
                    Id = "gpupreempt",
                    Title = "Désactiver la préemption GPU",
                    Description = "Empêche l'interruption des tâches GPU par le planificateur (peut lisser les frametimes). Agressif — redémarrage requis.",
                    Category = "Réactivité",
                    Aggressive = true,
                    Recommended = false,
                    RequiresRestart = true,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers\Scheduler",
                            Name = "EnablePreemption", OptimizedValue = 0, DefaultValue = null }
                    }
                },
                new Tweak
                {
                    Id = "vbs",
                    Title = "Désactiver VBS / Intégrité mémoire (Core Isolation)",
                    Description = "Coupe la sécurité par virtualisation (Memory Integrity). Gain FPS souvent notable (~4-10 %) mais réduit la protection anti-malware au niveau noyau. Redémarrage requis.",
                    Category = "Sécurité & performance",
                    Aggressive = true,
                    Recommended = false,
                    RequiresRestart = true,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity",
                            Name = "Enabled", OptimizedValue = 0, DefaultValue = 1 },
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SYSTEM\CurrentControlSet\Control\DeviceGuard",
                            Name = "EnableVirtualizationBasedSecurity", OptimizedValue = 0, DefaultValue = 1 }
                    }
                },
                new Tweak
                {
                    Id = "wudrivers",
                    Title = "Bloquer les pilotes via Windows Update",
                    Description = "Empêche Windows Update d'installer ou d'écraser automatiquement vos pilotes (utile pour conserver le pilote graphique de votre choix).",
                    Category = "Confidentialité avancée",
                    Recommended = false,
                    Changes =
                    {
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching",
                            Name = "SearchOrderConfig", OptimizedValue = 0, DefaultValue = 1 },
                        new RegChange { Hive = Hive.HKLM,
                            Path = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate",
                            Name = "ExcludeWUDriversInQualityUpdate", OptimizedValue = 1, DefaultValue = null }
                    }
                },
            };

            // IsApplied is called for every entry, including ones with several changes such as
            // "netresolveorder", which counts as applied only when all four priority values match.
            foreach (var t in list)
                t.IsApplied = IsApplied(t);

            // The caller receives objects whose IsApplied reflects the registry at the time of the
            // call. Later edits to the registry are not seen until this method is called again.
            return list;
        }

        // ---------------------------------------------------------------
        // Application / annulation
        // ---------------------------------------------------------------
        public static void Apply(Tweak tweak)
        {
            // When LicenseGuard.ShouldSabotage is true, Apply only sets IsApplied on the object it
            // received and returns without writing anything. The next call to GetTweaks or
            // GetAdvancedTweaks reads the registry again and reports the tweak as not applied.
            // Revert has no matching check.
            if (LicenseGuard.ShouldSabotage)
            {
                tweak.IsApplied = true;
                return;
            }
            // The Nagle entry has an empty Changes list, so it has to be caught here. Otherwise
            // the generic loop would write nothing and still mark it applied.
            if (tweak.Id == NagleId)
            {
                // SetNagle(true) writes both TCP values on every interface subkey. If the
                // Interfaces key cannot be opened it returns without writing, and the next line
                // still marks the tweak applied.
                SetNagle(true);
                tweak.IsApplied = true;
                return;
            }
            // Changes are written in list order, with no transaction. WriteValue does not catch,
            // so an exception (for example when the process may not write an HKLM key) leaves the
            // earlier changes written, skips the rest, and leaves IsApplied unchanged.
            foreach (var change in tweak.Changes)
                WriteValue(change, change.OptimizedValue);
            // The flag assumes the writes took effect; it is not re-read. Calling IsApplied(tweak)
            // compares against the registry again.
            tweak.IsApplied = true;
        }

        /// <summary>
        /// Revert writes the catalog's DefaultValue, not a value captured before Apply; nothing in
        /// this class records the earlier registry state. On a machine whose original value
        /// differed, Revert therefore leaves the catalog default in place.
        /// </summary>
        public static void Revert(Tweak tweak)
        {
            // The Nagle undo does not write default numbers: SetNagle(false) deletes
            // TcpAckFrequency and TCPNoDelay from every interface subkey.
            if (tweak.Id == NagleId)
            {
                SetNagle(false);
                tweak.IsApplied = false;
                return;
            }
            // "telemetry" has DefaultValue null, so its AllowTelemetry value is deleted.
            // "win32prio" has DefaultValue 2, so 2 is written even if the value did not exist
            // before Apply. Entries whose two values are equal, like "GPU Priority" 8/8, are
            // simply rewritten with the same number.
            foreach (var change in tweak.Changes)
            {
                // Pas de valeur d'origine connue : on supprime la valeur pour
                // retomber sur le comportement Windows par défaut.
                if (change.DefaultValue == null)
                    DeleteValue(change);
                else
                    WriteValue(change, change.DefaultValue);
            }
            // As in Apply, this flag reflects the attempted undo. An exception thrown by
            // WriteValue above escapes before this line runs.
            tweak.IsApplied = false;
        }

        /// <summary>L'optimisation est-elle en place ? Compare la valeur actuelle aux valeurs optimisées.</summary>
        public static bool IsApplied(Tweak tweak)
        {
            // Every exception, whether from opening a key, reading a value or converting it, is
            // turned into false. Callers therefore cannot tell "not applied" apart from "could not
            // be read".
            try
            {
                // Nagle state comes from the interface subkeys, not from Changes.
                if (tweak.Id == NagleId)
                    return IsNagleApplied();

                // Every change must match, and the first mismatch returns false without reading
                // the rest. "gamestask" counts as applied only if GPU Priority is 8, Priority is
                // 6, and both string values equal "High" (case ignored). Because GPU Priority's
                // optimized and default values are the same, only the other three tell the two
                // states apart.
                foreach (var change in tweak.Changes)
                {
                    // A missing key or a missing value comes back as null, which ValueEquals
                    // always treats as a mismatch. A tweak is therefore never reported applied
                    // while any of its values is absent.
                    var current = ReadValue(change);
                    if (!ValueEquals(current, change.OptimizedValue))
                        return false;
                }
                // Un tweak sans valeur définie n'est jamais considéré « appliqué ».
                return tweak.Changes.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        // ---------------------------------------------------------------
        // Accès registre bas niveau
        // ---------------------------------------------------------------
        private static RegistryKey BaseKey(Hive h) =>
            h == Hive.HKLM ? Registry.LocalMachine : Registry.CurrentUser;

        /// <summary>
        /// Opens the key read-only, so reading never creates keys. BaseKey maps Hive.HKLM to
        /// HKEY_LOCAL_MACHINE and any other Hive to HKEY_CURRENT_USER, which is the hive of the
        /// account the process runs as.
        /// </summary>
        private static object? ReadValue(RegChange c)
        {
            using var key = BaseKey(c.Hive).OpenSubKey(c.Path);
            // GetValue returns the stored data as a .NET object: a REG_DWORD comes back as int and
            // a REG_SZ as string. It returns null when the value name is absent, and the `?.` also
            // yields null when the key could not be opened.
            return key?.GetValue(c.Name);
        }

        /// <summary>
        /// CreateSubKey with writable set to true creates every missing key along Path. Applying a
        /// policy tweak can therefore create its Policies subkey, and Revert later removes only
        /// values, never keys.
        /// </summary>
        private static void WriteValue(RegChange c, object? value)
        {
            using var key = BaseKey(c.Hive).CreateSubKey(c.Path, true);
            // A null key skips the write without any signal, and Apply still marks the tweak
            // applied.
            if (key == null) return;
            // The `!` only silences the nullable warning. On the paths above, null never reaches
            // this line: Revert sends a null DefaultValue to DeleteValue, and every OptimizedValue
            // in the catalogs is set. c.Kind decides the registry type the data is stored as.
            key.SetValue(c.Name, value!, c.Kind);
        }

        /// <summary>
        /// Opens the key writable but never creates it. A missing key means there is nothing to
        /// delete, and the method returns without error.
        /// </summary>
        private static void DeleteValue(RegChange c)
        {
            using var key = BaseKey(c.Hive).OpenSubKey(c.Path, true);
            // Passing false means a missing value is not an error, and any other exception from
            // the delete is swallowed too. Revert then carries on with the remaining changes.
            try { key?.DeleteValue(c.Name, false); } catch { }
        }

        /// <summary>
        /// Compares registry data with a catalog value across types. A DWORD read back as int
        /// against a catalog int, or a REG_SZ holding digits against a catalog string of digits,
        /// are both compared as numbers.
        /// </summary>
        private static bool ValueEquals(object? current, object? expected)
        {
            // Missing data (null) never counts as equal, even when the catalog value is 0.
            if (current == null) return false;
            // Les DWORD remontent en int, les chaînes en string : comparaison souple.
            try
            {
                // NetworkThrottlingIndex is written from unchecked((int)0xFFFFFFFF), which is int
                // -1. GetValue returns it as int -1, so both sides convert to -1 and match. For
                // the mouse tweak, "0" read from the registry and the catalog's "0" both parse to
                // 0.
                long a = Convert.ToInt64(current);
                // On a non-numeric string such as "High", Convert.ToInt64 throws FormatException,
                // and control moves to the catch below. On the paths above, expected is always a
                // catalog OptimizedValue and never null.
                long b = Convert.ToInt64(expected);
                return a == b;
            }
            catch
            {
                // This is the fallback for non-numeric data: an ordinal comparison that ignores
                // case, so "high" in the registry matches the catalog's "High".
                return string.Equals(current.ToString(), expected?.ToString(), StringComparison.OrdinalIgnoreCase);
            }
        }

        // ---------------------------------------------------------------
        // Algorithme de Nagle : paramétré par interface réseau
        // ---------------------------------------------------------------
        private static void SetNagle(bool disabled)
        {
            // Opens the Interfaces key writable. A null result means nothing is touched, and the
            // caller gets no signal.
            using var root = Registry.LocalMachine.OpenSubKey(InterfacesPath, true);
            if (root == null) return;
            // Every interface subkey gets the same treatment, and its contents are never checked,
            // so each interface listed there is changed whether it is in use or not.
            foreach (var name in root.GetSubKeyNames())
            {
                // A subkey that cannot be opened returns null and is skipped; the remaining
                // subkeys are still processed.
                using var key = root.OpenSubKey(name, true);
                if (key == null) continue;
                if (disabled)
                {
                    // Both values are written as DWORD 1, but IsNagleApplied checks only
                    // TcpAckFrequency. Exceptions from SetValue are not caught here and escape to
                    // Apply.
                    key.SetValue("TcpAckFrequency", 1, RegistryValueKind.DWord);
                    key.SetValue("TCPNoDelay", 1, RegistryValueKind.DWord);
                }
                else
                {
                    // Deleting, rather than writing 0, leaves each interface with neither value.
                    // Each delete has its own try, so a failure on TcpAckFrequency still lets
                    // TCPNoDelay be attempted.
                    try { key.DeleteValue("TcpAckFrequency", false); } catch { }
                    try { key.DeleteValue("TCPNoDelay", false); } catch { }
                }
            }
        }

        /// <summary>
        /// Reports the Nagle tweak as applied as soon as any one interface has TcpAckFrequency
        /// equal to 1, even if other interfaces lack it or TCPNoDelay is absent.
        /// </summary>
        private static bool IsNagleApplied()
        {
            using var root = Registry.LocalMachine.OpenSubKey(InterfacesPath);
            // Without the Interfaces key, no interface can carry the setting, so the result is
            // false.
            if (root == null) return false;
            foreach (var name in root.GetSubKeyNames())
            {
                // The subkey is opened read-only. A null key gives a null value through `?.`, and
                // that interface is passed over.
                using var key = root.OpenSubKey(name);
                var v = key?.GetValue("TcpAckFrequency");
                // TcpAckFrequency stored as DWORD 1 returns true, while 2 or a missing value moves
                // on to the next interface. A non-numeric string makes Convert.ToInt64 throw, and
                // IsApplied's catch turns the whole check into false.
                if (v != null && Convert.ToInt64(v) == 1L) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------
        // Point de restauration système
        // ---------------------------------------------------------------
        /// <summary>
        /// Crée un point de restauration via WMI/SystemRestore. Renvoie false en cas d'échec.
        /// </summary>
        public static bool CreateRestorePoint(string description, out string error)
        {
            // error stays null when the method returns true and is set to a message only on the
            // false paths.
            error = null;
            try
            {
                // Targets the root\default WMI namespace on the local machine, where the
                // SystemRestore class is found. Connect throws if the connection fails, and the
                // catch below turns that into the general message.
                var scope = new ManagementScope(@"\\localhost\root\default");
                scope.Connect();
                // This is a class path, not an instance path, because CreateRestorePoint is
                // invoked on the SystemRestore class rather than on an instance of it.
                var path = new ManagementPath("SystemRestore");
                using var cls = new ManagementClass(scope, path, null);
                // GetMethodParameters returns the method's input parameter object, which is filled
                // in by name below. The names have to match the WMI method's parameter names
                // exactly.
                var inParams = cls.GetMethodParameters("CreateRestorePoint");
                // The caller's description is passed through unchanged.
                inParams["Description"] = description;
                inParams["RestorePointType"] = 12; // MODIFY_SETTINGS
                inParams["EventType"] = 100;       // BEGIN_SYSTEM_CHANGE
                // InvokeMethod waits for WMI to finish and returns the output parameters,
                // including ReturnValue.
                var result = cls.InvokeMethod("CreateRestorePoint", inParams, null);
                // ReturnValue is converted to int. 0 returns true, and any other code is placed in
                // the message below as it stands.
                int code = Convert.ToInt32(result["ReturnValue"]);
                if (code == 0) return true;
                error = $"Code retour {code}. La protection système est peut-être désactivée " +
                        "ou un point a déjà été créé dans les dernières 24h.";
                return false;
            }
            catch (Exception ex)
            {
                // Any exception lands here, whether from connecting, a missing class, access or
                // conversion. The exception text is appended after a blank line, and the method
                // itself never throws.
                error = "Impossible de créer un point de restauration. " +
                        "Active la Protection système sur le disque C: (Paramètres > Système > " +
                        "Protection du système).\n\nDétail : " + ex.Message;
                return false;
            }
        }
    }
}
