using System.IO;
using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.Services;

/// <summary>Decides whether the app already in use belongs to an existing user with a pinned CLI and, if
/// so, carries their specific consent over on update. Whoever starts from scratch (a managed backend or
/// CLI) still sees the dialog on their first test, which is the intended design.</summary>
public static class OoklaConsentMigration
{
    public static bool ShouldMigrate(MonitorSettings s)
    {
        // Applies only to users who accepted the general license but not the Ookla one.
        if (s.OoklaLicenseAccepted || !s.LicenseAccepted) return false;
        if (s.SpeedTestBackend is not "Auto" and not "Ookla") return false;
        // A CLI pinned safely (hash) or an existing absolute path: that is how it has run so far.
        if (string.IsNullOrEmpty(s.TrustedCliSha256)) return Path.IsPathRooted(s.SpeedTestCliPath ?? "");
        return true;
    }
}
