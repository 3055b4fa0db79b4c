/*
 * Backup problem codes with fixed numbers; None is zero, the enum's default value.
 */
namespace NetworkSpeedMonitor.Services;
public enum BackupProblem
{
    None = 0,
    NotBackup = 1,
    NewerSchema = 2,
    TooBig = 3,
    UnsafePath = 4,
    Busy = 5,
    DbDamaged = 6,
    DiskFull = 7,
    DbUnexpected = 8,
}
