using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.Services;

/// <summary>Event emitted by the detector. A closed hierarchy of records, which the caller
/// walks with a `switch` on the type.</summary>
public abstract record OutageTransition;
public sealed record OutageStarted(OutageKind Kind, DateTime StartUtc) : OutageTransition;
public sealed record OutageEnded(OutageEvent Event) : OutageTransition;

/// <summary>Hysteresis state machine of the outages.</summary>
public sealed class OutageDetector
{
    /// <summary>Quick to open: 2 failed probes.</summary>
    public const int FailThreshold = 2;

    /// <summary>Strict to close: 2 successes in a row once open, so a partial burst does not
    /// close it.</summary>
    public const int OkThreshold = 2;

    private int _failStreak, _okStreak;
    private DateTime _firstFailUtc, _firstOkUtc;
    private OutageKind _pendingKind;
    private bool _active;
    private DateTime _startUtc;
    private OutageKind _kind;

    public bool InOutage => _active;
    public OutageKind? CurrentKind => _active ? _kind : null;

    /// <summary>Feeds one complete probe. <paramref name="hasActiveAdapter"/> false ⇒ resets
    /// the streaks and emits nothing.</summary>
    public OutageTransition? Feed(DateTime nowUtc, ProbeResult probe, bool hasActiveAdapter)
    {
        // Only the streaks reset. An open outage stays open with its kind; Abort closes it.
        if (!hasActiveAdapter)
        {
            _failStreak = _okStreak = 0;
            return null;
        }

        if (_active)
        {
            if (probe.AllOk)
            {
                // The end time is the first success of the run. For example, OK probes at 10:00
                // and 10:01 give EndUtc 10:00.
                if (_okStreak++ == 0) _firstOkUtc = nowUtc;
                if (_okStreak >= OkThreshold) return End(_firstOkUtc);
            }
            else
            {
                _okStreak = 0;
                // While open, a failure restarts the success count and can only raise the kind's
                // severity.
                _kind = Worse(_kind, KindOf(probe));
            }
            return null;
        }

        if (probe.AllOk) { _failStreak = 0; return null; }

        var kind = KindOf(probe);
        if (_failStreak == 0) { _firstFailUtc = nowUtc; _pendingKind = kind; }
        else _pendingKind = Worse(_pendingKind, kind);

        // The start time is the first failure of the run. Failures at 12:00 and 12:01 emit a start
        // of 12:00 at 12:01.
        if (++_failStreak < FailThreshold) return null;

        _active = true;
        _startUtc = _firstFailUtc;
        _kind = _pendingKind;
        _okStreak = _failStreak = 0;
        return new OutageStarted(_kind, _startUtc);
    }

    /// <summary>Closes the ongoing outage at the given <paramref name="endUtc"/> mark.</summary>
    public OutageEnded? Abort(DateTime endUtc)
    {
        _failStreak = _okStreak = 0;
        return _active ? End(endUtc) : null;
    }

    private OutageEnded End(DateTime endUtc)
    {
        // The mark may be earlier than the detected start; that counts as an immediate close.
        var ev = new OutageEvent { StartUtc = _startUtc, EndUtc = endUtc < _startUtc ? _startUtc : endUtc, Kind = _kind };
        _active = false;
        _okStreak = _failStreak = 0;
        return new OutageEnded(ev);
    }

    /// <summary>
    /// Gateway is checked first, so a failed gateway wins over other failures. Dns means both
    /// gateway and internet answered.
    /// </summary>
    public static OutageKind KindOf(ProbeResult p)
        => !p.GatewayOk ? OutageKind.Gateway
         : !p.InternetOk ? OutageKind.Internet
         : OutageKind.Dns;

    /// <summary>
    /// Internet and any other kind rank 0. A later Internet failure never replaces a recorded Dns
    /// or Gateway kind.
    /// </summary>
    private static int Rank(OutageKind k) => k switch
    {
        OutageKind.Dns => 1,
        OutageKind.Gateway => 2,
        _ => 0
    };

    /// <summary>
    /// On a tie the current kind is kept.
    /// </summary>
    private static OutageKind Worse(OutageKind a, OutageKind b) => Rank(b) > Rank(a) ? b : a;
}
