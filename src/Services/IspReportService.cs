using NetworkSpeedMonitor.Models;
using QuestPDF.Fluent;

namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Runs the monthly PDF: queries a window with ±1 day of margin (UTC→local done right),
/// builds the report and writes the PDF atomically.
/// </summary>
public static class IspReportService
{
    /// <summary>
    /// Throws before any query when no contracted download speed is set, because the report
    /// compares measured speeds against it.
    /// </summary>
    public static async Task<string> CreateMonthlyPdfAsync(
        DatabaseService db, MonitorSettings settings, int year, int month, string outputPath, string? networkName = null)
    {
        if (settings.ContractedDownloadMbps <= 0)
            throw new InvalidOperationException(UI.S.RepNoContract);

        var zone = TimeZoneInfo.Local;
        // ±1 day of margin: the UTC range is worked out FROM the month's local dates.
        var (startUtc, _) = IspReportBuilder.MonthBoundsUtc(year, month, zone);
        // The month's UTC start is moved back a day so tests near the local month edge are fetched
        // whatever the zone offset. Each query returns at most 50,000 rows.
        var tests = await db.GetResultsSinceUtcAsync(startUtc.AddDays(-1), 50_000);
        var outages = await db.GetOutagesSinceUtcAsync(startUtc.AddDays(-1), 50_000);

        var report = IspReportBuilder.Build(
            tests, outages, year, month, zone,
            settings.ContractedDownloadMbps, settings.ContractedUploadMbps,
            networkName);
        if (report.SuccessCount == 0) throw new InvalidOperationException(UI.S.RepNoData);

        var doc = IspReportPdf.Create(report, DateTime.Now, settings.ExcludeNetworkNamesFromExports);

        // Atomic write: temporary file + rename.
        var dir = Path.GetDirectoryName(Path.GetFullPath(outputPath))!;
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The temporary file goes in the target directory so the move is a rename on the same
        // volume. The GUID name keeps concurrent exports apart.
        var tmp = Path.Combine(string.IsNullOrEmpty(dir) ? "." : dir, $".{Guid.NewGuid():N}.tmp");
        try
        {
            await Task.Run(() => doc.GeneratePdf(tmp));
            // After a successful move the temporary file no longer exists, so the finally block
            // only removes leftovers from a failed generation or move.
            if (File.Exists(outputPath)) File.Replace(tmp, outputPath, null); else File.Move(tmp, outputPath);
        }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }

        return outputPath;
    }
}
