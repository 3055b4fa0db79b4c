/*
 * Runs speed tests through SpeedTestRunner with the Ookla backend, pointing the settings at a
 * speedtest.exe built under the repository's stubs folder. Host builds the program's own host and
 * saves consent, the backend choice, the CLI path and its SHA-256 pin through UserSettingsStore.
 * Each test then changes one setting to reach a single outcome: a missing file, no pin, withdrawn
 * consent or a failing exit. The data folder collection keeps these saves from overlapping with
 * other tests that use the same settings.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;
using NetworkSpeedMonitor.Services.Backends;
using Xunit.Abstractions;

namespace NetworkSpeedMonitor.Tests;

/// <summary>
/// A speed test through the program's own runner and Ookla backend, with the speedtest stand-in
/// (stubs/speedtest) as the CLI the user points the settings at.
/// </summary>
[Collection("data folder")]
public class OoklaRunTests(ITestOutputHelper output)
{
    /// <summary>
    /// This field is a path string to the Debug net48 build under stubs; inside this class the name
    /// StandIn means the field, not the StandIn class.
    /// </summary>
    private static readonly string StandIn = Path.Combine(RepoRoot(), "stubs", "speedtest", "bin", "Debug", "net48", "speedtest.exe");

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "NetworkSpeedMonitor.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>Consent as the wizard gives it, Ookla chosen, the stand-in pinned by its SHA-256.</summary>
    internal static IHost Host(Action<MonitorSettings>? change = null)
    {
        var host = Program.BuildHost();
        host.Services.GetRequiredService<UserSettingsStore>().Update(m =>
        {
            m.LicenseAccepted = true; m.LicenseAcceptedAtUtc = DateTime.UtcNow;
            m.OoklaLicenseAccepted = true; m.OoklaLicenseAcceptedAtUtc = DateTime.UtcNow;
            m.SpeedTestBackend = "Ookla";
            m.SpeedTestCliPath = StandIn;
            // The pin is the hash of the file on disk at setup time.
            m.TrustedCliSha256 = CliLocator.ComputeSha256(StandIn);
            // change runs last in the same update, so it can undo any of the values set above.
            change?.Invoke(m);
        });
        // This makes sure every test here runs with RequireSignedCli on.
        Assert.True(host.Services.GetRequiredService<IOptionsMonitor<MonitorSettings>>().CurrentValue.RequireSignedCli);
        return host;
    }

    [Fact]
    public async Task PinnedStandIn_GivesTheMeasuredResult()
    {
        using var host = Host();
        var runner = host.Services.GetRequiredService<SpeedTestRunner>();
        var phases = new List<SpeedTestPhase>();
        // Progress is an event on the runner, and the lock guards against reports from more than
        // one thread.
        runner.Progress += (_, p) => { lock (phases) phases.Add(p.Phase); };

        var r = await runner.RunAsync();
        output.WriteLine($"{r} | jitter {r.JitterMs} | loss {r.PacketLossPct} | {r.Isp} | {r.ServerName} – {r.ServerLocation} | loaded {r.DownloadLatencyMs}/{r.UploadLatencyMs} ms | {r.ErrorMessage}");
        Assert.True(r.IsSuccess, r.ErrorMessage);
        Assert.Equal(("Ookla", SpeedTestErrorKind.None, "loopback"), (r.Backend, r.ErrorKind, r.ServerName));
        Assert.True(r.DownloadMbps > 0 && r.UploadMbps > 0 && r.PingMs > 0 && r.JitterMs >= 0 && r.DownloadLatencyMs > 0);
        Assert.Equal(new[] { SpeedTestPhase.Connecting, SpeedTestPhase.Ping, SpeedTestPhase.Download, SpeedTestPhase.Upload, SpeedTestPhase.Done },
            phases.Distinct().ToArray());
    }

    [Fact]
    public async Task MissingCli_IsCliNotFound()
    {
        using var host = Host(m => m.SpeedTestCliPath = Path.Combine(Path.GetTempPath(), "nsm-none", "speedtest.exe"));
        var r = await host.Services.GetRequiredService<SpeedTestRunner>().RunAsync();
        Assert.Equal((false, SpeedTestErrorKind.CliNotFound, "Ookla"), (r.IsSuccess, r.ErrorKind, r.Backend));
    }

    [Fact]
    public async Task WithoutThePin_TheCliIsNotStarted()
    {
        using var host = Host(m => m.TrustedCliSha256 = null);
        var started = DateTime.UtcNow;
        var r = await host.Services.GetRequiredService<SpeedTestRunner>().RunAsync();
        // A download of 0 and the elapsed-time check together show the run stopped before the exe
        // was started.
        Assert.Equal((false, SpeedTestErrorKind.CliUntrusted, 0d), (r.IsSuccess, r.ErrorKind, r.DownloadMbps));
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(2)); // a run of the stand-in takes over 5 s
    }

    [Fact]
    public async Task ConsentWithdrawn_OoklaRefuses()
    {
        using var host = Host(m => m.OoklaLicenseAccepted = false);
        var ookla = host.Services.GetServices<ISpeedTestBackend>().OfType<OoklaBackend>().Single();
        // The backend reports missing consent itself, and the runner passes it on as the result's
        // error kind.
        Assert.Equal(BackendAvailabilityKind.ConsentMissing, (await ookla.CheckAsync(default)).Kind);
        var r = await host.Services.GetRequiredService<SpeedTestRunner>().RunAsync();
        Assert.Equal((false, SpeedTestErrorKind.ConsentMissing), (r.IsSuccess, r.ErrorKind));
    }

    [Fact]
    public async Task FailingCli_IsCliFailed_WithItsExitCode()
    {
        using var host = Host();
        // The variable is process-wide and the exe started by the runner inherits it, so finally
        // clears it to keep the runs in other tests normal.
        Environment.SetEnvironmentVariable("SPEEDTEST_STANDIN_FAIL", "1");
        try
        {
            var r = await host.Services.GetRequiredService<SpeedTestRunner>().RunAsync();
            Assert.Equal((false, SpeedTestErrorKind.CliFailed), (r.IsSuccess, r.ErrorKind));
            // The message must carry the failing run's exit code, 2.
            Assert.Contains("2", r.ErrorMessage);
        }
        finally { Environment.SetEnvironmentVariable("SPEEDTEST_STANDIN_FAIL", null); }
    }
}
