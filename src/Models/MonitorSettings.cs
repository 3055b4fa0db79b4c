namespace NetworkSpeedMonitor.Models;

/// <summary>
/// Uygulama ayarları.
/// </summary>
public sealed class MonitorSettings
{
    /// <summary>
    /// Hız testi kullanım koşullarının kabulü.
    /// </summary>
    public bool LicenseAccepted { get; set; }

    /// <summary>
    /// <see cref="LicenseAccepted"/> kabulünün zamanı (UTC).
    /// </summary>
    public DateTime? LicenseAcceptedAtUtc { get; set; }

    /// <summary>
    /// Ookla Speedtest CLI kullanım ve gizlilik koşullarının kabulü.
    /// </summary>
    public bool OoklaLicenseAccepted { get; set; }

    /// <summary>
    /// <see cref="OoklaLicenseAccepted"/> kabulünün zamanı (UTC).
    /// </summary>
    public DateTime? OoklaLicenseAcceptedAtUtc { get; set; }

    /// <summary>
    /// Güvenilir kabul edilen speedtest.exe'nin SHA-256 özeti.
    /// </summary>
    public string? TrustedCliSha256 { get; set; }

    /// <summary>
    /// Ücretlendirilen bağlantıda hız testi atlanır.
    /// </summary>
    public bool SkipOnMeteredConnection { get; set; } = true;

    /// <summary>
    /// Pil kullanılırken hız testi atlanır.
    /// </summary>
    public bool SkipOnBattery { get; set; } = true;

    /// <summary>
    /// İzleme duraklatıldı.
    /// </summary>
    public bool MonitoringPaused { get; set; }

    /// <summary>
    /// Sağlayıcının sözleşmeli indirme hızı (Mbps).
    /// </summary>
    public double ContractedDownloadMbps { get; set; }

    /// <summary>
    /// Sağlayıcının sözleşmeli yükleme hızı (Mbps).
    /// </summary>
    public double ContractedUploadMbps { get; set; }

    /// <summary>
    /// Aylık veri kotası (GB).
    /// </summary>
    public double MonthlyDataQuotaGB { get; set; }

    /// <summary>
    /// The live gauge is on by default for manual tests but off by default for scheduled ones.
    /// </summary>
    public bool ShowLiveGaugeOnManual { get; set; } = true;

    public bool ShowLiveGaugeOnScheduled { get; set; }

    /// <summary>
    /// Kota uyarı eşiği (yüzde).
    /// </summary>
    public int DataQuotaAlertPercent { get; set; } = 90;

    /// <summary>
    /// Dışa aktarımlarda ağ adları verilmez.
    /// </summary>
    public bool ExcludeNetworkNamesFromExports { get; set; }

    public bool GlobalHotkeyEnabled { get; set; }

    /// <summary>
    /// Hotkey stored as text; GlobalHotkeyEnabled is false by default.
    /// </summary>
    public string GlobalHotkey { get; set; } = "Ctrl+Alt+S";

    public bool ShowPingInTaskbar { get; set; }

    public string TaskbarDisplayMode { get; set; } = "Embedded";

    public string SpeedUnit { get; set; } = "AutoBits";

    public string MonitoredAdapterId { get; set; } = "";

    public bool EnableOutageMonitoring { get; set; } = true;

    /// <summary>
    /// Seconds between connectivity checks, 30 by default.
    /// </summary>
    public int ConnectivityCheckSeconds { get; set; } = 30;

    /// <summary>
    /// Addresses the connectivity check pings, comma-separated, in order: 1.1.1.1, then 8.8.8.8 by default.
    /// One text, not a list: the configuration binder appends a file's items to a list's default items.
    /// </summary>
    public string InternetProbeAddresses { get; set; } = "1.1.1.1,8.8.8.8";

    public bool WeeklySummaryEnabled { get; set; } = true;

    public bool UpdateCheckEnabled { get; set; } = true;

    public string BandClickAction { get; set; } = "Flyout";

    public bool ShowBandSparkline { get; set; } = true;

    /// <summary>
    /// Zamanlanmış testlerin yapılacağı saat aralığı (<c>HH:mm</c>).
    /// </summary>
    public bool TestWindowEnabled { get; set; }
    /// <summary>
    /// Stored as HH:mm text; the default window runs from 02:00 to 07:00, a five-hour span.
    /// </summary>
    public string TestWindowStart { get; set; } = "02:00";
    public string TestWindowEnd { get; set; } = "07:00";

    /// <summary>
    /// Kullanılacak hız testi motoru.
    /// </summary>
    public string SpeedTestBackend { get; set; } = "Auto";

    /// <summary>
    /// The default is a bare name rather than a full path.
    /// </summary>
    public string SpeedTestCliPath { get; set; } = "speedtest";

    /// <summary>
    /// Arayüz dili.
    /// </summary>
    public string Language { get; set; } = "System";

    /// <summary>
    /// Günlük en fazla test sayısı.
    /// </summary>
    public int MaxTestsPerDay { get; set; } = 3;

    /// <summary>
    /// Zamanlanmış testler arası saat.
    /// </summary>
    public int TestIntervalHours { get; set; } = 6;

    public int AverageSampleCount { get; set; } = 5;

    /// <summary>
    /// Test sonucu bildirim olarak gösterilir.
    /// </summary>
    public bool ShowResultToast { get; set; } = true;

    /// <summary>
    /// Tema tercihi.
    /// </summary>
    public string Theme { get; set; } = "System";

    /// <summary>
    /// In Mbps per the name, 5 by default.
    /// </summary>
    public double NetworkQuietThresholdMbps { get; set; } = 5;

    /// <summary>
    /// İndirme hızı uyarı eşiği (Mbps).
    /// </summary>
    public double SpeedAlertThresholdMbps { get; set; } = 20;

    /// <summary>
    /// Yükleme hızı uyarı eşiği (Mbps).
    /// </summary>
    public double UploadAlertThresholdMbps { get; set; } = 5;

    /// <summary>
    /// In minutes per the name, 5 by default.
    /// </summary>
    public int IdleThresholdMinutes { get; set; } = 5;

    /// <summary>
    /// Kayıtların saklama süresi (gün).
    /// </summary>
    public int DataRetentionDays { get; set; } = 365;

    /// <summary>
    /// Yalnız imzası doğrulanan CLI çalıştırılır.
    /// </summary>
    public bool RequireSignedCli { get; set; } = true;
}
