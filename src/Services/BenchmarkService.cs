/*
 * Measures CPU, memory, disk and GPU throughput and keeps one result set as a baseline in the
 * current user's registry for later comparison. RunAsync runs the tests one after another, each on
 * a thread-pool task, reports progress before each, and holds a BusyState scope the whole time.
 * SaveBaseline writes six figures as invariant-culture strings under RegPath, and LoadBaseline
 * reads them back or returns null when there is no baseline. Disk and registry failures are
 * swallowed and leave zeros or null.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace LansaNex.Services;

/// <summary>
/// CPU figures are millions of loop iterations per second, RAM is GB/s counting reads plus writes,
/// disk is MiB/s and GPU is whatever GpuBenchmarkService reports. GpuOk and GpuDevice are not
/// stored in the baseline.
/// </summary>
public class BenchResult
{
    public double CpuMulti { get; set; }       // Mops/s
    public double CpuSingle { get; set; }
    public double RamGBps { get; set; }
    public double DiskWriteMBps { get; set; }
    public double DiskReadMBps { get; set; }
    public double GpuGFlops { get; set; }
    public bool GpuOk { get; set; }
    public string? GpuDevice { get; set; }
}

/// Benchmark système : débits comparables, référence de base en HKCU + comparaison avant/après.
public static class BenchmarkService
{
    private const string RegPath = @"Software\LansaNex";

    // Charge de calcul : boucle de multiplications/additions flottantes — imite un CPU bench simple
    private static long CpuWork(int milliseconds)
    {
        // Counts inner-loop iterations until the time limit. The clock is read only once per
        // 100,000 iterations, so a run can overshoot slightly. Resetting x above 1e6 keeps the
        // value bounded.
        long ops = 0;
        double x = 1.0001;
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < milliseconds)
        {
            for (int i = 0; i < 100000; i++)
            {
                x = x * 1.0000001 + 0.5;
                if (x > 1e6) x = 1.0001;
                ops++;
            }
        }
        return ops;
    }

    private static double CpuMulti(int seconds)
    {
        var sw = Stopwatch.StartNew();
        long total = 0;
        // Starts one worker per logical processor, each running CpuWork for the full duration.
        // Interlocked.Add merges their counts without lost updates.
        Parallel.For(0, Environment.ProcessorCount, _ =>
        {
            long mine = CpuWork(seconds * 1000);
            Interlocked.Add(ref total, mine);
        });
        sw.Stop();
        // The total is divided by wall time measured around all workers. For example, 8 workers
        // each counting 500 million in 2 s give 4e9 / 2 / 1e6 = 2000.
        return Math.Round(total / sw.Elapsed.TotalSeconds / 1_000_000, 0); // Mops/s
    }

    private static double CpuSingle(int seconds)
    {
        var sw = Stopwatch.StartNew();
        long ops = CpuWork(seconds * 1000);
        sw.Stop();
        return Math.Round(ops / sw.Elapsed.TotalSeconds / 1_000_000, 0);
    }

    private static double RamBench(int seconds)
    {
        // Copies mémoire répétées (ram-to-ram) → GB/s
        const int N = 64 * 1024 * 1024; // 256 Mo par buffer, 512 Mo traités par copie
        // Two int arrays of 64 Mi elements take 256 MiB each, so one copy counts 512 MiB: the
        // source read plus the destination write. src is filled before the clock starts.
        var src = new int[N]; var dst = new int[N];
        for (int i = 0; i < N; i++) src[i] = i;
        var sw = Stopwatch.StartNew();
        long bytes = 0;
        while (sw.Elapsed.TotalSeconds < seconds)
        {
            Array.Copy(src, dst, N);
            bytes += (long)N * 4 * 2; // lecture + écriture
        }
        sw.Stop();
        // Ten copies in 2 s give 10 × 536,870,912 / 2 / 1e9 ≈ 2.7.
        return Math.Round(bytes / sw.Elapsed.TotalSeconds / 1e9, 1);
    }

    private static (double write, double read) DiskBench(long size)
    {
        string file = Path.Combine(Path.GetTempPath(), "valvovel_bench.tmp");
        var buf = new byte[16 * 1024 * 1024];
        new Random().NextBytes(buf);
        double write = 0, read = 0;
        try
        {
            // écriture
            var sw = Stopwatch.StartNew();
            // WriteThrough together with Flush(true) makes the timing include the data reaching
            // the disk.
            using (var fs = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None, buf.Length, FileOptions.WriteThrough))
            {
                long written = 0;
                // Writes 16 MB blocks, the last one cut to what is left, so exactly size bytes.
                while (written < size) { int n = (int)Math.Min(buf.Length, size - written); fs.Write(buf, 0, n); written += n; }
                fs.Flush(true);
            }
            sw.Stop();
            // Divides by 1,048,576, so 1 GiB written in 4 s gives 256.
            write = Math.Round(size / 1048576.0 / sw.Elapsed.TotalSeconds, 0);
            // lecture séquentielle
            // FILE_FLAG_NO_BUFFERING reads the disk, not the OS cache that still holds the file just
            // written. It needs a buffer on a 4 KB boundary, and reading stops at the first short
            // block, the end of the file.
            var rbuf = GC.AllocateArray<byte>(buf.Length + 4096, pinned: true);
            // align is the offset from the start of the array to the next 4096-byte address, or 0
            // if it is already aligned. The extra 4096 bytes leave room for that shift.
            int align = (int)((4096 - Marshal.UnsafeAddrOfPinnedArrayElement(rbuf, 0) % 4096) % 4096);
            sw.Restart();
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None, 0, (FileOptions)0x20000000))
            {
                while (fs.Read(rbuf, align, buf.Length) == buf.Length) { }
            }
            sw.Stop();
            // The rate is computed from the requested size, not from the bytes counted during the
            // read.
            read = Math.Round(size / 1048576.0 / sw.Elapsed.TotalSeconds, 0);
        }
        catch { }
        finally { try { File.Delete(file); } catch { } }
        // If a step throws, any figure not yet computed stays 0, and the finally block deletes the
        // temporary file.
        return (write, read);
    }

    public static async Task<BenchResult> RunAsync(bool full, IProgress<string>? progress)
    {
        using var _busy = BusyState.Enter("Benchmark");
        // Quick mode runs 2 s per CPU and memory test and writes 1 GiB / 5 ≈ 205 MiB to disk. Full
        // mode runs 120 s, 60 s and 20 s and writes 3 GiB.
        int cpuMultiSec = full ? 120 : 2, cpuSingleSec = full ? 60 : 2, ramSec = full ? 20 : 2;
        long diskSize = (full ? 3L : 1L) * 1024 * 1024 * 1024 / (full ? 1 : 5);

        var res = new BenchResult();
        progress?.Report($"Test CPU multi-cœurs… ({cpuMultiSec}s)");
        res.CpuMulti = await Task.Run(() => CpuMulti(cpuMultiSec));
        progress?.Report($"Test CPU mono-cœur… ({cpuSingleSec}s)");
        res.CpuSingle = await Task.Run(() => CpuSingle(cpuSingleSec));
        progress?.Report($"Test mémoire… ({ramSec}s)");
        res.RamGBps = await Task.Run(() => RamBench(ramSec));
        progress?.Report("Test disque…");
        var (dw, dr) = await Task.Run(() => DiskBench(diskSize));
        res.DiskWriteMBps = dw; res.DiskReadMBps = dr;
        progress?.Report("Test GPU (calcul)…");
        var gpu = await Task.Run(() => GpuBenchmarkService.Run(full ? 8 : 3));
        res.GpuOk = gpu.Ok;
        res.GpuGFlops = gpu.GFlops;
        res.GpuDevice = gpu.Device;
        return res;
    }

    public static void SaveBaseline(BenchResult r)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RegPath)!;
            k.SetValue("BenchCpuM", r.CpuMulti.ToString(CultureInfo.InvariantCulture));
            k.SetValue("BenchCpuS", r.CpuSingle.ToString(CultureInfo.InvariantCulture));
            k.SetValue("BenchRam", r.RamGBps.ToString(CultureInfo.InvariantCulture));
            k.SetValue("BenchDiskW", r.DiskWriteMBps.ToString(CultureInfo.InvariantCulture));
            k.SetValue("BenchDiskR", r.DiskReadMBps.ToString(CultureInfo.InvariantCulture));
            k.SetValue("BenchGpu", r.GpuGFlops.ToString(CultureInfo.InvariantCulture));
        }
        catch { }
    }

    public static BenchResult? LoadBaseline()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RegPath);
            // A missing key or a missing BenchCpuM means no baseline. The other values fall back
            // to 0 through ReadDouble.
            if (k?.GetValue("BenchCpuM") == null) return null;
            return new BenchResult { CpuMulti = ReadDouble(k, "BenchCpuM"), CpuSingle = ReadDouble(k, "BenchCpuS"), RamGBps = ReadDouble(k, "BenchRam"), DiskWriteMBps = ReadDouble(k, "BenchDiskW"), DiskReadMBps = ReadDouble(k, "BenchDiskR"), GpuGFlops = ReadDouble(k, "BenchGpu") };
        }
        catch { return null; }
    }

    private static double ReadDouble(RegistryKey k, string name)
    {
        // TryParse leaves v at 0 when the value is absent or does not parse.
        double.TryParse(k.GetValue(name)?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v);
        return v;
    }
}
