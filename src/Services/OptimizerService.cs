/*
 * Runs a fixed sequence of system optimizations, mostly on background threads, reporting a
 * progress percentage as each step starts, and returns a multi-line summary. Only the registry
 * tweaks and services whose calls succeeded are collected; they are handed to ActivityLog.Record
 * inside an undo action that reverts those tweaks and re-enables those services. The TCP,
 * power-plan, file-cleanup and memory steps are not part of that undo.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using LansaNex.Models;

namespace LansaNex.Services
{
    /// <summary>Progression d'une optimisation pour l'interface.</summary>
    public class OptimizeProgress
    {
        /// <summary>
        /// The reported values run from 5 to 100 in fixed steps.
        /// </summary>
        public int Percent { get; set; }
        public string Step { get; set; }
    }

    /// <summary>
    /// Exécute l'ensemble des optimisations en une fois et consigne les réglages
    /// appliqués dans le journal d'activité (avec restauration).
    /// </summary>
    public static class OptimizerService
    {
        public static async Task<string> RunAllAsync(bool aggressive, IProgress<OptimizeProgress> progress)
        {
            var log = new StringBuilder();
            var appliedTweaks = new List<Tweak>();
            var disabledServices = new List<WinService>();

            // Progress is optional: with a null reporter every step still runs and only the
            // reporting is skipped.
            void Step(int p, string s) => progress?.Report(new OptimizeProgress { Percent = p, Step = s });

            Step(5, "Point de restauration…");
            string rpError = null;
            // A failed restore point only adds a warning line; the optimization carries on without
            // it.
            if (!await Task.Run(() => RegistryService.CreateRestorePoint("Valvovel - Optimisation complète", out rpError)))
                log.AppendLine("⚠  Aucun point de restauration : " + rpError);

            Step(18, "Réglages système…");
            await Task.Run(() =>
            {
                // Recommended tweaks are always included, and aggressive ones are added only in
                // aggressive mode. A tweak is recorded only after Apply returns, so one that
                // throws is neither counted nor reverted later.
                foreach (var t in RegistryService.GetTweaks())
                    if (t.Recommended || (aggressive && t.Aggressive))
                    {
                        try { RegistryService.Apply(t); appliedTweaks.Add(t); } catch { }
                    }
            });
            log.AppendLine($"•  {appliedTweaks.Count} réglages registre appliqués");

            Step(35, "Pile réseau TCP…");
            await NetworkService.OptimizeTcpAsync();
            log.AppendLine("•  Pile TCP optimisée pour le jeu");

            Step(50, "Services inutiles…");
            await Task.Run(() =>
            {
                // The test is the reverse of the tweak one: every non-aggressive service is
                // disabled, and aggressive services only in aggressive mode.
                foreach (var s in ServicesService.GetServices())
                    if (!s.Aggressive || aggressive)
                    {
                        try { ServicesService.Disable(s); disabledServices.Add(s); } catch { }
                    }
            });
            log.AppendLine($"•  {disabledServices.Count} services désactivés");

            Step(65, "Plan haute performance…");
            await Task.Run(() => PowerService.SetHighPerformance());
            log.AppendLine("•  Plan « Performances élevées » activé");

            Step(80, "Nettoyage des fichiers…");
            long freedDisk = 0;
            await Task.Run(() =>
            {
                foreach (var t in CleanupService.GetTargets())
                    if (!t.Risky)
                    {
                        // The size is measured before cleaning and added only once CleanFunc
                        // returns, so a target that throws adds nothing; risky targets are always
                        // skipped.
                        try { long f = t.SizeFunc(); t.CleanFunc(); if (f > 0) freedDisk += f; } catch { }
                    }
            });
            log.AppendLine($"•  {CleanupService.FormatSize(freedDisk)} d'espace disque libéré");

            Step(92, "Mémoire vive…");
            // The value returned by Clean is printed as megabytes.
            long freedRam = await Task.Run(() => MemoryService.Clean(true, true, true, false));
            log.AppendLine($"•  {freedRam} Mo de RAM libérés");

            // The undo action captures the two lists built above, so it replays only what
            // succeeded; each revert has its own try so one failure does not stop the rest.
            ActivityLog.Record(
                $"Optimisation complète ({appliedTweaks.Count} tweaks, {disabledServices.Count} services)",
                () =>
                {
                    foreach (var t in appliedTweaks) { try { RegistryService.Revert(t); } catch { } }
                    foreach (var s in disabledServices) { try { ServicesService.Enable(s); } catch { } }
                });

            Step(100, "Terminé");
            // TrimEnd removes the final newline left by AppendLine.
            return log.ToString().TrimEnd();
        }
    }
}
