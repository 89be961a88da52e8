/*
 * Checks that the automatic memory-cleaning settings and the maintenance schedule survive a
 * restart: they are saved, the static fields are overwritten, then Start reads the saved file
 * back. The schedule is also checked through RunAsync, LastRun and NextRun. Its private timer is
 * reached by reflection so that the first check runs without waiting. Only memory cleaning is
 * switched on, so no file of this machine is removed.
 */
using System.Reflection;
using LansaNex.Services;

namespace LansaNex.Tests;

public class AutoMaintenanceTests
{
    [Fact]
    public void Auto_clean_settings_are_kept_across_a_restart()
    {
        MemoryAutoService.OptWorking = false; MemoryAutoService.OptCache = true; MemoryAutoService.OptStandby = false;
        MemoryAutoService.ThresholdEnabled = true; MemoryAutoService.ThresholdPercent = 95;
        MemoryAutoService.PeriodicEnabled = true; MemoryAutoService.PeriodicMinutes = 45;
        MemoryAutoService.Save();
        // Changed after Save so that the values asserted below can only come from the saved
        // settings, not from memory.
        MemoryAutoService.OptWorking = true; MemoryAutoService.OptStandby = true;
        MemoryAutoService.ThresholdPercent = 50; MemoryAutoService.PeriodicMinutes = 5;

        MemoryAutoService.Start();   // reads the saved settings back, as at the next launch

        Assert.Equal((false, true, false), (MemoryAutoService.OptWorking, MemoryAutoService.OptCache, MemoryAutoService.OptStandby));
        Assert.Equal((true, 95), (MemoryAutoService.ThresholdEnabled, MemoryAutoService.ThresholdPercent));
        Assert.Equal((true, 45), (MemoryAutoService.PeriodicEnabled, MemoryAutoService.PeriodicMinutes));
    }

    [Fact]
    public async Task Maintenance_runs_then_is_next_due_after_the_interval_and_all_is_kept()
    {
        // Memory only: no test removes files of this machine.
        ScheduledOptimizeService.Enabled = true;
        ScheduledOptimizeService.DoCleanup = false;
        ScheduledOptimizeService.DoMemory = false;
        ScheduledOptimizeService.IntervalDays = 3;
        var prior = ScheduledOptimizeService.LastRun;
        // With both tasks off, RunAsync does nothing and LastRun stays put.
        Assert.StartsWith("Rien à faire", await ScheduledOptimizeService.RunAsync(false));
        Assert.Equal(prior, ScheduledOptimizeService.LastRun);

        ScheduledOptimizeService.DoMemory = true;
        // before brackets the run, so LastRun must fall between it and now. NextRun is LastRun
        // plus IntervalDays, 3 days here, and the status names that date as dd/MM/yyyy.
        var before = DateTime.Now;
        var status = await ScheduledOptimizeService.RunAsync(false);

        var last = ScheduledOptimizeService.LastRun;
        Assert.InRange(last, before, DateTime.Now);
        Assert.Equal(last.AddDays(3), ScheduledOptimizeService.NextRun);
        Assert.Contains(ScheduledOptimizeService.NextRun.ToString("dd/MM/yyyy"), status);
        ScheduledOptimizeService.IntervalDays = 0;   // the slider reaches 0: still at most daily
        Assert.Equal(last.AddDays(1), ScheduledOptimizeService.NextRun);

        ScheduledOptimizeService.IntervalDays = 14;
        ScheduledOptimizeService.Save();
        // Scrambled after Save for the same reason as the memory settings above.
        ScheduledOptimizeService.Enabled = false; ScheduledOptimizeService.IntervalDays = 1; ScheduledOptimizeService.DoMemory = false;

        ScheduledOptimizeService.Start();   // reads the saved schedule back, as at the next launch

        Assert.Equal((true, 14, false, true), (ScheduledOptimizeService.Enabled, ScheduledOptimizeService.IntervalDays,
            ScheduledOptimizeService.DoCleanup, ScheduledOptimizeService.DoMemory));
        // LastRun comes back from disk unchanged, and NextRun follows the restored 14 days.
        Assert.Equal(last, ScheduledOptimizeService.LastRun);
        Assert.Equal(last.AddDays(14), ScheduledOptimizeService.NextRun);
    }

    [Fact]
    public async Task A_schedule_switched_on_and_never_run_runs_at_the_timers_first_check()
    {
        // As saved by Paramètres, memory only: no test removes files of this machine.
        var dir = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LansaNex"));
        // A LastRun of DateTime.MinValue marks a schedule never run; Start loads it from
        // schedule.json under ApplicationData\LansaNex.
        File.WriteAllText(Path.Combine(dir.FullName, "schedule.json"),
            """{"Enabled":true,"IntervalDays":7,"DoCleanup":false,"DoMemory":true,"LastRun":"0001-01-01T00:00:00"}""");
        ScheduledOptimizeService.Start();
        Assert.Equal(DateTime.MinValue, ScheduledOptimizeService.LastRun);

        // The timer's first check, without its two minutes' wait.
        var timer = (Timer)typeof(ScheduledOptimizeService).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // A zero due time fires the callback at once, and InfiniteTimeSpan stops it repeating. The
        // loop then waits up to ten seconds for LastRun to move and BusyState to clear.
        timer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        for (int i = 0; i < 100 && (ScheduledOptimizeService.LastRun == DateTime.MinValue || BusyState.IsBusy); i++) await Task.Delay(100);

        Assert.NotEqual(DateTime.MinValue, ScheduledOptimizeService.LastRun);
    }
}
