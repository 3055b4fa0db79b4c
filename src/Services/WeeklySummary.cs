using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Haftalık özet toast'unun içeriği: geçen haftanın (Pzt–Paz) hız, kesinti ve kullanım toplamları.
/// Uygulamanın zaten tuttuğu test/kesinti/kullanım verisinden <see cref="WeeklySummaryBuilder"/> ile üretilir.
/// </summary>
public sealed record WeeklySummary(
    DateOnly From,
    DateOnly To,

    int TestCount,
    double AvgDown,
    double MinDown,
    double AvgUp,
    double MinUp,

    int OutageCount,
    double OutageMinutes,
    double IspMinutes,
    double LocalMinutes,

    double DownGB,
    double UpGB,

    DateOnly? BestDay,
    double BestMbps,
    DateOnly? WorstDay,
    double WorstMbps)
{
    /// <summary>Ölçüm, kesinti veya kullanım yoksa haftada gösterilecek bir şey yoktur — özet atlanır.</summary>
    public bool HasAnything => TestCount > 0 || OutageCount > 0 || DownGB + UpGB > 0;
}
