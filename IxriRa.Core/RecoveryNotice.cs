namespace IxriRa.Core;

/// <summary>
/// Everything the recovery ladder actually did, captured at the moment it
/// did it. The banner reads row counts from the
/// <i>restored</i> database at display time (the backup's tables win after a
/// restore), so the dictionaries snapshot the <i>lost</i> database only.
/// Contract: "Databáza bola na tomto disku poškodená a obnovená zo zálohy
/// [DD.MM.RRRR HH:MM] — stav: Klienti N, Služby M, … Poškodená kópia: X.
/// Superseduje aj záznam v Nastavenia → Obnova dát."
/// </summary>
public sealed class RecoveryNotice
{
    public string Kind { get; set; } = "";          // CorruptRestoredFromBackup | CorruptArchivedFresh | CorruptArchivedOnly | IntegrityFailed | NoBackupToRestore | Quarantined | Renamed
    public string Severity { get; set; } = "warning"; // warning | danger
    public string? QuickCheck { get; set; }         // First quick_check row, when applicable
    public string? QuarantinePath { get; set; }     // corrupt copy kept for the user
    public string? RestoredFromBackup { get; set; } // backup file chosen, or null
    public string? BackupDate { get; set; }         // caption date, or null
    public Dictionary<string, long>? RowCountsBefore { get; set; } // the LOST database
    /// <summary>
    /// Filed next to RowCountsBefore; Health passes both through unchanged as rowCountsBefore and
    /// rowCountsAfter.
    /// </summary>
    public Dictionary<string, long>? RowCountsAfter { get; set; }
    public long? SchemaVersion { get; set; }
    public long? RequiredVersion { get; set; }      // NewerSchema events
    public string? Error { get; set; }
    /// <summary>Restore reconciliation: DocumentFiles rows whose archive is
    /// missing on this install → Documents-lost banner caption. Null = unknown,
    /// not zero.</summary>
    public int? DocsUnreachable { get; set; }
    public int? DocsRemapped { get; set; }
    public int? DocsTotal { get; set; }
    public string? Detail { get; set; }
    /// <summary>
    /// Set when the object is built. When a stored notice is deserialized, the stored value
    /// replaces it; if the JSON has no Timestamp, it holds the time of reading.
    /// </summary>
    public string Timestamp { get; set; } = DateTime.UtcNow.ToString("o");
}
