/*
 * Runs the app's long-running services inside a host built by Program.BuildHost, with settings
 * written through UserSettingsStore and the database initialised before any service starts. Each
 * test starts only the services it checks, pushes real traffic or a fixed clock through them, and
 * reads back what they left: throughput samples, daily usage rows, AlertLog entries and the state
 * files in the data folder. The shared "data folder" collection keeps xUnit from running these
 * tests in parallel with others that use the same folder. Earlier runs can still leave data there,
 * so state files are deleted first and usage is measured as a difference.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;
using NetworkSpeedMonitor.UI;

namespace NetworkSpeedMonitor.Tests;

/// <summary>
/// The services that run all the time, joined as the start joins them. Bytes flow over speedsrv0, the veth pair
/// that stubs/SpeedServer/up.sh makes, to the LibreSpeed stand-in at 203.0.113.2 (librespeed-test.example.net).
/// </summary>
[Collection("data folder")]
public class ServiceJobTests
{
    /// <summary>
    /// 2^20 bytes; download sizes are both requested and checked in this unit.
    /// </summary>
    private const int MiB = 1048576;

    /// <summary>Downloads <paramref name="mib"/> MiB over speedsrv0; the client stays open (its socket too).</summary>
    private static async Task<HttpClient> DownloadAsync(int mib)
    {
        // The client is returned undisposed, so the caller's using decides how long its connection
        // lives.
        var http = new HttpClient();
        var body = await http.GetByteArrayAsync($"https://librespeed-test.example.net/garbage.php?ckSize={mib}");
        // A full-length body shows the whole transfer crossed the adapter before any counters are
        // read.
        Assert.Equal(mib * MiB, body.Length);
        return http;
    }

    private static async Task<IHost> StartHostAsync(Action<MonitorSettings> settings)
    {
        // Building the host does not start its hosted services; each test starts only those it
        // needs.
        var host = Program.BuildHost();
        // Settings go in before the database is initialised, so services resolved later read the
        // updated values.
        host.Services.GetRequiredService<UserSettingsStore>().Update(settings);
        await host.Services.GetRequiredService<DatabaseService>().InitializeAsync();
        return host;
    }

    [Fact]
    public async Task BytesSent_ReachLatestAndUsageDaily_AndTheQuotaAlertsOnce()
    {
        // Removing the saved quota state means an alert from an earlier run in this month cannot
        // suppress this one.
        File.Delete(Path.Combine(UserSettingsStore.FolderPath, "quota-state.txt"));
        // A quota of 0.01 GB is about 10 MB, so the 20 MiB download passes both the 90% and the
        // 100% marks in one check.
        using var host = await StartHostAsync(s => { s.MonitoredAdapterId = "speedsrv0"; s.MonthlyDataQuotaGB = 0.01; });
        var monitor = host.Services.GetRequiredService<ThroughputMonitor>();
        var usage = host.Services.GetRequiredService<DataUsageService>();
        var db = host.Services.GetRequiredService<DatabaseService>();
        var today = DateOnly.FromDateTime(DateTime.Now);
        // Today's rows may already hold bytes from earlier tests, so only the growth after this
        // baseline is checked.
        long before = (await db.GetUsageAsync(today, today)).Sum(r => r.BytesIn);
        await monitor.StartAsync(default);
        await usage.StartAsync(default);
        await Task.Delay(2500);   // a first counter reading on speedsrv0

        // The extra delay, with the client still open, lets the monitor take a reading after the
        // transfer ends.
        using (await DownloadAsync(20)) await Task.Delay(2500);
        var samples = monitor.Recent(TimeSpan.FromMinutes(1));
        Assert.All(samples, s => Assert.Equal("speedsrv0", s.AdapterName));
        // Summing the per-second rates over the last minute approximates the bytes moved; the
        // upper bound leaves 4 MiB of slack above the 20 MiB body.
        Assert.InRange(samples.Sum(s => s.DownBytesPerSec), 20.0 * MiB, 24.0 * MiB);
        Assert.Equal("speedsrv0", monitor.Latest?.AdapterName);
        // The adapter must also appear in the catalogue as up, not only in the samples.
        Assert.Contains(AdapterCatalog.List(), a => a is { Id: "speedsrv0", IsUp: true });

        await usage.StopAsync(default);   // the last flush: UsageDaily rows, then the quota
        await usage.StopAsync(default);   // a second check in the same month alerts no more
        await monitor.StopAsync(default);
        Assert.InRange((await db.GetUsageAsync(today, today)).Sum(r => r.BytesIn) - before, 20L * MiB, 24L * MiB);
        // The test waits a second before reading AlertLog so that the alert write has time to
        // land.
        await Task.Delay(1000);
        // GetAlertsSinceUtcAsync(null) returns every alert, so a single Quota entry shows the
        // second check added none.
        var alert = Assert.Single(await db.GetAlertsSinceUtcAsync(null), a => a.Kind == AlertKind.Quota);
        Assert.Equal(S.ToastQuotaTitle(100), alert.Title);
        // The state file records the month and both thresholds passed, which is what stops a
        // repeat alert.
        Assert.Equal(today.ToString("yyyy-MM") + ":90,100", File.ReadAllText(Path.Combine(UserSettingsStore.FolderPath, "quota-state.txt")));
    }

    [Fact]
    public async Task ConnectivityCheck_PingsTheSettingsAddresses_AndPublishesTheLatency()
    {
        // A single probe target and a 15-second interval; the first result is expected well inside
        // the 25-second wait.
        using var host = await StartHostAsync(s => { s.InternetProbeAddresses = "127.0.0.2"; s.ConnectivityCheckSeconds = 15; });
        var service = host.Services.GetRequiredService<ConnectivityMonitorService>();
        var latency = host.Services.GetRequiredService<ILatencySource>();
        // The latency interface and the service resolve to the same instance, so the event below
        // comes from the service being started.
        Assert.Same(service, latency);
        var updated = new TaskCompletionSource<bool>();
        // TrySetResult tolerates the event firing more than once.
        latency.LatencyUpdated += (_, _) => updated.TrySetResult(true);

        await service.StartAsync(default);
        // WhenAny returns whichever task finished first; getting the TaskCompletionSource's task
        // means the event came before the timeout.
        Assert.Same(updated.Task, await Task.WhenAny(updated.Task, Task.Delay(25000)));
        await service.StopAsync(default);
        Assert.InRange(latency.LatestInternetLatencyMs!.Value, 0, 100);
        Assert.Null(latency.LatestGatewayLatencyMs);   // no default route in the test's namespace
    }

    /// <summary>
    /// A fixed clock at 09:30 UTC on a Monday, with UTC as the local zone, makes the due check and
    /// week arithmetic deterministic.
    /// </summary>
    private sealed class MondayMorning : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => new(2030, 1, 7, 9, 30, 0, TimeSpan.Zero);
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }

    /// <summary>
    /// Collects ToastNotifier's formatted log messages; the lock guards the list in case logging
    /// happens on another thread.
    /// </summary>
    private sealed class Lines : ILogger<ToastNotifier>
    {
        public readonly List<string> All = [];
        public IDisposable BeginScope<T>(T state) => null!;
        public bool IsEnabled(LogLevel level) => true;
        public void Log<T>(LogLevel level, EventId id, T state, Exception? ex, Func<T, Exception?, string> format)
        { lock (All) All.Add(format(state, ex)); }
    }

    [Fact]
    public async Task WeeklySummary_ShowsOnceWhenDue_AndKeepsTheWeek()
    {
        S.SetLanguage("en");
        File.Delete(Path.Combine(UserSettingsStore.FolderPath, "weekly-summary-state.txt"));
        using var host = await StartHostAsync(s => s.WeeklySummaryEnabled = true);
        var db = host.Services.GetRequiredService<DatabaseService>();
        // Seeds one day of the previous week with 2,500,000,000 bytes in and 500,000,000 out,
        // which the summary shows as 2.5 and 0.5.
        await db.AddUsageAsync([new UsageDelta(new DateOnly(2030, 1, 2), "Home", 2_500_000_000, 500_000_000)]);
        var log = new Lines();
        // The service is built by hand so it gets the fixed clock and the capturing logger instead
        // of the host's.
        var service = new WeeklySummaryService(db, new ToastNotifier(db, log),
            host.Services.GetRequiredService<IOptionsMonitor<MonitorSettings>>(), new MondayMorning(), NullLogger<WeeklySummaryService>.Instance);

        await service.CheckAsync();
        // The second check finds this week already recorded, so exactly one toast line must be
        // logged.
        await service.CheckAsync();
        var toast = Assert.Single(log.All);
        Assert.Contains(S.ToastWeeklyTitle(new DateOnly(2029, 12, 31), new DateOnly(2030, 1, 6)), toast);
        Assert.Contains(S.ToastWeeklyData(2.5, 0.5), toast);
        // The state file holds the ISO week key of the fixed Monday.
        Assert.Equal("2030-W02", File.ReadAllText(Path.Combine(UserSettingsStore.FolderPath, "weekly-summary-state.txt")));
    }

    [Fact]
    public async Task WifiAndAppUsage_AnswerThroughTheStandIn()
    {
        // No settings or database setup is needed here; only the Wi-Fi and per-app usage answers
        // are checked.
        using var host = Program.BuildHost();
        Assert.Null(host.Services.GetRequiredService<IWifiInfoProvider>().GetCurrent());   // no wireless interface here

        // The client stays open until the end of the method, so the per-app query runs while the
        // connection still exists.
        using var http = await DownloadAsync(5);
        var rows = await new AppUsageService().GetAsync(AppUsageRange.Today);
        // Some row, expected to be this test process, must show at least the 5 MiB just
        // downloaded.
        Assert.Contains(rows, r => r.BytesIn >= 5 * MiB);
    }
}
