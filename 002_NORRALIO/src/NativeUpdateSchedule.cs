/*
 * Limits how often update checks start. An automatic attempt needs five minutes since the last
 * start, or thirty seconds after RequestSoon, while a manual attempt skips the wait.
 */
using System;

internal sealed class NativeUpdateSchedule
{
    internal const int PollMinutes = 5;
    internal const int TriggerThrottleSeconds = 30;

    private TimeSpan? lastStarted;
    private bool requested;

    internal void RequestSoon() { requested = true; }

    internal bool TryStart(TimeSpan now, bool ready, bool busy, bool manual)
    {
        // Returns before any state changes, so a pending request survives.
        if (!ready || busy) return false;
        if (now < TimeSpan.Zero) throw new ArgumentOutOfRangeException("now");
        if (!manual && lastStarted.HasValue)
        {
            TimeSpan elapsed = now - lastStarted.Value;
            TimeSpan wait = requested ? TimeSpan.FromSeconds(TriggerThrottleSeconds)
                : TimeSpan.FromMinutes(PollMinutes);
            if (elapsed < wait) return false;
        }
        lastStarted = now;
        requested = false;
        return true;
    }
}
