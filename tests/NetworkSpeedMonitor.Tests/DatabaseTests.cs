/*
 * Tests DatabaseService in two setups: as the host builds it on the shared data folder, and as a
 * private copy in a fresh temporary folder. The data folder collection keeps these tests from
 * running in parallel with the other classes that open the same database through
 * Program.BuildHost.
 */
using Microsoft.Extensions.DependencyInjection;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;

namespace NetworkSpeedMonitor.Tests;

[Collection("data folder")]
public class DatabaseTests
{
    /// <summary>
    /// Each call makes a new folder name from a GUID in N format, so no two databases share a file.
    /// The path goes to the constructor, and InitializeAsync runs before the database is handed
    /// back.
    /// </summary>
    internal static async Task<DatabaseService> NewDatabaseAsync()
    {
        var path = Path.Combine(Path.GetTempPath(), "nsm-db-" + Guid.NewGuid().ToString("N"), "speedtest.db");
        var db = new DatabaseService(Microsoft.Extensions.Logging.Abstractions.NullLogger<DatabaseService>.Instance,
            Microsoft.Extensions.Options.Options.Create(new MonitorSettings()), path);
        await db.InitializeAsync();
        return db;
    }

    [Fact]
    public async Task StartDatabase_IsCreatedAtSchemaVersion_AndKeepsAResult()
    {
        using var host = Program.BuildHost();
        var db = host.Services.GetRequiredService<DatabaseService>();
        await db.InitializeAsync();
        Assert.Equal(Path.Combine(UserSettingsStore.FolderPath, "speedtest.db"), db.DbPath);
        Assert.Equal(9, DatabaseService.SchemaVersion);

        await db.SaveResultAsync(new SpeedTestResult
        {
            Timestamp = DateTime.UtcNow, DownloadMbps = 93.5, UploadMbps = 11.25, PingMs = 14, JitterMs = 2.5,
            IsSuccess = true, Backend = "Ookla", ServerName = "loopback", Diagnosis = DiagnosisCode.Isp,
        });
        var r = (await db.GetAllAsync(1)).Single();   // the newest row: other tests share this database
        Assert.Equal((93.5, 11.25, 14d, 2.5, "Ookla", DiagnosisCode.Isp),
            (r.DownloadMbps, r.UploadMbps, r.PingMs, r.JitterMs!.Value, r.Backend, r.Diagnosis));
    }

    [Fact]
    public async Task GetUsage_WithoutNetwork_ReturnsEveryNetworkInTheRange()
    {
        var db = await NewDatabaseAsync();
        var day = new DateOnly(2026, 3, 10);
        await db.AddUsageAsync(new[]
        {
            new UsageDelta(day, "Home", 100, 10), new UsageDelta(day, "Office", 200, 20),
            new UsageDelta(day.AddDays(-40), "Home", 999, 99),
        });
        // Seven days back from March 10 excludes the row 40 days earlier, so only the Home and
        // Office rows of that day remain. Ordering the byte counts makes the check independent of
        // row order.
        var rows = await db.GetUsageAsync(day.AddDays(-7), day);
        Assert.Equal(new[] { 100L, 200L }, rows.Select(r => r.BytesIn).OrderBy(b => b));
        // The lower-case name still finds the one Home row, so the network filter ignores case.
        Assert.Single(await db.GetUsageAsync(day.AddDays(-7), day, "home"));
    }
}
