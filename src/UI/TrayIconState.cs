/*
 * Tray icon states, including four testing values; Idle is zero, the default.
 */
namespace NetworkSpeedMonitor.UI;
public enum TrayIconState
{
    Idle = 0,
    Testing = 1,
    TestingAlt = 2,
    Testing3 = 3,
    Testing4 = 4,
    Slow = 5,
    Error = 6,
    Paused = 7,
    AwaitingConsent = 8,
}
