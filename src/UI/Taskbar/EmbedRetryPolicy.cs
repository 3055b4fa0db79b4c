/*
 * Counts embed failures within a sliding time window so that callers can stop retrying once too
 * many occur inside that window.
 */
namespace NetworkSpeedMonitor.UI.Taskbar;

public sealed class EmbedRetryPolicy
{
    public int MaxRetries { get; }
    public TimeSpan Window { get; }

    private readonly Queue<DateTime> _failures = new();

    public EmbedRetryPolicy(int maxRetries = 3, TimeSpan? window = null)
    {
        MaxRetries = maxRetries;
        Window = window ?? TimeSpan.FromMinutes(2);
    }

    public int RecentFailures => _failures.Count;

    /// <summary>Record a failure; returns true if a retry is still allowed.</summary>
    public bool RegisterFailure(DateTime nowUtc)
    {
        while (_failures.Count > 0 && nowUtc - _failures.Peek() > Window) _failures.Dequeue();
        _failures.Enqueue(nowUtc);
        // The count includes the failure just queued. With MaxRetries 3, the fourth failure inside
        // the window returns false.
        return _failures.Count <= MaxRetries;
    }

    public void Reset() => _failures.Clear();
}
