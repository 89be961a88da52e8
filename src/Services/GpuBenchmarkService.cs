/*
 * Measures GPU single-precision throughput by timing repeated launches of a register-only kernel
 * on a CUDA or OpenCL device. Run ranks the candidate devices by Priority and then by memory size,
 * and hands each one to Measure in turn. The first device that succeeds fills the result. If a
 * device throws, its message is kept and the next device is tried.
 */
using System;
using System.Diagnostics;
using System.Linq;
using ILGPU;
using ILGPU.Runtime;

namespace LansaNex.Services;

/// <summary>
/// Benchmark GPU via ILGPU — CUDA sur Nvidia, OpenCL sur AMD/Intel.
/// Le but est de mesurer la carte DEDIEE : elle passe devant un GPU integre,
/// puis a priorite egale on prend la plus grosse memoire.
/// </summary>
public static class GpuBenchmarkService
{
    // charge arithmetique en registres, sans acces memoire : multiplie-ajoute pur
    private static void Kernel(Index1D i, ArrayView1D<float, Stride1D.Dense> data, int iters)
    {
        // Reading and writing data[i] only once keeps memory traffic out of the timed work; each
        // loop iteration is two multiply-adds, counted as four FLOP in Measure.
        float x = data[i] + 1f;
        for (int k = 0; k < iters; k++)
        {
            x = x * 1.0001f + 0.5f;
            x = x * 0.9999f - 0.25f;
        }
        data[i] = x;
    }

    /// <summary>
    /// The higher value wins. A name containing "radeon" and "graphics" is treated as integrated
    /// and gets 30, "radeon" alone gets 60, and names with no vendor word get 50, or 25 if
    /// integrated.
    /// </summary>
    private static int Priority(Device d)
    {
        string n = (d.Name ?? "").ToLowerInvariant();
        if (d.AcceleratorType == AcceleratorType.Cuda) return 100;               // Nvidia dediee
        if (n.Contains("nvidia") || n.Contains("geforce") || n.Contains("rtx")) return 90;
        bool integrated = n.Contains("gfx") || n.Contains("graphics") || n.Contains("vega") ||
                          n.Contains("uhd") || n.Contains("iris") || n.Contains("raphael");
        if (n.Contains("radeon") || n.Contains("amd"))
            return integrated ? 30 : 60;                                          // AMD dediee d'abord
        return integrated ? 25 : 50;
    }

    public static GpuBenchResult Run(int seconds)
    {
        var r = new GpuBenchResult();
        string lastError = null;
        try
        {
            using (var ctx = Context.CreateDefault())
            {
                var devices = ctx.Devices
                    .Where(d => d.AcceleratorType == AcceleratorType.Cuda
                             || d.AcceleratorType == AcceleratorType.OpenCL)
                    .OrderByDescending(Priority)
                    .ThenByDescending(d => d.MemorySize)
                    .ToList();
                if (devices.Count == 0)
                {
                    r.Device = "Aucun GPU CUDA/OpenCL détecté";
                    return r;
                }
                foreach (var dev in devices)
                {
                    try
                    {
                        // The accelerator is disposed even when Measure throws, before the catch
                        // moves on to the next device.
                        using (var acc = dev.CreateAccelerator(ctx))
                        {
                            var gflops = Measure(acc, seconds);
                            r.Device = acc.Name + " [" + dev.AcceleratorType + "]";
                            r.GFlops = gflops;
                            r.Ok = true;
                            return r;
                        }
                    }
                    catch (Exception ex) { lastError = dev.Name + " : " + ex.Message; }
                }
                r.Device = "GPU non testable : " + Short(lastError);
            }
        }
        catch (Exception ex) { r.Device = "GPU non testable : " + Short(ex.Message); }
        return r;
    }

    private static double Measure(Accelerator accelerator, int seconds)
    {
        const int n = 2 * 1024 * 1024;        // 2 Mi elements
        const int iters = 1024;               // 4 Ki operations par element -> 8.6 Gflop par passe
        using (var buffer = accelerator.Allocate1D<float>(n))
        {
            var load = accelerator.LoadAutoGroupedStreamKernel<Index1D, ArrayView1D<float, Stride1D.Dense>, int>(Kernel);
            // The warm-up launch runs before the stopwatch starts, so the cost of the first launch
            // is not counted.
            load(n, buffer.View, iters);               // warm-up
            accelerator.Synchronize();

            long passes = 0;
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds)
            {
                load(n, buffer.View, iters);
                // Launches are asynchronous; without this wait the loop would time only the
                // queuing of launches.
                accelerator.Synchronize();
                passes++;
            }
            sw.Stop();
            // Example: 2,097,152 elements × 1024 iterations × 4 FLOP ≈ 8.59 GFLOP per pass, so 10
            // passes in 2.0 s give 42.95, rounded to 43. A pass that overruns the deadline is
            // still included in Elapsed. If seconds is zero or less, no pass runs and the result
            // is 0.
            double gflop = (double)n * iters * 4 * passes / 1e9;   // 2 FLOP mult-add * 2 operations par iteration
            return Math.Round(gflop / sw.Elapsed.TotalSeconds, 0);
        }
    }

    private static string Short(string s)
    {
        if (string.IsNullOrEmpty(s)) return "inconnu";
        s = s.Replace("\r", " ").Replace("\n", " ");
        // Null or empty input gives "inconnu"; line breaks become spaces, and anything longer than
        // 110 characters is cut to 110 plus an ellipsis.
        return s.Length <= 110 ? s : s.Substring(0, 110) + "…";
    }
}
