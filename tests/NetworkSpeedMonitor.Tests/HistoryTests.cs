/*
 * Tests the history window's services as plain functions: CSV text and cell escaping, the
 * weekday-by-hour heatmap, the monthly ISP report's figures and outage clipping, and the PDF
 * written from a database. HistoryFormTests then opens HistoryForm on its own STA thread with a
 * message loop. It drives the form's buttons, answers its confirmation boxes with a timer and
 * checks the database after each action. Ok builds a successful result whose upload is a fifth of
 * its download.
 */
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;
using NetworkSpeedMonitor.UI;

namespace NetworkSpeedMonitor.Tests;

/// <summary>The history window's services: CSV export, the heatmap, the ISP report and its PDF.</summary>
public class HistoryServiceTests
{
    private static SpeedTestResult Ok(DateTime utc, double down, string net = "Home", bool manual = false) => new()
    {
        Timestamp = utc, DownloadMbps = down, UploadMbps = down / 5, PingMs = 10, JitterMs = 2, IsSuccess = true,
        IsManual = manual, NetworkName = net, Isp = "Fiber", ServerName = "Ankara",
    };

    [Fact]
    public void Csv_WritesSemicolonsAndInvariantNumbers_AndCanLeaveNetworkNamesOut()
    {
        var saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("tr-TR");
        // The culture is switched to Turkish, whose decimal separator is a comma, and is restored
        // in finally so later tests on the same thread are not affected.
        try { CsvInTurkish(); } finally { CultureInfo.CurrentCulture = saved; }
    }

    private static void CsvInTurkish()
    {
        var date = new DateTime(2026, 3, 5, 14, 30, 0, DateTimeKind.Utc);
        var rows = new[]
        {
            new CsvRow(date, "Home", "Wi-Fi", "wlan0", 93.456, 20.5, 12, 1.25, 0, "Fiber", "Ankara", "Ankara", "Auto", "OK", "", "A", "", "Ookla"),
            new CsvRow(date, "Home", "Wi-Fi", "wlan0", null, null, null, null, null, "", "", "", "Auto", "Error", "Timeout"),
        };
        // Numbers are written with a dot and rounded to two decimals, so 93.456 becomes 93.46, and
        // a null value leaves its cell empty. The shorter error row still gets all eighteen cells,
        // with its last three empty.
        var lines = CsvExporter.BuildCsv("H", rows).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        Assert.Equal("H", lines[0]);
        Assert.Equal("2026-03-05T14:30:00+00:00;Home;Wi-Fi;wlan0;93.46;20.5;12;1.25;0;Fiber;Ankara;Ankara;Auto;OK;;A;;Ookla", lines[1]);
        Assert.Equal("2026-03-05T14:30:00+00:00;Home;Wi-Fi;wlan0;;;;;;;;;Auto;Error;Timeout;;;", lines[2]);
        // With excludeNetworkNames the network cell becomes a dash and the other cells stay.
        // Splitting on the bare newline is enough here because only the start of the line is
        // checked.
        Assert.StartsWith("2026-03-05T14:30:00+00:00;—;Wi-Fi;", CsvExporter.BuildCsv("H", rows, excludeNetworkNames: true).Split('\n')[1]);
    }

    /// <summary>
    /// Text starting with =, @ or a tab, or with + after leading spaces, gets an apostrophe in
    /// front. Text holding a semicolon, a quote or a line break is wrapped in quotes with its inner
    /// quotes doubled, and both rules apply to -5;x. Blank and non-ASCII text pass unchanged.
    /// </summary>
    [Theory]
    [InlineData("=SUM(A1)", "'=SUM(A1)")]
    [InlineData("  +90", "'  +90")]
    [InlineData("@x", "'@x")]
    [InlineData("\tx", "'\tx")]
    [InlineData("a;b", "\"a;b\"")]
    [InlineData("say \"hi\"", "\"say \"\"hi\"\"\"")]
    [InlineData("-5;x", "\"'-5;x\"")]
    [InlineData("line\nbreak", "\"line\nbreak\"")]
    [InlineData("   ", "   ")]
    [InlineData("Türk Telekom", "Türk Telekom")]
    public void CsvCell_GuardsFormulasAndQuotesSeparators(string raw, string written) => Assert.Equal(written, CsvExporter.Cell(raw));

