using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.Services;

/// <summary>
/// usersettings.json ve yedekteki ayarlar için ortak JSON seçenekleri ve değer denetimi. Bilinmeyen alanlar
/// yok sayılır; null değerler yazılmaz, böylece yapılandırma onları varsayılan olarak okur.
/// </summary>
public static class SettingsGuard
{
    public static JsonSerializerOptions Json { get; } = new()
    {
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Every value must be one the app can run with: texts present, numbers finite and not
    /// negative, the ranges the settings window states, HH:mm window times and IP probe addresses.</summary>
    public static bool IsValid(MonitorSettings? s) =>
        s is not null
        && new[] { s.GlobalHotkey, s.TaskbarDisplayMode, s.SpeedUnit, s.MonitoredAdapterId, s.BandClickAction,
                   s.SpeedTestBackend, s.SpeedTestCliPath, s.Language, s.Theme }.All(t => t is not null)
        && new[] { s.ContractedDownloadMbps, s.ContractedUploadMbps, s.MonthlyDataQuotaGB,
                   s.NetworkQuietThresholdMbps, s.SpeedAlertThresholdMbps, s.UploadAlertThresholdMbps }
            .All(d => !double.IsNaN(d) && !double.IsInfinity(d) && d >= 0)
        && s.MaxTestsPerDay >= 1 && s.TestIntervalHours >= 0 && s.AverageSampleCount >= 1
        && s.IdleThresholdMinutes >= 0 && s.DataRetentionDays >= 0
        && s.DataQuotaAlertPercent is >= 50 and <= 100
        && s.ConnectivityCheckSeconds is >= 15 and <= 300
        && s.InternetProbeAddresses?.Split(',').All(a => IPAddress.TryParse(a.Trim(), out _)) == true
        && IsTime(s.TestWindowStart) && IsTime(s.TestWindowEnd);

    private static bool IsTime(string? t) =>
        TimeSpan.TryParseExact(t, @"hh\:mm", CultureInfo.InvariantCulture, out var v) && v < TimeSpan.FromDays(1);
}
