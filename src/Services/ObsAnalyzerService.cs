/*
 * Gathers a label-to-value snapshot of a streaming app's setup from its obs-studio settings folder
 * under roaming AppData and from whether one of its processes is running. Collect drives
 * everything: it resolves the active profile folder, parses that profile's basic.ini into flat
 * "Section.Key" entries with ReadIni, reads them through Get with defaults, then scans the end of
 * the newest log file with two regular expressions for dropped and skipped frame counts. Every
 * step swallows its exceptions, so a missing or unreadable file just leaves its labels out of the
 * result instead of failing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LansaNex.Services
{
    /// <summary>
    /// Analyse la configuration d'OBS Studio.
    ///
    /// Récupère l'état (détecté, lancé), le profil actif, le mode de sortie,
    /// l'encodeur, le bitrate, la résolution, les FPS et, depuis le dernier log,
    /// les frames perdues côté réseau et côté encodeur.
    /// </summary>
    public static class ObsAnalyzerService
    {
        /// <summary>
        /// Expression-bodied, so the folder path is resolved again on each access rather than
        /// cached.
        /// </summary>
        private static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        /// <summary>Lit la config OBS et retourne un dictionnaire libellé → valeur.</summary>
        public static Dictionary<string, string> Collect()
        {
            // An empty dictionary is returned both when no install or process is found and when an
            // exception escapes before the first entry is written.
            var info = new Dictionary<string, string>();
            try
            {
                string root = Path.Combine(AppData, "obs-studio");
                bool installed = Directory.Exists(root);
                bool running = IsObsRunning();

                // Either the settings folder or a running process is enough to report detection;
                // only when both are absent does the result stay empty.
                if (!installed && !running)
                    return info; // pas d'OBS

                info["Detecte"] = "oui";
                info["Lance"] = running ? "oui" : "non";

                string profilesDir = Path.Combine(root, "basic", "profiles");
                // Null when the profiles folder is missing or holds no subfolder; then the
                // profile, mode, resolution, FPS and encoder entries are skipped, but the log scan
                // below still runs.
                string profDir = ResolveActiveProfile(root, profilesDir);
                if (profDir != null)
                {
                    info["Profil"] = Path.GetFileName(profDir);
                    var ini = ReadIni(Path.Combine(profDir, "basic.ini"));

                    // A missing or blank Output.Mode counts as Simple, so only an explicit
                    // Advanced value, in any case, switches to the advanced keys below.
                    bool adv = Get(ini, "Output.Mode", "Simple")
                                   .Equals("Advanced", StringComparison.OrdinalIgnoreCase);
                    info["Mode"] = adv ? "Avancé" : "Simple";

                    // Missing width and height both fall back to empty strings, giving the bare
                    // "x" tested next; a half-present pair such as "1920x" still passes that test
                    // and is stored.
                    string baseRes = Get(ini, "Video.BaseCX", "") + "x" + Get(ini, "Video.BaseCY", "");
                    string outRes = Get(ini, "Video.OutputCX", "") + "x" + Get(ini, "Video.OutputCY", "");
                    if (baseRes != "x") info["Resolution_Base"] = baseRes;
                    if (outRes != "x") info["Resolution_Sortie"] = outRes;

                    string fps = Fps(ini);
                    if (!string.IsNullOrWhiteSpace(fps)) info["FPS"] = fps;

                    // Encodeur + bitrate selon le mode de sortie
                    string encId, brate;
                    if (adv)
                    {
                        encId = Get(ini, "AdvOut.Encoder", "");
                        // FFVBitrate wins when present and non-blank; otherwise VBitrate is used,
                        // and if both are blank the bitrate label is left out.
                        brate = Get(ini, "AdvOut.FFVBitrate", Get(ini, "AdvOut.VBitrate", ""));
                    }
                    else
                    {
                        // In simple mode a missing encoder defaults to "x264", so an encoder entry
                        // is always written on this path, while the bitrate may still be absent.
                        encId = Get(ini, "SimpleOutput.StreamEncoder", "x264");
                        brate = Get(ini, "SimpleOutput.VBitrate", "");
                    }
                    if (!string.IsNullOrWhiteSpace(encId)) info["Encodeur"] = EncoderLabel(encId);
                    if (!string.IsNullOrWhiteSpace(brate)) info["Bitrate_kbps"] = brate;
                }

                // Frames perdues : dernier log d'OBS
                try
                {
                    string logsDir = Path.Combine(root, "logs");
                    if (Directory.Exists(logsDir))
                    {
                        // The newest log is chosen by last write time, not by file name, and only
                        // .txt files directly in the logs folder are considered.
                        string latest = Directory.GetFiles(logsDir, "*.txt")
                                                 .OrderByDescending(File.GetLastWriteTimeUtc)
                                                 .FirstOrDefault();
                        if (latest != null)
                        {
                            // Only the last 80000 bytes are searched, so frame statistics written
                            // earlier in a longer log are not seen.
                            string tail = ReadTail(latest, 80000);

                            // Frames perdues (connexion instable / débit réseau faible)
                            var dr = Regex.Match(tail,
                                @"dropped frames?[^\n]*?insufficient[^\n]*?:\s*(\d+)\s*\(([\d.,]+)%\)",
                                RegexOptions.IgnoreCase);
                            // The pattern stays within one line and captures the count and the
                            // percentage; a line ending "insufficient bandwidth: 120 (0.5%)"
                            // yields "120 (0.5%)". Regex.Match returns the first match, so with
                            // several such lines the earliest one in the tail wins.
                            if (dr.Success)
                                info["Frames_Perdues_Reseau"] = dr.Groups[1].Value + " (" + dr.Groups[2].Value + "%)";

                            // Frames sautées côté encodeur (ordinateur trop faible)
                            var de = Regex.Match(tail,
                                @"skipped frames?[^\n]*?encoding lag:\s*(\d+)\s*/\s*(\d+)\s*\(([\d.,]+)%\)",
                                RegexOptions.IgnoreCase);
                            // Two numbers are captured, skipped and total: "encoding lag: 30/6000
                            // (0.5%)" becomes "30/6000 (0.5%)".
                            if (de.Success)
                                info["Frames_Sautees_Encodeur"] = de.Groups[1].Value + "/" + de.Groups[2].Value + " (" + de.Groups[3].Value + "%)";
                        }
                    }
                }
                catch { }
            }
            catch { }
            return info;
        }

        /// <summary>
        /// Checks three process names in turn and stops at the first that has any instance; a
        /// failure on one name is ignored and the next name is tried.
        /// </summary>
        private static bool IsObsRunning()
        {
            foreach (var n in new[] { "obs64", "obs32", "obs" })
            {
                try { if (Process.GetProcessesByName(n).Length > 0) return true; } catch { }
            }
            return false;
        }

        /// <summary>Dossier du profil actif (global.ini [Basic] ProfileDir), sinon le plus récent.</summary>
        private static string? ResolveActiveProfile(string root, string profilesDir)
        {
            // Without the profiles folder there is nothing to resolve, so global.ini is not even
            // read.
            if (!Directory.Exists(profilesDir)) return null;
            try
            {
                var ini = ReadIni(Path.Combine(root, "global.ini"));
                // ReadIni keys are section-qualified, so this is ProfileDir under [Basic]; its
                // value is taken as a folder name relative to the profiles directory.
                string prof = Get(ini, "Basic.ProfileDir", "");
                if (!string.IsNullOrWhiteSpace(prof))
                {
                    string p = Path.Combine(profilesDir, prof);
                    if (Directory.Exists(p)) return p;
                }
                // Fallback when the setting is blank or names a missing folder: the most recently
                // written profile folder, or null when there is none.
                return Directory.GetDirectories(profilesDir)
                                .OrderByDescending(Directory.GetLastWriteTimeUtc)
                                .FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>Identifie un encodeur (CPU/GPU, H.264/HEVC) à partir de son identifiant OBS.</summary>
        private static string EncoderLabel(string enc)
        {
            // Matching is on lowercase substrings: the codec is chosen first (AV1, then HEVC or
            // H265, else H.264), then the hardware family, so "ffmpeg_hevc_nvenc" gives the HEVC
            // NVENC label.
            string e = (enc ?? "").ToLowerInvariant();
            string codec = e.Contains("av1") ? "AV1" : (e.Contains("hevc") || e.Contains("h265")) ? "HEVC" : "H.264";

            if (e.Contains("nvenc")) return codec + " NVENC (NVIDIA, matériel)";
            if (e.Contains("qsv")) return codec + " QuickSync (Intel, matériel)";
            if (e.Contains("amf") || e.Contains("amd")) return codec + " AMF (AMD, matériel)";
            // The software label ignores the computed codec; an identifier matching none of the
            // tests is returned unchanged, in its original case.
            if (e.Contains("x264") || e == "obs_x264") return "x264 (CPU, logiciel)";
            return enc;
        }

        /// <summary>
        /// FPSType selects the key: 1 reads an integer value, 2 builds a fraction such as
        /// 60000/1001 with the denominator defaulting to 1, and any other or missing type reads the
        /// common preset value.
        /// </summary>
        private static string Fps(Dictionary<string, string> ini)
        {
            string t = Get(ini, "Video.FPSType", "0");
            if (t == "1") return Get(ini, "Video.FPSInt", "");
            if (t == "2")
            {
                string n = Get(ini, "Video.FPSNum", "");
                string d = Get(ini, "Video.FPSDen", "1");
                // Without a numerator the fraction is dropped entirely, and Collect then omits the
                // FPS label.
                return string.IsNullOrWhiteSpace(n) ? "" : n + "/" + d;
            }
            return Get(ini, "Video.FPSCommon", ""); // type 0 : liste commune
        }

        /// <summary>
        /// Produces case-insensitive "Section.Key" entries; keys before any section header get a
        /// leading dot, a repeated key keeps its last value, and a missing or unreadable file
        /// yields an empty or partly filled dictionary.
        /// </summary>
        private static Dictionary<string, string> ReadIni(string path)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(path)) return d;
                string section = "";
                foreach (var raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                    if (line[0] == '[' && line[^1] == ']') { section = line[1..^1].Trim(); continue; }
                    int eq = line.IndexOf('=');
                    // eq <= 0 skips lines without '=' as well as lines starting with it, which
                    // would otherwise give an empty key.
                    if (eq <= 0) continue;
                    string k = line[..eq].Trim();
                    // Everything after the first '=' is kept, so a value may itself contain '='.
                    string v = line[(eq + 1)..].Trim();
                    d[section + "." + k] = v;
                }
            }
            catch { }
            return d;
        }

        /// <summary>
        /// Blank values count as missing, so an empty "Key=" line falls back to the default exactly
        /// like an absent key.
        /// </summary>
        private static string Get(Dictionary<string, string> ini, string key, string fallback)
            => ini != null && ini.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : fallback;

        private static string ReadTail(string path, int maxBytes)
        {
            try
            {
                // ReadWrite sharing allows the log to be opened while another process still holds
                // it open for writing.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Starts at Length minus maxBytes, or 0 for shorter files; a 100000-byte log with
                // maxBytes 80000 is read from byte 20000.
                long start = Math.Max(0, fs.Length - maxBytes);
                fs.Seek(start, SeekOrigin.Begin);
                // Reading starts mid-file, so the first decoded characters may be a partial line
                // or a split multi-byte character.
                using var sr = new StreamReader(fs);
                return sr.ReadToEnd();
            }
            catch { return ""; }
        }
    }
}
