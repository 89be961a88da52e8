/*
 * Holds a GPU benchmark outcome: success flag, device name, measured GFLOPS.
 */
namespace LansaNex.Services
{
    public class GpuBenchResult
    {
        public bool Ok { get; set; }
        public string Device { get; set; } = "GPU non détecté";
        public double GFlops { get; set; }
    }
}
