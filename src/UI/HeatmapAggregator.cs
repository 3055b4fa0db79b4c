using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.UI;

/// <summary>
/// Haftanın günü x saat ısı haritasının verisi. Satır 0 haftanın ilk günüdür (Days sırası), sütun
/// yerel saattir (0-23). Avg yalnız Count &gt; 0 olan hücrelerde anlamlıdır.
/// </summary>
public sealed class HeatmapData(DayOfWeek[] days, double[,] avg, int[,] count)
{
    public DayOfWeek[] Days => days;
    public double[,] Avg => avg;
    public int[,] Count => count;
    public double Max { get; } = Cells(avg, count).DefaultIfEmpty(0).Max();
    public bool IsEmpty => !Cells(avg, count).Any();

    private static IEnumerable<double> Cells(double[,] avg, int[,] count)
    {
        for (var d = 0; d < 7; d++)
            for (var h = 0; h < 24; h++)
                if (count[d, h] > 0) yield return avg[d, h];
    }
}

public static class HeatmapAggregator
{
    /// <summary>
    /// Başarılı testlerin indirme hızlarını yerel gün ve saate göre ortalar; başarısız testlerin
    /// hızı olmadığından sayılmaz. toLocal saklanan zamanı yerel saate çevirir.
    /// </summary>
    public static HeatmapData Build(IEnumerable<SpeedTestResult> results, Func<DateTime, DateTime> toLocal, DayOfWeek firstDay)
    {
        var days = Enumerable.Range(0, 7).Select(i => (DayOfWeek)(((int)firstDay + i) % 7)).ToArray();
        var sum = new double[7, 24];
        var count = new int[7, 24];
        foreach (var r in results.Where(r => r.IsSuccess))
        {
            var t = toLocal(r.Timestamp);
            var row = ((int)t.DayOfWeek - (int)firstDay + 7) % 7;
            sum[row, t.Hour] += r.DownloadMbps;
            count[row, t.Hour]++;
        }
        for (var d = 0; d < 7; d++)
            for (var h = 0; h < 24; h++)
                if (count[d, h] > 0) sum[d, h] /= count[d, h];
        return new HeatmapData(days, sum, count);
    }
}
