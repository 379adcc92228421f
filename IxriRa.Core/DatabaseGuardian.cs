using System.IO.Compression;
using System.Text.Json;
using IxriRa.Core.Auth;
using Microsoft.Data.Sqlite;

namespace IxriRa.Core;

/// <summary>
/// Startup database guardian.
///
/// Guarantees the application boots even when <c>ixrira.db</c> is damaged:
///     1. Probes integrity with <c>PRAGMA quick_check</c>.
///     2. Healthy → migrates and continues.
///     3. Corrupt → quarantines the damaged file, attempts an in-place salvage,
///        and falls back to the newest *verified* backup.
///     4. If nothing is recoverable → starts with a tracked, empty schema and
///        writes a recovery notice the UI can surface.
///
/// A first-run install WITHOUT a database file is <i>not</i> corruption and is
/// left alone.
///
/// Never throws. Every step is defensive; a worst case leaves the process able
/// to start and report what happened.
/// </summary>
public static class DatabaseGuardian
{
    /// <summary>
    /// Integrity probes re-run this many times before a file is declared damaged,
    /// and the verdict must come from a *file open* (OpenNoPool), not a pooled connection.
    /// <para>
    /// Why: on Windows, an antivirus scan, OneDrive/file-sync, or a backup tool may hold
    /// the file with exclusive sharing for a few seconds. If that read then fails, the
    /// guardian would "repair" a perfectly healthy multi-MB database — quarantine it,
    /// replace it with the most recent backup, and quietly drop every record written
    /// after that backup. The data looks intact (quick_check on the *backup* passes),
    /// which is exactly what makes this failure mode invisible.
    /// </para>
    /// </summary>
    private const int ProbeAttempts = 3;

    /// <summary>
    /// Number of consecutive launches a structural migration failure is tolerated before
    /// it is reported as fatal. After a fresh schema repair (restore/salvage), a migration
    /// may legitimately still fail ONCE: the restored backup resets the database, but
    /// <see cref="DatabaseManager"/> migrates through its own, separate connection pool,
    /// and on Windows a file just replaced does not always look writable to that pool
    /// until it is reopened.
    /// <para>
    /// Reporting such a launch as a hard migration fatal would punish the user for the
    /// very recovery that was supposed to save them.
    /// </para>
    /// </summary>
    private const int StructuralGraceLaunches = 1;

    /// <summary>
    /// Migration attempts per launch. Retrying is cheap and resolves pool /
    /// antivirus-lock timing, but it must NEVER gate whether the app starts.
    /// </summary>
    private const int MigrationAttempts = 3;

