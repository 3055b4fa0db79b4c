using System.IO;
using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.Services;

/// <summary>Decide si la app ya en uso es el usuario histórico con CLI fijado y, si es así,
/// migra su consentimiento específico al actualizar. Quien arranca de cero (backend Managed o
/// CLI gestionado) sigue viendo el diálogo en su primera prueba, que es el diseño correcto.</summary>
public static class OoklaConsentMigration
{
    public static bool ShouldMigrate(MonitorSettings s)
    {
        // Applies only to users who accepted the general license but not the Ookla one.
        if (s.OoklaLicenseAccepted || !s.LicenseAccepted) return false;
        if (s.SpeedTestBackend is not "Auto" and not "Ookla") return false;
        // CLI fijado de forma segura (hash) o una ruta absoluta existente: así corrió hasta ahora.
        if (string.IsNullOrEmpty(s.TrustedCliSha256)) return Path.IsPathRooted(s.SpeedTestCliPath ?? "");
        return true;
    }
}
