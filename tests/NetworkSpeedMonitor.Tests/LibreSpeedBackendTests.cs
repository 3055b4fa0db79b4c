/*
 * Runs the LibreSpeed backend through the guarded client against the default server list URL. It
 * first checks that the backend reports itself available, then runs a full test and checks the
 * server picked from the list, the ISP text, non-zero measurements and the phase order. Progress
 * goes through CloudflareBackendTests.Sync, so reports land in the list synchronously, under a
 * lock.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NetworkSpeedMonitor.Services;
using NetworkSpeedMonitor.Services.Backends;
using Xunit.Abstractions;

namespace NetworkSpeedMonitor.Tests;

/// <summary>LibreSpeed through its own classes and the guarded client: the public list URL and a test server,
/// both served by the stand-in at a public address of its own network namespace.</summary>
public class LibreSpeedBackendTests(ITestOutputHelper output)
{
    [Fact]
    public async Task Run_PicksTheListedServerAndMeasures()
    {
        await StandIn.RequireAsync();
        var phases = new List<SpeedTestPhase>();
        var ls = new LibreSpeedBackend(NullLogger<LibreSpeedBackend>.Instance, HostGuard.CreateGuardedClient(), StandIn.Short, LibreSpeedBackend.DefaultListUrl);
        Assert.True((await ls.CheckAsync(CancellationToken.None)).IsAvailable);
        var r = await ls.RunAsync(CancellationToken.None, true, new CloudflareBackendTests.Sync(p => { lock (phases) phases.Add(p.Phase); }));
        output.WriteLine($"{r.ServerName} | {r.Isp} | ping {r.PingMs:F2} jitter {r.JitterMs:F2} | ↓{r.DownloadMbps:F0} ↑{r.UploadMbps:F0} | loaded {r.DownloadLatencyMs:F1}/{r.UploadLatencyMs:F1} | {r.ErrorMessage}");
        Assert.True(r.IsSuccess, r.ErrorMessage);
        Assert.Equal(("LibreSpeed", "librespeed-test.example.net (stand-in)", "SpeedServer stand-in network"), (r.Backend, r.ServerName, r.Isp));
        Assert.True(r.PingMs > 0 && r.DownloadMbps > 0 && r.UploadMbps > 0 && r.DownloadLatencyMs > 0 && r.UploadLatencyMs > 0);
        // Distinct keeps first appearances, so the five phases must first occur in exactly this
        // order.
        Assert.Equal(new[] { SpeedTestPhase.Connecting, SpeedTestPhase.Ping, SpeedTestPhase.Download, SpeedTestPhase.Upload, SpeedTestPhase.Done }, phases.Distinct().ToArray());
    }
}
