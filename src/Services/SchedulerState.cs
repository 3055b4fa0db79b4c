/*
 * Scheduler states numbered zero to seven; Initializing is zero and so the default value.
 */
namespace NetworkSpeedMonitor.Services;
public enum SchedulerState
{
    Initializing = 0,
    WaitingForInterval = 1,
    WaitingForNetwork = 2,
    Running = 3,
    DoneForToday = 4,
    Paused = 5,
    AwaitingConsent = 6,
    TestDueOrWindowed = 7,
}
