/*
 * Feeds DiagnosisEngine.Decide one slow result with different Wi-Fi and measurement inputs and
 * checks which cause it picks. It then passes the code and detail of the ISP case on to the
 * sentence text.
 */
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;
using NetworkSpeedMonitor.UI;

namespace NetworkSpeedMonitor.Tests;

public class DiagnosisTests
{
    /// <summary>
    /// Thresholds of 50 down and 5 up make Slow, at 10 Mbps each way, slow on download, while the
    /// result at 90 and 9 clears both and gives None.
    /// </summary>
    private static readonly MonitorSettings Settings = new() { SpeedAlertThresholdMbps = 50, UploadAlertThresholdMbps = 5 };
    private static readonly SpeedTestResult Slow = new() { IsSuccess = true, DownloadMbps = 10, UploadMbps = 10 };

    [Fact]
    public void EachCause_GivesTheCodeThatSHasATextFor()
    {
        var wifi = new WifiStatus("Home", 90, -50, 20, 20, 6, "2.4 GHz", "n", "wlan0");
        Assert.Equal(DiagnosisCode.ConcurrentTraffic, DiagnosisEngine.Decide(Slow, Settings, null, null, null, 30).code);
        Assert.Equal(DiagnosisCode.WifiLink, DiagnosisEngine.Decide(Slow, Settings, wifi, null, null, 0).code);
        var fastLink = wifi with { RxLinkMbps = 500 };   // a fast link is no cause, however far download falls below it
        // The pair 2 and 30 gives Isp, while 40 and 50 give LocalNetwork. With every optional
        // input null or zero no cause is found, and Unknown comes back.
        Assert.Equal(DiagnosisCode.Isp, DiagnosisEngine.Decide(Slow, Settings, fastLink, 2, 30, 0).code);
        Assert.Equal(DiagnosisCode.LocalNetwork, DiagnosisEngine.Decide(Slow, Settings, null, 40, 50, 0).code);
        var (code, detail) = DiagnosisEngine.Decide(Slow, Settings, null, 2, 30, 0);
        Assert.Equal(DiagnosisCode.Isp, code);
        Assert.Equal(DiagnosisCode.Unknown, DiagnosisEngine.Decide(Slow, Settings, null, null, null, 0).code);
        Assert.Equal(DiagnosisCode.None, DiagnosisEngine.Decide(new SpeedTestResult { IsSuccess = true, DownloadMbps = 90, UploadMbps = 9 },
            Settings, null, null, null, 0).code);
        S.SetLanguage("en");
        Assert.Equal("Local network is healthy; likely an ISP issue", S.DiagSentence(code, detail!));
    }
}
