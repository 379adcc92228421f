using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Microsoft.Data.Sqlite;

namespace IxriRa.Core;

/// <summary>
/// Reads the documents a first run had to leave behind, one at a time, in the
/// background.
///
/// A first run only extracts text the archive already carries. Everything it
/// cannot read from its own text layer is left here as a placeholder row and
/// put under this service — the scans, the images and the files whose text
/// reads as nothing else but mojibake.
///
/// A document either gets real text or it stays pending. A pending row whose
/// file is gone and that carries no text is removed.
///
/// It works to a budget: one file at a time, below normal priority, OCR only.
/// Documents that failed are not attempted again for the rest of the session.
///
/// This is autonomous. Nothing here opens a file dialog, asks a question or
/// needs the user to be watching.
/// </summary>
public sealed class DeferredOcrService
{
    /// <summary>
    /// Placeholder format is this prefix, the OcrReason name, a closing ']', and optionally a
    /// newline plus carried text. For example, "[OCR_PENDING:ScannedPdf]\nabc". The prefix is
    /// spliced into SQL as a literal, so it must never contain a single quote.
    /// </summary>
    internal const string PendingPrefix = "[OCR_PENDING:";

    /// <summary>True when the stored text is a pending placeholder.</summary>
    public static bool IsPendingText(string extractedText) =>
        extractedText != null && extractedText.StartsWith(PendingPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Builds the SQL predicate for a pending row: an empty last-modified and
    /// text that starts with the pending prefix.
    /// </summary>
    public static string PendingSqlPredicate(string alias = "")
    {
        // An empty alias yields bare column names. "d" yields "d.LastModified" and
        // "d.ExtractedText".
        string prefix = string.IsNullOrEmpty(alias) ? "" : alias + ".";
        // COALESCE makes NULL count as empty. SUBSTR compares the first PendingPrefix.Length (13)
        // characters. A row with the prefix but a non-empty LastModified is not pending here, even
        // though IsPendingText would say it is.
        return $"(COALESCE({prefix}LastModified,'') = '' " +
               $"AND SUBSTR(COALESCE({prefix}ExtractedText,''),1,{PendingPrefix.Length}) = '{PendingPrefix}')";
    }

    public static DeferredOcrService Instance { get; } = new();

    /// <summary>Set once, by the entry point, after every instance is created.</summary>
    public static bool AutoStartEnabled { get; set; } = true;

    private readonly OcrExtractor _ocr = new();
    private readonly DocumentRepository _repository = new();

    // 0 while free, 1 while a pass or an on-demand read is running.
    private int _running;

    /// <summary>
    /// Holds document ids, not paths. It lives only as long as this instance and is read and
    /// written under _stateLock.
    /// </summary>
    private readonly HashSet<int> _failedThisRun = [];
    private readonly object _stateLock = new();

    /// <summary>
    /// Only the most recent background pass. Its thread disposes it when the pass ends, which is
    /// why Stop tolerates ObjectDisposedException.
    /// </summary>
    private CancellationTokenSource? _cts;

    public bool IsRunning => Volatile.Read(ref _running) == 1;
    public string? CurrentFile { get; private set; }
    public int CompletedThisRun { get; private set; }
    public int FailedThisRun => CountFailed();
    public string? HaltReason { get; private set; }

    private int CountFailed()
    {
        lock (_stateLock) return _failedThisRun.Count;
    }

    /// <summary>
    /// How many documents are waiting. Read from the vault rather than held in
    /// memory.
    /// </summary>
    public static int CountPending()
    {
        try
        {
            using var conn = OpenVault();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM Documents WHERE " + PendingSqlPredicate("");
            // COUNT(*) comes back as a 64-bit integer, so it is converted rather than cast.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[OCR_BACKLOG] Could not count pending documents: {ex.Message}");
            // A failed count reads as an empty backlog, not as an error.
            return 0;
        }
    }

    /// <summary>
    /// The same number, readable from a draw path.
    ///
    /// A draw path must not block on the vault, so this returns a value that
    /// is allowed to be a few seconds stale and only queries again once it
    /// has expired.
    /// </summary>
    public static int CountPendingCached()
    {
        DateTime now = DateTime.UtcNow;
        // Example with the 3-second TTL: calls at 0 s, 1 s and 2.9 s share one query, and a call
        // at 3 s queries again. MinValue forces a query on the first call.
        if (now - _pendingHintAt < PendingHintTtl)
        {
            return Volatile.Read(ref _pendingHint);
        }

        // Two callers that both find the hint expired each run the query. The last write wins, and
        // either value is current.
        int count = CountPending();
        Volatile.Write(ref _pendingHint, count);
        _pendingHintAt = now;
        return count;
    }

    private static int _pendingHint;
    private static DateTime _pendingHintAt = DateTime.MinValue;
    private static readonly TimeSpan PendingHintTtl = TimeSpan.FromSeconds(3);

    private static SqliteConnection OpenVault()
    {
        var conn = new SqliteConnection($"Data Source={AppPaths.DbPath}");
        conn.Open();
        using var pragma = conn.CreateCommand();
        // Waits up to 5 seconds for a lock held by another connection before failing with
        // SQLITE_BUSY.
        pragma.CommandText = "PRAGMA busy_timeout = 5000;";
        pragma.ExecuteNonQuery();
        return conn;
    }

    internal readonly record struct PendingWrite(string FilePath, OcrReason Reason, string? CarriedText);

    /// <summary>
    /// Records pending-OCR documents: an empty last-modified and a placeholder
    /// that says why. One transaction, so a closed window cannot leave half of
    /// them recorded. Returns how many rows were actually written.
    /// </summary>
    internal static int WritePendingRows(
        IReadOnlyList<PendingWrite> rows,
        MemoryDiagnosticsLogger log)
    {
        // Returns before opening the vault, so an empty batch costs nothing.
        if (rows.Count == 0)
        {
            return 0;
        }

        int written = 0;
        try
        {
            using var conn = OpenVault();
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // An existing row keeps its FileName and other columns. Only its text is replaced by
            // the placeholder and LastModified is cleared, which makes it pending again.
            cmd.CommandText = @"
                INSERT INTO Documents (FilePath, FileName, ExtractedText, LastModified)
                VALUES (@FilePath, @FileName, @ExtractedText, '')
                ON CONFLICT(FilePath) DO UPDATE SET
                    ExtractedText = excluded.ExtractedText,
                    LastModified  = '';";
            // Parameters are created once and rebound for every row of the batch.
            var pFile = cmd.Parameters.Add("@FilePath", SqliteType.Text);
            var pName = cmd.Parameters.Add("@FileName", SqliteType.Text);
            var pText = cmd.Parameters.Add("@ExtractedText", SqliteType.Text);

            foreach (var row in rows)
            {
                string filename = Path.GetFileName(row.FilePath);
                // A row that throws is logged, skipped and not counted. The other rows still
                // commit with the transaction.
                try
                {
                    pFile.Value = row.FilePath;
                    pName.Value = filename;
                    pText.Value = ComposePendingText(row.Reason, row.CarriedText);
                    cmd.ExecuteNonQuery();
                    written++;
                    Console.WriteLine($"[OCR_PENDING] {filename} — in the archive, contents not read yet.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[DB_ERROR] Could not record {filename} as pending: {ex.Message}");
                }
            }
            tx.Commit();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DB_ERROR] Could not record {rows.Count} pending document(s): {ex.Message}");
            log.Warn($"[OCR_PENDING] write failed for {rows.Count} document(s): {ex.Message}");
            // Reaching here means Commit never ran, so disposing the transaction rolls back every
            // row of the batch.
            return 0;
        }

        log.Checkpoint("OCR_PENDING_WRITTEN", $"documents={written}");
        return written;
    }

