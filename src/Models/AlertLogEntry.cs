namespace NetworkSpeedMonitor.Models;

/// <summary>
/// Kalıcı uyarı geçmişi kaydı.
/// </summary>
public sealed class AlertLogEntry
{
    public int Id { get; set; }
    public DateTime Utc { get; set; }
    /// <summary>
    /// FromInt maps numbers outside the defined set to Other, and FromTag maps unknown tags to
    /// Other.
    /// </summary>
    public AlertKind Kind { get; set; }

    /// <summary>
    /// Uyarı başlığı.
    /// </summary>
    public string Title { get; set; } = "";

    /// <summary>
    /// Uyarı gövdesi.
    /// </summary>
    public string Body { get; set; } = "";
}

/// <summary>
/// <see cref="AlertKind"/> dönüşümleri ve uyarı metni kırpma sınırları.
/// </summary>
public static class AlertKinds
{
    /// <summary>
    /// Character caps meant for Clip: at most 200 for titles and 1000 for bodies.
    /// </summary>
    public const int MaxTitle = 200;
    public const int MaxBody = 1000;

    /// <summary>
    /// Uyarı etiketi → <see cref="AlertKind"/> (bilinmeyen → <see cref="AlertKind.Other"/>).
    /// </summary>
    public static AlertKind FromTag(string tag) => tag switch
    {
        "alert" => AlertKind.LowSpeed,
        "outage" => AlertKind.Outage,
        "quota" => AlertKind.Quota,
        "update" => AlertKind.Update,
        "cliUntrusted" => AlertKind.CliUntrusted,
        _ => AlertKind.Other,
    };

    /// <summary>
    /// Sayısal değer → <see cref="AlertKind"/>; tanımsız değerler
    /// <see cref="AlertKind.Other"/> olur.
    /// </summary>
    public static AlertKind FromInt(int v) => Enum.IsDefined(typeof(AlertKind), v)
        ? (AlertKind)v
        : AlertKind.Other;

    /// <summary>
    /// Metni en fazla <paramref name="max"/> karaktere kırpar; boş/null için "".
    /// </summary>
    public static string Clip(string s, int max) => string.IsNullOrEmpty(s)
        ? ""
        : (s.Length <= max ? s : s[..max]);
}
