namespace NetworkSpeedMonitor.Models;

/// <summary>
/// Kalıcı bağlantı kesintisi kaydı; <see cref="EndUtc"/> boşsa kesinti sürüyor.
/// </summary>
public sealed class OutageEvent
{
    /// <summary>
    /// Kayıt kimliği.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Kesintinin başlangıcı (UTC).
    /// </summary>
    public DateTime StartUtc { get; set; }

    /// <summary>
    /// Kesintinin bitişi (UTC); <c>null</c>: sürüyor.
    /// </summary>
    public DateTime? EndUtc { get; set; }

    /// <summary>
    /// Kesinti süresi; bitmemişse <paramref name="nowUtc"/>'ye kadar, negatif olmaz.
    /// </summary>
    public TimeSpan Duration(DateTime nowUtc) => (EndUtc ?? nowUtc) - StartUtc < TimeSpan.Zero
        ? TimeSpan.Zero
        : (EndUtc ?? nowUtc) - StartUtc;

    public string? NetworkName { get; set; }

    /// <summary>
    /// Duration depends only on StartUtc and EndUtc; Kind and the optional Details do not affect
    /// it.
    /// </summary>
    public OutageKind Kind { get; set; }
    public string? Details { get; set; }
}
