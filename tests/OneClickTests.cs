using LansaNex.Services;

namespace LansaNex.Tests;

/// <summary>Optimiser mon PC : un profil appliqué d'un coup (QuickOptimize).</summary>
public class OneClickTests
{
    [Fact]
    public async Task A_profile_counts_what_it_applied_and_leaves_one_undoable_journal_entry()
    {
        // Here no registry tweak applies (not Windows); the power plan step still counts.
        ActivityLog.ClearHistory();
        var r = await QuickOptimize.ApplyAsync(QuickOptimize.Preset.Bureautique, cleanRam: false);

        Assert.Equal($"{r.Applied.Count} réglages appliqués.", r.Summary);
        var entry = Assert.Single(ActivityLog.Entries);
        Assert.Equal("Optimisation 1 clic (Bureautique)", entry.Description);
        Assert.Same(r.Revert, entry.Undo);
        Assert.False(BusyState.IsBusy);
    }
}
