using System.Globalization;

namespace IxriRa.Core;

/// <summary>What the licence allows once the paid period is known.</summary>
public enum LicenceMode
{
    /// <summary>Paid (or no end date stated): everything works.</summary>
    Full,

    /// <summary>The paid period has ended; everything still works until the grace days are over.</summary>
    GracePeriod,

    /// <summary>Grace is over: mutating routes not on the read-only allow-list are refused.</summary>
    ReadOnly,
}

/// <summary>The licence state at one instant: the mode, the paid-until date and when read-only starts.</summary>
public sealed record LicenceEndingState(LicenceMode Mode, DateTimeOffset? PaidUntil, DateTimeOffset? ReadOnlyFrom);

/// <summary>
/// The rules for the end of a paid subscription: until the paid-until instant the licence is full,
/// then <see cref="GraceDays"/> days of grace, then read-only. No stated date means full.
/// </summary>
public static class LicenceEnding
{
    public const int GraceDays = 7;

    public static LicenceEndingState Evaluate(DateTimeOffset? paidUntil, DateTimeOffset now)
    {
        // ReadOnlyFrom is null only on this path, when no date is stated.
        if (paidUntil is not { } paid) return new(LicenceMode.Full, null, null);
        var readOnlyFrom = paid.AddDays(GraceDays);
        // The paid-until instant itself is still Full, and the instant exactly GraceDays later is
        // already ReadOnly. With paid-until P, Full lasts up to and including P, and GracePeriod
        // runs after P and before P plus 7 days.
        var mode = now <= paid ? LicenceMode.Full
                 : now < readOnlyFrom ? LicenceMode.GracePeriod
                 : LicenceMode.ReadOnly;
        return new(mode, paid, readOnlyFrom);
    }

    /// <summary>A date or instant as the admin server or AppSettings give it; a date without a zone is UTC.
    /// Empty or unreadable → null.</summary>
    public static DateTimeOffset? ParseDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // An input that carries its own offset is shifted to UTC, and one without an offset is
        // read as UTC. Only invariant-culture forms parse.
        return DateTimeOffset.TryParse(raw.Trim(), CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? d : null;
    }

    /// <summary>Round-trip UTC form, read back by <see cref="ParseDate"/>.</summary>
    public static string Format(DateTimeOffset instant)
        => instant.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <summary>The mode as the UI receives it.</summary>
    public static string WireName(LicenceMode mode) => mode switch
    {
        LicenceMode.GracePeriod => "grace_period",
        LicenceMode.ReadOnly => "read_only",
        _ => "full",
    };
}
