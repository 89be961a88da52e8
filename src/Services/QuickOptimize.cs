using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LansaNex.Models;

namespace LansaNex.Services;

/// <summary>
/// "Mode Gaming 1 clic" — applique d'un coup un set curaté de réglages selon un profil :
/// Équilibré, Compétitif (esport — réactivité), Max FPS (réglages supplémentaires +
/// plan « Performances ultimes »), Bureautique (allège l'interface).
/// Crée un seul point de restauration + un seul bloc d'historique annulable, le tout sur le moteur (pas l'UI).
/// </summary>
public static class QuickOptimize
{
    public class Result
    {
        public List<string> Applied = new();
        public Action? Revert;
        public string Summary = "";
    }

    // Ids des réglages (voir RegistryService). Tolérant : un id manquant est simplement ignoré.
    private static readonly string[] Base      = { "gamedvr", "mouseaccel", "menudelay", "powerthrottle", "telemetry", "advertisingid", "activityhistory", "bgapps", "deliveryopt", "fastboot", "noautoreboot" };
    private static readonly string[] Gaming    = { "win32prio", "sysresponsiveness", "netthrottle", "gamestask", "nagle", "hags", "kbdelay", "qos" };
    private static readonly string[] Extra     = { "pagingexec", "superfetch", "prefetch", "killservicetimeout", "tcpfastreuse", "svc_diagtrack" };
    private static readonly string[] Office    = { "visualfx", "transparency", "gamedvr", "menudelay", "telemetry", "advertisingid", "activityhistory", "bgapps", "deliveryopt", "widgets", "noautoreboot" };

    public enum Preset { Equilibre, Competitif, MaxFps, Bureautique }

    // Libellé affiché du profil.
    public static string Label(Preset p) => p switch { Preset.Competitif => "Compétitif", Preset.MaxFps => "Max FPS", Preset.Bureautique => "Bureautique", _ => "Équilibré" };

    /// <summary>Applique le profil en arrière-plan. <paramref name="cleanRam"/> : vide aussi la mémoire en même temps.</summary>
    public static Task<Result> ApplyAsync(Preset preset, bool cleanRam = true) => Task.Run(() =>
    {
        using var busy = BusyState.Enter("Optimisation (" + Label(preset) + ")");
        var r = new Result();
        var undos = new List<Action>();

        // UN point de restauration pour tout le lot (si le service est actif).
        try { RegistryService.CreateRestorePoint("Valvovel — " + Label(preset), out _); } catch { }

        var ids = new List<string>();
        // Bureautique uses its own list and never adds the gaming sets; Max FPS gets Base, Gaming
        // and Extra, for 25 ids.
        if (preset == Preset.Bureautique) ids.AddRange(Office);
        else
        {
            ids.AddRange(Base);
            if (preset is Preset.Competitif or Preset.MaxFps) ids.AddRange(Gaming);
            if (preset == Preset.MaxFps) ids.AddRange(Extra);
        }

        var all = RegistryService.GetTweaks();
        all.AddRange(RegistryService.GetAdvancedTweaks());
        foreach (var id in ids)
        {
            // The first match wins when the same id appears in both tweak lists.
            var tw = all.FirstOrDefault(x => x.Id == id);
            // Ids missing from both tweak lists are skipped without error.
            if (tw == null) continue;
            try
            {
                RegistryService.Apply(tw);
                // The undo is recorded only after Apply returns, so a tweak that throws is never
                // reverted.
                undos.Add(() => { try { RegistryService.Revert(tw); } catch { } });
                r.Applied.Add(tw.Title);
            }
            catch { }
        }

        // Plan d'alimentation.
        try
        {
            if (preset == Preset.MaxFps) PowerService.SetUltimate(); else PowerService.SetHighPerformance();
            // Undo always returns to the balanced plan, whichever plan was active before.
            undos.Add(() => { try { PowerService.SetBalanced(); } catch { } });
            r.Applied.Add(preset == Preset.MaxFps ? "Plan « Performances ultimes »" : "Plan « Hautes performances »");
        }
        catch { }

        if (cleanRam)
        {
            // RAM cleaning adds no undo, so it never counts toward recording history.
            try { MemoryService.Clean(true, true, true, false); r.Applied.Add("Mémoire RAM nettoyée"); }
            catch { }
        }

        // Reverts run in the order the changes were applied, each guarded so one failure does not
        // stop the rest; calling it twice repeats every revert.
        r.Revert = () => { foreach (var u in undos) { try { u(); } catch { } } };
        // Nothing goes into history when no step succeeded, so an empty profile run leaves no undo
        // entry.
        if (undos.Count > 0) ActivityLog.Record("Optimisation 1 clic (" + Label(preset) + ")", r.Revert);
        // The count includes the power plan and RAM entries, so 20 tweaks plus both gives "22
        // réglages appliqués".
        r.Summary = $"{r.Applied.Count} réglages appliqués.";
        return r;
    });
}
