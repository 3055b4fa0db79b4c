namespace NetworkSpeedMonitor.Models;

/// <summary>
/// Hız testi sonuç modeli.
/// </summary>
public sealed class SpeedTestResult
{
    /// <summary>
    /// Kayıt kimliği.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Zaman damgası (UTC).
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// İndirme hızı (Mbps).
    /// </summary>
    public double DownloadMbps { get; set; }

    /// <summary>
    /// Yükleme hızı (Mbps).
    /// </summary>
    public double UploadMbps { get; set; }

    /// <summary>
    /// Gecikme/Ping (ms).
    /// </summary>
    public double PingMs { get; set; }

    /// <summary>
    /// İnternet servis sağlayıcısı (isteğe bağlı).
    /// </summary>
    public string? Isp { get; set; }

    /// <summary>
    /// Kullanılan test sunucusu (isteğe bağlı).
    /// </summary>
    public string? ServerName { get; set; }

    /// <summary>
    /// Sonuç paylaşım linki (isteğe bağlı).
    /// </summary>
    public string? ResultUrl { get; set; }

    /// <summary>
    /// Jitter (ms).
    /// </summary>
    public double? JitterMs { get; set; }

    /// <summary>
    /// Paket kaybı (%).
    /// </summary>
    public double? PacketLossPct { get; set; }

    /// <summary>
    /// Test sunucusunun konumu.
    /// </summary>
    public string? ServerLocation { get; set; }

    /// <summary>
    /// İndirme sırasındaki gecikme (ms).
    /// </summary>
    public double? DownloadLatencyMs { get; set; }

    /// <summary>
    /// Yükleme sırasındaki gecikme (ms).
    /// </summary>
    public double? UploadLatencyMs { get; set; }

    /// <summary>
    /// Yük altındaki gecikme notu.
    /// </summary>
    public string? BufferbloatGrade { get; set; }

    /// <summary>
    /// Test başarılı mı.
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Test elle mi başlatıldı.
    /// </summary>
    public bool IsManual { get; set; }

    /// <summary>
    /// Ağ adı.
    /// </summary>
    public string? NetworkName { get; set; }

    /// <summary>
    /// Bağlantı tipi (ör. Wi-Fi, Ethernet).
    /// </summary>
    public string? ConnectionType { get; set; }

    /// <summary>
    /// Adaptör adı.
    /// </summary>
    public string? AdapterName { get; set; }

    /// <summary>
    /// Teşhis kodu.
    /// </summary>
    public DiagnosisCode Diagnosis { get; set; }

    /// <summary>
    /// Testi yapan motorun adı.
    /// </summary>
    public string? Backend { get; set; }

    /// <summary>
    /// Teşhis ayrıntısı.
    /// </summary>
    public string? DiagnosisDetail { get; set; }

    /// <summary>
    /// A failed test never counts as slow, whatever DownloadMbps holds. The comparison is strict:
    /// with a threshold of 20, 19.9 is slow and 20.0 is not.
    /// </summary>
    public bool IsSlowDownload(double thresholdMbps) => IsSuccess && DownloadMbps < thresholdMbps;

    /// <summary>
    /// Same rule for upload: failed tests never count, and a value exactly at the threshold is not
    /// slow.
    /// </summary>
    public bool IsSlowUpload(double thresholdMbps) => IsSuccess && UploadMbps < thresholdMbps;

    /// <summary>
    /// Failed results show only ErrorMessage after an error tag; speeds are shown with one decimal
    /// and ping is rounded to whole milliseconds.
    /// </summary>
    public override string ToString() =>
        IsSuccess
            ? $"↓{DownloadMbps:F1} Mbps | ↑{UploadMbps:F1} Mbps | {PingMs:F0}ms"
            : $"[HATA] {ErrorMessage}";

    /// <summary>
    /// Hata mesajı.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Hata türü.
    /// </summary>
    public SpeedTestErrorKind ErrorKind { get; set; }
}
