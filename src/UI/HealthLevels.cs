using NetworkSpeedMonitor.UI.Taskbar;

namespace NetworkSpeedMonitor.UI;

/// <summary>Arayüz kuralları: bufferbloat notunun seviyesi ve rengi, en sık not, ping göstergesi.</summary>
public static class HealthLevels
{
    /// <summary>A+ ve A iyi, B ve C orta, D ve F kötü; boş ya da bilinmeyen not None (büyük/küçük harf ve boşluk önemsiz).</summary>
    public static HealthLevel GradeLevel(string? grade) => grade?.Trim().ToUpperInvariant() switch
    {
        "A+" or "A" => HealthLevel.Good,
        "B" or "C" => HealthLevel.Warn,
        "D" or "F" => HealthLevel.Bad,
        _ => HealthLevel.None,
    };

    /// <summary>Seviyenin tema rengi; None soluk metin rengidir.</summary>
    public static Color LevelColor(HealthLevel level) => level switch
    {
        HealthLevel.Good => Theme.Success,
        HealthLevel.Warn => Theme.Warning,
        HealthLevel.Bad => Theme.Danger,
        _ => Theme.TextMuted,
    };

    private static readonly string[] Order = ["A+", "A", "B", "C", "D", "F"];

    /// <summary>
    /// Geçerli notların en sık olanı (boş ve tanınmayanlar sayılmaz); eşitlikte kötü olan seçilir,
    /// özet iyimser görünmesin. Hiç geçerli not yoksa null.
    /// </summary>
    public static string? MostFrequentGrade(IEnumerable<string?> grades) => grades
        .Select(g => g?.Trim().ToUpperInvariant())
        .Where(g => g is not null && Array.IndexOf(Order, g) >= 0)
        .GroupBy(g => g!)
        .OrderByDescending(g => g.Count()).ThenByDescending(g => Array.IndexOf(Order, g.Key))
        .Select(g => g.Key).FirstOrDefault();

    /// <summary>Ping: 50 ms altı iyi, 100 ms altı orta, üstü kötü; ölçüm yoksa "–" ve None.</summary>
    public static PingValue ToPingValue(double? ms) => ms is { } v && !double.IsNaN(v) && !double.IsInfinity(v) && v >= 0
        ? new PingValue($"{Math.Round(v):0} ms", v < 50 ? HealthLevel.Good : v < 100 ? HealthLevel.Warn : HealthLevel.Bad)
        : new PingValue("–", HealthLevel.None);
}
