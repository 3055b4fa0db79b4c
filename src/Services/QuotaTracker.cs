using System.Globalization;

namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Aylık kotayı izliyor; bir ayda her eşik en fazla bir kez çalışıyor.
/// </summary>
public sealed class QuotaTracker
{
    /// <summary>
    /// Decimal gigabytes: a 50 GB quota is 50,000,000,000 bytes.
    /// </summary>
    public const double BytesPerGB = 1_000_000_000.0; // SI: ISP indirme/yükleme tablolarının dediğinin aynısı

    private string _month = "";
    private readonly HashSet<int> _fired = [];

    public int? Evaluate(DateOnly today, long usedBytes, double quotaGB, int alertPercent)
    {
        if (quotaGB <= 0)
            return null;
        var month = today.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        // A new month clears the fired set, so each threshold can fire once per month.
        if (month != _month)
        {
            _month = month;
            _fired.Clear();
        }

        var percent = usedBytes / (quotaGB * BytesPerGB) * 100.0;
        // The alert percent is held to 50..100; 30 becomes 50.
        var threshold = Math.Clamp(alertPercent, 50, 100);
        int? newlyHit = null;
        // En basamaklı eşiği hesaba alıyor: eşik değiştirilince eski değer tekrar düşmeyebilir, birini kaçırmayın.
        foreach (var t in new[] { threshold, 100 }.Distinct().OrderBy(x => x))
        {
            // If both thresholds are crossed in one check, both are recorded but only the higher
            // is returned. With alert 80 and usage at 105%, 80 and 100 are marked and 100 is
            // returned.
            if (percent >= t && _fired.Add(t))
                newlyHit = t;
        }

        return newlyHit;
    }

    /// <summary>
    /// Yeniden başlatmada aynı ayda aynı eşiğin tekrarlanmaması için bu aya ait olanları kalıcı tutuyoruz.
    /// </summary>
    public string Export() => _month + ":" + string.Join(',', _fired.Order());

    /// <summary>
    /// Entries that are not numbers are skipped. An older month is kept here, and Evaluate clears
    /// it on the first check in a new month.
    /// </summary>
    public void Import(string? text)
    {
        _fired.Clear();
        _month = "";
        if (string.IsNullOrWhiteSpace(text))
            return;
        var p = text.Trim().Split(':', 2);
        // Text without a colon sets only the month, leaving nothing fired.
        _month = p[0];
        if (p.Length == 2)
        {
            foreach (var s in p[1].Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(s, out var v))
                    _fired.Add(v);
            }
        }
    }
}
