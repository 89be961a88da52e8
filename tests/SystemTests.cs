/*
 * Checks the disk and uptime figures that SystemMonitor reports against df and /proc/uptime on
 * this machine, and that the auto-clean interval is stored and announces each change.
 */
using System.Globalization;
using LansaNex.Helpers;
using LansaNex.Services;

namespace LansaNex.Tests;

public class SystemTests
{
    [Fact]
    public void Disk_figures_are_this_machines()
    {
        // df: total and available 1 KiB blocks of the root file system.
        var (code, output) = ProcessRunner.Run("df", "-k --output=size,avail /", 10000);
        Assert.Equal(0, code);
        var kb = output.Split('\n', StringSplitOptions.RemoveEmptyEntries)[1]
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(double.Parse).ToArray();
        // Dividing a count of 1 KiB blocks by 1048576 gives GiB, so 104857600 blocks is 100.
        double dfTotal = kb[0] / 1048576, dfFree = kb[1] / 1048576;

        var (free, total, pct) = SystemMonitor.GetDisk("/");

        Assert.Equal(dfTotal, total, 0.01);
        Assert.Equal(dfFree, free, 1.0);   // other jobs write to the disk meanwhile
        Assert.Equal((dfTotal - dfFree) / dfTotal * 100, pct, 1.0);
        // A path that doesn't exist reads as three zeros rather than throwing.
        Assert.Equal((0.0, 0.0, 0.0), SystemMonitor.GetDisk("/no/such/drive"));
    }

    [Fact]
    public void Uptime_is_the_time_since_boot()
    {
        // The first field is the seconds since boot, written with a dot, hence the invariant
        // culture.
        double sinceBoot = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture);

        // A tolerance of two seconds covers the time between the two readings.
        Assert.Equal(sinceBoot, SystemMonitor.GetUptime().TotalSeconds, 2.0);
    }

    [Fact]
    public void Auto_clean_interval_is_kept_and_announced()
    {
        int raised = 0;
        Action onChange = () => raised++;
        SettingsStore.OnAutoCleanChanged += onChange;
        try
        {
            SettingsStore.SetAutoCleanMinutes(15);
            Assert.Equal(1, raised);
            // Read back from the settings file, as at the next start.
            Assert.Equal(15, SettingsStore.GetAutoCleanMinutes());
            SettingsStore.SetAutoCleanMinutes(0);
            Assert.Equal(0, SettingsStore.GetAutoCleanMinutes());
            // Setting 0 is announced too, so the two sets raise two events.
            Assert.Equal(2, raised);
        }
        finally { SettingsStore.OnAutoCleanChanged -= onChange; }
    }
}
