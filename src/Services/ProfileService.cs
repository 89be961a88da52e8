/*
 * Turns the current machine state into a ProfileData object, converts it to and from indented
 * JSON, and reapplies it. Capture records the IDs of tweaks reported as applied, the names of
 * services reported as disabled, the DNS pair parsed from the "A / B" display string and the theme
 * name. Apply looks each stored ID and name up among the locally known tweaks and services,
 * applies the DNS pair and returns a count summary; the stored theme name is not used by Apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using LansaNex.Models;

namespace LansaNex.Services
{
    /// <summary>
    /// Profils d'optimisation : capture l'état courant (tweaks registre, services
    /// désactivés, DNS, thème) en un JSON partageable et le ré-applique ailleurs.
    /// </summary>
    public class ProfileData
    {
        public List<string> Tweaks { get; set; } = new();      // IDs de tweaks appliqués
        public List<string> Services { get; set; } = new();    // noms de services désactivés
        public string DnsPrimary { get; set; }
        public string DnsSecondary { get; set; }
        public string Accent { get; set; }                     // thème
    }

    public static class ProfileService
    {
        /// <summary>Capture l'état actuel du système sous forme de profil.</summary>
        public static ProfileData Capture()
        {
            var p = new ProfileData();
            foreach (var t in RegistryService.GetTweaks())
                if (t.IsApplied) p.Tweaks.Add(t.Id);
            foreach (var s in ServicesService.GetServices())
                if (s.IsDisabled) p.Services.Add(s.Name);

            // DNS actuel (format "A / B" ou "—")
            var dns = NetworkService.GetCurrentDns();
            // The dash stands for no DNS; "A / B" splits into primary "A" and secondary "B", while
            // a single address leaves the secondary null.
            if (!string.IsNullOrEmpty(dns) && dns != "—")
            {
                var parts = dns.Split('/');
                if (parts.Length >= 1) p.DnsPrimary = parts[0].Trim();
                if (parts.Length >= 2) p.DnsSecondary = parts[1].Trim();
            }

            p.Accent = ThemeService.Current().Name;
            return p;
        }

        public static string Serialize(ProfileData p) =>
            JsonSerializer.Serialize(p, new JsonSerializerOptions { WriteIndented = true });

        public static ProfileData Deserialize(string json) =>
            JsonSerializer.Deserialize<ProfileData>(json);

        /// <summary>Applique un profil sur le système courant.</summary>
        public static string Apply(ProfileData p)
        {
            int t = 0, s = 0;

            var tweaks = RegistryService.GetTweaks();
            // Unknown IDs are skipped silently, a null list from JSON is treated as empty, and the
            // counter includes only calls that did not throw.
            foreach (var id in p.Tweaks ?? new List<string>())
            {
                var tw = tweaks.FirstOrDefault(x => x.Id == id);
                if (tw != null) { try { RegistryService.Apply(tw); t++; } catch { } }
            }

            var services = ServicesService.GetServices();
            foreach (var name in p.Services ?? new List<string>())
            {
                // Service names are compared exactly, case included.
                var sv = services.FirstOrDefault(x => x.Name == name);
                if (sv != null) { try { ServicesService.Disable(sv); s++; } catch { } }
            }

            if (!string.IsNullOrEmpty(p.DnsPrimary))
            {
                try
                {
                    // The async DNS call is waited on synchronously, so Apply blocks until it
                    // finishes; a missing secondary reuses the primary for both slots.
                    NetworkService.ApplyDnsAsync(new DnsProvider
                    {
                        Name = "Profil",
                        Primary = p.DnsPrimary,
                        Secondary = string.IsNullOrEmpty(p.DnsSecondary) ? p.DnsPrimary : p.DnsSecondary
                    }).GetAwaiter().GetResult();
                }
                catch { }
            }

            // The summary counts tweaks and services only; whether the DNS change succeeded is not
            // reported.
            return $"{t} réglages + {s} services appliqués";
        }
    }
}
