/*
 * Runs a speed-test body under one linked cancellation token and turns its outcome into a
 * filled-in SpeedTestResult. The token fires either on the caller's token or after a timeout,
 * which defaults to OverallTimeout. On success the result is marked successful and logged at
 * information level. On any exception, Map classifies the error from the exception plus two flags
 * read after the failure. User cancellation is logged at debug level; every other failure is
 * logged as a warning.
 */
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Http;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.UI;

namespace NetworkSpeedMonitor.Services.Backends;

/// <summary>
/// Her arka uç testini aynı koruma içine alır:
/// <list type="bullet">
/// <item><description>tüm bir backend testi için <b>genel zaman aşımı</b>,</description></item>
/// <item><description>iptal, zaman aşımı ve ağ hatalarının <see cref="SpeedTestResult.ErrorKind"/>/<see cref="SpeedTestResult.ErrorMessage"/>
/// olarak <b>sınıflandırılması</b> (ham istisna metni yerine kullanıcı dostu metin).</description></item>
/// </list>
/// </summary>
public static class BackendRunner
{
    public static readonly TimeSpan OverallTimeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// The body writes its measurements into the result it is given. Values it set before throwing
    /// stay on the returned result even though IsSuccess is false. A non-null timeout replaces the
    /// three-minute default.
    /// </summary>
    public static async Task<SpeedTestResult> RunGuardedAsync(string backendName, bool isManual, CancellationToken ct, ILogger logger, Func<SpeedTestResult, CancellationToken, Task> body, System.TimeSpan? timeout = null)
    {
        var result = new SpeedTestResult { Timestamp = DateTime.UtcNow, IsManual = isManual, Backend = backendName };
        // Kullanıcı iptali ile genel zaman aşımı tek belirteçte birleşir.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout ?? OverallTimeout);
        try
        {
            await body(result, timeoutCts.Token);
            result.IsSuccess = true;
            result.ErrorKind = SpeedTestErrorKind.None;
            logger.LogInformation("{Backend} testi tamamlandı → ↓{DL:F1} Mbps | ↑{UL:F1} Mbps | {Ping:F0} ms", backendName,
                result.DownloadMbps, result.UploadMbps, result.PingMs);
        }
        catch (Exception ex)
        {
            // timeoutCts is linked to ct, so it reports cancelled on user cancel too. Only
            // ct.IsCancellationRequested can tell a user cancel apart, which is why Map checks
            // userCancelled first.
            var (kind, message) = Map(ex, ct.IsCancellationRequested, timeoutCts.IsCancellationRequested);
            result.IsSuccess = false;
            result.ErrorKind = kind;
            // Caps the stored text at 200 characters; the full exception type and message go only
            // to the log.
            result.ErrorMessage = message.Length <= 200 ? message : message[..200];
            if (kind == SpeedTestErrorKind.Cancelled) logger.LogDebug("{Backend} testi iptal edildi", backendName);
            else logger.LogWarning("{Backend} testi başarısız ({Kind}): {Err}", backendName, kind, ex.GetType().Name + ": " + ex.Message);
        }
        return result;
    }

    /// <summary>Ham istisna → (hata türü, kullanıcı dostu metin). Saf ve birim-test edilebilir.</summary>
    public static (SpeedTestErrorKind Kind, string Message) Map(Exception ex, bool userCancelled, bool timedOut)
    {
        // A cancellation or timeout exception counts as Timeout whenever the user did not cancel,
        // even if timedOut is false. For example, a per-request token from ProbeAsync expiring
        // inside the body yields Timeout.
        if (ex is OperationCanceledException or System.TimeoutException)
        {
            if (userCancelled) return (SpeedTestErrorKind.Cancelled, S.RunCancelled);
            return (SpeedTestErrorKind.Timeout, S.RunTimeout);
        }
        // Any other exception type still counts as cancelled or timed out once either token has
        // fired, because aborted I/O can surface as a different exception.
        if (userCancelled) return (SpeedTestErrorKind.Cancelled, S.RunCancelled);
        if (timedOut) return (SpeedTestErrorKind.Timeout, S.RunTimeout);
        if (ex is HttpRequestException httpEx)
        {
            // Offline is chosen only when Data has no StatusCode. EnsureOk always sets it, so a
            // response that arrived with an error code is never reported as offline.
            if (httpEx.Data["StatusCode"] is null
                && (httpEx.InnerException is WebException { Status: WebExceptionStatus.NameResolutionFailure or WebExceptionStatus.ConnectFailure }
                    || httpEx.InnerException is System.Net.Sockets.SocketException))
                return (SpeedTestErrorKind.Offline, S.RunOffline);
            // Erişim reddi → 403; sunucu arızası → 5xx.
            if (httpEx.Data["StatusCode"] is HttpStatusCode sc
                && (sc == HttpStatusCode.Forbidden || (int)sc >= 500))
                return (SpeedTestErrorKind.Unknown, S.RunServerUnavailable((int)sc));
        }
        return (SpeedTestErrorKind.Unknown, S.RunUnknown);
    }
}
