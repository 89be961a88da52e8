/*
 * Checks a quick benchmark run, the rules for recognising and comparing driver version strings,
 * and the scan that reports programs and scripts left under the temp folder. The scan test points
 * TMPDIR, which Path.GetTempPath reads on Unix, at a private folder and restores it before
 * deleting that folder.
 */
using LansaNex.Services;

namespace LansaNex.Tests;

/// <summary>Benchmark, driver version rules and the sensitive-zone scan: the parts that run here.</summary>
public class MachineTests
{
    [Fact]
    public async Task A_quick_benchmark_gives_cpu_ram_and_disk_figures_and_no_gpu_result_without_one()
    {
        var steps = new List<string>();
        // The list wrapped in Steps is read back below, where its last label must be the GPU step.
        var r = await BenchmarkService.RunAsync(full: false, new Steps(steps));

        Assert.True(r.CpuMulti > 0 && r.CpuSingle > 0);
        Assert.True(r.RamGBps > 0);
        Assert.True(r.DiskWriteMBps > 0 && r.DiskReadMBps > 0);
        // With no usable GPU the GPU step still runs last, but it leaves GpuOk false and GpuGFlops
        // at zero.
        Assert.False(r.GpuOk);
        Assert.Equal(0, r.GpuGFlops);
        Assert.Equal("Test GPU (calcul)…", steps[^1]);
        // The busy flag must be released once the run has ended.
        Assert.False(BusyState.IsBusy);
    }

    /// <summary>
    /// Both strings must pass LooksLikeVersion, and latest must be strictly higher, so equal
    /// versions give false.
    /// </summary>
    [Theory]
    [InlineData("596.49", "576.88", true)]
    [InlineData("576.88", "576.88", false)]
    [InlineData("576.88", "596.49", false)]
    [InlineData("596.49", "32.0.15.7649", false)]   // version Windows du pilote : illisible ici
    [InlineData("", "576.88", false)]
    [InlineData("596.49", "—", false)]
    public void IsNewerVersion_needs_two_readable_versions_and_a_strictly_higher_one(string latest, string installed, bool newer)
        => Assert.Equal(newer, DriverService.IsNewerVersion(latest, installed));

    /// <summary>
    /// Only digits with at most one dot pass: 576.88 and 576 do, while 32.0.15.7649 has three dots
    /// and a date has slashes.
    /// </summary>
    [Theory]
    [InlineData("576.88", true)]
    [InlineData("576", true)]
    [InlineData("32.0.15.7649", false)]
    [InlineData("15/03/2024", false)]
    [InlineData("—", false)]
    [InlineData(" ", false)]
    public void LooksLikeVersion_accepts_only_a_number_with_at_most_one_dot(string v, bool ok)
        => Assert.Equal(ok, DriverService.LooksLikeVersion(v));

    [Fact]
    public async Task The_sensitive_zone_scan_flags_programs_and_scripts_left_in_the_temp_folder()
    {
        var temp = Directory.CreateTempSubdirectory("valvovel-scan-").FullName;
        var old = Environment.GetEnvironmentVariable("TMPDIR");
        Environment.SetEnvironmentVariable("TMPDIR", temp);
        try
        {
            File.WriteAllText(Path.Combine(temp, "notes.txt"), "");
            File.WriteAllText(Path.Combine(temp, "lanceur.ps1"), "");
            File.WriteAllText(Path.Combine(temp, "outil.exe"), "");
            // setup/installer.exe must not be reported, while facture.pdf.exe two folders down
            // must be, so the scan has to reach nested folders.
            Directory.CreateDirectory(Path.Combine(temp, "setup", "bin"));
            File.WriteAllText(Path.Combine(temp, "setup", "installer.exe"), "");
            File.WriteAllText(Path.Combine(temp, "setup", "bin", "facture.pdf.exe"), "");

            var found = await ValvovelScanService.ScanAsync();

            // The assertion fixes the order as well as the names, and notes.txt must not appear.
            Assert.Equal(new[] { "facture.pdf.exe", "lanceur.ps1", "outil.exe" },
                found.Select(f => Path.GetFileName(f.Path)).ToArray());
            Assert.Equal(new[] { "danger", "warn", "warn" }, found.Select(f => f.Severity).ToArray());
            Assert.All(found, f => Assert.False(string.IsNullOrEmpty(f.Title) || string.IsNullOrEmpty(f.Detail)));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", old);
            Directory.Delete(temp, true);
        }
    }
}