    private static string ComposePendingText(OcrReason reason, string? carried)
    {
        if (!string.IsNullOrEmpty(carried))
        {
            return $"{PendingPrefix}{reason}]\n{carried}";
        }
        return $"{PendingPrefix}{reason}]";
    }

    private readonly record struct PendingDoc(int Id, string FilePath, OcrReason Reason, string? Carried);

    /// <summary>
    /// "[OCR_PENDING:GarbledPdf]\nhello" gives reason GarbledPdf and carried text "hello". A
    /// missing ']', an empty reason or an unknown name falls back to ScannedPdf.
    /// </summary>
    private static PendingDoc Parse(int id, string filePath, string storedText)
    {
        // The placeholder names the reason between the prefix and the first
        // ']'; whatever follows it is the carried text.
        int close = storedText.IndexOf(']');
        OcrReason reason = OcrReason.ScannedPdf;
        if (close > PendingPrefix.Length &&
            Enum.TryParse(storedText.Substring(PendingPrefix.Length, close - PendingPrefix.Length), out OcrReason parsed))
        {
            reason = parsed;
        }
        // Leading newlines are all trimmed, so carried text that began with blank lines loses
        // them.
        string carried = close >= 0 && close + 1 < storedText.Length
            ? storedText.Substring(close + 1).TrimStart('\n', '\r')
            : string.Empty;
        return new PendingDoc(id, filePath, reason, carried);
    }

