using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Bir test düşük olduğunda aynı saniyelerde yakalanan diğer sinyallere bakarak nedenin
/// olasılığını ok-tahmini olarak gösteriyor. Bilmiyoruz demekten korkmayın—gösterelim.
/// </summary>
public static class DiagnosisEngine
{
    public const double MinBackgroundMbps = 5.0;
    public const double GatewayHighMs = 20.0;
    public const double GatewayShareOfInternet = 0.5;

    public static (DiagnosisCode code, string? reason) Decide(
        SpeedTestResult result,
        MonitorSettings settings,
        WifiStatus? wifiAtTest,
        double? gatewayLatencyMs,
        double? idleInternetLatencyMs,
        double backgroundDownMbpsBeforeTest)
    {
        // Only these error kinds count as a failed test. Other failures and fast successes return
        // None.
        var testFailed = !result.IsSuccess &&
                         result.ErrorKind is SpeedTestErrorKind.Timeout
                                             or SpeedTestErrorKind.CliFailed
                                             or SpeedTestErrorKind.Offline;
        var lowSpeed = result.IsSuccess &&
                       (result.DownloadMbps < settings.SpeedAlertThresholdMbps
                        || result.UploadMbps < settings.UploadAlertThresholdMbps);
        if (!lowSpeed && !testFailed)
            return (DiagnosisCode.None, null);

        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var threshold = settings.SpeedAlertThresholdMbps;

        // 1. Arka plan güçlü iniyordu mu → ağ değil, cihaz/uygulama.
        var bgFloor = Math.Max(MinBackgroundMbps, 0.2 * threshold);
        // The checks run in order and the first match wins. The floor is the larger of 5 Mbps and
        // 20% of the threshold, e.g. threshold 100 gives 20 Mbps.
        if (backgroundDownMbpsBeforeTest >= bgFloor)
            return (DiagnosisCode.ConcurrentTraffic, $"background={backgroundDownMbpsBeforeTest.ToString("F1", inv)}Mbps");

        // 2. Wi-Fi linki düşük + indirme onun çok altında → yerel radyo/sinyal.
        if (wifiAtTest is { } w)
        {
            // The link counts as low when it is under 1.5× the threshold (threshold 50 gives 75
            // Mbps) and download is under 60% of the link rate. An unknown or zero link rate
            // never counts as low.
            var linkLow = w.RxLinkMbps is double rx && rx > 0
                          && result.DownloadMbps < 0.6 * rx && rx < threshold * 1.5;
            var signalLow = w.SignalQualityPercent < 40;
            if (linkLow || signalLow)
            {
                var linkText = w.RxLinkMbps is double r ? $"{r.ToString("F0", inv)}Mbps" : "?";
                return (DiagnosisCode.WifiLink, $"link={linkText} signal={w.SignalQualityPercent}%");
            }
        }

        // 3. Gateway ping'i (boşta, degrade olmamış) yüksek / internetinkine yakın → işaret paketleri yolda bekliyor → yönlendirici ya da darboğaz.
        if (gatewayLatencyMs is { } gw)
        {
            // The gateway counts as sharing the delay when its ping is at least half the idle
            // internet ping, e.g. gateway 15 ms with internet 30 ms.
            var gwShared = idleInternetLatencyMs is { } i
                           && i > 0
                           && gw >= GatewayShareOfInternet * i;
            var internetText = idleInternetLatencyMs is { } il ? $"{il:F0}ms" : "?";
            if (gw > GatewayHighMs || gwShared)
                return (DiagnosisCode.LocalNetwork, $"gateway={gw.ToString("F0", inv)}ms internet={internetText}");

            // A quick gateway points past the router, toward the provider's path.
            return (DiagnosisCode.Isp, $"gateway={gw.ToString("F0", inv)}ms internet={internetText}");
        }

        // Without a gateway reading there is nothing left to tell causes apart.
        return (DiagnosisCode.Unknown, null);
    }
}
