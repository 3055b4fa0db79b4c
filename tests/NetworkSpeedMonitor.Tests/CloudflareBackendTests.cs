/*
 * Runs the Cloudflare backend end to end against the host the tests reach as speed.cloudflare.com,
 * then checks its header parsers on a live response and on hand-written header values. Both tests
 * await StandIn.RequireAsync before any request. Progress reports go through Sync, which calls its
 * delegate at once on the reporting thread, so every phase is already in the list when RunAsync
 * returns.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NetworkSpeedMonitor.Services;
using NetworkSpeedMonitor.Services.Backends;
using Xunit.Abstractions;

namespace NetworkSpeedMonitor.Tests;

/// <summary>Cloudflare through its own classes against the stand-in of speed.cloudflare.com.</summary>
public class CloudflareBackendTests(ITestOutputHelper output)
{
    [Fact]
    public async Task Run_GivesMetaColoIspAndMeasuredFigures()
    {
        await StandIn.RequireAsync();
        var phases = new List<SpeedTestPhase>();
        var cf = new CloudflareBackend(NullLogger<CloudflareBackend>.Instance, BackendHttp.Shared, StandIn.Short);
        // The lock guards the list in case reports arrive from more than one thread.
        var r = await cf.RunAsync(CancellationToken.None, true, new Sync(p => { lock (phases) phases.Add(p.Phase); }));
        output.WriteLine($"{r.ServerName} | {r.ServerLocation} | {r.Isp} | ping {r.PingMs:F2} jitter {r.JitterMs:F2} | ↓{r.DownloadMbps:F0} ↑{r.UploadMbps:F0} | loaded {r.DownloadLatencyMs:F1}/{r.UploadLatencyMs:F1} | {r.ErrorMessage}");
        Assert.True(r.IsSuccess, r.ErrorMessage);
        Assert.Equal(("Cloudflare", "Cloudflare – LCL", "Loopback, ZZ", "SpeedServer stand-in network"), (r.Backend, r.ServerName, r.ServerLocation, r.Isp));
        Assert.True(r.PingMs > 0 && r.DownloadMbps > 0 && r.UploadMbps > 0 && r.DownloadLatencyMs > 0 && r.UploadLatencyMs > 0);
        // Distinct keeps each phase at its first appearance, so this checks the order in which the
        // five phases first occur, not how often each one is reported.
        Assert.Equal(new[] { SpeedTestPhase.Connecting, SpeedTestPhase.Ping, SpeedTestPhase.Download, SpeedTestPhase.Upload, SpeedTestPhase.Done }, phases.Distinct().ToArray());
    }

    [Fact]
    public async Task ColoFromTheRayHeader_AndServerTiming()
    {
        await StandIn.RequireAsync();
        using var resp = await BackendHttp.Shared.GetAsync("https://speed.cloudflare.com/__down?bytes=0");
        Assert.Equal("LCL", CloudflareMeta.ColoFromRay(resp.Headers.GetValues("CF-RAY").Single()));
        Assert.True(ServerTiming.ProcessingMs(resp.Headers.GetValues("Server-Timing")) > 0);
        // The parser adds the durations of cfSpeedEdge and cfspeedworker across both header
        // values, 0.45 + 0.40 = 0.85. It skips app;dur=3 and ignores the spaces around names and
        // separators, and the comparison uses six decimals.
        Assert.Equal(0.85, ServerTiming.ProcessingMs(new[] { " cfSpeedEdge ; dur=0.45 , app;dur=3", "cfspeedworker;dur=0.40" }), 6);
    }

    internal sealed class Sync(Action<SpeedTestProgress> report) : IProgress<SpeedTestProgress>
    {
        public void Report(SpeedTestProgress value) => report(value);
    }
}
