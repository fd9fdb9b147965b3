namespace Welbetor.Models;

/// <summary>
/// Summary statistics of one list of timings, sizes or statuses for the crawl report: the sample
/// standard deviation and the 50th, 90th and 95th percentiles.
/// </summary>
public class CrawlStat
{
    public CrawlStat(List<double> values)
    {
        double[] sorted = values.ToArray();
        Array.Sort(sorted);

        // The sample standard deviation divides by n - 1, so it needs two values; fewer give 0.
        if (sorted.Length > 1)
        {
            double average = sorted.Average();
            StandardDeviation = Math.Sqrt(sorted.Sum(value => Math.Pow(value - average, 2)) / (sorted.Length - 1));
        }

        TimeMedian = Percentile(sorted, 0.5);
        Time90 = Percentile(sorted, 0.9);
        Time95 = Percentile(sorted, 0.95);
    }

    public double StandardDeviation { get; }
    public double TimeMedian { get; }
    public double Time90 { get; }
    public double Time95 { get; }

    /// <summary>
    /// Linear interpolation on a 1-based rank, as Excel's PERCENTILE.INC: for [10, 20, 30, 40] at
    /// 0.9 the rank is 3.7, giving 37. An empty list gives 0.
    /// </summary>
    private static double Percentile(double[] sorted, double percentile)
    {
        if (sorted.Length == 0)
        {
            return 0;
        }

        double rank = (sorted.Length - 1) * percentile + 1;
        int k = (int)rank;
        if (k >= sorted.Length)
        {
            return sorted[^1];
        }

        return sorted[k - 1] + (rank - k) * (sorted[k] - sorted[k - 1]);
    }
}