    [Fact]
    public void Heatmap_AveragesSuccessfulDownloads_ByLocalWeekdayAndHour()
    {
        // 2026-03-02 is a Monday; toLocal adds three hours, so Sunday 23:30 UTC lands on Monday 02:30.
        var monday = new DateTime(2026, 3, 2, 10, 5, 0, DateTimeKind.Utc);
        var results = new[]
        {
            Ok(monday, 80), Ok(monday.AddMinutes(40), 100),
            new SpeedTestResult { Timestamp = monday.AddMinutes(20), IsSuccess = false },
            Ok(new DateTime(2026, 3, 1, 23, 30, 0), 50),
            Ok(new DateTime(2026, 3, 8, 12, 0, 0), 200),
        };
        // The converter adds three hours and weeks start on Monday, so row 0 is Monday and row 6
        // is Sunday. Each cell is indexed by local weekday, then by local hour.
        var data = HeatmapAggregator.Build(results, t => t.AddHours(3), DayOfWeek.Monday);

        Assert.Equal(new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday }, data.Days);
        // 10:05 and 10:45 UTC both fall in Monday 13:00 local, where 80 and 100 average to 90. The
        // failed result at 10:25 is left out, so the count is 2.
        Assert.Equal((90d, 2), (data.Avg[0, 13], data.Count[0, 13]));
        Assert.Equal((50d, 1), (data.Avg[0, 2], data.Count[0, 2]));
        // Sunday March 8 at 12:00 becomes 15:00 local and lands in the last row. Four counted
        // results in all confirm the failure was skipped, and Max is the highest cell, 200.
        Assert.Equal((200d, 1), (data.Avg[6, 15], data.Count[6, 15]));
        Assert.Equal(4, Enumerable.Range(0, 7 * 24).Sum(i => data.Count[i / 24, i % 24]));
        Assert.Equal(200, data.Max);
        Assert.True(HeatmapAggregator.Build([], t => t, DayOfWeek.Sunday).IsEmpty);
    }

    [Fact]
    public void IspReport_CountsTheMonthAndNetwork_AndComparesWithTheContract()
    {
        var utc = TimeZoneInfo.Utc;
        var tests = new List<SpeedTestResult>
        {
            Ok(new DateTime(2026, 3, 1, 0, 0, 0), 100, manual: true), Ok(new DateTime(2026, 3, 10, 0, 0, 0), 60),
            Ok(new DateTime(2026, 3, 20, 0, 0, 0), 40), Ok(new DateTime(2026, 3, 20, 1, 0, 0), 80),
            new() { Timestamp = new DateTime(2026, 3, 5), IsSuccess = false, NetworkName = "Home" },
            Ok(new DateTime(2026, 4, 1, 0, 0, 0), 999),           // next month: the window is half-open
            Ok(new DateTime(2026, 3, 15, 0, 0, 0), 999, "Office"), // other network
        };
        // The report covers March 2026 in UTC against a contract of 100 down and 20 up, limited to
        // the network named home. That filter matches Home, so the Office test drops out, and so
        // does the April 1 test.
        var r = IspReportBuilder.Build(tests, [], 2026, 3, utc, 100, 20, "home");

        // Four successes remain, one of them manual, at 100, 60, 40 and 80 Mbps, plus one failure.
        Assert.Equal((4, 1, 1), (r.SuccessCount, r.ManualCount, r.FailedCount));
        var d = r.Download!;
        Assert.Equal((70d, 40d, 100d), (d.Mean, d.Min, d.Max));
        // Percentile interpolates between sorted values: the rank 0.9 × 3 = 2.7 lies between 80
        // and 100.
        Assert.Equal(IspReportBuilder.Percentile([40, 60, 80, 100], 90), d.P90);
        Assert.Equal(94, d.P90, 6);                 // 80 + 0.7 × 20
        // The mean of 70 against a contract of 100 is 70 percent.
        Assert.Equal(70, d.PctOfContract, 6);
        // Of the four tests, one reaches 100 (25 %), two reach 70 (50 %), two fall below 70 and
        // one falls below 50.
        Assert.Equal((25d, 50d, 50d, 25d), (d.ShareAtLeast100, d.ShareAtLeast70, d.ShareBelow70, d.ShareBelow50));
        // Daily lists only the days that have tests, in day order: the 1st, the 10th and the two
        // tests on the 20th. The failed test on the 5th does not appear.
        Assert.Equal(new[] { (1, 1), (10, 1), (20, 2) }, r.Daily.Select(p => (p.Day.Day, p.Count)));
        // A month with no tests leaves Download null rather than giving a summary of zeros.
        Assert.Null(IspReportBuilder.Build([], [], 2026, 3, utc, 100, 20, null).Download);
    }

    [Fact]
    public void IspReport_ClipsOutagesToTheMonth_AndKeepsOngoingOnlyInsideIt()
    {
        var utc = TimeZoneInfo.Utc;
        var now = new DateTime(2026, 3, 31, 12, 0, 0);
        var outages = new List<OutageEvent>
        {
            new() { StartUtc = new DateTime(2026, 2, 28, 23, 0, 0), EndUtc = new DateTime(2026, 3, 1, 0, 30, 0), Kind = OutageKind.Internet },
            new() { StartUtc = new DateTime(2026, 3, 31, 11, 0, 0), Kind = OutageKind.Gateway },
            new() { StartUtc = new DateTime(2026, 2, 10), EndUtc = new DateTime(2026, 2, 11), Kind = OutageKind.Dns },
        };
        // The last argument fixes the current time at March 31 12:00, which gives the open outage
        // its end.
        var r = IspReportBuilder.Build([], outages, 2026, 3, utc, 100, 20, null, now);

        // The February-to-March outage is cut at March 1 00:00, which leaves 30 of its 90 minutes.
        // The open gateway outage runs to now, 60 minutes, and is marked ongoing, and the outage
        // wholly in February is dropped.
        Assert.Equal(new[] { (new DateTime(2026, 3, 1), 30d, false), (new DateTime(2026, 3, 31, 11, 0, 0), 60d, true) },
            r.OutageRows.Select(o => (o.StartUtc, (o.EndUtc - o.StartUtc).TotalMinutes, o.Ongoing)));
        // The totals add the clipped rows, 30 + 60 = 90, and split them by kind.
        Assert.Equal((2, 90d, 60d, 60d, 30d), (r.Outages.Count, r.Outages.TotalMinutes, r.Outages.LongestMinutes, r.Outages.GatewayMinutes, r.Outages.InternetMinutes));
        // In April's report the same open outage ends at the month end and is no longer ongoing.
        Assert.False(Assert.Single(IspReportBuilder.Build([], outages, 2026, 3, utc, 100, 20, null, now.AddDays(5)).OutageRows, o => o.Kind == OutageKind.Gateway).Ongoing);
    }

    [Fact]
    public async Task IspReportService_WritesAPdfWhoseTestTableRunsOverPages_AndNeedsAContract()
    {
        S.SetLanguage("en");
        var db = await DatabaseTests.NewDatabaseAsync();
        // The 120 tests come one every five hours, starting an hour after the month start, so the
        // last one is 596 hours in, about 24.8 days, and all of them fall in March.
        var (start, _) = IspReportBuilder.MonthBoundsUtc(2026, 3, TimeZoneInfo.Local);
        // Downloads cycle from 60 to 109 Mbps, since i % 50 is added to 60.
        for (var i = 0; i < 120; i++) await db.SaveResultAsync(Ok(start.AddHours(5 * i + 1), 60 + i % 50));
        var path = Path.Combine(Path.GetTempPath(), "nsm-report-" + Guid.NewGuid().ToString("N"), "report.pdf");
        var settings = new MonitorSettings { ContractedDownloadMbps = 100, ContractedUploadMbps = 20 };

        // The service returns the path it wrote. 120 rows must fill at least three pages, which
        // the Import open mode lets the test count.
        Assert.Equal(path, await IspReportService.CreateMonthlyPdfAsync(db, settings, 2026, 3, path));
        using (var pdf = PdfSharpCore.Pdf.IO.PdfReader.Open(path, PdfSharpCore.Pdf.IO.PdfDocumentOpenMode.Import))
            Assert.True(pdf.PageCount >= 3, $"{pdf.PageCount} pages");
        // No .tmp file is left beside the report once it has been written.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!, "*.tmp"));

        // Settings without a contract are refused. March 2025 has no rows in this fresh database,
        // which gives the no-data error.
        var noContract = await Assert.ThrowsAsync<InvalidOperationException>(() => IspReportService.CreateMonthlyPdfAsync(db, new MonitorSettings(), 2026, 3, path));
        Assert.Equal(S.RepNoContract, noContract.Message);
        var noTests = await Assert.ThrowsAsync<InvalidOperationException>(() => IspReportService.CreateMonthlyPdfAsync(db, settings, 2025, 3, path));
        Assert.Equal(S.RepNoData, noTests.Message);
    }
}

