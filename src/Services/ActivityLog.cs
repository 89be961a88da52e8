using System;
using System.Collections.Generic;
using System.Linq;

namespace LansaNex.Services;

/// <summary>Un changement effectué (optimisation), avec une action de restauration.</summary>
public class ActivityEntry
{
    public DateTime Time { get; set; }
    public string Description { get; set; }
    public Action? Undo { get; set; }
    public bool Undone { get; set; }
}

/// <summary>Historique des changements + annulation (les options qui reviennent aux valeurs d'origine).</summary>
public static class ActivityLog
{
    public static readonly List<ActivityEntry> Entries = new();

    /// <summary>Déclenché à chaque modification de l'historique (pour rafraîchir l'UI).</summary>
    public static event Action? Changed;

    public static void Record(string description, Action undo)
    {
        // Newest first: index 0 is the latest action, which UndoLast and UndoAll depend on.
        Entries.Insert(0, new ActivityEntry { Time = DateTime.Now, Description = description, Undo = undo });
        Changed?.Invoke();
        // Synchronise l'action accomplie avec le Cloud (fire-and-forget ; silencieux hors-ligne).
        try { CloudService.LogHistoryAsync("action", description, ""); } catch { }
    }

    /// <summary>Annule la dernière action (si encore annulable).</summary>
    public static bool UndoLast()
    {
        // Thanks to insertion at index 0, this is the most recent action not yet undone.
        var last = Entries.FirstOrDefault(x => !x.Undone && x.Undo != null);
        if (last is null) return false;
        // An undo that throws reaches the caller and leaves its entry not undone.
        last.Undo!();
        last.Undone = true;
        Changed?.Invoke();
        return true;
    }

    /// <summary>Annule toutes les actions encore annulables (dans l'ordre inverse). Retourne le nombre annulé.</summary>
    public static int UndoAll()
    {
        int n = 0;
        // Walks newest to oldest, so actions are reverted in reverse order. Only the undos that
        // did not throw are counted in n and marked undone.
        foreach (var e in Entries)
        {
            if (e.Undone || e.Undo is null) continue;
            try { e.Undo(); n++; e.Undone = true; } catch { }
        }
        Changed?.Invoke();
        return n;
    }

    /// <summary>
    /// Drops the undo actions too; cleared changes can no longer be reverted.
    /// </summary>
    public static void ClearHistory() { Entries.Clear(); Changed?.Invoke(); }
}
