/*
 * Runs speed tests through SpeedTestSchedulerService in a host from OoklaRunTests.Host, with the
 * database initialised first. Manual runs check the saved row, the TestFinished event and the
 * alerts written to AlertLog. Alerts are written in the background, so they are polled for. The
 * scheduling test starts the scheduler with the interval at zero. It shows that live traffic over
 * speedsrv0 holds the first test back, and that a quiet threshold above that traffic lets the test
 * run.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;

namespace NetworkSpeedMonitor.Tests;

/// <summary>
/// Speed tests through the scheduler as the start joins it: the speedtest stand-in pinned and consent given
/// (<see cref="OoklaRunTests.Host"/>), results saved, alerts recorded in AlertLog.
/// </summary>
[Collection("data folder")]
public class SpeedTestJobTests
{
    /// <summary>Default settings but for the consent, the pin and <paramref name="change"/>.</summary>
    private static async Task<(IHost, SpeedTestSchedulerService, DatabaseService)> StartAsync(Action<MonitorSettings>? change = null)
    {
        // Deleting the user settings file keeps values from earlier tests in the shared folder out
        // of this host.
        File.Delete(UserSettingsStore.FilePath);
        var host = OoklaRunTests.Host(change);
        var db = host.Services.GetRequiredService<DatabaseService>();
        await db.InitializeAsync();
        return (host, host.Services.GetRequiredService<SpeedTestSchedulerService>(), db);
    }

    /// <summary>
    /// Polls up to 50 times at 100 ms, about five seconds; the delay sits in the loop's step, so it
    /// runs only after a failed check.
    /// </summary>
    private static async Task AlertAsync(DatabaseService db, AlertKind kind, DateTime sinceUtc)
    {
        for (int i = 0; i < 50; i++, await Task.Delay(100))   // recorded in the background
            if ((await db.GetAlertsSinceUtcAsync(sinceUtc)).FirstOrDefault(a => a.Kind == kind) is not null) return;
        // Throwing XunitException fails the test with a message naming the missing kind.
        throw new Xunit.Sdk.XunitException("no " + kind + " alert");
    }

    [Fact]
    public async Task ManualRun_SavesTheResult_AndRaisesTestFinished()
    {
        var (host, scheduler, db) = await StartAsync();
        using var _ = host;
        // The scheduler resolved directly is the same instance the host would start.
        Assert.Contains(scheduler, host.Services.GetServices<IHostedService>());
        SpeedTestResult? finished = null;
        int rowsWhenFinished = 0;   // the open history window refreshes on TestFinished
        // The row count is read inside the handler, so a count of 1 shows the row is saved before
        // TestFinished is raised.
        scheduler.TestFinished += r => { finished = r; rowsWhenFinished = db.GetAllAsync(1).GetAwaiter().GetResult().Count; };

        await scheduler.RunManualAsync();

        var row = (await db.GetAllAsync(1)).Single();
        Assert.True(row.IsSuccess, row.ErrorMessage);
        Assert.Equal((true, "Ookla", "loopback", "A+", DiagnosisCode.None), (row.IsManual, row.Backend, row.ServerName, row.BufferbloatGrade, row.Diagnosis));
        Assert.True(row.DownloadMbps > 0 && row.UploadMbps > 0 && row.PingMs > 0 && row.JitterMs >= 0);
        Assert.Equal(row.DownloadMbps, finished?.DownloadMbps);
        Assert.Equal(1, rowsWhenFinished);
    }

    [Fact]
    public async Task WithoutThePin_AFailedRowIsSaved_AndTheUntrustedAlertRecorded()
    {
        var since = DateTime.UtcNow;
        // With no pinned hash the CLI is refused, yet a failed row is still saved.
        var (host, scheduler, db) = await StartAsync(m => m.TrustedCliSha256 = null);
        using var _ = host;

        await scheduler.RunManualAsync();

        var row = (await db.GetAllAsync(1)).Single();
        Assert.Equal((false, SpeedTestErrorKind.CliUntrusted), (row.IsSuccess, row.ErrorKind));
        await AlertAsync(db, AlertKind.CliUntrusted, since);
    }

    [Fact]
    public async Task AverageBelowTheThreshold_AlertsLowSpeed()
    {
        var since = DateTime.UtcNow;
        // No measured average can reach a 10,000,000 Mbps threshold, so every run alerts.
        var (host, scheduler, db) = await StartAsync(m => m.SpeedAlertThresholdMbps = 1e7); // the stand-in measures Gbit/s
        using var _ = host;

        await scheduler.RunManualAsync();

        await AlertAsync(db, AlertKind.LowSpeed, since);
        // The diagnosis on such a row is Unknown rather than None.
        Assert.Equal(DiagnosisCode.Unknown, (await db.GetAllAsync(1)).Single().Diagnosis);
    }

    /// <summary>
    /// The scheduler's first check, due at once (interval 0): traffic over speedsrv0 (to the LibreSpeed stand-in)
    /// with no quiet allowance keeps it waiting for the network; with any traffic counted as quiet it runs the test.
    /// </summary>
    [Fact]
    public async Task Scheduler_WaitsOnABusyNetwork_AndRunsOnAQuietOne()
    {
        // An interval of zero makes the first check due at once; the high daily cap keeps the
        // limit from blocking it.
        static void Due(MonitorSettings m) { m.TestIntervalHours = 0; m.MaxTestsPerDay = 1000; }
        // A quiet threshold of 0 Mbps means any measured traffic counts as busy.
        var (host, scheduler, db) = await StartAsync(m => { Due(m); m.NetworkQuietThresholdMbps = 0; m.IdleThresholdMinutes = 100000; });
        using (host)
        using (var http = new HttpClient())
        using (var busy = new CancellationTokenSource())
        {
            // Repeated 4 MiB downloads keep the adapter busy until the token is cancelled.
            var traffic = Task.Run(async () =>
            {
                while (!busy.IsCancellationRequested)
                    await http.GetByteArrayAsync("https://librespeed-test.example.net/garbage.php?ckSize=4");
            });
            await scheduler.StartAsync(default);
            // Polls for up to about ten seconds for the waiting state.
            for (int i = 0; i < 100 && scheduler.State != SchedulerState.WaitingForNetwork; i++) await Task.Delay(100);
            busy.Cancel();
            // Cancellation is checked only between downloads, so awaiting the loop lets the
            // current download finish first.
            await traffic;
            await scheduler.StopAsync(default);
            Assert.Equal(SchedulerState.WaitingForNetwork, scheduler.State);
            // A positive measured rate and a set WaitingSince show the wait came from measured
            // traffic.
            Assert.True(scheduler.LastNetworkMbps > 0 && scheduler.WaitingSince is not null);
        }

        (host, scheduler, _) = await StartAsync(m => { Due(m); m.NetworkQuietThresholdMbps = 1e7; });
        using (host)
        {
            var finished = new TaskCompletionSource<SpeedTestResult>();
            scheduler.TestFinished += r => finished.TrySetResult(r);
            await scheduler.StartAsync(default);
            Assert.Same(finished.Task, await Task.WhenAny(finished.Task, Task.Delay(30000)));
            await scheduler.StopAsync(default);
            // The run came from the scheduler, so the row is not marked manual.
            Assert.Equal((true, false), (finished.Task.Result.IsSuccess, finished.Task.Result.IsManual));
        }
    }
}