    /// <summary>The pending rows, in id order.</summary>
    private List<(int Id, string FilePath)> LoadBacklog()
    {
        // On a read error the list stays empty, and the pass ends as if nothing were pending.
        var rows = new List<(int, string)>();
        try
        {
            using var conn = OpenVault();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Id, FilePath FROM Documents WHERE " + PendingSqlPredicate("") + " ORDER BY Id";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) rows.Add((reader.GetInt32(0), reader.GetString(1)));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[OCR_BACKLOG] Could not read the backlog: {ex.Message}");
        }
        return rows;
    }

    private static string? LoadStoredText(int id)
    {
        try
        {
            using var conn = OpenVault();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COALESCE(ExtractedText,'') FROM Documents WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", id);
            // Null when no row has this id. COALESCE turns a NULL text into "", which is then not
            // pending.
            return cmd.ExecuteScalar() as string;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[OCR_BACKLOG] Could not read document {id}: {ex.Message}");
            return null;
        }
    }

    private static void DropPendingRow(int id)
    {
        try
        {
            using var conn = OpenVault();
            using var cmd = conn.CreateCommand();
            // The pending predicate is repeated so a row that was read and stored since the
            // backlog snapshot is never deleted.
            cmd.CommandText = "DELETE FROM Documents WHERE Id = @id AND " + PendingSqlPredicate("");
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[OCR_BACKLOG] Could not drop stale pending row {id}: {ex.Message}");
        }
    }

    /// <summary>
    /// Starts a pass if one is not already running.
    ///
    /// The flag is claimed with an interlock rather than `IsRunning` being read
    /// and then set, so two passes never run at once.
    /// </summary>
    public void EnsureRunning()
    {
        // Only this automatic start is gated. DrainNow and ReadNow ignore AutoStartEnabled.
        if (!AutoStartEnabled) return;
        if (Interlocked.CompareExchange(ref _running, 1, 0) == 1) return;

        // A fresh source per pass, so a Stop aimed at an earlier pass does not cancel this one.
        var cts = new CancellationTokenSource();
        var thread = new Thread(() =>
        {
            try { DrainClaimed(cts.Token); }
            catch (Exception ex)
            {
                // The thread must not throw — an uncaught exception on it ends
                // the process.
                Console.WriteLine($"[OCR_BACKLOG] Pass ended badly: {ex.Message}");
            }
            finally { cts.Dispose(); }
        })
        {
            // A background thread does not keep the process alive at exit, so a pass can be cut
            // off mid-document.
            IsBackground = true,
            Name = "deferred-ocr",
            Priority = ThreadPriority.BelowNormal,
        };
        // Published before Start so a Stop issued right after EnsureRunning reaches this pass.
        _cts = cts;
        try
        {
            thread.Start();
        }
        catch
        {
            // The thread never ran, so its finally will not release anything. The flag is released
            // here or no pass could ever start again.
            cts.Dispose();
            Volatile.Write(ref _running, 0);
            throw;
        }
    }

    /// <summary>
    /// Returns true once no pass is running, or false if the deadline came
    /// first.
    /// </summary>
    public bool WaitForIdle(TimeSpan timeout)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        while (IsRunning)
        {
            if (DateTime.UtcNow >= deadline) return false;
            // A zero timeout returns false at once while a pass is running.
            Thread.Sleep(25);
        }
        return true;
    }

    /// <summary>Ask the pass to stop after the document it has open.</summary>
    public void Stop()
    {
        // Cancellation is checked only between documents. An OCR call in progress runs to its end.
        try { _cts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Forgets the documents that failed this session, so they are tried again.
    ///
    /// Refused while a pass is running: emptying the set under the pass's feet
    /// would let it attempt the document it just failed all over again for the
    /// rest of the run.
    /// </summary>
    public bool ResetFailures()
    {
        if (Volatile.Read(ref _running) == 1) return false;
        lock (_stateLock) _failedThisRun.Clear();
        HaltReason = null;
        return true;
    }

    /// <summary>
    /// Runs one pass to completion on the caller's thread. Returns 0 at once if
    /// a pass is already running.
    /// </summary>
    public int DrainNow(CancellationToken cancellationToken)
    {
        // This call does not check AutoStartEnabled and blocks the caller for the whole pass.
        if (Interlocked.CompareExchange(ref _running, 1, 0) == 1) return 0;
        return DrainClaimed(cancellationToken);
    }

    /// <summary>
    /// One pass. `_running` has already been won by the caller; this releases
    /// it however the pass ends.
    /// </summary>
    private int DrainClaimed(CancellationToken cancellationToken)
    {
        var log = MemoryDiagnosticsLogger.Instance;
        int read = 0;
        // Cleared per pass so a halt from an earlier pass is not reported again.
        HaltReason = null;

        try
        {
            var backlog = LoadBacklog();
            if (backlog.Count == 0) return 0;

            log.Checkpoint("OCR_BACKLOG_START", $"documents={backlog.Count}");
            Console.WriteLine($"[OCR_BACKLOG] {backlog.Count} document(s) to read.");

            for (int i = 0; i < backlog.Count; i++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // i counts every row reached, including ones skipped as failed or no longer
                    // pending.
                    Console.WriteLine($"[OCR_BACKLOG] Stopped after {i} of {backlog.Count}; the rest stay pending.");
                    break;
                }
                var (id, path) = backlog[i];
                lock (_stateLock)
                {
                    if (_failedThisRun.Contains(id)) continue;
                }

                // Read the placeholder now, not when the pass began: the
                // backlog was a snapshot, and a document taken as pending may
                // have been read in the meantime.
                string? stored = LoadStoredText(id);
                if (stored is null || !IsPendingText(stored))
                {
                    continue;
                }

                var doc = Parse(id, path, stored);
                CurrentFile = Path.GetFileName(path);
                using (AppBusyTracker.Begin("ocr-backlog"))
                {
                    // index and total refer to the whole snapshot, so skipped rows leave gaps in
                    // the numbering.
                    var outcome = ReadOne(doc, i, backlog.Count, log);
                    if (outcome == Outcome.Halt)
                    {
                        // Missing language data will affect every remaining
                        // document in the same way, so running on only burns
                        // the next few hours.
                        Console.WriteLine($"[OCR_BACKLOG] Halted: {HaltReason}");
                        log.Warn($"[OCR_BACKLOG] halted: {HaltReason}");
                        break;
                    }

                    // Halt never reaches this switch; the pass has already broken out above.
                    switch (outcome)
                    {
                        case Outcome.Read:
                            read++;
                            // Never reset here, so this accumulates across every pass and
                            // on-demand read of this instance.
                            CompletedThisRun++;
                            break;

                        case Outcome.Failed:
                            // The row stays pending in the vault; only this session skips it.
                            lock (_stateLock) _failedThisRun.Add(id);
                            break;

                        // The row is gone, so there is nothing to skip later.
                        case Outcome.Dropped:
                            break;
                    }
                }
            }

            // Each CountPending is a separate vault query; the two figures can differ.
            log.Checkpoint("OCR_BACKLOG_COMPLETE", $"read={read}  failed={CountFailed()}  outstanding={CountPending()}");
            Console.WriteLine($"[OCR_BACKLOG] Finished. Read {read}, {CountPending()} still pending.");
        }
        finally
        {
            CurrentFile = null;
            Volatile.Write(ref _running, 0);
        }
        return read;
    }

    /// <summary>
    /// Reads one document now, on the calling thread, ahead of the queue.
    ///
    /// Refused with "busy" while a pass is running. Returns the text, or why it
    /// was refused.
    /// </summary>
    public OcrReadResult ReadNow(int documentId)
    {
        if (Interlocked.CompareExchange(ref _running, 1, 0) == 1)
        {
            return new OcrReadResult(false, "busy", "");
        }

        try
        {
            string? stored = LoadStoredText(documentId);
            if (stored is null || !IsPendingText(stored))
            {
                return new OcrReadResult(false, "not-pending", "");
            }

            // The path lives on the row, not in the placeholder, so read that too.
            string? path = null;
            try
            {
                using var conn = OpenVault();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT FilePath FROM Documents WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", documentId);
                path = cmd.ExecuteScalar() as string;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[OCR_BACKLOG] Lookup failed for {documentId}: {ex.Message}");
            }
            if (string.IsNullOrEmpty(path))
            {
                return new OcrReadResult(false, "not-pending", "");
            }

            var doc = Parse(documentId, path, stored);
            CurrentFile = Path.GetFileName(path);
            // Filled by the handler below. Persist raises DocumentCompleted on this thread, and
            // _running keeps any pass from firing it meanwhile.
            string stored2 = "";
            void Handler(string _, string text) => stored2 = text;

            // Register the completion listener around the whole read and unregister
            // in a finally: an exception in ReadOne must not leave a stale handler
            // wired to a stack-local closure for the rest of the process.
            DocumentCompleted += Handler;
            try
            {
                Outcome result;
                using (AppBusyTracker.Begin("ocr-on-demand"))
                {
                    result = ReadOne(doc, 0, 1, MemoryDiagnosticsLogger.Instance);
                }
                if (result == Outcome.Read)
                {
                    CompletedThisRun++;
                    return new OcrReadResult(true, null, stored2);
                }
                if (result == Outcome.Halt)
                {
                    // A halt here does not add the document to the failed set; it stays pending.
                    return new OcrReadResult(false, HaltReason, "");
                }
                if (result == Outcome.Dropped)
                {
                    return new OcrReadResult(false, "missing-file", "");
                }
                // From here on, background passes in this session skip this document too.
                lock (_stateLock) _failedThisRun.Add(documentId);
                return new OcrReadResult(false, "failed", "");
            }
            finally
            {
                DocumentCompleted -= Handler;
            }
        }
        finally
        {
            CurrentFile = null;
            Volatile.Write(ref _running, 0);
        }
    }

    /// <summary>One document: read it whole, store what was read, or leave it pending.</summary>
    private Outcome ReadOne(
        PendingDoc doc,
        int index,
        int total,
        MemoryDiagnosticsLogger log)
    {
        string filename = Path.GetFileName(doc.FilePath);

        // File.Exists also returns false for a path that cannot be accessed, so such a file is
        // treated as gone.
        if (!File.Exists(doc.FilePath))
        {
            // A pending scan may still hold the text layer the first pass
            // carried, so losing the file must not take that away too.
            if (!string.IsNullOrWhiteSpace(doc.Carried))
            {
                Console.WriteLine($"[OCR_BACKLOG] {filename} is gone; keeping the text layer it had.");
                // Storing the carried text counts as Read, so the document leaves the backlog with
                // the old text layer as its text.
                return Persist(doc.FilePath, doc.Carried) ? Outcome.Read : Outcome.Failed;
            }
            Console.WriteLine($"[OCR_BACKLOG] {filename} is gone; removing its placeholder.");
            // Dropped is returned even if the delete failed; DropPendingRow only logs.
            DropPendingRow(doc.Id);
            return Outcome.Dropped;
        }

        try
        {
            string text;
            switch (doc.Reason)
            {
                case OcrReason.ScannedPdf:
                    Console.WriteLine($"[OCR_ESCALATE] {filename} — no text layer, running offline OCR…");
                    log.Warn($"OCR escalation: {filename} (scanned PDF — heavy LOH usage ahead)");
                    text = _ocr.ExtractTextFromScannedPdf(doc.FilePath);
                    break;
                case OcrReason.GarbledPdf:
                    Console.WriteLine($"[OCR_ESCALATE_GARBLED] {filename} — font encoding undecodable, running offline OCR…");
                    log.Warn($"OCR escalation (garbled font): {filename}");
                    // Keep whichever reads less garbled: this run's OCR or the
                    // carried text.
                    text = ExtractedTextRules.PreferLessGarbled(
                        filename, doc.Carried, _ocr.ExtractTextIgnoringEmbeddedText(doc.FilePath), log);
                    break;
                default:
                    Console.WriteLine($"[OCR_IMAGE] {filename} — running offline OCR…");
                    log.Warn($"OCR image: {filename} (heavy LOH usage ahead)");
                    text = _ocr.ExtractTextFromImage(doc.FilePath);
                    break;
            }

            log.Sample("OCR_DOC", $"[{index + 1}/{total}] {filename}");

            // Missing language data is signalled in the returned text, not by an exception. The
            // document is not marked failed and stays pending.
            if (text.StartsWith("[OCR_MISSING_LANGDATA]", StringComparison.Ordinal))
            {
                HaltReason = "OCR_MISSING_LANGDATA";
                return Outcome.Halt;
            }

            if (!IngestionOrchestrator.IsUsable(doc.FilePath, text))
            {
                Console.WriteLine($"[OCR_BACKLOG] {filename} could not be read; it stays marked as unread.");
                return Outcome.Failed;
            }

            return Persist(doc.FilePath, text) ? Outcome.Read : Outcome.Failed;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ORCHESTRATOR_ERROR] Failed to process {filename}. Reason: {ex.Message}");
            log.Warn($"[ORCHESTRATOR_ERROR] {filename}: {ex.Message}");
            return Outcome.Failed;
        }
        finally
        {
            // Image OCR leaves large buffers behind; collect between documents.
            if (doc.Reason == OcrReason.ImageFile)
            {
                // Generation-1, non-blocking collection, run only for image files. Scanned and
                // garbled PDFs are not collected here.
                GC.Collect(1, GCCollectionMode.Optimized, blocking: false);
            }
        }
    }

    private bool Persist(string filePath, string extractedText)
    {
        string filename = Path.GetFileName(filePath);
        if (_repository.SaveDocument(filePath, extractedText))
        {
            Console.WriteLine($"[SAVED] {filename}");
            try
            {
                // A listener that throws is only logged. The document is already stored, so it
                // still counts as Read.
                DocumentCompleted?.Invoke(filePath, extractedText);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[OCR_BACKLOG] Listener threw for {filename}: {ex.Message}");
            }
            return true;
        }
        else
        {
            Console.WriteLine($"[SAVE_FAILED] {filename} — database rejected.");
            return false;
        }
    }

    /// <summary>
    /// Raised once a document has been read and stored, with its path and text.
    /// </summary>
    public event Action<string, string>? DocumentCompleted;

    /// <summary>What reading a document on demand produced.</summary>
    public readonly record struct OcrReadResult(bool Read, string? Reason, string Text);

    /// <summary>
    /// Read: stored. Failed: skipped for the rest of the session. Halt: stops the pass. Dropped:
    /// placeholder removed because the file and text are gone.
    /// </summary>
    private enum Outcome
    {
        Read,
        Failed,
        Halt,
        Dropped,
    }
}
