/*
 * Tests how BackendRunner.RunGuardedAsync turns what a run body does (hangs, is cancelled, throws
 * on an HTTP status, or cannot connect) into a failed result's error kind and S message. The same
 * mapping is checked against a real LibreSpeed transfer that is cancelled partway through. The
 * last test builds the app's host and checks which backend BackendSelector picks for each choice.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;
using NetworkSpeedMonitor.Services.Backends;
using NetworkSpeedMonitor.UI;

namespace NetworkSpeedMonitor.Tests;

/// <summary>How BackendRunner turns a failure into an error kind and S text; which backend each choice gets.</summary>
[Collection("data folder")]
public class BackendRunnerTests
{
    /// <summary>
    /// Every guarded test runs under the backend name "Cloudflare". The body receives the result
    /// and the guard's token, and timeout is passed only where a test needs it.
    /// </summary>
    private static Task<SpeedTestResult> Run(Func<SpeedTestResult, CancellationToken, Task> body, CancellationToken ct = default, TimeSpan? timeout = null) =>
        BackendRunner.RunGuardedAsync("Cloudflare", true, ct, NullLogger.Instance, body, timeout);

    [Fact]
    public async Task Timeout()
    {
        // Task.Delay(-1, t) never ends by itself, so only the 200 ms timeout can stop it, and that
        // must be reported as Timeout rather than Cancelled.
        var r = await Run((_, t) => Task.Delay(-1, t), timeout: TimeSpan.FromMilliseconds(200));
        Assert.Equal((false, SpeedTestErrorKind.Timeout, S.RunTimeout), (r.IsSuccess, r.ErrorKind, r.ErrorMessage));
    }

    [Fact]
    public async Task Cancellation()
    {
        // Here the caller's own token fires after 200 ms and no timeout is given, so the same
        // hanging body must come back as Cancelled.
        using var cts = new CancellationTokenSource(200);
        var r = await Run((_, t) => Task.Delay(-1, t), cts.Token);
        Assert.Equal((false, SpeedTestErrorKind.Cancelled, S.RunCancelled), (r.IsSuccess, r.ErrorKind, r.ErrorMessage));
    }

    /// <summary>
    /// 503, 500 and 403 expect the server-unavailable text carrying the status; 404 and 302 expect
    /// the generic text. The kind is Unknown in every case.
    /// </summary>
    [Theory]
    [InlineData(503, true), InlineData(500, true), InlineData(403, true), InlineData(404, false), InlineData(302, false)]
    public async Task HttpStatus(int status, bool serverUnavailable)
    {
        var r = await Run((_, _) => { BackendHttp.EnsureOk(new HttpResponseMessage((HttpStatusCode)status)); return Task.CompletedTask; });
        Assert.Equal((SpeedTestErrorKind.Unknown, serverUnavailable ? S.RunServerUnavailable(status) : S.RunUnknown), (r.ErrorKind, r.ErrorMessage));
    }

    [Fact]
    public async Task ARefusedConnection_IsOffline()
    {
        // Nothing listens on port 1; both clients (the shared one and the guarded one) report it the same way.
        var r = await Run(async (_, t) => { using var resp = await BackendHttp.Shared.GetAsync("https://speed.cloudflare.com:1/", t); });
        Assert.Equal((SpeedTestErrorKind.Offline, S.RunOffline), (r.ErrorKind, r.ErrorMessage));
        using var guarded = HostGuard.CreateGuardedClient();
        r = await Run(async (_, t) => { using var resp = await guarded.GetAsync("https://librespeed-test.example.net:1/", t); });
        Assert.Equal((SpeedTestErrorKind.Offline, S.RunOffline), (r.ErrorKind, r.ErrorMessage));
    }

    [Fact]
    public async Task CancelDuringARealTransfer_EndsPromptly()
    {
        await StandIn.RequireAsync();
        // Setting the download and stable phases to 30 s keeps the transfer running far past the 5
        // s bound, so only the cancel can end it in time.
        var ls = new LibreSpeedBackend(NullLogger<LibreSpeedBackend>.Instance, HostGuard.CreateGuardedClient(),
            StandIn.Short with { DownloadSeconds = 30, StableMinSeconds = 30 }, LibreSpeedBackend.DefaultListUrl);
        using var cts = new CancellationTokenSource();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var downloading = 0;
        // Interlocked.Exchange lets only the first download progress with nonzero Mbps restart the
        // clock and schedule the cancel 500 ms later.
        var r = await ls.RunAsync(cts.Token, true, new CloudflareBackendTests.Sync(p =>
        { if (p.Phase == SpeedTestPhase.Download && p.Mbps > 0 && Interlocked.Exchange(ref downloading, 1) == 0) { sw.Restart(); cts.CancelAfter(500); } }));
        Assert.Equal((SpeedTestErrorKind.Cancelled, S.RunCancelled), (r.ErrorKind, r.ErrorMessage));
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(5), sw.Elapsed.ToString());
    }

    [Fact]
    public async Task EveryChoiceHasItsBackend_AutoWithoutOoklaConsentIsCloudflare()
    {
        using var host = Program.BuildHost();
        // Clearing the Ookla consent means Auto cannot choose Ookla, so it must fall back to
        // Cloudflare and report ConsentMissing.
        host.Services.GetRequiredService<UserSettingsStore>().Update(m => { m.OoklaLicenseAccepted = false; m.OoklaLicenseAcceptedAtUtc = null; });
        var backends = host.Services.GetServices<ISpeedTestBackend>().ToList();
        Assert.Equal(new[] { "Ookla", "Cloudflare", "LibreSpeed" }, backends.Select(b => b.Name));
        var (chosen, fellBack, ookla) = await BackendSelector.SelectAsync("Auto", backends, CancellationToken.None);
        Assert.Equal(("Cloudflare", true, BackendAvailabilityKind.ConsentMissing), (chosen.Name, fellBack, ookla!.Kind));
        // Naming a backend explicitly selects that backend directly.
        foreach (var name in new[] { "Cloudflare", "LibreSpeed" })
            Assert.Equal(name, (await BackendSelector.SelectAsync(name, backends, CancellationToken.None)).chosen.Name);
    }
}
