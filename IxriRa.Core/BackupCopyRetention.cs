namespace IxriRa.Core;

/// <summary>
/// Grandfather-Father-Son retention over the backup folder.
///
/// Both axes are bounded independently: a fixed run of recent days, then one per week behind it.
///
/// Only files that PARSE as a copy are candidates. A name that does not match the convention is not part of this
/// history.
/// </summary>
public static class BackupCopyRetention
{
    /// <summary>Most recent distinct days, one copy each.</summary>
    public const int DailySlots = 14;
    /// <summary>
    /// ISO weeks, newest copy of each, counted from the newest copy and not after the daily run.
    /// </summary>
    public const int WeeklySlots = 8;

    /// <summary>
    /// The copy names that should be deleted, oldest first. The newest copy is always kept.
    /// </summary>
    public static IReadOnlyList<string> SelectForPruning(IEnumerable<string> fileNames)
    {
        // Names that do not parse are dropped here, so they are never returned for deletion. The
        // name tie-break makes the order fixed for copies with the same time.
        var copies = fileNames
            .Select(n => (Name: n, When: BackupCopyNaming.TryParse(n)))
            .Where(x => x.When.HasValue)
            .Select(x => (x.Name, When: x.When!.Value))
            .OrderByDescending(x => x.When)
            .ThenByDescending(x => x.Name, StringComparer.OrdinalIgnoreCase) // two copies in the same second
            .ToList();

        // An empty or unparseable folder prunes nothing.
        if (copies.Count == 0) return Array.Empty<string>();

        // The newest copy is never a candidate, whatever the clock says.
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { copies[0].Name };

        // Both passes start at the newest copy and add to one keep set. The weekly slots overlap
        // the weeks of the 14 daily slots, so history reaches about 8 weeks back, not 14 days plus
        // 8 weeks.
        KeepOnePerBucket(copies, keep, DailySlots, t => t.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
        // The year comes from ISOWeek too. A late-December day can belong to week 01 of the next
        // ISO year.
        KeepOnePerBucket(copies, keep, WeeklySlots, t =>
            $"{System.Globalization.ISOWeek.GetYear(t)}W{System.Globalization.ISOWeek.GetWeekOfYear(t):00}");

        // Oldest first, the order promised to callers.
        return copies.Where(x => !keep.Contains(x.Name)).OrderBy(x => x.When).Select(x => x.Name).ToList();
    }

    /// <summary>
    /// Walks the copies newest-first and keeps the NEWEST copy of each of the next <paramref name="slots"/> distinct
    /// buckets. A copy that falls inside a bucket already counted keeps nothing — the slot is spent on its newest
    /// representative, which is the one that recorded where the application was at the END of that period.
    /// </summary>
    private static void KeepOnePerBucket(
        List<(string Name, DateTime When)> newestFirst, HashSet<string> keep, int slots, Func<DateTime, string> bucketOf)
    {
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var copy in newestFirst)
        {
            var bucket = bucketOf(copy.When);
            // A known bucket is skipped before the slot count is checked. Older copies of
            // already-kept days or weeks are passed over without ending the walk.
            if (used.Contains(bucket)) continue;
            // The list is newest-first, so once the slots are full no older copy can claim a new
            // bucket.
            if (used.Count == slots) return;
            used.Add(bucket);
            keep.Add(copy.Name);
        }
    }
}
