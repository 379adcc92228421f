namespace IxriRa.Core;

/// <summary>
/// What the management UI is allowed to say about a copy's last run.
///
/// The outcome is recorded as an enum (so the type of each result stays explicit) but it is SENT to the browser as a
/// fixed lower-case string. A C# enum's name is a refactoring target: renaming <c>TargetMissing</c> to
/// <c>TargetUnreachable</c> would silently turn a "this backup failed" indicator into an always-green one, because the
/// JavaScript would no longer recognise the value. This is the single place that translates in both directions.
/// </summary>
public static class BackupCopyOutcomes
{
    /// <summary>
    /// Every value without its own arm, Failed included, is sent as "error". A new enum member
    /// therefore shows as a failure until it gets a key.
    /// </summary>
    public static string ToKey(BackupCopyOutcome o) => o switch
    {
        BackupCopyOutcome.Ok => "ok",
        BackupCopyOutcome.TargetMissing => "missing",
        BackupCopyOutcome.NoPassphrase => "nopassphrase",
        BackupCopyOutcome.Busy => "busy",
        _ => "error",
    };

    /// <summary>
    /// Null for anything unrecognised, so a key introduced by a later version degrades to "unknown" rather than to a
    /// crash.
    /// </summary>
    public static BackupCopyOutcome? FromKey(string? key) => key switch
    {
        "ok" => BackupCopyOutcome.Ok,
        "missing" => BackupCopyOutcome.TargetMissing,
        "nopassphrase" => BackupCopyOutcome.NoPassphrase,
        "busy" => BackupCopyOutcome.Busy,
        "error" => BackupCopyOutcome.Failed,
        _ => null,
    };
}
