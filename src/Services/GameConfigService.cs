/*
 * Rewrites a game's own configuration files toward performance settings, chosen by catalogue id.
 * Apply looks up the id's targets and expands each target's root folders and path pattern into
 * existing files. Each file is decoded with its encoding remembered, and SetValues swaps the
 * values of listed keys only on lines that already exist, so no line is ever added. The original
 * bytes of each rewritten file are kept so the returned DeepResult can write them back through
 * Revert.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LansaNex.Services;

/// <summary>
/// « Config poussée » : règle les fichiers de configuration du jeu lui-même pour les performances
/// (VSync, flou, ombres, effets…). Seules les clés déjà présentes sont modifiées ; le contenu
/// d'origine de chaque fichier est gardé pour l'annulation.
/// </summary>
public static class GameConfigService
{
    /// <summary>
    /// Returned by Apply. Applied holds one line per rewritten file. Changed is true exactly when
    /// at least one file was written, and Revert is set only in that case.
    /// </summary>
    public class DeepResult
    {
        public List<string> Applied { get; } = new();
        public bool Changed { get; set; }
        /// <summary>Explication affichée quand rien n'a changé (jeu introuvable, déjà optimisé…).</summary>
        public string? Note { get; set; }
        /// <summary>Remet les fichiers modifiés dans leur état d'origine.</summary>
        public Action? Revert { get; set; }
    }

    /// <summary>
    /// Line syntaxes handled by SetValues: key=value, a quoted key followed by a quoted value, and
    /// key:value.
    /// </summary>
    private enum Format { Ini, Vdf, Colon }

    /// <summary>
    /// Roots is a function, so folder lookups such as registry reads run when Apply runs. Pattern
    /// is relative to each root, uses '/' separators and may contain '*' segments, which Expand
    /// handles.
    /// </summary>
    private record Target(Func<IEnumerable<string>> Roots, string Pattern, Format Format, string Label, (string Key, string Value)[] Settings);

    /// <summary>
    /// Special folders are read on each access. An empty path is filtered out by Expand before any
    /// folder check.
    /// </summary>
    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string Roaming => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static string Documents => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    private static string Profile => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Réglages Unreal Engine (GameUserSettings.ini) communs à Fortnite, Valorant, PUBG.</summary>
    private static readonly (string, string)[] Unreal =
    {
        ("bUseVSync", "False"), ("bMotionBlur", "False"), ("sg.ShadowQuality", "0"),
        ("sg.PostProcessQuality", "0"), ("sg.EffectsQuality", "0"), ("sg.FoliageQuality", "0")
    };
    private const string UnrealLabel = "VSync et flou désactivés, ombres/effets/post-process au minimum";

    /// <summary>
    /// Ids without an entry get no deep config. Every target listed for a game is applied. A '*'
    /// segment lets one pattern reach several per-account or per-user subfolders.
    /// </summary>
    private static readonly Dictionary<string, Target[]> Targets = new()
    {
        ["fortnite"] = new[] { new Target(() => new[] { Local }, "FortniteGame/Saved/Config/WindowsClient/GameUserSettings.ini", Format.Ini, UnrealLabel, Unreal) },
        ["valorant"] = new[]
        {
            new Target(() => new[] { Local }, "VALORANT/Saved/Config/Windows/GameUserSettings.ini", Format.Ini, UnrealLabel, Unreal),
            new Target(() => new[] { Local }, "VALORANT/Saved/Config/*/Windows/GameUserSettings.ini", Format.Ini, UnrealLabel, Unreal)
        },
        ["pubg"] = new[] { new Target(() => new[] { Local }, "TslGame/Saved/Config/WindowsNoEditor/GameUserSettings.ini", Format.Ini, UnrealLabel, Unreal) },
        ["apex"] = new[]
        {
            new Target(() => new[] { Profile }, "Saved Games/Respawn/Apex/local/videoconfig.txt", Format.Vdf,
                "VSync, ombres du soleil, ombres dynamiques et occlusion ambiante désactivées",
                new[] { ("setting.mat_vsync_mode", "0"), ("setting.csm_enabled", "0"), ("setting.shadow_enable", "0"),
                        ("setting.ssao_enabled", "0"), ("setting.dvs_enable", "0"), ("setting.mat_depthfeather_enable", "0") })
        },
        ["cs2"] = new[]
        {
            new Target(SteamRoots, "userdata/*/730/local/cfg/cs2_video.txt", Format.Vdf,
                "VSync off, NVIDIA Reflex + Boost, ombres/shaders/particules au minimum",
                new[] { ("setting.mat_vsync", "0"), ("setting.r_low_latency", "2"), ("setting.videocfg_shadow_quality", "0"),
                        ("setting.shaderquality", "0"), ("setting.videocfg_particle_detail", "0"), ("setting.videocfg_ao_detail", "0") })
        },
        ["rocketleague"] = new[]
        {
            new Target(() => new[] { Documents }, "My Games/Rocket League/TAGame/Config/TASystemSettings.ini", Format.Ini,
                "VSync, flou, ombres dynamiques, bloom et effets de lumière désactivés",
                new[] { ("VSync", "False"), ("MotionBlur", "False"), ("DynamicShadows", "False"), ("LightShafts", "False"),
                        ("Bloom", "False"), ("AmbientOcclusion", "False"), ("DepthOfField", "False"), ("LensFlares", "False") })
        },
        ["r6"] = new[]
        {
            new Target(() => new[] { Documents }, "My Games/Rainbow Six - Siege/*/GameSettings.ini", Format.Ini,
                "VSync, occlusion ambiante, effets de lentille et profondeur de champ désactivés",
                new[] { ("VSync", "0"), ("AmbientOcclusion", "0"), ("LensEffects", "0"), ("ZoomInDepthOfField", "0"), ("ShadowQuality", "0") })
        },
        ["minecraft"] = new[]
        {
            new Target(() => new[] { Roaming }, ".minecraft/options.txt", Format.Colon,
                "VSync off, FPS illimités, particules minimales, ombres des entités off",
                new[] { ("enableVsync", "false"), ("maxFps", "260"), ("particles", "2"), ("entityShadows", "false") })
        },
    };

    /// <summary>Applique la config performances du jeu. Ne lève jamais.</summary>
    public static DeepResult Apply(GameProfile game)
    {
        var r = new DeepResult();
        // An unknown id returns with Changed false and Note left null, unlike every other outcome
        // below.
        if (!Targets.TryGetValue(game.Id, out var targets)) return r;   // pas de config auto : la vue l'indique
        // Only files that were actually rewritten are recorded here, with the bytes read before
        // the change, so Revert restores exactly those files.
        var originals = new List<(string Path, byte[] Bytes)>();
        bool found = false, failed = false;
        foreach (var t in targets)
        {
            foreach (var file in Expand(t.Roots(), t.Pattern))
            {
                // Set as soon as a matching file exists, even if reading or writing it fails
                // later. It separates "already optimised" from "not found" in the notes below.
                found = true;
                try
                {
                    byte[] bytes = File.ReadAllBytes(file);
                    var (text, enc) = Decode(bytes);
                    // SetValues edits the decoded text in place. Zero means every listed key was
                    // either absent or already at its target value, so the file is left untouched
                    // and not recorded.
                    int n = SetValues(ref text, t.Format, t.Settings);
                    if (n == 0) continue;
                    // Writing the preamble first puts back the original BOM, or none for plain
                    // UTF-8, so the file keeps its encoding.
                    File.WriteAllBytes(file, enc.GetPreamble().Concat(enc.GetBytes(text)).ToArray());
                    originals.Add((file, bytes));
                    r.Applied.Add($"{game.Name} : {Path.GetFileName(file)} — {t.Label} ({n} réglage(s))");
                }
                catch { failed = true; }
            }
        }
        r.Changed = originals.Count > 0;
        // Notes follow a priority. A change wins over a failure, and a failure wins over a found
        // but unchanged file. "Not found" is used only when no file matched at all.
        if (r.Changed)
        {
            // The closure captures the originals list. Each failed restore is swallowed so the
            // remaining files are still restored.
            r.Revert = () => { foreach (var (p, b) in originals) { try { File.WriteAllBytes(p, b); } catch { } } };
            r.Note = "Relance " + game.Name + " s'il est ouvert pour prendre la config en compte.";
        }
        else if (failed) r.Note = "Impossible de modifier la config de " + game.Name + " (ferme le jeu puis réessaie).";
        else if (found) r.Note = "La config de " + game.Name + " est déjà optimisée.";
        else r.Note = "Config de " + game.Name + " introuvable : lance le jeu une fois (puis quitte-le) et réessaie.";
        return r;
    }

    /// <summary>
    /// Each pattern splits a line into head (the key, separator and any opening quote), val, and
    /// tail (closing quote, trailing spaces, carriage return), so only the value is replaced. An
    /// Ini key cannot start with whitespace, '=', ';', '#' or '[', which skips comments and section
    /// headers.
    /// </summary>
    private static readonly Dictionary<Format, Regex> Lines = new()
    {
        [Format.Ini] = new(@"^(?<head>\s*(?<key>[^\s=;#\[][^=]*?)\s*=\s*""?)(?<val>[^""\r]*?)(?<tail>""?\s*)$"),
        [Format.Vdf] = new(@"^(?<head>\s*""(?<key>[^""]+)""\s+"")(?<val>[^""]*)(?<tail>"".*)$", RegexOptions.Singleline),
        [Format.Colon] = new(@"^(?<head>(?<key>[^:\s][^:]*):)(?<val>[^\r]*?)(?<tail>\s*)$"),
    };

    /// <summary>Remplace la valeur des clés présentes ; renvoie le nombre de lignes changées.</summary>
    private static int SetValues(ref string text, Format format, (string Key, string Value)[] settings)
    {
        // Splitting on '\n' leaves any '\r' at the end of each line, where the tail group keeps
        // it. After the join, CRLF files keep their line endings.
        var lines = text.Split('\n');
        int changed = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            // For the Ini line "bUseVSync=True", head is "bUseVSync=", val is "True" and tail is
            // empty, so the line becomes "bUseVSync=False". A Colon line "maxFps:120" becomes
            // "maxFps:260".
            var m = Lines[format].Match(lines[i]);
            if (!m.Success) continue;
            foreach (var (key, value) in settings)
            {
                // Keys compare case-insensitively, and the first setting whose key matches decides
                // the line.
                if (!m.Groups["key"].Value.Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
                // A value already equal to the target, ignoring case, counts as no change for this
                // line.
                if (m.Groups["val"].Value.Equals(value, StringComparison.OrdinalIgnoreCase)) break;
                lines[i] = m.Groups["head"].Value + value + m.Groups["tail"].Value;
                changed++;
                break;
            }
        }
        // The text is rebuilt only when something changed, and Apply then skips writing files with
        // no change.
        if (changed > 0) text = string.Join("\n", lines);
        return changed;
    }

    /// <summary>Texte + encodage d'origine (UTF-8 avec/sans BOM, UTF-16), pour réécrire à l'identique.</summary>
    private static (string, Encoding) Decode(byte[] b)
    {
        // A UTF-8 BOM is stripped from the text, and the returned encoding emits it again. A
        // UTF-16 little-endian BOM is handled the same way. Anything else is read as UTF-8 without
        // BOM.
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return (Encoding.UTF8.GetString(b, 3, b.Length - 3), new UTF8Encoding(true));
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return (Encoding.Unicode.GetString(b, 2, b.Length - 2), new UnicodeEncoding(false, true));
        return (Encoding.UTF8.GetString(b), new UTF8Encoding(false));
    }

    /// <summary>Fichiers existants qui répondent au motif (« * » = n'importe quel sous-dossier).</summary>
    private static IEnumerable<string> Expand(IEnumerable<string> roots, string pattern)
    {
        var parts = pattern.Split('/');
        IEnumerable<string> dirs = roots.Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d));
        foreach (var part in parts[..^1])
            dirs = part == "*"
                ? dirs.SelectMany(d => { try { return Directory.GetDirectories(d); } catch { return Array.Empty<string>(); } })
                : dirs.Select(d => Path.Combine(d, part)).Where(Directory.Exists);
        // ToList runs the lazy chain once, so Apply iterates a fixed list of files that existed at
        // this moment.
        return dirs.Select(d => Path.Combine(d, parts[^1])).Where(File.Exists).ToList();
    }

    /// <summary>Dossiers Steam : chemin du registre, sinon l'emplacement par défaut.</summary>
    private static IEnumerable<string> SteamRoots()
    {
        // The registry path is tried first, with its forward slashes turned into backslashes. The
        // Program Files (x86) Steam folder is added as well, and duplicates are dropped
        // case-insensitively.
        var roots = new List<string>();
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            if (k?.GetValue("SteamPath") is string s && s.Length > 0) roots.Add(s.Replace('/', '\\'));
        }
        catch { }
        var x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        if (x86.Length > 0) roots.Add(Path.Combine(x86, "Steam"));
        return roots.Distinct(StringComparer.OrdinalIgnoreCase);
    }
}
