namespace IxriRa.Core;

/// <summary>
/// How one backup-copy run ended.  Sent to the browser only through
/// <see cref="BackupCopyOutcomes.ToKey"/>, never by name.
/// </summary>
public enum BackupCopyOutcome
{
    /// <summary>The copy was written and verified.</summary>
    Ok,

    /// <summary>The target folder is not there (unplugged drive, unreachable share).</summary>
    TargetMissing,

    /// <summary>No backup passphrase is set, so there is no key to encrypt with.</summary>
    NoPassphrase,

    /// <summary>Another backup or a restore was running; nothing was wrong.</summary>
    Busy,

    /// <summary>The copy failed.</summary>
    Failed,
}