    /// <summary>
    /// Verifies and (if needed) repairs the database BEFORE <c>MigrateDatabase</c>
    /// is called. Must run first in startup so the app never sees a torn file.
    /// </summary>
    /// <returns>
    /// A report of what was found and what was done. Callers may log it and surface its
    /// notice, but should NOT show a fatal dialog.
    /// </returns>
    public static HealthReport EnsureHealthy(string dbPath, Action<string>? log = null)
    {
        // Resolve up front so the logger can run before the DB folder is created.
        var dbDir = SafeDirectoryOf(dbPath);

        // Until the DB folder exists the file append fails silently, but the console and the
        // caller's callback still receive every message.
        void Log(string m)
        {
            // The lock is shared with EnsureMigrated's logger, so appends from both entry points
            // never interleave within guardian.log.
            lock (_logLock)
            {
                try { File.AppendAllText(Path.Combine(dbDir, "guardian.log"),
                      $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {m}{Environment.NewLine}"); }
                catch { /* log must never throw */ }
            }
            Console.WriteLine(m);
            log?.Invoke(m);
        }

        try
        {
            AppPaths.EnsureDirectories();
            // Folder creation errors are swallowed here. The writability probe on the next step is
            // what actually decides whether startup continues.
            EnsureGuardianFoldersIn(dbDir);   // quarantine / notice share the DB folder

            // Environment blocker: if we cannot even write where the DB lives, no repair can
            // proceed and "recovery" would just produce confusing partial results.
            if (!IsFolderWritable(dbDir))
            {
                var blocked = new RecoveryNotice
                {
                    Kind = "env-blocked",
                    Severity = "error",
                    Detail = $"The application data folder is not writable: {dbDir}. " +
                             "This is usually a permissions/antivirus restriction (e.g. Controlled " +
                             "Folder Access)."
                };
                WriteNoticeTo(NoticePathIn(dbDir), blocked, Log);
                Log("[GUARDIAN] FATAL: AppData not writable — cannot guarantee the database.");
                return new HealthReport { Healthy = false, Action = "env-blocked",
                                          Detail = blocked.Detail, Notice = blocked };
            }

            // The disk check runs before the first-run exit. On a fresh install its warning is
            // only logged, because the "fresh" report carries no detail.
            var diskWarn = CheckDiskSpace(dbPath, Log);

            if (!File.Exists(dbPath))
            {
                Log("[GUARDIAN] No database file yet — first run, skipping health check.");
                return new HealthReport { Healthy = true, Action = "fresh" };
            }

            // Folding the WAL into the main file first means the probe, and any quarantine copy
            // taken later, see committed pages in ixrira.db itself. TRUNCATE also resets the -wal
            // file to zero length.
            TryCheckpointTruncate(dbPath, Log);   // best-effort WAL fold before probing

            var probe = ProbeIntegrity(dbPath, Log);
            // This read happens before the blocked check, so an unreadable file reports schema
            // version -1.
            var schemaVersion = TryReadVersion(dbPath);

            // ── Unreadable ≠ corrupt ────────────────────────────────────────────
            // If every probe attempt failed because the OS would not let us read the file,
            // we have learned NOTHING about the data — and the recovery ladder below would
            // quarantine + overwrite a perfectly healthy database. Refuse instead.
            if (probe.Blocked)
            {
                var locked = new RecoveryNotice
                {
                    Kind = "unreadable",
                    Severity = "error",
                    QuickCheck = probe.QuickCheck,
                    Detail =
                        "The database file could not be opened, so its condition could not be " +
                        "checked. Your records have NOT been deleted, replaced or emptied — the " +
                        "file is exactly as it was. Something on this computer is holding it " +
                        "open: antivirus or backup software scanning it, a file-sync client, or a " +
                        "second copy of the application still running. Close any other copy of " +
                        "the application and try again. Do not restore a backup over this " +
                        "database until you know why it could not be opened." +
                        (probe.BlockedBy == null ? "" : $" Reported error: {probe.BlockedBy}") +
                        (diskWarn == null ? "" : $" {diskWarn}")
                };
                WriteNoticeTo(NoticePathIn(dbDir), locked, Log);
                Log("[GUARDIAN] Database file is unreadable (locked/blocked), NOT proven " +
                    "corrupt — recovery ladder deliberately not run; the file is untouched.");
                return new HealthReport { Healthy = false, QuickCheck = probe.QuickCheck,
                                          SchemaVersion = schemaVersion, Action = "unreadable",
                                          Detail = locked.Detail, Notice = locked };
            }

            var qc = probe.QuickCheck;

            if (qc != "ok")
            {
                Log($"[GUARDIAN] quick_check FAILED: {qc}");
                var deepDiag = TryIntegrityCheck(dbPath);
                Log($"[GUARDIAN] integrity_check: {deepDiag}");

                var outcome = Recover(dbPath, dbDir, qc, diskWarn, Log);
                // The version is read again because recovery may have swapped in a salvaged,
                // restored or empty file with a different user_version.
                outcome.SchemaVersion = TryReadVersion(dbPath);
                return outcome;
            }

            Log($"[GUARDIAN] quick_check ok (schema v{schemaVersion}).");

            // ── Encryption key integrity ─────────────────────────────────────
            var keyOutcome = EnsureKeyIntegrity(dbPath, dbDir, Log);
            // Restored and Problem are never both set. Both false means the key was fine or no
            // encrypted users exist.
            if (keyOutcome.Restored)
            {
                var notice = new RecoveryNotice
                {
                    Kind = "key-restored",
                    Severity = "success",
                    RestoredFromBackup = keyOutcome.SourceBackup,
                    BackupDate = keyOutcome.SourceBackupDate,
                    Detail = "The encryption key was missing and has been recovered from a backup."
                };
                WriteNoticeTo(NoticePathIn(dbDir), notice, Log);
                return new HealthReport { Healthy = true, QuickCheck = "ok",
                                          SchemaVersion = schemaVersion, Action = "key-restored", Notice = notice };
            }
            if (keyOutcome.Problem)
            {
                var notice = new RecoveryNotice
                {
                    Kind = "key-missing",
                    Severity = "error",
                    Detail = "The encryption key is missing or invalid and could not be recovered from " +
                             "any backup. Existing encrypted fields (names, e-mails, phone numbers) may be " +
                             "unreadable. Restore a backup that contains the original key if you have one."
                };
                WriteNoticeTo(NoticePathIn(dbDir), notice, Log);
                // Healthy stays true because the database itself passed quick_check. Only the
                // encrypted fields may be affected.
                return new HealthReport { Healthy = true, QuickCheck = "ok",
                                          SchemaVersion = schemaVersion, Action = "key-missing",
                                          Detail = notice.Detail, Notice = notice };
            }

            return new HealthReport { Healthy = true, QuickCheck = "ok",
                                      SchemaVersion = schemaVersion, Action = "none" };
        }
        catch (Exception ex)
        {
            // Last-resort guard. Never let guardian code take down startup — a
            // startup exception would hand the user back to the original
            // "cannot open database" failure we are here to prevent.
            Log($"[GUARDIAN] Unexpected error ({ex.GetType().Name}): {ex.Message} — continuing startup.");
            return new HealthReport { Healthy = false, Action = "error", Detail = ex.Message };
        }
    }

    // ── Recovery ladder ──────────────────────────────────────────────────────

    private static HealthReport Recover(string dbPath, string dbDir, string qc,
                                        string? diskWarn, Action<string> Log)
    {
        // Capture counts before we touch anything — used for the user notice.
        var before = TryRowCounts(dbPath);

        // 1) Quarantine (COPY, not move). Never destroy unverified data.
        //    Happens FIRST so db+key+wal are frozen together before we test. Without that copy
        //    neither salvage nor a backup restore below may replace the live file.
        var quarantined = QuarantineDb(dbPath, dbDir, Log);

        // 2) Salvage in place — try VACUUM INTO (rebuilds freelist, often fixes quick_check),
        //    or copy the readable rows of recognized tables into a new database file.
        var salvaged = quarantined == null ? null : TrySalvageVacuum(dbPath, Log);
        // Export salvage runs only when VACUUM salvage produced nothing and the live file was
        // quarantined. Without a quarantine copy, neither salvage step is attempted.
        if (salvaged == null && quarantined != null) salvaged = TrySalvageExport(dbPath, Log);

        if (salvaged != null)
        {
            // TryRowCounts skips tables it cannot count, so this is the sum over the core tables
            // that exist in the salvaged image. An empty dictionary sums to 0.
            var salvagedCount = TryRowCounts(salvaged).Values.Sum();

            // Lossy salvage recovers the readable subset, which on a damaged file can be FAR
            // less than the most recent verified backup holds. Accepting it blindly silently
            // discards records — invisible afterwards, because quick_check passes on the
            // salvaged image. Compare against the best verified backup first and prefer the
            // fuller one.
            var bestBackup = SelectBestVerifiedBackup(dbDir, Log);
            // Strictly greater, so on equal core-row totals the salvaged image is kept. Both
            // totals count only CoreTables, and rows in any other table are not part of the
            // comparison. A salvage that holds none of the core tables sums to 0, so any verified
            // backup with at least one core row wins.
            if (bestBackup != null && bestBackup.Value.Rows > salvagedCount)
            {
                Log($"[GUARDIAN] Salvage rescued {salvagedCount} core row(s) but backup " +
                    $"'{bestBackup.Value.Zip.Name}' holds {bestBackup.Value.Rows} — preferring the " +
                    "fuller backup.");

                // Reaching this line requires a non-null quarantine copy, because salvage only
                // runs when quarantining succeeded. The live file is therefore preserved before
                // the backup overwrites it.
                var restoredFull = RestoreFromZipInto(bestBackup.Value.Zip, dbPath, dbDir, Log);
                if (restoredFull != null)
                {
                    // The salvage image lives in the temp folder. It is dropped only once the
                    // fuller backup is in place; if that restore fails, the same image is used
                    // below instead.
                    TryDelete(salvaged);
                    var afterFull = TryRowCounts(dbPath);
                    var noticeFull = new RecoveryNotice
                    {
                        Kind = "restored",
                        Severity = "warning",
                        QuickCheck = qc,
                        QuarantinePath = quarantined,
                        RestoredFromBackup = restoredFull.BackupName,
                        BackupDate = restoredFull.BackupDate,
                        RowCountsBefore = before,
                        RowCountsAfter = afterFull,
                        Detail = "The database was corrupted. A partial in-place repair was possible, but " +
                                 "a more complete valid backup was found and restored instead. Changes made " +
                                 "after that backup may be missing; the corrupt database was preserved." +
                                 (diskWarn == null ? "" : $" {diskWarn}")
                    };
                    WriteNoticeTo(NoticePathIn(dbDir), noticeFull, Log);
                    Log($"[GUARDIAN] Restored fuller backup over lossy salvage: {restoredFull.BackupName}");
                    return new HealthReport { Healthy = true, QuickCheck = qc, Action = "restored",
                                              Notice = noticeFull };
                }

                Log("[GUARDIAN] Fuller-backup restore failed — keeping the salvaged image.");
            }

            // Any exception from the replace propagates to EnsureHealthy's outer catch. There it
            // is reported as Action "error", and no notice is written for it.
            ReplaceLiveDatabase(salvaged, dbPath, Log);
            TryDelete(salvaged);
            var after = TryRowCounts(dbPath);
            var notice = new RecoveryNotice
            {
                Kind = "salvaged",
                Severity = "warning",
                QuickCheck = qc,
                QuarantinePath = quarantined,
                RowCountsBefore = before,
                RowCountsAfter = after,
                Detail = "The database was damaged and has been repaired in place. Please verify " +
                         "your recent records; the original was preserved." +
                         (diskWarn == null ? "" : $" {diskWarn}")
            };
            WriteNoticeTo(NoticePathIn(dbDir), notice, Log);
            Log("[GUARDIAN] Salvage succeeded — repaired image swapped in.");
            return new HealthReport { Healthy = true, QuickCheck = qc, Action = "salvaged", Notice = notice };
        }

        // 3) Restore a complete, verified image from backups.
        var restoredGood = quarantined == null ? null : TryRestoreBestVerifiedBackup(dbPath, dbDir, Log);
        if (restoredGood != null)
        {
            var after = TryRowCounts(dbPath);
            var notice = new RecoveryNotice
            {
                Kind = "restored",
                Severity = "warning",
                QuickCheck = qc,
                QuarantinePath = quarantined,
                RestoredFromBackup = restoredGood.BackupName,
                BackupDate = restoredGood.BackupDate,
                RowCountsBefore = before,
                RowCountsAfter = after,
                Detail = "The database was corrupted and has been restored from the most recent valid " +
                         "backup. Changes made after that backup may be missing; the corrupt database " +
                         "was preserved."
            };
            WriteNoticeTo(NoticePathIn(dbDir), notice, Log);
            Log($"[GUARDIAN] Restored from verified backup: {restoredGood.BackupName}");
            return new HealthReport { Healthy = true, QuickCheck = qc, Action = "restored", Notice = notice };
        }

        // ── Nothing recovered. Decide whether we may DESTROY the live file. ──
        //
        // Reaching this point means:
        //   • the file had a *readable* but *damaged* quick_check (unreadable files are
        //     rejected earlier — see the IntegrityProbe.Blocked branch),
        //   • the repair could not read it either (salvage + export both failed),
        //   • and no verified backup exists —
        //   or the file could not be quarantined, so neither repair nor restore was tried.
        //
        // We will only rebuild when we can prove the quarantine copy is safe on disk first.

        if (quarantined == null)
        {
            // Quarantine failed (locked / low disk / ACL) — DO NOT delete the only copy.
            Log("[GUARDIAN] The database could not be quarantined — no salvage or backup restore " +
                "over it, refusing to replace or delete the only copy. Live file left untouched.");
            var preserved = new RecoveryNotice
            {
                Kind = "unreadable-preserved",
                Severity = "error",
                QuickCheck = qc,
                RowCountsBefore = before,
                Detail =
                    "The database could not be read, and it was neither repaired nor replaced by a backup. " +
                    "Nothing was deleted: because a safety copy of the file could not be made, it " +
                    "has been left exactly as it is, so your records are still in it. The most " +
                    "likely cause is that another program is holding the file open (antivirus, " +
                    "backup or file-sync software, or a second copy of the application). Close any " +
                    "other copy of the application and restart. Do not restore a backup over this " +
                    "database — contact support first." +
                    (diskWarn == null ? "" : $" {diskWarn}")
            };
            WriteNoticeTo(NoticePathIn(dbDir), preserved, Log);
            return new HealthReport { Healthy = false, QuickCheck = qc,
                                      Action = "unreadable-preserved",
                                      Detail = preserved.Detail, Notice = preserved };
        }

        Log("[GUARDIAN] No salvage and no verified backup — rebuilding an empty database.");

        // (a) Evict any connection the long-lived SQLite pool holds onto this file before
        //     DELETE. On Windows an un-evicted handle makes the delete fail, and
        //     DatabaseManager then opens the same corrupt file on the next request.
        // (b) DELETE the live DB + WAL/SHM/journal companions so SQLite creates a fresh empty.
        ClearPools();
        // The main file is deleted first, then -wal, -shm and -journal. A leftover journal must
        // not be replayed onto the new empty database.
        foreach (var companion in DbCompanions(dbPath)) TryDelete(companion);

        // Only the main file is re-checked. Its presence proves the corrupt image is still live,
        // so nothing can honestly be reported as rebuilt.
        if (File.Exists(dbPath))
        {
            // Evidence over assertion: a delete that did not land means the file is STILL
            // corrupt, and claiming an "empty database" now would be false.
            Log("[GUARDIAN] Rebuild ABORTED — the live database file could not be deleted and is " +
                "still present. Nothing was replaced; reporting the file as preserved.");
            var preserved = new RecoveryNotice
            {
                Kind = "unreadable-preserved",
                Severity = "error",
                QuickCheck = qc,
                QuarantinePath = quarantined,
                RowCountsBefore = before,
                Detail =
                    "The database could not be read or repaired, and no valid backup was found. It " +
                    "could not be replaced either — the file is still in place and unchanged, so " +
                    "your records have NOT been deleted. Another program is almost certainly " +
                    "holding it open (antivirus, backup or file-sync software, or a second copy of " +
                    "the application). Close any other copy of the application and restart. A " +
                    "safety copy of the file was also saved. Do not restore a backup over this " +
                    "database — contact support first." +
                    (diskWarn == null ? "" : $" {diskWarn}")
            };
            WriteNoticeTo(NoticePathIn(dbDir), preserved, Log);
            return new HealthReport { Healthy = false, QuickCheck = qc,
                                      Action = "unreadable-preserved",
                                      Detail = preserved.Detail, Notice = preserved };
        }

        var notice2 = new RecoveryNotice
        {
            Kind = "rebuilt-empty",
            Severity = "error",
            QuickCheck = qc,
            QuarantinePath = quarantined,
            RowCountsBefore = before,
            Detail = "The database was corrupted and could not be repaired, and no valid backup was " +
                     "found. A new empty database was created so the application can start. The " +
                     "corrupted file was preserved for possible manual recovery." +
                     (diskWarn == null ? "" : $" {diskWarn}")
        };
        WriteNoticeTo(NoticePathIn(dbDir), notice2, Log);
        return new HealthReport { Healthy = true, QuickCheck = qc, Action = "rebuilt-empty", Notice = notice2 };
    }

    /// <summary>
    /// Result of the guardian's own integrity probe. Carries not just the quick_check
    /// verdict but whether the FILE itself was readable at all — because "the OS would
    /// not let us read it" must never be confused with "the file is damaged".
    /// </summary>
    private sealed class IntegrityProbe
    {
        /// <summary>quick_check verdict: "ok", an SQLite corruption report, or "error: …".</summary>
        public string QuickCheck = "ok";

        /// <summary>
        /// True when every attempt failed because the file could not be OPENED
        /// (locked / permission / kernel IO) rather than because SQLite reported damage.
        /// In that state we have learned nothing about the database, and the recovery
        /// ladder must not run — it would quarantine + overwrite a perfectly healthy file.
        /// </summary>
        public bool Blocked;
        /// <summary>
        /// BlockedBy holds the error of the final attempt only; earlier attempts appear only in the
        /// log.
        /// </summary>
        public string? BlockedBy;
    }

    /// <summary>
    /// Runs <c>PRAGMA quick_check</c> against the on-disk file, with retries.
    /// <para>
    /// Uses its own unpooled connection to the file, so integrity is decided from the
    /// file, not from whatever the app currently has open.
    /// </para>
    /// </summary>
    private static IntegrityProbe ProbeIntegrity(string dbPath, Action<string> Log)
    {
        // If every attempt is blocked, QuickCheck carries the last "unreadable:" or "error:" text,
        // not a real quick_check verdict.
        string detail = "ok";
        string? lastReadError = null;

        for (int attempt = 1; attempt <= ProbeAttempts; attempt++)
        {
            // The plain FileStream open is tried first on every attempt. A share or permission
            // denial is then classified as blocked without SQLite ever opening the file.
            lastReadError = FileReadBlockedBy(dbPath);
            if (lastReadError != null)
            {
                detail = "unreadable: " + lastReadError;
            }
            else
            {
                try
                {
                    using var conn = OpenNoPool(dbPath);
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "PRAGMA quick_check";
                    // ExecuteScalar returns only the first row. On a damaged file quick_check can
                    // report several problems, and only the first one is kept. No row at all is
                    // read as "ok".
                    detail = cmd.ExecuteScalar()?.ToString() ?? "ok";
                    return new IntegrityProbe { QuickCheck = detail };
                }
                catch (SqliteException sex)
                {
                    detail = "error: " + sex.Message;
                    int code = sex.SqliteErrorCode;

                    // SQLITE_CORRUPT(11) / SQLITE_NOTADB(26) — SQLite read the file and reports
                    // damage: that is a genuine verdict, not a read failure.
                    bool isCorrupt = code == 11 || code == 26;
                    if (isCorrupt)
                        return new IntegrityProbe { QuickCheck = detail };

                    // Any other SQLite error (busy, locked, I/O) means the file could not be
                    // read — retry.
                    lastReadError = $"{sex.GetType().Name} (SQLite error {sex.SqliteErrorCode}): {sex.Message}";
                }
                catch (Exception ex)
                {
                    detail = "error: " + ex.Message;
                    lastReadError = ex.GetType().Name + ": " + ex.Message;
                    // Non-SQLite exceptions (IO, cancel) are NOT corruption —
                    // let the retry loop resolve transient IO issues.
                }
            }

            if (attempt < ProbeAttempts)
            {
                Log($"[GUARDIAN] Integrity probe attempt {attempt}/{ProbeAttempts} " +
                    $"could not read the database ({lastReadError}) — retrying.");
                // Let any handle SQLite itself holds against this path go first.
                ClearPools();
                // Linear backoff: transient readers typically release within seconds.
                System.Threading.Thread.Sleep(400 * attempt);
            }
        }

        // The loop only falls through here when no attempt returned. Every attempt either failed
        // the plain file read, hit a non-corruption SQLite error, or threw a non-SQLite exception.
        Log($"[GUARDIAN] Integrity probe gave up after {ProbeAttempts} attempts: {lastReadError}");
        // Every attempt failed because the FILE could not be opened — report THAT, not
        // "corrupt", so the caller can refuse to run the destructive recovery ladder.
        return new IntegrityProbe { QuickCheck = detail, Blocked = true, BlockedBy = lastReadError };
    }

    /// <summary>
    /// The database must be OPENABLE before it can be judged. Most real-world
    /// "database is corrupt" reports are actually another process holding the file
    /// (antivirus scanning it, OneDrive/file-sync, a backup tool, or a second
    /// instance of the app). Returns null when the file can be opened, otherwise the
    /// OS reason it cannot — a holder is not corruption, and must never be "fixed"
    /// by an auto-restore that overwrites a perfectly good database.
    /// </summary>
    private static string? FileReadBlockedBy(string path)
    {
        try
        {
            // Share.ReadWrite|Delete: a well-behaved reader that coexists with SQLite and
            // other guardian readers. The failures we care about are denied-share (holder)
            // and permission — both mean "blocked", neither means corrupt.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite | FileShare.Delete);
            var head = new byte[16];
            // The bytes read are discarded, and a file shorter than 16 bytes still counts as
            // readable. This step only proves the file can be opened for reading.
            fs.Read(head, 0, head.Length);
            return null; // opened fine
        }
        catch (Exception ex)
        {
            return ex.GetType().Name + ": " + ex.Message;
        }
    }

    /// <summary>
    /// Builds a clean image of a database that is readable but reports corrupt.
    /// <para>
    /// VACUUM rebuilds the file and recovers from many page-level damage patterns
    /// that make quick_check fail while the data can still be read. The output is
    /// re-verified before anything replaces the live file, so a failed salvage cannot
    /// cause data loss.
    /// </para>
    /// </summary>
    private static string? TrySalvageVacuum(string dbPath, Action<string> Log)
    {
        // The salvage image is written to the system temp folder, not the DB folder.
        // ReplaceLiveDatabase later copies it across to the live path.
        var salvage = Path.Combine(Path.GetTempPath(), $"ds_salvage_{Guid.NewGuid():N}.db");
        try
        {
            using (var conn = OpenNoPool(dbPath))
            {
                // REINDEX first: many "quick_check" damage reports come from stale index pages,
                // and REINDEX rebuilds them without touching table data.
                try { Exec(conn, "REINDEX"); }
                catch { /* non-fatal */ }
                // Single quotes in the temp path are doubled so the path stays one SQL string
                // literal. For example, O'Brien becomes O''Brien.
                Exec(conn, "VACUUM INTO '" + salvage.Replace("'", "''") + "'");
            }
            ClearPools();

            if (VerifyDb(salvage))
            {
                Log("[GUARDIAN] VACUUM salvage produced a sound image.");
                return salvage;
            }

            TryDelete(salvage);
            return null;
        }
        catch (Exception ex)
        {
            Log($"[GUARDIAN] VACUUM salvage failed ({ex.GetType().Name}): {ex.Message}");
            TryDelete(salvage);
            return null;
        }
    }

    /// <summary>
    /// Export salvage for DBs that are too damaged for VACUUM INTO but whose table data is
    /// still partly readable: copies what it can still SELECT from each user table, into a
    /// freshly migrated database — skipping any individual row that cannot be read.
    /// </summary>
    private static string? TrySalvageExport(string dbPath, Action<string> Log)
    {
        var dst = Path.Combine(Path.GetTempPath(), $"ds_export_{Guid.NewGuid():N}.db");
        try
        {
            // Bring the destination up to schema before we copy, so column/table lists match.
            var dm = new DatabaseManager(dst);
            dm.InitializeDatabase();
            // The destination gets the current schema, so every source column named in the INSERT
            // must exist there. An unknown column makes each insert for that table throw, and
            // those rows count as skipped.
            dm.RunMigrations(); // must succeed against the fresh image

            long totalCopied = 0;
            using (var src = OpenNoPool(dbPath))
            using (var dest = OpenNoPool(dst))
            {
                List<string> tables;
                try { tables = GetUserTables(src); }
                catch (Exception ex)
                {
                    Log($"[GUARDIAN] Export salvage: cannot read schema ({ex.Message}).");
                    TryDelete(dst);
                    return null;
                }

                foreach (var table in tables)
                {
                    long rows = CopyTableRows(src, dest, table, Log);
                    if (rows > 0) totalCopied += rows;
                }
            }
            ClearPools();

            // An image we rescued NOTHING into is not promoted; the caller falls through to
            // backup restore → rebuild-empty instead.
            if (totalCopied > 0 && VerifyDb(dst))
            {
                Log($"[GUARDIAN] Export salvage rescued {totalCopied} row(s) into a sound image.");
                return dst;
            }

            TryDelete(dst);
            return null;
        }
        catch (Exception ex)
        {
            Log($"[GUARDIAN] Export salvage failed ({ex.GetType().Name}): {ex.Message}");
            TryDelete(dst);
            return null;
        }
    }

    /// <summary>
    /// Copies one user table from src into dst, using the source column list explicitly.
    /// If the bulk copy fails, the table is rescued row by row instead.
    /// </summary>
    private static long CopyTableRows(SqliteConnection src, SqliteConnection dst, string table, Action<string> Log)
    {
        var cols = ColumnNames(src, table);
        if (cols.Count == 0) return 0;

        var colList = string.Join(", ", cols.Select(c => "\"" + c + "\""));
        var paramList = string.Join(", ", cols.Select((_, i) => "@p" + i));
        // OR IGNORE drops a row that collides with an existing key in the destination instead of
        // aborting the table copy.
        var insertSql = $"INSERT OR IGNORE INTO \"{table}\" ({colList}) VALUES ({paramList})";

        // One transaction per table makes the bulk copy all-or-nothing. The rollback below
        // discards any rows already inserted, so the row-by-row retry does not duplicate them.
        using var tx = dst.BeginTransaction();
        try
        {
            using var read = src.CreateCommand();
            read.CommandText = $"SELECT {colList} FROM \"{table}\"";
            using var reader = read.ExecuteReader();
            using var write = dst.CreateCommand();
            write.Transaction = tx;
            write.CommandText = insertSql;
            for (int i = 0; i < cols.Count; i++)
                write.Parameters.Add(new SqliteParameter("@p" + i, DBNull.Value));

            long n = 0;
            while (reader.Read())
            {
                for (int i = 0; i < cols.Count; i++)
                    write.Parameters[i].Value = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
                write.ExecuteNonQuery();
                n++;
            }
            tx.Commit();
            return n;
        }
        catch (Exception txEx)
        {
            try { tx.Rollback(); } catch { }
            // Don't let one torn page kill the whole table — partial beats none. Retry the
            // table row-by-row with the same column binding.
            Log($"[GUARDIAN] Bulk copy of '{table}' hit corruption " +
                $"({txEx.GetType().Name}); rescuing row-by-row.");
            return CopyTableRowsByRowid(src, dst, table, cols, insertSql, Log);
        }
    }

    /// <summary>
    /// Row-by-row rescue for tables with page-level damage: enumerate rowids from src, SELECT each
    /// row's columns separately, and INSERT OR IGNORE on dst. Skips any rows that cannot be read.
    /// </summary>
    private static long CopyTableRowsByRowid(SqliteConnection src, SqliteConnection dst, string table,
                                             List<string> cols, string insertSql, Action<string> Log)
    {
        // All rowids are collected before any row is read. A torn row then costs only that row,
        // not the rest of the enumeration. A WITHOUT ROWID table has no rowid column, so it fails
        // here and contributes 0.
        var rowids = new List<long>();
        try
        {
            using var enumerate = src.CreateCommand();
            enumerate.CommandText = "SELECT rowid FROM \"" + table + "\"";
            using var en = enumerate.ExecuteReader();
            while (en.Read()) rowids.Add(en.GetInt64(0));
        }
        catch
        {
            // Rowid enumeration itself can fail on a heavily damaged table. Nothing more we
            // can do for this table.
            return 0;
        }

        var colList = string.Join(", ", cols.Select(c => "\"" + c + "\""));
        long copied = 0, skipped = 0;
        foreach (var rid in rowids)
        {
            try
            {
                using var read = src.CreateCommand();
                read.CommandText = $"SELECT {colList} FROM \"{table}\" WHERE rowid=@rid";
                read.Parameters.AddWithValue("@rid", rid);
                using var r = read.ExecuteReader();
                // A rowid that no longer returns a row is counted as neither copied nor skipped.
                if (!r.Read()) continue;

                using var write = dst.CreateCommand();
                write.CommandText = insertSql;
                for (int i = 0; i < cols.Count; i++)
                    write.Parameters.AddWithValue("@p" + i, r.IsDBNull(i) ? DBNull.Value : r.GetValue(i));
                write.ExecuteNonQuery();
                copied++;
            }
            catch
            {
                // Row's page is torn — skip it, keep going.
                skipped++;
            }
        }
        if (skipped > 0) Log($"[GUARDIAN] '{table}': rescued {copied}, skipped {skipped} unreadable row(s).");
        return copied;
    }

    /// <summary>
    /// Restores the verified backup holding the most data (see <see cref="SelectBestVerifiedBackup"/>).
    /// </summary>
    private static RestoreResult? TryRestoreBestVerifiedBackup(string dbPath, string dbDir, Action<string> Log)
    {
        var best = SelectBestVerifiedBackup(dbDir, Log);
        if (best == null)
        {
            Log("[GUARDIAN] No verified backup found to restore.");
            return null;
        }
        Log($"[GUARDIAN] Best verified backup: '{best.Value.Zip.Name}' " +
            $"({best.Value.Rows} core row(s)).");
        return RestoreFromZipInto(best.Value.Zip, dbPath, dbDir, Log);
    }

    /// <summary>
    /// Picks the VERIFIED backup holding the most data, not merely the newest one.
    /// <para>
    /// Newest-first alone silently throws away records: when the most recent backup happens
    /// to be a smaller image than an older one, every row only the older one holds is gone
    /// with nothing to say so. Pick by size of the core tables, breaking ties to the newest.
    /// </para>
    /// </summary>
    private static (FileInfo Zip, long Rows)? SelectBestVerifiedBackup(string dbDir, Action<string> Log)
    {
        (FileInfo Zip, long Rows)? best = null;

        foreach (var zip in EnumerateBackupsNewestFirst(dbDir))
        {
            var tmp = Path.Combine(Path.GetTempPath(), $"ds_pick_{Guid.NewGuid():N}");
            try
            {
                Directory.CreateDirectory(tmp);
                ZipFile.ExtractToDirectory(zip.FullName, tmp, overwriteFiles: true);
                var candidate = Path.Combine(tmp, "ixrira.db");
                if (!File.Exists(candidate) || !VerifyDb(candidate))
                {
                    Log($"[GUARDIAN] Backup '{zip.Name}' is missing or fails verification — skipping.");
                    continue;
                }

                var rows = TryRowCounts(candidate).Values.Sum();
                // Strictly greater: on a tie the first (newest) one already wins.
                if (best == null || rows > best.Value.Rows)
                    best = (zip, rows);
            }
            catch (Exception ex)
            {
                Log($"[GUARDIAN] Inspecting backup '{zip.Name}' failed " +
                    $"({ex.GetType().Name}): {ex.Message}");
                continue;
            }
            finally
            {
                try { if (Directory.Exists(tmp)) Directory.Delete(tmp, recursive: true); } catch { }
            }
        }

        return best;
    }

    /// <summary>
    /// Ensures server.key exists with the expected length.
    /// If the key is missing or wrong while encrypted users exist, the key is restored from
    /// the newest backup whose key decrypts a sample ciphertext — so encrypted user columns
    /// survive the common "key lost, DB intact" failure mode.
    /// </summary>
    private static KeyOutcome EnsureKeyIntegrity(string dbPath, string dbDir, Action<string> Log)
    {
        var keyPath = Path.Combine(dbDir, "server.key");
        // The key file must be exactly 32 bytes; a 31- or 33-byte file is treated the same as a
        // missing one.
        bool keyOk = File.Exists(keyPath) && new FileInfo(keyPath).Length == 32;
        if (keyOk)
            return new KeyOutcome();

        // If there are no encrypted users yet, a missing key is not an emergency.
        if (TryCountUsers(dbPath) == 0)
            return new KeyOutcome();

        Log("[GUARDIAN] server.key missing/invalid while encrypted data exists — attempting recovery from backups.");

        string? sample = TryGetSampleCiphertext(dbPath);
        // The sample must come back as a string. A non-text value, or no non-empty ciphertext at
        // all, aborts recovery with Problem set.
        if (sample == null)
        {
            Log("[GUARDIAN] Could not read a sample ciphertext to validate keys — aborting key recovery.");
            return new KeyOutcome { Problem = true };
        }

        foreach (var zip in EnumerateBackupsNewestFirst(dbDir))
        {
            try
            {
                var keyBytes = ReadZipEntryBytes(zip.FullName, "server.key");
                if (keyBytes == null || keyBytes.Length != 32) continue;
                // A correctly sized key is accepted only if it decrypts this database's own
                // sample. Backups are tried newest first, and the first key that does so is
                // installed.
                if (!EncryptionService.CanDecryptWith(keyBytes, sample, "UserData"))
                    continue;

                // Preserve any existing key as a recovery artifact before replacing it.
                BackupCurrentKeyToQuarantine(keyPath, QuarantineFolderIn(dbDir), Log);
                EncryptionService.WriteKeyFile(keyPath, keyBytes);
                Log($"[GUARDIAN] Recovered server.key from backup: {zip.Name}");
                return new KeyOutcome { Restored = true, SourceBackup = zip.Name,
                                        SourceBackupDate = zip.LastWriteTimeUtc.ToString("o") };
            }
            catch (Exception ex)
            {
                Log($"[GUARDIAN] Key probe of '{zip.Name}' failed ({ex.GetType().Name}): {ex.Message}");
                continue;
            }
        }

        Log("[GUARDIAN] No backup contained a key that decrypts this database.");
        return new KeyOutcome { Problem = true };
    }

    // ── Filesystem helpers ───────────────────────────────────────────────────

    /// <summary>
    /// Copies (never moves) the damaged db + wal/shm associated with it into the DB's
    /// <c>backups\corrupt\</c> folder, which is always adjacent to the DB.
    /// </summary>
    private static string? QuarantineDb(string dbPath, string dbDir, Action<string> Log)
    {
        try
        {
            var dir = QuarantineFolderIn(dbDir);
            Directory.CreateDirectory(dir);
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var dest = Path.Combine(dir, $"ixrira.corrupt-{stamp}.db");

            // Release SQLite's own file handle before copying. On Windows File.Copy of an
            // open file can fail with IOException("being used by another process").
            ClearPools();
            // overwrite: false means an existing quarantine file with the same second-resolution
            // stamp makes this copy throw. Quarantine then returns null, and the ladder refuses to
            // replace the live file.
            File.Copy(dbPath, dest, overwrite: false);

            // Also copy wal/shm/key if present — needed for full forensic inspection.
            foreach (var ext in new[] { "-wal", "-shm" })
            {
                var companion = dbPath + ext;
                if (File.Exists(companion))
                {
                    try { File.Copy(companion, dest + ext, overwrite: false); }
                    catch { /* companion locked — key/db still captured */ }
                }
            }
            var keyPath = Path.Combine(dbDir, "server.key");
            if (File.Exists(keyPath))
            {
                try { File.Copy(keyPath, Path.Combine(dir, $"server.corrupt-{stamp}.key"), overwrite: false); }
                catch { /* non-fatal */ }
            }

            Log($"[GUARDIAN] Quarantined corrupt database → {dest}");
            return dest;
        }
        catch (Exception ex)
        {
            Log($"[GUARDIAN] Quarantine failed ({ex.GetType().Name}): {ex.Message}");
            return null;
        }
    }

    private static void BackupCurrentKeyToQuarantine(string keyPath, string quarantineFolder, Action<string> Log)
    {
        try
        {
            if (!File.Exists(keyPath)) return;
            Directory.CreateDirectory(quarantineFolder);
            // Millisecond resolution keeps two key replacements in the same second from colliding,
            // since the copy uses overwrite: false.
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            File.Copy(keyPath, Path.Combine(quarantineFolder, $"server.replaced-{stamp}.key"), overwrite: false);
        }
        catch (Exception ex)
        {
            Log("[GUARDIAN] Could not back up current key: " + ex.Message);
        }
    }

    /// <summary>
    /// Swaps a supplied DB image into the live slot. Caller has already verified it.
    /// </summary>
    private static void ReplaceLiveDatabase(string newDbFile, string dbPath, Action<string> Log)
    {
        // Evict pooled connections first — on Windows an open handle blocks File.Delete on
        // the path being replaced. Same step as rebuild-empty.
        ClearPools();
        foreach (var companion in DbCompanions(dbPath)) TryDelete(companion);
        // overwrite: true still replaces the file when the earlier delete of the main file did not
        // land. A stale -wal or -journal left behind is not removed here.
        File.Copy(newDbFile, dbPath, overwrite: true);
        Log("[GUARDIAN] Live database replaced.");
    }

    private static SqliteConnection OpenNoPool(string path)
    {
        // With Pooling=False, disposing the connection closes the file handle immediately, so
        // File.Copy and File.Delete that follow are not blocked by it.
        var conn = new SqliteConnection("Data Source=" + path + ";Pooling=False");
        conn.Open();
        return conn;
    }

    private static void Exec(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static void TryCheckpointTruncate(string dbPath, Action<string> Log)
    {
        try
        {
            using var conn = OpenNoPool(dbPath);
            // On a database not in WAL mode this checkpoint has nothing to do and returns without
            // error.
            Exec(conn, "PRAGMA wal_checkpoint(TRUNCATE)");

            // Don't leave pooled handles to the file alive in the app's pool.
            ClearPools();
        }
        catch (Exception ex)
        {
            // Checkpoint failure is not fatal — quick_check next will tell us the truth.
            Log($"[GUARDIAN] WAL checkpoint skipped ({ex.GetType().Name}): {ex.Message}");
        }
    }

    private static string TryIntegrityCheck(string dbPath)
    {
        try
        {
            using var conn = OpenNoPool(dbPath);
            return DatabaseManager.IntegrityCheck(conn);
        }
        catch (Exception ex) { return "error: " + ex.Message; }
    }

    private static long TryReadVersion(string dbPath)
    {
        try
        {
            using var conn = OpenNoPool(dbPath);
            return DatabaseManager.ReadUserVersion(conn);
        }
        catch { return -1; }
    }

    /// <summary>Verifies quick_check AND that at least one table exists.</summary>
    internal static bool VerifyDb(string path)
    {
        try
        {
            using var conn = OpenNoPool(path);
            if (DatabaseManager.QuickCheck(conn) != "ok") return false;
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table'";
            // A database with no tables at all passes quick_check. Requiring at least one table
            // stops an empty image from being accepted as a salvage or backup.
            return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L) > 0;
        }
        catch { return false; }
    }

    private static List<string> GetUserTables(SqliteConnection conn)
    {
        var tables = new List<string>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var name = r.GetString(0);
            // Skip SQLite bookkeeping, full-text search tables and internal V2 tables.
            if (name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)) continue;
            // The prefix match removes the full-text table and every shadow table derived from its
            // name. None of them is copied into the export image.
            if (name.StartsWith("DocumentsFTS", StringComparison.OrdinalIgnoreCase)) continue; // FTS shadow tables
            if (name.EndsWith("_v2", StringComparison.OrdinalIgnoreCase)) continue;              // internal V2 bookkeeping
            tables.Add(name);
        }
        return tables;
    }

