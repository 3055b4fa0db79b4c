using System;

namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Bufferbloat (kuyruk şişmesi) notu: yük altındaki ping'in boştaki ping'e
/// göre ne kadar arttığını bir harfe çevirir. Tamamen saf, durumsuz matematik.
/// </summary>
public static class BufferbloatGrader
{
    /// <summary>
    /// Boştaki ping (ms) ile yük altındaki ping'ler (indirme ve/veya yükleme)
    /// uçlarından (hangisi daha kötüyse) "bloat" (eklenen gecikme) hesaplanır;
    /// şu sınıflandırmaya göre notlandırılır: artış &lt; 5 ms A+, &lt; 30 ms A,
    /// &lt; 60 ms B, &lt; 200 ms C, &lt; 400 ms D, diğer F. Boştaki ping geçersizse
    /// (NaN/∞ veya ≤ 0) ya da hiçbir geçerli yük ölçümü yoksa null döner.
    /// </summary>
    public static string? Grade(double idlePingMs, double? downloadLatencyMs, double? uploadLatencyMs)
    {
        if (!double.IsFinite(idlePingMs) || idlePingMs <= 0) return null;
        // The worse of the download and upload latencies counts. With idle 20, download 45 and
        // upload 120, loaded is 120 and bloat is 100, which grades "C".
        var rawLoaded = downloadLatencyMs is { } d
            ? (uploadLatencyMs is { } u ? Math.Max(d, u) : (double?)d)
            : (uploadLatencyMs is { } up ? (double?)up : null);
        if (rawLoaded is not { } loaded || !double.IsFinite(loaded)) return null;
        // Loaded below idle counts as zero bloat, so it grades "A+".
        var bloat = Math.Max(0, loaded - idlePingMs);

        if (bloat < 5) return "A+";
        if (bloat < 30) return "A";
        if (bloat < 60) return "B";
        if (bloat < 200) return "C";
        if (bloat < 400) return "D";
        return "F";
    }
}