/// <summary>The window itself, opened like the tray opens it: Delete Selected and Clear All reach the database, the report the saved settings.</summary>
[Collection("data folder")]
public class HistoryFormTests
{
    [Fact]
    public async Task DeleteSelected_AndClearAll_RemoveTheRowsFromTheDatabase_AndTheReportReadsTheSavedContract()
    {
        // The host uses the shared data folder, so rows left by other tests may also be in the
        // grid, and Clear All removes them as well.
        using var host = Program.BuildHost();
        var db = host.Services.GetRequiredService<DatabaseService>();
        await db.InitializeAsync();
        foreach (var server in new[] { "del-me", "del-me", "keep" })
            await db.SaveResultAsync(new SpeedTestResult { Timestamp = DateTime.UtcNow.AddHours(-1), IsSuccess = true, DownloadMbps = 50, ServerName = server });
        // The form gets the settings as read now; the contract is saved only later, through the
        // store.
        var settings = host.Services.GetRequiredService<IOptionsMonitor<MonitorSettings>>().CurrentValue;
        var store = host.Services.GetRequiredService<UserSettingsStore>();

        // The UI thread reports success or its first exception through this source, so the test
        // thread can await the outcome.
        var done = new TaskCompletionSource<bool>();
        // WinForms needs an STA thread with its own message loop, and Application.Run keeps that
        // loop going until the form is closed in finally.
        var ui = new Thread(() =>
        {
            var form = new HistoryForm(db, Options.Create(settings), store);
            // Answers every confirmation (a MessageBox is a second open form) with Yes.
            var yes = new System.Windows.Forms.Timer { Interval = 100 };
            // Setting DialogResult on a modal box closes it, so each tick dismisses any open
            // confirmation.
            yes.Tick += (_, _) => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) f.DialogResult = DialogResult.Yes; };
            form.Shown += async (_, _) =>
            {
                try
                {
                    var grid = All(form).OfType<DataGridView>().Single(g => g.AccessibleName == S.DashGridAcc);
                    Button Btn(string text) => All(form).OfType<Button>().Single(b => b.Text == text);
                    // The grid may fill after Shown, so this waits up to 100 × 100 ms = 10 s for
                    // the three saved rows.
                    for (var i = 0; i < 100 && grid.Rows.Count < 3; i++) await Task.Delay(100);
                    grid.ClearSelection();
                    // Rows are picked by the Sunucu column: both del-me rows are selected and keep
                    // is not.
                    foreach (DataGridViewRow row in grid.Rows) row.Selected = (string)row.Cells["Sunucu"].Value == "del-me";
                    // The timer starts only now, just before the first button that asks for
                    // confirmation.
                    yes.Start();
                    Btn(S.DashDeleteSel).PerformClick();
                    // Deletion follows the confirmation, so the database is polled for up to 10 s
                    // before the assertions.
                    for (var i = 0; i < 100 && (await db.GetAllAsync()).Any(r => r.ServerName == "del-me"); i++) await Task.Delay(100);
                    Assert.Contains(await db.GetAllAsync(), r => r.ServerName == "keep");
                    Assert.DoesNotContain(await db.GetAllAsync(), r => r.ServerName == "del-me");

                    // Clear All must leave no rows at all.
                    Btn(S.DashDeleteAll).PerformClick();
                    for (var i = 0; i < 100 && (await db.GetAllAsync()).Count > 0; i++) await Task.Delay(100);
                    Assert.Empty(await db.GetAllAsync());

                    // A contract saved after the window opened is read when a report is asked for: the save
                    // dialog comes (answered by the timer), not the offer to open the settings.
                    var settingsOffered = false;
                    form.SettingsRequested += (_, _) => settingsOffered = true;
                    store.Update(s => s.ContractedDownloadMbps = 100);
                    // CreateReportAsync is private, so it is found by reflection and invoked for
                    // March 2026. Its Task is awaited so the assertion sees the finished call.
                    await (Task)typeof(HistoryForm).GetMethod("CreateReportAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [2026, 3]);
                    Assert.False(settingsOffered);
                    done.SetResult(true);
                }
                catch (Exception ex) { done.TrySetException(ex); }
                finally { yes.Stop(); form.Close(); }
            };
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Awaiting the source rethrows any assertion failure from the UI thread, and Join then
        // waits for the message loop to end.
        await done.Task;
        ui.Join();
    }

    /// <summary>
    /// Walks the control tree depth first, each control before its children, so nested grids and
    /// buttons are found.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
}