    private static List<string> ColumnNames(SqliteConnection conn, string table)
    {
        var cols = new List<string>();
        using var cmd = conn.CreateCommand();
        // Column 1 of table_info is the column name. An unknown table returns no rows, giving an
        // empty list, so CopyTableRows copies nothing.
        cmd.CommandText = "PRAGMA table_info(\"" + table + "\")";
        using var r = cmd.ExecuteReader();
        while (r.Read()) cols.Add(r.GetString(1));
        return cols;
    }

    /// <summary>Tables counted so the user can compare before/after and know what was lost.</summary>
    private static readonly string[] CoreTables =
        { "Clients", "Documents", "Tasks", "Events", "Invoices",
          "Companies", "Users", "TimeEntries" };

    private static Dictionary<string, long> TryRowCounts(string dbPath)
    {
        var d = new Dictionary<string, long>();
        try
        {
            using var conn = OpenNoPool(dbPath);
            foreach (var table in CoreTables)
            {
                try
                {
                    using var cmd = conn.CreateCommand();
                    // A table missing from this schema throws and is left out of the dictionary.
                    // The before/after counts therefore list only the core tables that exist.
                    cmd.CommandText = "SELECT count(*) FROM \"" + table + "\"";
                    d[table] = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
                }
                catch { /* table doesn't exist in this schema — just skip */ }
            }
        }
        catch { }
        return d;
    }

