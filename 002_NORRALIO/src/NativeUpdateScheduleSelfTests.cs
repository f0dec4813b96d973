/*
 * Walks a single NativeUpdateSchedule through a timed sequence and passes each expected outcome,
 * with its description, to the supplied check callback. The variable now is moved forward only
 * after starts that succeed, so each offset is measured from the latest start. The sequence covers
 * the readiness and busy gates, the five-minute poll, thirty-second throttling of requested
 * checks, manual bypass, and a time earlier than the last start.
 */
using System;

internal static class NativeUpdateScheduleSelfTests
{
    internal static void Run(Action<bool, string> check)
    {
        NativeUpdateSchedule schedule = new NativeUpdateSchedule();
        TimeSpan now = TimeSpan.Zero;
        schedule.RequestSoon();
        check(!schedule.TryStart(now, false, false, false),
            "automatic check waits for local UI readiness");
        // No earlier start exists, so the first ready call passes at time zero and also clears the
        // request made above.
        check(schedule.TryStart(now, true, false, false), "first ready startup checks immediately");
        // 299 seconds is one second short of the five-minute wait.
        check(!schedule.TryStart(now + TimeSpan.FromSeconds(299), true, false, false),
            "ordinary poll waits five minutes");
        check(schedule.TryStart(now + TimeSpan.FromMinutes(5), true, false, false),
            "five-minute poll is due without user action");
        now += TimeSpan.FromMinutes(5);
        for (int i = 0; i < 20; i++) schedule.RequestSoon();
        check(!schedule.TryStart(now + TimeSpan.FromSeconds(29), true, false, false),
            "focus and network bursts are throttled");
        check(schedule.TryStart(now + TimeSpan.FromSeconds(30), true, false, false),
            "pending focus or restored-network check runs after throttle");
        now += TimeSpan.FromSeconds(30);
        // The burst was consumed by the start at 30 seconds, so the wait is back to five minutes
        // and 31 seconds fails.
        check(!schedule.TryStart(now + TimeSpan.FromSeconds(31), true, false, false),
            "event burst becomes one check, not a queue");
        schedule.RequestSoon();
        // Busy returns before any state changes, which leaves the new request pending for the call
        // at 41 seconds.
        check(!schedule.TryStart(now + TimeSpan.FromSeconds(40), true, true, false),
            "trigger cannot overlap an in-flight automatic check");
        check(!schedule.TryStart(now + TimeSpan.FromSeconds(40), true, true, true),
            "manual request cannot overlap an in-flight check");
        check(schedule.TryStart(now + TimeSpan.FromSeconds(41), true, false, false),
            "network request survives an in-flight check and retries when free");
        now += TimeSpan.FromSeconds(41);
        // Manual skips the wait even though only one second has passed since the last start.
        check(schedule.TryStart(now + TimeSpan.FromSeconds(1), true, false, true),
            "explicit manual check bypasses automatic throttle when idle");
        now += TimeSpan.FromSeconds(1);
        check(!schedule.TryStart(now + TimeSpan.FromSeconds(299), true, false, false),
            "manual check resets next automatic poll deadline");
        check(schedule.TryStart(now + TimeSpan.FromMinutes(5), true, false, false),
            "next poll occurs five minutes after last attempt even after failure");
        now += TimeSpan.FromMinutes(5);
        // One second before the last start gives a negative elapsed time, which is below any wait.
        check(!schedule.TryStart(now - TimeSpan.FromSeconds(1), true, false, false),
            "nonmonotonic test input cannot cause a check flood");
        schedule.RequestSoon();
        check(!schedule.TryStart(now + TimeSpan.FromMinutes(1), false, false, false),
            "a reloading UI defers an event-triggered check");
        check(schedule.TryStart(now + TimeSpan.FromMinutes(1), true, false, false),
            "deferred event survives until UI is ready again");
    }
}
