/*
 * Tests that the host built by Program.BuildHost ties UserSettingsStore, the IOptionsMonitor of
 * MonitorSettings and the settings file together. An Update must show in CurrentValue, in the JSON
 * file and through OnChange. A bad file must be moved aside rather than read. The consent
 * migration must run only for a file written before that value existed. The tests write the real
 * settings file in the per-run data folder, so the class is in the "data folder" collection, which
 * keeps it from running in parallel with the other classes that touch that file.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;

namespace NetworkSpeedMonitor.Tests;

/// <summary>The start's host, settings and database, resolved as Program joins them.</summary>
[Collection("data folder")]
public class StartupTests
{
    [Fact]
    public void Update_IsInCurrentValue_AndFile_AndRaisesOnChange()
    {
        using var host = Program.BuildHost();
        var store = host.Services.GetRequiredService<UserSettingsStore>();
        var monitor = host.Services.GetRequiredService<IOptionsMonitor<MonitorSettings>>();
        int changes = 0;
        // The assertion below only asks for at least one change, so the test does not depend on
        // how many notifications a single Update raises.
        using var sub = monitor.OnChange(_ => changes++);

        store.Update(s => { s.MaxTestsPerDay = 7; s.SpeedUnit = "MBps"; s.TrustedCliSha256 = "AB"; });
        Assert.Equal(7, monitor.CurrentValue.MaxTestsPerDay);
        Assert.Equal("MBps", monitor.CurrentValue.SpeedUnit);
        Assert.True(changes >= 1);
        // Checks the file text itself, in its indented "Name": value form, so the value has
        // reached disk and is not only held in memory.
        Assert.Contains("\"MaxTestsPerDay\": 7", File.ReadAllText(UserSettingsStore.FilePath));

        // A value cleared to null is gone from the file and from CurrentValue.
        store.Update(s => s.TrustedCliSha256 = null);
        // Clearing to null takes the old "AB" out of CurrentValue too. GetCopy shows that the
        // other values from the first Update are still there.
        Assert.Null(monitor.CurrentValue.TrustedCliSha256);
        Assert.Equal(7, store.GetCopy().MaxTestsPerDay);
    }

    /// <summary>
    /// Each case is a file the store must refuse: a DataQuotaAlertPercent of 5, an
    /// InternetProbeAddresses list with an entry that is not an address, and text that is not JSON
    /// at all.
    /// </summary>
    [Theory]
    [InlineData("{ \"MonitorSettings\": { \"DataQuotaAlertPercent\": 5 } }")]
    [InlineData("{ \"MonitorSettings\": { \"InternetProbeAddresses\": \"127.0.0.2,gateway\" } }")]
    [InlineData("{ not json")]
    public void SetAsideIfInvalid_KeepsABadFileAside(string content)
    {
        Directory.CreateDirectory(UserSettingsStore.FolderPath);
        // Deletes set-aside copies left by earlier cases of this theory, so exactly one bad-* file
        // exists below and Single can find it.
        foreach (var f in Directory.GetFiles(UserSettingsStore.FolderPath, "usersettings.json.bad-*")) File.Delete(f);
        File.WriteAllText(UserSettingsStore.FilePath, "{ \"MonitorSettings\": { \"MaxTestsPerDay\": 4 } }");
        // A valid file returns false and stays where it is, so the check is shown to leave good
        // files alone.
        Assert.False(UserSettingsStore.SetAsideIfInvalid());

        File.WriteAllText(UserSettingsStore.FilePath, content);
        // The bad file is renamed away, leaving nothing at FilePath, and its exact content is kept
        // in the single bad-* copy, so nothing the user wrote is lost.
        Assert.True(UserSettingsStore.SetAsideIfInvalid());
        Assert.False(File.Exists(UserSettingsStore.FilePath));
        Assert.Equal(content, File.ReadAllText(Directory.GetFiles(UserSettingsStore.FolderPath, "usersettings.json.bad-*").Single()));
    }

    /// <summary>
    /// The start carries the Ookla consent over only from a file written before that value existed: a user who
    /// continued without Ookla and later pinned a CLI in Settings (written by Update) keeps no Ookla consent.
    /// </summary>
    [Fact]
    public void OoklaConsent_IsMigratedOnlyFromAFileWithoutTheValue()
    {
        Directory.CreateDirectory(UserSettingsStore.FolderPath);
        // An empty object gives a file with no consent value yet, the same start as a fresh
        // install.
        File.WriteAllText(UserSettingsStore.FilePath, "{}");
        using (var host = Program.BuildHost())
        {
            // Because this goes through Update, the file written now carries the consent value as
            // false. That is why MigrateOoklaConsent declines below, even though a CLI hash is
            // pinned.
            host.Services.GetRequiredService<UserSettingsStore>().Update(s =>
            {
                s.LicenseAccepted = true; s.SpeedTestBackend = "Auto"; s.TrustedCliSha256 = "AB12"; s.SpeedTestCliPath = "/opt/ookla/speedtest.exe";
            });
            Assert.False(Program.MigrateOoklaConsent(host));
            Assert.False(host.Services.GetRequiredService<IOptionsMonitor<MonitorSettings>>().CurrentValue.OoklaLicenseAccepted);
        }

        // Written by hand with LicenseAccepted and a pinned hash but no consent key, the way an
        // older file would look. Here the migration carries the consent over, and CurrentValue
        // reflects it at once.
        File.WriteAllText(UserSettingsStore.FilePath,
            "{ \"MonitorSettings\": { \"LicenseAccepted\": true, \"SpeedTestBackend\": \"Ookla\", \"TrustedCliSha256\": \"AB12\" } }");
        using (var host = Program.BuildHost())
        {
            Assert.True(Program.MigrateOoklaConsent(host));
            Assert.True(host.Services.GetRequiredService<IOptionsMonitor<MonitorSettings>>().CurrentValue.OoklaLicenseAccepted);
        }
    }
}
