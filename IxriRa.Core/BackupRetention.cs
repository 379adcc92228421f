using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxriRa.Core;

/// <summary>
/// Thinning rule for the per-save vault-state rolling snapshots, so the
/// backups folder stays a cost the tool manages rather than makes the user
/// manage.
///
/// This keeps the newest eight, then one per hour for a day, one per day for
/// a fortnight, one per ISO week for two months, one per month past that.
/// Worst case 8 + 24 + 14 + 8 + 12 = 66 snapshots.
///
/// Pure logic over name + taken-at-time — the caller does the file IO and
/// the picking of WHICH snapshot to restore.
/// </summary>
public static class BackupRetention
{
    /// <summary>Saves too new to thin yet — the fumbling-a-choice case.</summary>
    public const int RecentSlots = 8;

    /// <summary>One kept per hour for this many hours.</summary>
    public const int HourlySlots = 24;

    /// <summary>One kept per day for this many days.</summary>
    public const int DailySlots = 14;

    /// <summary>One kept per ISO week for this many weeks.</summary>
    public const int WeeklySlots = 8;

    /// <summary>One kept per calendar month for this many months.</summary>
    public const int MonthlySlots = 12;

    /// <summary>The folder never holds more than this many. A count, not an
    /// age, because the thing it is guarding is disk and copies happen on
    /// every save regardless of the calendar.</summary>
    public const int MaxRetained =
        RecentSlots + HourlySlots + DailySlots + WeeklySlots + MonthlySlots;

    /// <summary>Below this the backups folder is nobody's problem. Advisory
    /// only — pruning does not read it.</summary>
    public const long AdvisorySizeWarningBytes = 4L * 1024 * 1024 * 1024;

    /// <summary>The snapshots to KEEP, newest first.</summary>
    /// <param name="all">Every snapshot, in any order.</param>
    public static IReadOnlyList<Snapshot> SelectRetained(IEnumerable<Snapshot> all)
    {
        // Ties on TakenAt are broken by name, so snapshots with equal timestamps always come out
        // in the same order.
        List<Snapshot> ordered = all
            .OrderByDescending(b => b.TakenAt)
            .ThenByDescending(b => b.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (ordered.Count == 0) return [];

        // Keep is keyed by name without case, so two names differing only in case count as one
        // snapshot.
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (Snapshot b in ordered.Take(RecentSlots))
            keep.Add(b.Name);

        // Buckets also see the recent eight, so tiers often share a snapshot, and the real count
        // usually stays below MaxRetained.
        KeepOnePerBucket(ordered, keep, HourlySlots, t => t.ToString("yyyyMMddHH"));
        KeepOnePerBucket(ordered, keep, DailySlots, t => t.ToString("yyyyMMdd"));
        // The ISO week-year is used, so days at the turn of the year that fall in the same ISO
        // week share one bucket.
        KeepOnePerBucket(ordered, keep, WeeklySlots, IsoWeekKey);
        KeepOnePerBucket(ordered, keep, MonthlySlots, t => t.ToString("yyyyMM"));

        return ordered.Where(b => keep.Contains(b.Name)).ToList();
    }

    /// <summary>The snapshots the tool MAY delete, oldest first — everything
    /// <see cref="SelectRetained"/> did not pick.</summary>
    public static IReadOnlyList<Snapshot> SelectForPruning(IEnumerable<Snapshot> all)
    {
        List<Snapshot> list = all.ToList();
        HashSet<string> retained = SelectRetained(list).Select(b => b.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return list.Where(b => !retained.Contains(b.Name))
            .OrderBy(b => b.TakenAt)
            .ToList();
    }

    /// <summary>Walk newest to oldest keeping the first snapshot of each
    /// bucket, stopping once <paramref name="slots"/> buckets are filled.
    /// "Newest in the bucket" is what the person reaches for — on a Tuesday
    /// fumble, Tuesday 09:15 is the save to fall back to, not Tuesday 08:00.</summary>
    private static void KeepOnePerBucket(List<Snapshot> orderedNewestFirst,
        HashSet<string> keep, int slots, Func<DateTime, string> bucketOf)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (Snapshot b in orderedNewestFirst)
        {
            string key = bucketOf(b.TakenAt);
            if (seen.Contains(key)) continue;
            // Slots count periods that contain a snapshot, not calendar periods. For example, the
            // 24 hourly slots cover the 24 most recent hours that had a save, which may reach back
            // several days.
            if (seen.Count == slots) return;
            seen.Add(key);
            keep.Add(b.Name);
        }
    }

    private static string IsoWeekKey(DateTime t) =>
        $"{ISOWeek.GetYear(t)}W{ISOWeek.GetWeekOfYear(t):00}";

    /// <summary>The time a snapshot file was taken: parsed from a
    /// yyyyMMdd_HHmmss stamp in the name, falling back to the
    /// file's own time for any other name.</summary>
    public static DateTime TimestampOf(FileInfo file)
    {
        // LastWriteTime is local, which matches the local-time stamps carried in names.
        return ParseStampedName(file.Name) ?? file.LastWriteTime;
    }

    /// <summary>null when the name carries no yyyyMMdd_HHmmss timestamp.</summary>
    public static DateTime? ParseStampedName(string fileName)
    {
        // The pattern is unanchored, so a stamp anywhere in the name is used. A name with no valid
        // stamp falls back to the file time.
        Match m = Regex.Match(fileName, @"(\d{8})_(\d{6})");
        if (!m.Success) return null;
        return DateTime.TryParseExact(m.Groups[1].Value + m.Groups[2].Value,
            "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None,
            out DateTime t) ? t : null;
    }

    /// <summary>One retained/prunable snapshot; the caller holds the file.</summary>
    public readonly record struct Snapshot(string Name, DateTime TakenAt);
}
