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
        Assert.StartsWith("Rien à faire", await ScheduledOptimizeService.RunAsync(false));
        Assert.Equal(DateTime.MinValue, ScheduledOptimizeService.LastRun);
        Assert.True(ScheduledOptimizeService.NextRun <= DateTime.Now);   // never run: due now

        ScheduledOptimizeService.DoMemory = true;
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
        ScheduledOptimizeService.Enabled = false; ScheduledOptimizeService.IntervalDays = 1; ScheduledOptimizeService.DoMemory = false;

        ScheduledOptimizeService.Start();   // reads the saved schedule back, as at the next launch

        Assert.Equal((true, 14, false, true), (ScheduledOptimizeService.Enabled, ScheduledOptimizeService.IntervalDays,
            ScheduledOptimizeService.DoCleanup, ScheduledOptimizeService.DoMemory));
        Assert.Equal(last, ScheduledOptimizeService.LastRun);
        Assert.Equal(last.AddDays(14), ScheduledOptimizeService.NextRun);
    }
}
