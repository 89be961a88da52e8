/*
 * Builds a fixed catalogue of game profiles, finds a game's executable and applies reversible
 * registry and power tweaks, then runs those tweaks automatically for the length of each game
 * session. GameOptimizerService finds the executable first among running processes and then by
 * recursive scans of install roots. Each registry write goes through SetReg, which records one
 * undo closure, and OptimizeAsync folds those closures into a single Revert action on its result.
 * GameSessionService polls every four seconds on a dispatcher timer and keeps the running session
 * in shared static fields (_active, _revert, _busy). When a catalogue game appears it optimizes,
 * raises the timer resolution, boosts priority and optionally idles background apps, and it undoes
 * all of this when the game exits. Start must be called before any polling happens, and the three
 * toggles persist as JSON under roaming app data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Win32;

namespace LansaNex.Services
{
    /// <summary>
    /// Catalogue des jeux compétitifs + optimisations réelles et réversibles :
    ///  - aide pour les réglages in-game (le jeu ne s'ouvre PAS automatiquement)
    ///  - on applique les optimisations SYSTÈME (GPU haute perf, mode jeu,
    ///    plein écran optimisé désactivé, accélération souris off, DVR off…)
    ///  </summary>
    public static class GameOptimizerService
    {
        /// <summary>
        /// Returns a new list on every call, so callers may change it freely. List order matters:
        /// when GameCatalog.Games is null, the session tick and IsAnyGameRunning use this list, and
        /// the tick picks the first running profile in this order. Each profile holds exe names
        /// matched by process name without extension, an optional launch option string and four
        /// tips.
        /// </summary>
        public static List<GameProfile> GetGames()
        {
            var list = new List<GameProfile>();
            list.Add(new GameProfile
            {
                Id = "fortnite",
                Name = "Fortnite",
                Emoji = "🛡️",
                ExeNames = new[] { "FortniteClient-Win64-Shipping.exe" },
                LaunchOptions = "-USEALLAVAILABLECORES -NOSPLASH -NOTEXTURESTREAMING",
                Tips = new[]
                {
                    "Mode de rendu : Performances (DirectX 11 → Performance).",
                    "Effets/Ombres/Post-process : Bas. Textures : Moyen.",
                    "NVIDIA Reflex : Activé + Boost ; limite FPS = la fréquence de votre écran (240/360 selon votre moniteur).",
                    "Désactivez le flou de mouvement et la VSync. Activez l'option « Désactiver le streaming cosmétique » dans le lanceur Epic." }
            });
            list.Add(new GameProfile
            {
                Id = "valorant",
                Name = "Valorant",
                Emoji = "🎯",
                ExeNames = new[] { "VALORANT-Win64-Shipping.exe" },
                Tips = new[]
                {
                    "Qualité des matériaux : BAS — c'est le plus gros gain de FPS (jusqu'à +100 FPS).",
                    "Mode d'affichage : Plein écran. Multithreaded Rendering : ON.",
                    "Tous les autres détails sur Bas, anti-aliasing désactivé.",
                    "NVIDIA Reflex : On + Boost. Limite FPS = fréquence de votre écran." }
            });
            list.Add(new GameProfile
            {
                Id = "cs2",
                Name = "Counter-Strike 2",
                Emoji = "🔫",
                ExeNames = new[] { "cs2.exe" },
                LaunchOptions = "-high -novid -fullscreen +fps_max 0 -nojoy +exec autoexec",
                Tips = new[]
                {
                    "Mode : Plein écran exclusif.",
                    "Détail des ombres : Bas. Modèles/Textures : Moyen.",
                    "Multicore Rendering : ON.",
                    "NVIDIA Reflex : Activé + Boost." }
            });
            // With more than one exe name, the profile counts as running if any of the names is
            // running, and LocateExe tries the names in array order, so "cod.exe" is checked
            // before "ModernWarfare.exe".
            list.Add(new GameProfile
            {
                Id = "warzone",
                Name = "Call of Duty / Warzone",
                Emoji = "💥",
                ExeNames = new[] { "cod.exe", "ModernWarfare.exe" },
                Tips = new[]
                {
                    "Mode d'affichage : Plein écran.",
                    "VSync désactivée, limite FPS personnalisée.",
                    "Qualité des textures : selon votre VRAM (élevée à partir de 16 Go).",
                    "Désactivez le flou de mouvement (caméra + arme)." }
            });
            list.Add(new GameProfile
            {
                Id = "apex",
                Name = "Apex Legends",
                Emoji = "🎮",
                ExeNames = new[] { "r5apex.exe" },
                LaunchOptions = "+fps_max 0 -high -novid -fullscreen -preload",
                Tips = new[]
                {
                    "Mode : Plein écran.",
                    "Anti-aliasing : désactivé ou TSAA selon préférence.",
                    "Détails du modèle/effets : Bas.",
                    "Limite FPS adaptée à votre écran." }
            });
            list.Add(new GameProfile
            {
                Id = "lol",
                Name = "League of Legends",
                Emoji = "⚔️",
                ExeNames = new[] { "League of Legends.exe" },
                Tips = new[]
                {
                    "Plein écran, qualité des graphismes : selon préférence (le jeu est léger).",
                    "Limite d'images : Non plafonnée.",
                    "Synchro verticale : désactivée.",
                    "Anti-aliasing désactivé pour un maximum de FPS." }
            });
            list.Add(new GameProfile
            {
                Id = "rocketleague",
                Name = "Rocket League",
                Emoji = "🚗",
                ExeNames = new[] { "RocketLeague.exe" },
                Tips = new[]
                {
                    "Mode : Plein écran.",
                    "VSync désactivée, FPS max élevé (250+).",
                    "Qualité du rendu : Haute performance.",
                    "Désactivez les effets météo et le flou." }
            });
            list.Add(new GameProfile
            {
                Id = "pubg",
                Name = "PUBG",
                Emoji = "🪂",
                ExeNames = new[] { "TslGame.exe" },
                Tips = new[]
                {
                    "Écran : Plein écran.",
                    "Textures : Élevé, le reste sur Très bas (méta compétitive).",
                    "Distance d'affichage : Très bas, anticrénelage : Moyen.",
                    "VSync et flou désactivés." }
            });
            list.Add(new GameProfile
            {
                Id = "r6",
                Name = "Rainbow Six Siege",
                Emoji = "🚪",
                ExeNames = new[] { "RainbowSix.exe" },
                Tips = new[]
                {
                    "Mode : Plein écran.",
                    "Rendu : 100 %, mise à l'échelle désactivée.",
                    "Qualité : Bas, ombres : Bas.",
                    "Limite FPS au-dessus de votre fréquence d'écran." }
            });
            list.Add(new GameProfile
            {
                Id = "ow2",
                Name = "Overwatch 2",
                Emoji = "🦾",
                ExeNames = new[] { "Overwatch.exe" },
                Tips = new[]
                {
                    "Mode : Plein écran.",
                    "Qualité de rendu : 100 %, détails : Bas.",
                    "Limiter les FPS : Personnalisé (élevé).",
                    "Réduire le buffering : ON." }
            });
            list.Add(new GameProfile
            {
                Id = "gta5",
                Name = "GTA V",
                Emoji = "🏙️",
                ExeNames = new[] { "GTA5.exe", "PlayGTAV.exe" },
                Tips = new[]
                {
                    "Mode : Plein écran.",
                    "MSAA désactivé, FXAA simple.",
                    "Ombres/Réflexions : Normal pour garder du FPS.",
                    "Désactivez la VSync, activez la mémoire vidéo étendue." }
            });
            list.Add(new GameProfile
            {
                Id = "cyberpunk",
                Name = "Cyberpunk 2077",
                Emoji = "🌃",
                ExeNames = new[] { "Cyberpunk2077.exe" },
                Tips = new[]
                {
                    "Activez le DLSS (Qualité ou Équilibré) — gros gain de FPS.",
                    "Génération d'images (Frame Gen) sur RTX 50 = ON.",
                    "Reflets/foule : Moyen.",
                    "Plein écran exclusif." }
            });
            list.Add(new GameProfile
            {
                Id = "rdr2",
                Name = "Red Dead Redemption 2",
                Emoji = "🤠",
                ExeNames = new[] { "RDR2.exe" },
                Tips = new[]
                {
                    "API : Vulkan (souvent plus fluide).",
                    "Activez le DLSS si disponible.",
                    "Plein écran exclusif.",
                    "Réglages d'eau/arbres : Moyen pour le FPS." }
            });
            list.Add(new GameProfile
            {
                Id = "starfield",
                Name = "Starfield",
                Emoji = "🚀",
                ExeNames = new[] { "Starfield.exe" },
                Tips = new[]
                {
                    "Activez le DLSS / upscaling.",
                    "Échelle de rendu : 75–100 %.",
                    "Ombres et GI : Moyen.",
                    "Plein écran." }
            });
            // Matching is by process name only, so any running process named javaw counts as this
            // profile in IsRunning and BoostPriority.
            list.Add(new GameProfile
            {
                Id = "minecraft",
                Name = "Minecraft",
                Emoji = "⛏️",
                ExeNames = new[] { "Minecraft.Windows.exe", "javaw.exe" },
                LaunchOptions = "-Xmx6G -XX:+UseG1GC -XX:+ParallelRefProcEnabled -XX:MaxGCPauseMillis=200 -XX:+UnlockExperimentalVMOptions -XX:+DisableExplicitGC -XX:+AlwaysPreTouch",
                Tips = new[]
                {
                    "Java : 4–8 Go max (trop de RAM = saccades du ramasse-miettes). Collez les arguments JVM ci-dessus dans votre lanceur.",
                    "Installez Fabric + Sodium + Lithium (2–3× plus de FPS qu'OptiFine).",
                    "Distance d'affichage 12–16 chunks, particules : Minimal.",
                    "VSync désactivée, FPS max illimité." }
            });
            list.Add(new GameProfile
            {
                Id = "roblox",
                Name = "Roblox",
                Emoji = "🧱",
                ExeNames = new[] { "RobloxPlayerBeta.exe" },
                Tips = new[]
                {
                    "Mode graphismes : Manuel, qualité minimale pour le max de FPS.",
                    "Plein écran (Alt+Entrée).",
                    "Ferme les onglets/apps en arrière-plan.",
                    "Active le mode Performance de l'app Valvovel."
                }
            });
            return list;
        }

        /// <summary>Cherche l'exécutable du jeu (processus en cours, Program Files, Steam, Epic, Riot…).</summary>
        public static string LocateExe(GameProfile p)
        {
            // First pass: look for a live process under each exe name and read its main module
            // path. The first path that exists on disk is returned, so a running game is found
            // without any disk scan.
            foreach (var exe in p.ExeNames)
            {
                // GetProcessesByName expects the name without extension, e.g. "cs2.exe" becomes
                // "cs2".
                var name = Path.GetFileNameWithoutExtension(exe);
                try
                {
                    foreach (var proc in Process.GetProcessesByName(name))
                    {
                        try
                        {
                            // Reading MainModule can throw, for example with access denied on an
                            // elevated process; the inner catch skips only that process and tries
                            // the next one.
                            var path = proc.MainModule?.FileName;
                            if (!string.IsNullOrEmpty(path) && File.Exists(path)) return path;
                        }
                        catch { }
                    }
                }
                catch { }
            }
            // Recherche dans les dossiers de jeux courants
            foreach (var root in GameRoots())
            {
                if (!Directory.Exists(root)) continue;
                // Roots form the outer loop and exe names the inner loop, so one root is checked
                // for every exe name before the next root is scanned.
                foreach (var exe in p.ExeNames)
                {
                    try
                    {
                        // The recursive scan stops at the first match, so when the same exe name
                        // exists in several folders the first root listed by GameRoots wins.
                        // Subfolders the user may not read are skipped, not the whole root.
                        var found = Directory.EnumerateFiles(root, exe, new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }).FirstOrDefault();
                        if (found != null) return found;
                    }
                    catch { }
                }
            }
            // Null means both passes failed; OptimizeAsync then skips the two per-executable
            // tweaks.
            return null;
        }

        /// <summary>
        /// Builds the scan order: the launcher library path read from the current user's registry
        /// first, then fixed install folders, and local app data last. add drops empty or missing
        /// paths, so the result holds only existing directories.
        /// </summary>
        private static IEnumerable<string> GameRoots()
        {
            var roots = new List<string>();
            void add(string p) { if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) roots.Add(p); }
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
                var steam = k?.GetValue("SteamPath") as string;
                // The registry value may use forward slashes, which are turned into backslashes
                // before the library subfolder is appended, e.g. "c:/games/x" becomes
                // "c:\games\x\steamapps\common".
                if (!string.IsNullOrEmpty(steam)) add(Path.Combine(steam.Replace('/', '\\'), "steamapps", "common"));
            }
            catch { }
            add(@"C:\Program Files (x86)\Steam\steamapps\common");
            add(@"C:\Program Files\Epic Games");
            add(@"C:\Riot Games");
            add(@"C:\Program Files\Rockstar Games");
            add(@"C:\Program Files\WindowsApps");
            add(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            return roots;
        }

        /// <summary>Applique les optimisations SYSTÈME réversibles pour un jeu.</summary>
        public static Task<GameOptimizeResult> OptimizeAsync(GameProfile p, bool aggressive)
        {
            // Runs on the thread pool because the recursive scans and registry writes block. Each
            // tweak sits in its own try, so a failure such as missing admin rights for a
            // LocalMachine key skips only that step's label. Writes made earlier in the same step
            // keep their recorded undos.
            return Task.Run(() =>
            {
                var r = new GameOptimizeResult();
                // Gets one closure per successful SetReg, in call order; Revert replays them in
                // that same order.
                var undos = new List<Action>();
                // The restore point is attempted before any change, and its failure does not stop
                // the tweaks.
                try { RegistryService.CreateRestorePoint($"Valvovel — optimisation jeu {p.Name}", out _); } catch { }
                // Located before the tweaks because the GPU and fullscreen entries use the full
                // exe path as their registry value name.
                r.ExePath = LocateExe(p);

                // Mode jeu Windows : ON
                try
                {
                    SetReg(Registry.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", 1, RegistryValueKind.DWord, undos);
                    SetReg(Registry.CurrentUser, @"Software\Microsoft\GameBar", "AllowAutoGameMode", 1, RegistryValueKind.DWord, undos);
                    r.Applied.Add("Mode Jeu Windows activé");
                }
                catch { }

                // Game DVR / Game Bar capture : OFF
                try
                {
                    SetReg(Registry.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled", 0, RegistryValueKind.DWord, undos);
                    SetReg(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 0, RegistryValueKind.DWord, undos);
                    r.Applied.Add("Game DVR (capture en fond) désactivé");
                }
                catch { }

                // Plan d'alimentation : Hautes performances (Ultimate en agressif)
                try
                {
                    // Aggressive mode picks the Ultimate plan, otherwise High performance; the
                    // label matches whichever was requested.
                    if (aggressive) PowerService.SetUltimate(); else PowerService.SetHighPerformance();
                    r.Applied.Add(aggressive ? "Plan Performances ultimes" : "Plan Hautes performances");
                }
                catch { }

                // GPU haute performance pour l'exe du jeu
                if (r.Detected)
                {
                    try
                    {
                        // The value name is the full executable path, so the preference applies
                        // only to that exact file location.
                        SetReg(Registry.CurrentUser, @"Software\Microsoft\DirectX\UserGpuPreferences", r.ExePath, "GpuPreference=2;", RegistryValueKind.String, undos);
                        r.Applied.Add("GPU haute performance forcé pour le jeu");
                    }
                    catch { }

                    // Optimisations plein écran désactivées (réduit la latence)
                    try
                    {
                        SetReg(Registry.CurrentUser, @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", r.ExePath, "~ DISABLEDXMAXIMIZEDWINDOWEDMODE", RegistryValueKind.String, undos);
                        r.Applied.Add("Optimisations plein écran désactivées (moins de latence)");
                    }
                    catch { }
                }

                // Accélération souris OFF (aim plus constant)
                try
                {
                    SetReg(Registry.CurrentUser, @"Control Panel\Mouse", "MouseSpeed", "0", RegistryValueKind.String, undos);
                    SetReg(Registry.CurrentUser, @"Control Panel\Mouse", "MouseThreshold1", "0", RegistryValueKind.String, undos);
                    SetReg(Registry.CurrentUser, @"Control Panel\Mouse", "MouseThreshold2", "0", RegistryValueKind.String, undos);
                    r.Applied.Add("Accélération de la souris désactivée");
                }
                catch { }

                // Power Throttling off (garde le CPU à fond)
                try
                {
                    SetReg(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", 1, RegistryValueKind.DWord, undos);
                    r.Applied.Add("Power Throttling désactivé");
                }
                catch { }

                // Core parking : off (latence CPU plus stable)
                try
                {
                    // Sets the minimum unparked cores on AC power to 100 percent in the current
                    // scheme; the setactive call reapplies the scheme so the new index takes
                    // effect.
                    RunPowercfg("-setacvalueindex SCHEME_CURRENT SUB_PROCESSOR CPMINCORES 100");
                    RunPowercfg("-setactive SCHEME_CURRENT");
                    r.Applied.Add("Core parking désactivé");
                }
                catch { }

                // Nagle : moins de latence réseau
                try
                {
                    // Every interface subkey gets two values, so undos grows by two per interface.
                    using var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces");
                    if (root != null)
                        foreach (var sub in root.GetSubKeyNames())
                        {
                            SetReg(Registry.LocalMachine, $@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{sub}", "TcpAckFrequency", 1, RegistryValueKind.DWord, undos);
                            SetReg(Registry.LocalMachine, $@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{sub}", "TCPNoDelay", 1, RegistryValueKind.DWord, undos);
                        }
                    r.Applied.Add("Latence réseau réduite (Nagle désactivé)");
                }
                catch { }

                if (aggressive)
                {
                    // Planification GPU matérielle : ON
                    try
                    {
                        // RebootHint is set only after this write succeeds, so a failed write
                        // leaves it false.
                        SetReg(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2, RegistryValueKind.DWord, undos);
                        r.RebootHint = true;
                        r.Applied.Add("Planification GPU matérielle activée (redémarrage requis)");
                    }
                    catch { }
                    // Gaming scheduling haute priorité
                    try
                    {
                        // The Games task key is shared by the three writes that follow; each adds
                        // its own undo, as do the two writes to sibling keys.
                        var g = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile\Tasks\Games";
                        SetReg(Registry.LocalMachine, g, "GPU Priority", 8, RegistryValueKind.DWord, undos);
                        SetReg(Registry.LocalMachine, g, "Priority", 6, RegistryValueKind.DWord, undos);
                        SetReg(Registry.LocalMachine, g, "Scheduling Category", "High", RegistryValueKind.String, undos);
                        SetReg(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness", 0, RegistryValueKind.DWord, undos);
                        SetReg(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", 38, RegistryValueKind.DWord, undos);
                        r.Applied.Add("Priorité système maximale aux jeux");
                    }
                    catch { }
                }

                // Revert exists only if at least one registry write succeeded. When only the power
                // plan or powercfg steps worked, Revert stays null and nothing is recorded in the
                // activity log.
                if (undos.Count > 0)
                {
                    r.Revert = () =>
                    {
                        // Each undo is guarded on its own so one failing restore does not block
                        // the rest; afterwards the plan is set to Balanced.
                        foreach (var u in undos) { try { u(); } catch { } }
                        try { PowerService.SetBalanced(); } catch { }
                    };
                    // The same Revert delegate goes to ActivityLog.Record, with a label such as
                    // "Optimisation jeu : Apex Legends (agressif)".
                    ActivityLog.Record("Optimisation jeu : " + p.Name + (aggressive ? " (agressif)" : ""), r.Revert);
                }
                // Ok is true when any step added a label; for example, a run where only the power
                // plan change worked still reports Ok.
                r.Ok = r.Applied.Count > 0;
                return r;
            });
        }

        /// <summary>Boost de priorité du processus du jeu (si démarré).</summary>
        public static bool BoostPriority(GameProfile p)
        {
            // Returns true if at least one process, under any of the exe names, accepted High
            // priority; processes that refuse are skipped. The session tick calls this on every
            // poll, so processes started later in the session are raised too.
            bool ok = false;
            foreach (var exe in p.ExeNames)
            {
                var name = Path.GetFileNameWithoutExtension(exe);
                try
                {
                    foreach (var proc in Process.GetProcessesByName(name))
                    {
                        try { proc.PriorityClass = ProcessPriorityClass.High; ok = true; } catch { }
                    }
                }
                catch { }
            }
            return ok;
        }

        /// <summary>
        /// Opens or creates the subkey writable and captures the old value and its kind before
        /// overwriting. The undo closure then either deletes the value (if none existed) or writes
        /// the old value back. For example, MouseSpeed "1" as a string is set to "0" and undone
        /// back to "1" as a string. Only the value is undone; a subkey created here stays in place.
        /// </summary>
        private static void SetReg(RegistryKey root, string subkey, string name, object value, RegistryValueKind kind, List<Action> undos)
        {
            using var k = root.CreateSubKey(subkey, true);
            if (k == null) return;
            object old = k.GetValue(name);
            var oldKind = RegistryValueKind.Unknown;
            // If the old kind cannot be read it stays Unknown, and the undo falls back to the kind
            // used for the new write.
            if (old != null) { try { oldKind = k.GetValueKind(name); } catch { } }
            k.SetValue(name, value, kind);
            undos.Add(() =>
            {
                // Reopens by root and path at undo time instead of keeping the key handle, which
                // the using statement has already disposed; the subkey is recreated if it was
                // removed in the meantime.
                using var kk = root.CreateSubKey(subkey, true);
                if (kk == null) return;
                if (old == null) { try { kk.DeleteValue(name, false); } catch { } return; }
                try { kk.SetValue(name, old, oldKind == RegistryValueKind.Unknown ? kind : oldKind); } catch { }
            });
        }

        /// <summary>
        /// Runs powercfg with no window and waits at most 4 seconds; if it takes longer, the
        /// process is left running and the call returns anyway. Start and wait errors are
        /// swallowed.
        /// </summary>
        internal static void RunPowercfg(string args)
        {
            try
            {
                var si = new ProcessStartInfo("powercfg", args) { CreateNoWindow = true, UseShellExecute = false };
                using var p = Process.Start(si);
                p?.WaitForExit(4000);
            }
            catch { }
        }
    }


    /// <summary>
    /// Mode session de jeu automatique : détecte quand un jeu du catalogue démarre,
    /// applique l'optimisation, boost haute priorité, timer haute résolution, Focus Mode
    /// (limite les apps de fond) — et tout restaure à la fermeture du jeu.
    /// </summary>
    public static class GameSessionService
    {
        /// <summary>
        /// The three toggles are read by Tick and StartSession; setting them does not persist them,
        /// so Save must be called afterwards.
        /// </summary>
        public static bool AutoEnabled { get; set; }
        public static bool FocusEnabled { get; set; }
        public static bool Aggressive { get; set; }
        /// <summary>
        /// Raised with user-facing status text at session start, after optimization and at session
        /// end. Tick runs on the dispatcher and its await resumes there, so handlers run on the UI
        /// thread.
        /// </summary>
        public static event Action<string> SessionChanged;

        /// <summary>
        /// Created once by Start; a second Start call reuses it.
        /// </summary>
        private static DispatcherTimer _timer;
        /// <summary>
        /// Non-null for as long as a session is considered active; it is set before the
        /// optimization await and cleared only by Cleanup.
        /// </summary>
        private static GameProfile _active;
        /// <summary>
        /// Holds the optimization's Revert, which may be null when no registry write succeeded.
        /// </summary>
        private static Action _revert;
        /// <summary>
        /// Set while StartSession is awaited so that ticks firing during the optimization return at
        /// once instead of starting a second session.
        /// </summary>
        private static bool _busy;
        /// <summary>
        /// MinValue forces a real scan on the first IsAnyGameRunning call.
        /// </summary>
        private static DateTime _lastGameCheck = DateTime.MinValue;
        private static bool _gameRunningCache;
        /// <summary>
        /// Process names without extension that Focus lowers to Idle during a session and sets back
        /// to Normal afterwards.
        /// </summary>
        private static readonly string[] FocusTargets = { "chrome", "msedge", "firefox", "brave", "opera", "opera_gx", "vivaldi",
            "Discord", "Spotify", "iCUE", "lghub", "lghub_agent", "OpenRGB", "SignalRgb", "SignalRgbLauncher", "OneDrive", "Dropbox" };

        public static void Start()
        {
            // Load runs on every Start call, so calling Start again reloads the toggles from disk
            // even though no second timer is created.
            Load();
            if (_timer != null) return;
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _timer.Tick += (s, e) => Tick();
            _timer.Start();
        }

        /// <summary>
        /// async void because it is a timer handler; errors from StartSession are caught inside,
        /// while EndSession and BoostPriority run synchronously.
        /// </summary>
        private static async void Tick()
        {
            if (_busy) return;
            // Turning AutoEnabled off during a session ends that session on the next tick.
            if (!AutoEnabled) { if (_active != null) EndSession(); return; }

            if (_active == null)
            {
                // Only the first running profile in list order is taken, so at most one game
                // session exists at a time.
                var found = (GameCatalog.Games ?? GameOptimizerService.GetGames()).FirstOrDefault(IsRunning);
                if (found == null) return;
                _busy = true;
                // _active is already set when StartSession fails partway, so the next tick treats
                // the game as in session and either boosts it or ends the session.
                try { await StartSession(found); } catch { } finally { _busy = false; }
            }
            else
            {
                if (!IsRunning(_active)) { EndSession(); return; }
                // Re-boosting on each 4-second tick covers processes the game starts after the
                // session began.
                GameOptimizerService.BoostPriority(_active);
            }
        }

        /// <summary>
        /// True as soon as any exe name has at least one process; lookup errors for one name are
        /// ignored and the next name is tried.
        /// </summary>
        private static bool IsRunning(GameProfile g)
        {
            foreach (var exe in g.ExeNames)
            {
                var n = Path.GetFileNameWithoutExtension(exe);
                try { if (Process.GetProcessesByName(n).Length > 0) return true; } catch { }
            }
            return false;
        }

        private static async Task StartSession(GameProfile g)
        {
            // Set before the await so IsAnyGameRunning and later ticks already see the session
            // while optimization runs.
            _active = g;
            SessionChanged?.Invoke($"🎮 {g.Name} détecté — optimisation…");
            // The saved Aggressive choice applies only while the tier allows it (Premium).
            var res = await GameOptimizerService.OptimizeAsync(g, Aggressive && Entitlements.CanAggressive);
            _revert = res.Revert;
            GameNative.SetHighTimerResolution();
            GameOptimizerService.BoostPriority(g);
            // FocusEnabled is read only at session start, but Cleanup always calls Focus(false),
            // so the targets are set back to Normal even if the toggle changed mid-session.
            if (FocusEnabled) Focus(true);
            SessionChanged?.Invoke($"🎮 {g.Name} optimisé{(FocusEnabled ? " · Focus actif" : "")}.");
        }

        private static void EndSession()
        {
            // The name is captured before Cleanup clears _active; "Jeu" is the fallback when no
            // session is active.
            var name = _active?.Name ?? "Jeu";
            Cleanup();
            SessionChanged?.Invoke($"↩ {name} fermé — réglages restaurés.");
        }

        /// <summary>
        /// Order of teardown: timer resolution, then focus targets, then registry and power revert,
        /// then state reset. Each step is guarded so the later ones still run, and the fields are
        /// cleared last.
        /// </summary>
        private static void Cleanup()
        {
            try { GameNative.ResetTimerResolution(); } catch { }
            Focus(false);
            try { _revert?.Invoke(); } catch { }
            _revert = null; _active = null;
        }

        /// <summary>
        /// Each process is guarded on its own, so a process that refuses the priority change does
        /// not stop the others.
        /// </summary>
        private static void Focus(bool on)
        {
            foreach (var n in FocusTargets)
            {
                try
                {
                    foreach (var p in Process.GetProcessesByName(n))
                        try { p.PriorityClass = on ? ProcessPriorityClass.Idle : ProcessPriorityClass.Normal; } catch { }
                }
                catch { }
            }
        }

        /// <summary>Relâche tout état système (timer, boosts, réglages) — appelé à la fermeture de Valvovel.</summary>
        public static void ReleaseAll()
        {
            // With no active session this still resets the timer resolution and sets the focus
            // targets to Normal, while _revert is null and nothing else runs.
            try { Cleanup(); } catch { }
        }

        /// <summary>Retourne true si un jeu du catalogue est en cours (avec cache de 10s pour éviter de ralentir le rafraîchissement).</summary>
        public static bool IsAnyGameRunning()
        {
            // An active session short-circuits the scan. Otherwise the result is cached for 10
            // seconds: a call at 0 s scans, a call at 5 s returns the cached value, and a call at
            // 11 s scans again.
            if (_active != null) return true;
            if ((DateTime.Now - _lastGameCheck).TotalSeconds < 10) return _gameRunningCache;
            // The timestamp is updated before the scan, so a scan that throws caches false for the
            // next 10 seconds.
            _lastGameCheck = DateTime.Now;
            bool found = false;
            try { var games = GameCatalog.Games ?? GameOptimizerService.GetGames(); found = games != null && games.Any(IsRunning); } catch { }
            _gameRunningCache = found;
            return found;
        }

        /// <summary>
        /// Resolves to the roaming app data folder plus "LansaNex", and FilePath adds
        /// "gamesession.json" to it.
        /// </summary>
        private static string Dir => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LansaNex");
        private static string FilePath => System.IO.Path.Combine(Dir, "gamesession.json");

        public static void Save()
        {
            try
            {
                System.IO.Directory.CreateDirectory(Dir);
                // The anonymous object serializes to the three property names that Load looks up.
                var o = new { AutoEnabled, FocusEnabled, Aggressive };
                System.IO.File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(o));
            }
            catch { }
        }

        /// <summary>
        /// Each property is optional, and a missing one keeps its current value. A value that is
        /// not a boolean makes GetBoolean throw, and the catch then skips the remaining properties.
        /// For example, with a valid AutoEnabled and FocusEnabled set to "yes", Auto is set while
        /// Focus and Aggressive stay unchanged.
        /// </summary>
        private static void Load()
        {
            try
            {
                if (!System.IO.File.Exists(FilePath)) return;
                var el = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(FilePath)).RootElement;
                if (el.TryGetProperty("AutoEnabled", out var a)) AutoEnabled = a.GetBoolean();
                if (el.TryGetProperty("FocusEnabled", out var f)) FocusEnabled = f.GetBoolean();
                if (el.TryGetProperty("Aggressive", out var g)) Aggressive = g.GetBoolean();
            }
            catch { }
        }
    }
}
