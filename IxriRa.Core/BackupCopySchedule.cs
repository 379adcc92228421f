namespace IxriRa.Core;

/// <summary>
/// The scheduling rules of the background backup copy, kept out of the service so they can be tested.
/// </summary>
public static class BackupCopySchedule
{
    /// <summary>Minimum time between SUCCESSFUL copies.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    /// <summary>How long after a successful start the service waits before the first copy is eligible.</summary>
    public static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(3);

    /// <summary>
    /// The polling resolution of the background service.
    /// </summary>
    public static readonly TimeSpan Tick = TimeSpan.FromMinutes(15);

    /// <summary>How soon a copy is retried after the target turned out to be unreachable (or any outcome other than
    /// success, busy or a genuine error).</summary>
    public static readonly TimeSpan RetryAfterMissing = TimeSpan.FromMinutes(15);

    /// <summary>How soon a copy is retried after a genuine error (disk full, permission denied, read failure), well
    /// clear of "try again immediately and fail immediately".</summary>
    public static readonly TimeSpan RetryAfterError = TimeSpan.FromHours(2);

    /// <summary>A copy older than this is reported as needing attention: a week is comfortably longer than any weekend
    /// or short holiday, so anything past it means the backup has actually stopped happening.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromDays(7);

    public static bool IsDue(
        DateTime nowUtc,
        DateTime? lastSuccessUtc,
        DateTime? lastAttemptUtc,
        BackupCopyOutcome? lastOutcome)
    {
        // A stored time more than an hour in the FUTURE (the clock moved backwards) is ignored: `now - time` would be
        // negative, compare as "less than the interval" and disable backups until the clock caught up. Ignoring it
        // lets the work run, and the next real success re-anchors the record to the present.
        const double futureSkewHours = 1.0;
        // An hour of future skew is tolerated. Such a time gives a negative age and counts as a
        // recent success.
        if (lastSuccessUtc is { } success && success <= nowUtc + TimeSpan.FromHours(futureSkewHours))
            if (nowUtc - success < Interval) return false;

        // A failed attempt only adds a wait when an outcome is recorded and it is not Ok. With no
        // outcome, only the success check applies.
        if (lastAttemptUtc is { } attempt && attempt <= nowUtc + TimeSpan.FromHours(futureSkewHours)
            && lastOutcome is { } outcome && outcome != BackupCopyOutcome.Ok)
        {
            var wait = outcome switch
            {
                BackupCopyOutcome.Busy => TimeSpan.Zero, // runs again on the next tick, nothing was wrong
                BackupCopyOutcome.Failed => RetryAfterError,
                _ => RetryAfterMissing,
            };
            // With Busy's zero wait this only holds back an attempt stamped slightly in the
            // future.
            if (nowUtc - attempt < wait) return false;
        }

        // Nothing recorded, or every stored time too far ahead, means due now.
        return true;
    }

    /// <summary>
    /// How many whole days have passed since the LAST COMPLETED copy, once that is longer than
    /// <see cref="StaleAfter"/>. It measures from the last success, not from the last attempt, so a target that is
    /// offline every day keeps the warning up even though the service keeps trying. Null while the window should
    /// show nothing at all.
    /// </summary>
    public static int? StaleDays(bool enabled, DateTime? lastSuccessUtc, DateTime? enabledAtUtc, DateTime nowUtc)
    {
        if (!enabled) return null;
        // Before the first success, age is measured from when copying was enabled.
        var anchor = lastSuccessUtc ?? enabledAtUtc;
        // Neither a success nor an enable time means there is no age to report.
        if (anchor is null) return null;
        var age = nowUtc - anchor.Value;
        // Exactly 7 days is still fresh. A future anchor gives a negative age and also shows
        // nothing.
        if (age <= StaleAfter) return null;
        // Whole days rounded down: 7 days 5 hours reports 7, so the first warning always reads 7.
        return (int)Math.Floor(age.TotalDays);
    }
}
