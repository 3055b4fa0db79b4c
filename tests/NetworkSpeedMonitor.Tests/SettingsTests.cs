/*
 * Tests settings features through their services instead of the UI. Backup export and restore must
 * bring back deleted data without taking the file's security fields. A damaged or newer backup
 * must be refused with the right user text and must leave the current files alone. The Save checks
 * in SettingsForm.Problem are compared with SettingsGuard.IsValid. The start-up consent migration
 * is decided from the license, backend and CLI fields.
 */
using System.IO.Compression;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;
using NetworkSpeedMonitor.UI;

namespace NetworkSpeedMonitor.Tests;

/// <summary>The settings window's and the wizard's jobs through their services: backup and restore, delete all
/// data, the checks Save applies, and the consent carried over at the start.</summary>
public class SettingsTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test compares against English texts.
    /// </summary>
    public SettingsTests() => S.SetLanguage("en");

    [Fact]
    public async Task Backup_BringsBackDeletedData_ButNotTheFilesSecurityFields()
    {
        var db = await DatabaseTests.NewDatabaseAsync();
        var folder = Path.GetDirectoryName(db.DbPath)!;
        await db.SaveResultAsync(new SpeedTestResult { Timestamp = DateTime.UtcNow, DownloadMbps = 93.5, IsSuccess = true, Backend = "Ookla" });
        // The settings file is written beside the database so the export includes it, holding one
        // ordinary value and one security value.
        File.WriteAllText(Path.Combine(folder, BackupService.SettingsName), "{\"MonitorSettings\":{\"MaxTestsPerDay\":7,\"TrustedCliSha256\":\"FROMFILE\"}}");
        var zip = Path.Combine(folder, "backup.zip");
        await BackupService.ExportAsync(db, zip);

        await db.DeleteAllDataAsync();
        Assert.Empty(await db.GetAllAsync());

        // The restore receives these current settings; its security field must win over the one in
        // the backup.
        var local = new MonitorSettings { TrustedCliSha256 = "LOCAL" };
        // The confirmation callback declines, so RestoreAsync returns false and the database stays
        // empty.
        Assert.False(await BackupService.RestoreAsync(db, zip, (_, _) => false, local));
        Assert.Empty(await db.GetAllAsync());
        RestoreNotes? notes = null;
        // This time the callback accepts and keeps the notes it is given, for the security check
        // at the end.
        Assert.True(await BackupService.RestoreAsync(db, zip, (_, n) => { notes = n; return true; }, local));

        // The restoring service stays in maintenance until the restart; a fresh one reads the restored file.
        var after = new DatabaseService(NullLogger<DatabaseService>.Instance, Options.Create(new MonitorSettings()), db.DbPath);
        // A new DatabaseService on the same path sees the restored row.
        Assert.Equal(93.5, Assert.Single(await after.GetAllAsync()).DownloadMbps);
        var settings = File.ReadAllText(Path.Combine(folder, BackupService.SettingsName));
        // The restored file is written back indented, so the ordinary value appears with a space
        // after the colon.
        Assert.Contains("\"MaxTestsPerDay\": 7", settings);
        Assert.Contains("LOCAL", settings);
        Assert.DoesNotContain("FROMFILE", settings);
        // SecurityDiffers is set because the backup's pin differs from the local one.
        Assert.True(notes!.SecurityDiffers);
    }

    [Theory]
    [InlineData("damaged zip")]
    [InlineData("newer schema")]
    [InlineData("damaged database")]
    public async Task Restore_RefusesABadFile_WithItsText_AndReplacesNothing(string kind)
    {
        var db = await DatabaseTests.NewDatabaseAsync();
        var folder = Path.GetDirectoryName(db.DbPath)!;
        var zip = Path.Combine(folder, "bad.zip");
        await BackupService.ExportAsync(db, zip);
        string expected;
        if (kind == "damaged zip")
        {
            // Keeping only the first 200 bytes drops the end of the archive, where the zip
            // directory sits, so it no longer opens as a zip.
            File.WriteAllBytes(zip, File.ReadAllBytes(zip).Take(200).ToArray());
            expected = S.BackupErrNotBackup;
        }
        else if (kind == "newer schema")
        {
            // The manifest now claims schema 99, above DatabaseService.SchemaVersion.
            Replace(zip, BackupService.ManifestName, text => text.Replace($"\"SchemaVersion\": {DatabaseService.SchemaVersion}", "\"SchemaVersion\": 99"));
            expected = S.BackupErrNewer(99);
        }
        else
        {
            // The database entry becomes 4096 bytes of text, so it no longer opens as a database.
            Replace(zip, BackupService.DbName, _ => new string('x', 4096));
            expected = S.BackupErrDb;
        }

        // The exception type differs per case, hence ThrowsAny; the callback accepts, so the
        // refusal comes from the checks on the file.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => BackupService.RestoreAsync(db, zip, (_, _) => true));
        Assert.Equal(expected, SettingsForm.ProblemText(ex));
        // The test takes the absence of any .bak file as proof that nothing was set aside for
        // replacement.
        Assert.Empty(Directory.GetFiles(folder, "*.bak"));
    }

    private static void Replace(string zip, string entry, Func<string, string> change)
    {
        // Update mode lets an entry be read, deleted and recreated under the same name in place.
        using var z = ZipFile.Open(zip, ZipArchiveMode.Update);
        var e = z.GetEntry(entry)!;
        string text;
        // The old text is read in full before the entry is deleted, since it cannot be read
        // afterwards.
        using (var r = new StreamReader(e.Open())) text = r.ReadToEnd();
        e.Delete();
        // Declared after the archive, the writer is disposed first, so its text is flushed before
        // the archive writes itself out.
        using var w = new StreamWriter(z.CreateEntry(entry).Open());
        w.Write(change(text));
    }

    [Theory]
    [InlineData("nothing", null)]
    [InlineData("window start = end", "same")]
    [InlineData("hotkey without modifier", "modifier")]
    [InlineData("quota alert 40%", "range")]
    [InlineData("check every 10 s", "range")]
    [InlineData("window start 7:00", "range")]
    [InlineData("negative threshold", "range")]
    [InlineData("no theme", "range")]
    public void Save_RefusesAValueItsTextsRuleOut(string change, string? problem)
    {
        // Defaults pass both checks; each case changes a single field.
        var s = new MonitorSettings();
        Action<MonitorSettings> apply = change switch
        {
            "window start = end" => m => m.TestWindowStart = m.TestWindowEnd,
            "hotkey without modifier" => m => m.GlobalHotkey = "Shift+T",
            "quota alert 40%" => m => m.DataQuotaAlertPercent = 40,
            "check every 10 s" => m => m.ConnectivityCheckSeconds = 10,
            "window start 7:00" => m => m.TestWindowStart = "7:00",
            "negative threshold" => m => m.SpeedAlertThresholdMbps = -1,
            "no theme" => m => m.Theme = null!,
            _ => _ => { },
        };
        // Worked case: a 40% quota alert makes Problem return S.SetInvalid and IsValid return
        // false.
        apply(s);
        Assert.Equal(problem switch { "same" => S.SetWindowSame, "modifier" => S.SetHotkeyNeedMod, "range" => S.SetInvalid, _ => null },
            SettingsForm.Problem(s));
        // IsValid refuses only the range problems; equal window times and a hotkey without a
        // modifier still pass it and are caught by Problem alone.
        Assert.Equal(problem is null or "same" or "modifier", SettingsGuard.IsValid(s));
    }

    [Theory]
    [InlineData(true, false, "Auto", "AB12", "speedtest", true)]
    [InlineData(true, false, "Ookla", null, "/opt/ookla/speedtest.exe", true)]
    [InlineData(true, false, "Auto", null, "speedtest", false)]
    [InlineData(true, false, "Cloudflare", "AB12", "speedtest", false)]
    [InlineData(false, false, "Auto", "AB12", "speedtest", false)]
    [InlineData(true, true, "Auto", "AB12", "speedtest", false)]
    public void OoklaConsent_IsCarriedOver_OnlyForAnAcceptedPinnedCli(bool general, bool ookla, string backend, string? sha, string path, bool expected)
    {
        // Each row varies one input from the first, accepted case; the second shows that an
        // explicit CLI path with no pin also qualifies.
        var s = new MonitorSettings
        {
            LicenseAccepted = general, OoklaLicenseAccepted = ookla, SpeedTestBackend = backend, TrustedCliSha256 = sha, SpeedTestCliPath = path,
        };
        // A bare CLI name with no pin, a Cloudflare backend, an unaccepted general license or an
        // already-set backend license all block the migration.
        Assert.Equal(expected, OoklaConsentMigration.ShouldMigrate(s));
    }
}