    private static int TryCountUsers(string dbPath)
    {
        try
        {
            using var conn = OpenNoPool(dbPath);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM Users";
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        catch { return 0; }
    }

    private static string? TryGetSampleCiphertext(string dbPath)
    {
        try
        {
            using var conn = OpenNoPool(dbPath);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT FullNameEncrypted FROM Users WHERE FullNameEncrypted IS NOT NULL AND FullNameEncrypted <> '' LIMIT 1";
            // The cast yields null for any non-text value, which the caller treats as no usable
            // sample.
            return cmd.ExecuteScalar() as string;
        }
        catch { return null; }
    }

    /// <summary>
    /// Both guardian folders live beside the DB, so pointing the app at any folder carries its
    /// recovery evidence with it. Ensures the DB's own folder exists too — a custom DB
    /// location can point at a folder that has never been created.
    /// </summary>
    private static void EnsureGuardianFoldersIn(string dbDir)
    {
        try
        {
            Directory.CreateDirectory(dbDir);
            Directory.CreateDirectory(QuarantineFolderIn(dbDir));
            // These are the only two folders EnumerateBackupsNewestFirst reads, so a zip anywhere
            // else is never a restore candidate.
            Directory.CreateDirectory(Path.Combine(dbDir, "backups", "auto"));
            Directory.CreateDirectory(Path.Combine(dbDir, "backups", "manual"));
        }
        catch { }
    }

    /// <summary>
    /// SQLite companion files that belong to the same database. THE FULL SET matters:
    /// leave a stale journal or WAL beside a replaced .db and SQLite would apply it to
    /// the new file on the next open.
    /// </summary>
    private static IEnumerable<string> DbCompanions(string dbPath)
        => new[] { dbPath, dbPath + "-wal", dbPath + "-shm", dbPath + "-journal" };

    /// <summary>
    /// Evicts every pooled connection SQLite holds against any file, so DELETE / File.Copy
    /// of our DB files is not blocked by our own handles on Windows.
    /// </summary>
    private static void ClearPools()
    {
        try { SqliteConnection.ClearAllPools(); } catch { /* best-effort, never block recovery */ }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
    private static bool IsFolderWritable(string folder)
    {
        try
        {
            // The probe file is created and deleted in the DB folder itself, which tests the exact
            // location every later repair writes to.
            var probe = Path.Combine(folder, $".write_probe_{Guid.NewGuid():N}");
            File.WriteAllText(probe, "1");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Backups and repairs can need a multiple of the DB size. Warn early so a "successful"
    /// repair isn't immediately followed by a write failure when the disk fills.
    /// </summary>
    private static string? CheckDiskSpace(string dbPath, Action<string> Log)
    {
        try
        {
            long dbSize = File.Exists(dbPath) ? new FileInfo(dbPath).Length : 0;
            // Threshold: 2× the DB size, floored at 64 MB absolute.
            long needed = Math.Max(dbSize * 2, 64L * 1024 * 1024);
            // The fallback root is used only when GetPathRoot returns null for the resolved path.
            var root = Path.GetPathRoot(Path.GetFullPath(dbPath)) ?? "C:\\";
            var di = new DriveInfo(root);
            if (di.AvailableFreeSpace < needed)
            {
                // Both figures are whole megabytes by integer division, so 1.9 MB free prints as 1
                // MB.
                var msg = $"Low disk space: {di.AvailableFreeSpace / (1024 * 1024)} MB free, " +
                          $"~{needed / (1024 * 1024)} MB recommended for backups/repairs.";
                Log("[GUARDIAN] " + msg);
                return msg;
            }
        }
        catch { /* non-fatal — don't gate startup on a diagnostics probe */ }
        return null;
    }

    /// <summary>
    /// Entry lookup is by exact name at the archive root. A corrupt zip throws, and
    /// EnsureKeyIntegrity catches that per backup and moves on.
    /// </summary>
    private static byte[]? ReadZipEntryBytes(string zipPath, string entryName)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var entry = zip.GetEntry(entryName);
        if (entry == null) return null;
        using var s = entry.Open();
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    // ── Notice sink ──────────────────────────────────────────────────────────

    // Serialises appends to guardian.log across concurrent callers.
    private static readonly object _logLock = new();

    private static void WriteNoticeTo(string path, RecoveryNotice notice, Action<string> Log)
    {
        try
        {
            var json = JsonSerializer.Serialize(notice, new JsonSerializerOptions { WriteIndented = true });
            // recovery_notice.json holds a single notice, and every write replaces the previous
            // one. If both EnsureHealthy and EnsureMigrated write during one startup, only the
            // later notice survives.
            File.WriteAllText(path, json);
            Log($"[GUARDIAN] Recovery notice written ({notice.Kind}).");
        }
        catch (Exception ex)
        {
            Log($"[GUARDIAN] Could not write recovery notice: {ex.Message}");
        }
    }

    /// <summary>
    /// QuarantinePath is filled in by the migration path after the restore. MigrationError is set
    /// only when the live migration of a restored backup failed.
    /// </summary>
    private sealed class RestoreResult
    {
        public string? QuarantinePath;
        public string BackupName = "";
        public string BackupDate = "";
        public string? MigrationError;
    }

    private sealed class KeyOutcome
    {
        public bool Restored, Problem;
        public string? SourceBackup, SourceBackupDate;
    }

    /// <summary>
    /// Result of the schema-migration step run by EnsureMigrated.
    ///
    /// A non-null Detail is surfaced to the user.
    /// <para>
    /// The application must never be a hard gate on its own data migration.
    /// Migration failures degrade features gracefully: the database is left intact,
    /// the app still runs, and on the next boot the guardian retries.
    /// </para>
    /// </summary>
    public sealed class MigrationReport
    {
        /// <summary>
        /// Migrated is true only after a successful in-place migration or a backup restore that
        /// then migrated live.
        /// </summary>
        public bool Migrated { get; set; }

        public bool Fatal { get; set; }

        /// <summary>
        /// Outcome is one of "ok", "ok-after-retry", "restored", "blocked-structural" or
        /// "blocked-environment".
        /// </summary>
        public string Outcome { get; set; } = "ok";

        /// <summary>The user-visible text, or null if nothing happened.</summary>
        public string? Detail { get; set; }

        /// <summary>Schema version actually reached.</summary>
        public long SchemaVersion { get; set; }

        /// <summary>
        /// The target is captured when the report is built, so it matches the CurrentSchemaVersion
        /// this process is running with.
        /// </summary>
        public long TargetVersion { get; set; } = DatabaseManager.CurrentSchemaVersion;

        /// <summary>
        /// Zero unless the migration failed this launch; otherwise it is the persisted count for
        /// the current episode.
        /// </summary>
        public int ConsecutiveFailures { get; set; }
        public string? Error { get; set; }
        public RecoveryNotice? Notice { get; set; }

        public override string ToString() =>
            $"Migrated={Migrated} outcome={Outcome} schema=v{SchemaVersion}/v{TargetVersion}" +
            (ConsecutiveFailures > 0 ? $" consecutiveFailures={ConsecutiveFailures}" : "") +
            (Fatal ? " FATAL" : "") +
            (Error == null ? "" : " — " + Error);
    }

    /// <summary>
    /// Migrates the schema to the running version WITHOUT ever preventing the
    /// application from starting.
    ///
    /// <para>Why this exists: <c>EnsureHealthy</c> only repairs *unreadable* files.
    /// A database that opens and passes quick_check can still fail when a schema
    /// change will not run against it — a transient lock, pool handle or antivirus
    /// denial that a retry fixes, or genuine incompatibility of the file itself.</para>
    ///
    /// <para>Flow (always best-effort, never throws):</para>
    /// <list type="number">
    /// <item>retry <c>RunMigrations</c> a few times (transient lock clears);</item>
    /// <item>classify the failure: a clean migration on a file copy ⇒ the failure was
    /// environmental and the file's own data migrates; a failing copy ⇒ genuinely structural;</item>
    /// <item>structural with verified backups ⇒ walk them newest→oldest, keep the first
    /// whose contents migrate cleanly (this is why recovery is not just "latest zip");</item>
    /// <item>otherwise ⇒ report instead of dying.</item>
    /// </list>
    /// </summary>
    public static MigrationReport EnsureMigrated(string dbPath, Action<string>? log = null)
    {
        var dbDir = SafeDirectoryOf(dbPath);
        var logPath = Path.Combine(dbDir, "guardian.log");
        void Log(string m)
        {
            lock (_logLock)
            {
                try { File.AppendAllText(logPath,
                      $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {m}{Environment.NewLine}"); }
                catch { }
            }
            Console.WriteLine(m);
            log?.Invoke(m);
        }

        var report = new MigrationReport();
        try
        {
            // ── 1. Retry the real migration in place ─────────────────────────────
            Exception? last = null;
            for (int attempt = 1; attempt <= MigrationAttempts; attempt++)
            {
                try
                {
                    // A new DatabaseManager is created on each attempt, so a retry runs against a
                    // fresh manager after pools were cleared. The sleeps are 400 ms and then 800
                    // ms.
                    new DatabaseManager(dbPath).RunMigrations();
                    report.Migrated = true;
                    report.Outcome = attempt == 1 ? "ok" : "ok-after-retry";
                    report.SchemaVersion = TryReadVersion(dbPath);
                    if (attempt > 1)
                        Log($"[GUARDIAN] Migrations succeeded on attempt {attempt}.");
                    // Healthy again — drop any stale record of an earlier failure.
                    ClearMigrationFailure(dbDir, Log);
                    return report;
                }
                catch (Exception ex)
                {
                    last = ex;
                    Log($"[GUARDIAN] Migration attempt {attempt}/{MigrationAttempts} failed " +
                        $"({ex.GetType().Name}): {ex.Message}");
                    if (attempt < MigrationAttempts)
                    {
                        // A fresh connection may succeed where the pooled one hit a transient
                        // lock. The DB is never moved, deleted or damaged by this branch.
                        ClearPools();
                        Thread.Sleep(400 * attempt);  // brief, increasing backoff
                    }
                }
            }

            report.Error = last?.Message;
            // -1 here means the version could not be read from the live file.
            report.SchemaVersion = TryReadVersion(dbPath);

            // ── 2. Decide structural vs environmental ────────────────────────────
            bool structural = IsFailureStructural(dbPath, Log);
            Log("[GUARDIAN] Migration failure classified as " +
                (structural ? "STRUCTURAL (travels with the data)" : "ENVIRONMENTAL (the data itself migrates)") + ".");

            // ── 3. Structural ⇒ find a backup that migrates cleanly ──────────────
            RestoreResult? restored = null;
            if (structural)
            {
                restored = TryRestoreMigratableBackup(dbPath, dbDir, Log);
                // A restore whose live migration still failed has already replaced the file. It
                // falls through so the blocked notice below can say which backup is now live.
                if (restored != null && restored.MigrationError == null)
                {
                    report.Migrated = true;
                    report.Outcome = "restored";
                    report.SchemaVersion = TryReadVersion(dbPath);
                    ClearMigrationFailure(dbDir, Log);
                    report.Notice = new RecoveryNotice
                    {
                        Kind = "migration-restored",
                        Severity = "warning",
                        QuarantinePath = restored.QuarantinePath,
                        RestoredFromBackup = restored.BackupName,
                        BackupDate = restored.BackupDate,
                        RowCountsAfter = TryRowCounts(dbPath),
                        Detail = "The database could not be updated to the version this release " +
                                 "needs, and the problem was in the database file itself. It has " +
                                 "been restored from the most recent backup that updates cleanly. " +
                                 "Changes made after that backup may be missing; the original file " +
                                 "was preserved and not deleted."
                    };
                    WriteNoticeTo(NoticePathIn(dbDir), report.Notice, Log);
                    report.Detail = report.Notice.Detail;
                    Log($"[GUARDIAN] Migration recovered by restoring '{restored.BackupName}'.");
                    return report;
                }
            }

            // ── 4. Everything else: report, never crash ──────────────────────────
            // Escalation counter: persist how many launches in a row the same class of
            // failure survived on a given target schema. A first failure gets a reassuring
            // "will try again" message; a structural failure that keeps repeating gets an
            // honest one instead of promising an automatic retry forever.
            var cls = structural ? "structural" : "environment";
            var state = RecordMigrationFailure(dbDir, cls, report.Error, Log);
            report.ConsecutiveFailures = state.ConsecutiveFailures;

            // Only a structural failure that outlived the grace launches is reported as fatal.
            // Environmental failures (locks, antivirus) may fix themselves on a later launch
            // and are never promoted just because they repeated.
            report.Outcome = structural ? "blocked-structural" : "blocked-environment";
            // Worked example with StructuralGraceLaunches = 1. The first structural failure
            // records 1, which is not greater than 1, so the kind is "migration-degraded". A
            // second consecutive structural failure on the same target records 2, so the kind is
            // "migration-blocked". Environmental failures are never fatal, however many times they
            // repeat.
            report.Fatal = structural && state.ConsecutiveFailures > StructuralGraceLaunches;

            var blockedNotice = new RecoveryNotice
            {
                Kind = report.Fatal
                    ? "migration-blocked"
                    : structural ? "migration-degraded" : "migration-deferred",
                Severity = report.Fatal || structural ? "error" : "warning",
                SchemaVersion = report.SchemaVersion,
                RequiredVersion = report.TargetVersion,
                Error = report.Error,
                QuarantinePath = restored?.QuarantinePath,
                RestoredFromBackup = restored?.BackupName,
                BackupDate = restored?.BackupDate,
                Detail = BuildBlockedDetail(structural, report.Fatal, report.SchemaVersion,
                                            report.Error) +
                         (restored == null ? "" : $" The database was nevertheless replaced by the backup " +
                          $"'{restored.BackupName}', so changes made after that backup are missing from it; " +
                          $"the original file was preserved at {restored.QuarantinePath}.")
            };

            WriteNoticeTo(NoticePathIn(dbDir), blockedNotice, Log);
            report.Notice = blockedNotice;
            report.Detail = blockedNotice.Detail;

            Log($"[GUARDIAN] Schema stuck at v{report.SchemaVersion}, need v{report.TargetVersion} " +
                $"({cls}, consecutive failure #{state.ConsecutiveFailures})" +
                (report.Fatal ? " — FATAL." : " — continuing."));

            return report;
        }
        catch (Exception ex)
        {
            // The ladder itself failed. Still not fatal — the report says so and the caller
            // continues into the main window.
            Log($"[GUARDIAN] Migration ladder unexpected error ({ex.GetType().Name}): {ex.Message}");
            report.Migrated = false;
            // Fatal stays false and no notice file is written on this path. The caller only gets
            // Detail.
            report.Outcome = "blocked-environment";
            // An error from the retry loop is kept in preference to the ladder's own exception.
            report.Error ??= ex.Message;
            report.Detail = "The database could not be updated and the automatic repair itself failed. " +
                            "The application will try again the next time it starts.";
            return report;
        }
    }

    /// <summary>
    /// The user-facing sentence for each outcome. Kept separate from the machinery above so
    /// the wording can be reviewed as content without reading SQLite.
    /// </summary>
    private static string BuildBlockedDetail(bool structural, bool fatal, long have, string? error)
    {
        var versions = $" (the database is at version {have}, this release needs {DatabaseManager.CurrentSchemaVersion}.)";
        var reported = error == null ? "" : " Reported error: " + error;
        return fatal
            ? "The database could not be updated to the version this release needs, and no backup " +
              "could repair it. The application will not run against a database it does not " +
              "understand, because features added in this update — including safeguards on the " +
              "Team panel — would silently not work." + versions + reported
            : structural
                ? "The database could not be updated to the version this release needs, and no " +
                  "backup could repair it. Features added in this update may be missing or behave " +
                  "incorrectly. Restore a backup, or contact support before relying on anything new." +
                  versions + reported
                : "The database could not be updated this time — the file itself is fine, so " +
                  "something is holding it open or blocking writes (antivirus, a backup tool, or a " +
                  "second copy of the application). Features added in this update may be missing " +
                  "until it succeeds. The application will try again automatically the next time it " +
                  "starts." + versions + reported;
    }

    /// <summary>
    /// True when a fresh copy of this database refuses the same migration.
    ///
    /// This is the line between "the update never finished" and "this particular database can
    /// never be updated". Only the latter is worth a backup restore.
    /// </summary>
    private static bool IsFailureStructural(string dbPath, Action<string> Log)
    {
        var probe = Path.Combine(Path.GetTempPath(), $"ds_migprobe_{Guid.NewGuid():N}.db");
        try
        {
            try
            {
                using (var conn = OpenNoPool(dbPath))
                {
                    // VACUUM INTO writes a complete standalone copy, including committed WAL
                    // content. Migrations tried on it cannot alter the live file.
                    Exec(conn, "VACUUM INTO '" + probe.Replace("'", "''") + "'");
                }
                ClearPools();
            }
            catch (Exception ex)
            {
                Log($"[GUARDIAN] Could not take a probe copy ({ex.GetType().Name}): {ex.Message} " +
                    "— treating the failure as environmental.");
                // If no copy can be taken, the data is never blamed, so no backup restore is
                // attempted.
                return false;
            }

            try
            {
                new DatabaseManager(probe).RunMigrations();
                Log("[GUARDIAN] Probe copy migrated cleanly — the database itself is fine.");
                return false;
            }
            catch (Exception ex)
            {
                Log($"[GUARDIAN] Probe copy failed the same way ({ex.GetType().Name}): {ex.Message}");
                return true;
            }
        }
        finally
        {
            // Pooled handles to the probe copy are evicted first so the delete of the temp file is
            // not blocked.
            ClearPools();
            TryDelete(probe);
        }
    }

    /// <summary>
    /// Walks backups newest → oldest, keeping the first whose contents migrate cleanly.
    ///
    /// "Latest backup" is NOT the same as "restorable backup": when the database is what
    /// blocks the migration, every recent zip tends to hold an image of the same bad file.
    /// <para>
    /// The LIVE file is quarantined as a byte copy before it is replaced, just as the
    /// corruption path does in <see cref="QuarantineDb"/>.
    /// </para>
    /// </summary>
    private static RestoreResult? TryRestoreMigratableBackup(string dbPath, string dbDir,
                                                             Action<string> Log)
    {
        // Materialised once so the count can be reported and the ordering is not recomputed per
        // loop.
        var backups = EnumerateBackupsNewestFirst(dbDir).ToList();
        if (backups.Count == 0)
        {
            Log("[GUARDIAN] No backups available to repair the schema.");
            return null;
        }

        foreach (var zip in backups)
        {
            // Each candidate is proven on a scratch copy before the live file is quarantined or
            // touched.
            if (!BackupMigratesCleanly(zip, Log)) continue;

            // A fresh quarantine copy is taken for each backup actually restored, so every
            // replacement of the live file is preceded by its own preserved copy.
            var qp = QuarantineDbIn(dbPath, QuarantineFolderIn(dbDir), Log);
            if (qp == null)
            {
                // No copy of the live file means no record — do not touch it.
                Log($"[GUARDIAN] Refusing to restore '{zip.Name}': the live database could not " +
                    "be copied to quarantine first, and replacing it would destroy the only copy.");
                return null;
            }

            var restored = RestoreFromZipInto(zip, dbPath, dbDir, Log);
            if (restored == null)
            {
                Log($"[GUARDIAN] Restore of '{zip.Name}' failed — trying the next backup.");
                continue;
            }
            restored.QuarantinePath = qp;

            // Prove it on the LIVE file, not just on the copy we verified against.
            try
            {
                // The restored live file is migrated again because the scratch migration was
                // thrown away with its folder.
                new DatabaseManager(dbPath).RunMigrations();
                Log($"[GUARDIAN] Restored '{zip.Name}' and migrated it live (original preserved at {qp}).");
                return restored;
            }
            catch (Exception ex)
            {
                // Should not happen — the restored file matches the copy that migrated — but if
                // it does the restore is not authoritative, so say so: the live file IS that
                // backup now, and the caller must report it as such.
                Log($"[GUARDIAN] Restored '{zip.Name}' but the live migration still failed " +
                    $"({ex.GetType().Name}): {ex.Message}");
                restored.MigrationError = ex.Message;
                return restored;
            }
        }

        Log($"[GUARDIAN] Inspected {backups.Count} backup(s); none reaches schema v{DatabaseManager.CurrentSchemaVersion}.");
        return null;
    }

    /// <summary>
    /// Extracts a backup into a scratch folder and confirms THAT image migrates — never the
    /// live file. The scratch folder is removed either way.
    /// </summary>
    private static bool BackupMigratesCleanly(FileInfo zip, Action<string> Log)
    {
        var scratch = Path.Combine(Path.GetTempPath(), $"ds_migtry_{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(scratch);
            ZipFile.ExtractToDirectory(zip.FullName, scratch, overwriteFiles: true);

            // Only an entry named ixrira.db at the zip root is considered; a backup laid out
            // differently is skipped as missing.
            var candidate = Path.Combine(scratch, "ixrira.db");
            if (!File.Exists(candidate) || !VerifyDb(candidate))
            {
                Log($"[GUARDIAN] Backup '{zip.Name}' is missing or fails verification — skipping.");
                return false;
            }

            new DatabaseManager(candidate).RunMigrations();
            Log($"[GUARDIAN] Backup '{zip.Name}' migrates cleanly to v{DatabaseManager.CurrentSchemaVersion}.");
            return true;
        }
        catch (Exception ex)
        {
            Log($"[GUARDIAN] Backup '{zip.Name}' does not migrate ({ex.GetType().Name}): {ex.Message}");
            return false;
        }
        finally
        {
            // Release pooled handles to the scratch files before deleting the folder.
            try { ClearPools(); } catch { }
            // The scratch folder holds a migrated copy and is discarded, so a candidate's
            // migration never reaches the live file.
            try { if (Directory.Exists(scratch)) Directory.Delete(scratch, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Records one more failure of the SAME target schema, so a later launch can say
    /// something true instead of promising an automatic retry forever.
    /// </summary>
    private static MigrationState RecordMigrationFailure(string dbDir, string cls,
                                                         string? error, Action<string> Log)
    {
        var s = ReadMigrationState(dbDir);
        var now = DateTime.UtcNow.ToString("o");

        // A change of target schema or of failure class starts a NEW episode. Counting a
        // different problem toward the first one's escalation would be a false report.
        if (s.TargetVersion != DatabaseManager.CurrentSchemaVersion || s.LastClass != cls)
            s = new MigrationState { TargetVersion = DatabaseManager.CurrentSchemaVersion, LastClass = cls, FirstFailedAt = now };

        // Counting starts at 1 for the first failure of an episode. An alternation such as
        // structural, environment, structural therefore resets each time and never escalates.
        s.ConsecutiveFailures++;
        s.LastError = error;
        s.LastFailedAt = now;

        WriteMigrationState(dbDir, s, Log);
        return s;
    }

    /// <summary>Deletes the record once a migration run succeeds — the episode is over.</summary>
        private static void ClearMigrationFailure(string dbDir, Action<string> Log)
    {
        try
        {
            var statePath = MigrationStatePathIn(dbDir);
            // The state file is deleted before the notice is inspected. A malformed notice that
            // makes Deserialize throw is logged, and the failure count is already reset at that
            // point.
            if (File.Exists(statePath)) { File.Delete(statePath); Log("[GUARDIAN] Schema is current — cleared the recorded migration failure."); }

            // Also clear only OUR deferred/degraded/blocked notice on success — NEVER another kind.
            var noticePath = NoticePathIn(dbDir);
            if (File.Exists(noticePath))
            {
                var kind = JsonSerializer.Deserialize<RecoveryNotice>(
                    File.ReadAllText(noticePath))?.Kind;
                // Only the three migration kinds are removed. A corruption, restore or key notice
                // written in the same launch stays visible after a successful migration.
                if (kind is "migration-deferred" or "migration-degraded" or "migration-blocked")
                {
                    File.Delete(noticePath);
                    Log("[GUARDIAN] Cleared the stale migration notice.");
                }
            }
        }
        catch (Exception ex) { Log("[GUARDIAN] Could not clear migration failure state: " + ex.Message); }
    }

    private static MigrationState ReadMigrationState(string dbDir)
    {
        try
        {
            var p = MigrationStatePathIn(dbDir);
            if (!File.Exists(p)) return new MigrationState();
            return JsonSerializer.Deserialize<MigrationState>(File.ReadAllText(p))
                   ?? new MigrationState();
        }
        catch { return new MigrationState(); }
    }

    private static void WriteMigrationState(string dbDir, MigrationState state, Action<string> Log)
    {
        try
        {
            File.WriteAllText(MigrationStatePathIn(dbDir),
                JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Log("[GUARDIAN] Could not persist migration failure state: " + ex.Message); }
    }

    // ── Auxiliary helpers ────────────────────────────────────────────────────

    private static string SafeDirectoryOf(string dbPath)
    {
        // GetFullPath throws on an invalid path and GetDirectoryName returns null for a root. Both
        // fall back to the application folder.
        try { return Path.GetDirectoryName(Path.GetFullPath(dbPath)) ?? AppPaths.AppFolder; }
        catch { return AppPaths.AppFolder; }
    }

    private static string NoticePathIn(string dbDir) => Path.Combine(dbDir, "recovery_notice.json");

    private static string MigrationStatePathIn(string dbDir) =>
        Path.Combine(dbDir, "migration_state.json");

    private static string QuarantineFolderIn(string dbDir) =>
        Path.Combine(dbDir, "backups", "corrupt");

    private static IEnumerable<FileInfo> EnumerateBackupsNewestFirst(string dbDir)
    {
        var all = new List<FileInfo>();
        foreach (var sub in new[] { Path.Combine(dbDir, "backups", "auto"),
                                    Path.Combine(dbDir, "backups", "manual") })
        {
            if (Directory.Exists(sub))
                all.AddRange(new DirectoryInfo(sub).GetFiles("*.zip"));
        }
        // Backups from auto and manual are merged and ordered by last-write time, not by file
        // name. Equal times keep auto before manual because the ordering is stable.
        return all.OrderByDescending(f => f.LastWriteTimeUtc);
    }

    /// <summary>
    /// Copies the live db (and its wal/shm) into the quarantine folder.
    /// Returns the new file path, or null if the quarantine folder could not be written.
    /// </summary>
    private static string? QuarantineDbIn(string dbPath, string quarantineFolder, Action<string> Log)
    {
        try
        {
            Directory.CreateDirectory(quarantineFolder);
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var dest = Path.Combine(quarantineFolder, $"ixrira.unmigratable-{stamp}.db");

            // Same handle-evict step as the corruption path — on Windows File.Copy of a file
            // SQLite still holds open can throw IOException.
            ClearPools();
            File.Copy(dbPath, dest, overwrite: false);

            foreach (var ext in new[] { "-wal", "-shm" })
            {
                var companion = dbPath + ext;
                if (File.Exists(companion))
                {
                    try { File.Copy(companion, dest + ext, overwrite: false); }
                    catch { /* companion locked — the .db copy still captures the data */ }
                }
            }

            var key = Path.Combine(SafeDirectoryOf(dbPath), "server.key");
            if (File.Exists(key))
            {
                try { File.Copy(key, Path.Combine(quarantineFolder, $"server.unmigratable-{stamp}.key"), overwrite: false); }
                catch { /* non-fatal */ }
            }

            Log($"[GUARDIAN] Preserved the un-migratable database → {dest}");
            return dest;
        }
        catch (Exception ex)
        {
            Log($"[GUARDIAN] Could not preserve the un-migratable database ({ex.GetType().Name}): {ex.Message}");
            return null;
        }
    }

    private static RestoreResult? RestoreFromZipInto(FileInfo zip, string dbPath, string dbDir,
                                                     Action<string> Log)
    {
        var tmp = Path.Combine(Path.GetTempPath(), $"ds_migrestore_{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(tmp);
            ZipFile.ExtractToDirectory(zip.FullName, tmp, overwriteFiles: true);

            // RestoreFromZipInto does not quarantine the live file itself. Recover only calls it
            // after QuarantineDb succeeded, and TryRestoreMigratableBackup only after
            // QuarantineDbIn succeeded.
            var candidate = Path.Combine(tmp, "ixrira.db");
            // The zip must contain an entry named ixrira.db at its root that passes VerifyDb.
            // Otherwise null is returned and the live file is not touched.
            if (!File.Exists(candidate) || !VerifyDb(candidate)) return null;

            // The database is replaced before the key. If the key step fails, the restored data
            // stays in place and only a log line records it.
            ReplaceLiveDatabase(candidate, dbPath, Log);

            // Restoring the DB without its key would leave encrypted fields unreadable: the
            // DB was encrypted under a key the app may no longer have. The old key is
            // preserved first.
            var keyFile = Path.Combine(tmp, "server.key");
            var liveKey = Path.Combine(dbDir, "server.key");
            // Only a 32-byte key from the same zip is installed. A backup without a key, or with a
            // key of any other length, leaves the live key file unchanged.
            if (File.Exists(keyFile) && new FileInfo(keyFile).Length == 32)
            {
                try
                {
                    if (File.Exists(liveKey))
                    {
                        var qdir = QuarantineFolderIn(dbDir);
                        Directory.CreateDirectory(qdir);
                        // The old key copy and the key write share one try block. If preserving
                        // the current key throws, the new key is not written.
                        File.Copy(liveKey, Path.Combine(qdir,
                            $"server.replaced-{DateTime.Now:yyyyMMdd_HHmmss_fff}.key"), overwrite: false);
                    }
                    Auth.EncryptionService.WriteKeyFile(liveKey, File.ReadAllBytes(keyFile));
                    Log("[GUARDIAN] Restored server.key from the same backup.");
                }
                catch (Exception ex)
                {
                    Log($"[GUARDIAN] DB restored, but key restore failed (non-fatal): {ex.GetType().Name}: {ex.Message}");
                }
            }

            // BackupDate is the zip's last-write time in UTC, in round-trip ("o") format, not a
            // time read from the archive contents.
            return new RestoreResult { BackupName = zip.Name, BackupDate = zip.LastWriteTimeUtc.ToString("o") };
        }
        catch (Exception ex)
        {
            Log($"[GUARDIAN] Restore from '{zip.Name}' failed ({ex.GetType().Name}): {ex.Message}");
            return null;
        }
        finally
        {
            try { if (Directory.Exists(tmp)) Directory.Delete(tmp, recursive: true); } catch { }
        }
    }

    /// <summary>Persisted record of consecutive migration failures for one target schema.</summary>
    private sealed class MigrationState
    {
        public long TargetVersion { get; set; }

        public int ConsecutiveFailures { get; set; }

        /// <summary>
        /// "structural" or "environment" once a failure is recorded; the empty default never
        /// matches either.
        /// </summary>
        public string LastClass { get; set; } = "";

        /// <summary>
        /// UTC timestamps in round-trip ("o") format, set when the episode starts and on each
        /// failure.
        /// </summary>
        public string FirstFailedAt { get; set; } = "";

        public string LastFailedAt { get; set; } = "";

        public string? LastError { get; set; }
    }
}
