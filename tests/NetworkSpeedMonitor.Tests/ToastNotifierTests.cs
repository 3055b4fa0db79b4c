/*
 * Checks that ToastNotifier records alerts in the database. A quota alert and a low-speed alert
 * each get a row with their kind, a plain error gets none, and an overlong body is cut to
 * AlertKinds.MaxBody.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;
using NetworkSpeedMonitor.UI;

namespace NetworkSpeedMonitor.Tests;

public class ToastNotifierTests
{
    [Fact]
    public async Task Alerts_AreRecordedWithTheirKind_ClippedAndOthersAreNot()
    {
        S.SetLanguage("en");
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        var db = await DatabaseTests.NewDatabaseAsync();
        var toast = new ToastNotifier(db, NullLogger<ToastNotifier>.Instance);

        toast.ShowError("plain failure");
        toast.ShowDataQuotaAlert(3.7, 3.5, 80);
        toast.ShowSpeedAlert(20, 50, 40, 10, new string('h', 2000));

        List<AlertLogEntry> rows = [];
        // Rows are written in the background, so this polls every 100 ms for up to 5 s until two
        // appear. It then waits 300 ms more and reads again, so a late third row would still be
        // counted.
        for (int i = 0; i < 50 && rows.Count < 2; i++) { await Task.Delay(100); rows = await db.GetAlertsSinceUtcAsync(null); }
        await Task.Delay(300);
        rows = await db.GetAlertsSinceUtcAsync(null);

        Assert.Equal(2, rows.Count);
        var quota = rows.Single(r => r.Kind == AlertKind.Quota);
        Assert.Equal("80% of the monthly data quota used", quota.Title);
        Assert.Equal("3.7 GB of 3.5 GB used this month.", quota.Body);
        var speed = rows.Single(r => r.Kind == AlertKind.LowSpeed);
        Assert.Equal(S.ToastLowSpeedTitle, speed.Title);
        Assert.StartsWith(S.ToastDownBelow(40) + "\n" + S.ToastLatestAvg(20, 50), speed.Body);
        // The 2,000-character name makes the body longer than the cap, so its length must equal
        // the cap exactly.
        Assert.Equal(AlertKinds.MaxBody, speed.Body.Length);
    }
}
