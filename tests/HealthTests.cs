/*
 * Runs the health analysis with TEMP set to a fresh folder holding one known file, and checks the
 * overall score against the rounded weighted mean of the items and the temporary-files item
 * against that file's size.
 */
using LansaNex.Services;

namespace LansaNex.Tests;

public class HealthTests
{
    [Fact]
    public async Task Health_report_scores_the_weighted_mean_of_its_items()
    {
        var tmp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lnx-" + Guid.NewGuid().ToString("N"))).FullName;
        // 2048 bytes is the "2 Ko" the item's detail must start with.
        File.WriteAllBytes(Path.Combine(tmp, "x.tmp"), new byte[2048]);
        var old = Environment.GetEnvironmentVariable("TEMP");
        Environment.SetEnvironmentVariable("TEMP", tmp);
        try
        {
            var rep = await HealthService.AnalyzeAsync(new Progress<string>());

            Assert.NotEmpty(rep.Items);
            double sum = rep.Items.Sum(i => i.Score * i.Weight), w = rep.Items.Sum(i => i.Weight);
            // Scores 80 and 50 weighted 3 and 1 give 290 / 4 = 72.5, which Math.Round turns into
            // 72 because it rounds halves to even.
            Assert.Equal((int)Math.Round(sum / w), rep.Overall);
            Assert.Contains(rep.Items, i => i.Title == "Fichiers temporaires" && i.Detail.StartsWith("2 Ko de fichiers temporaires"));
        }
        finally { Environment.SetEnvironmentVariable("TEMP", old); }
    }
}
