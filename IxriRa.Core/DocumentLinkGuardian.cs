using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace IxriRa.Core;

/// <summary>
/// Keeps the <c>Documents.FilePath</c> links resolvable.
///
/// Background: client documents are not copied into the database — it stores the ABSOLUTE path of
/// each file and relies on those files staying put. When a backup is restored onto a different
/// computer the database comes back perfect but every one of those files is missing, so the app opens
/// fine and every document the user depended on is gone — and without this check nothing says so.
///
/// Repair strategy, most- to least-conservative:
///  1. If the OLD root prefix no longer exists, the user very often restored onto a machine with a
///     different username or a different documents layout. Try to INFER the rename ONLY when evidence
///     is overwhelming and UNAMBIGUOUS — the (old→new) root mapping must hold for several unrelated
///     documents AND those documents must resolve uniquely. A wrong guess that silently re-points a
///     document is far WORSE than an honest warning, so uncertainty falls back to reporting.
///  2. Otherwise report: the app gains a direct, calm notice naming how many documents are missing and
///     why, and points at Settings → "move the documents folder". Nothing is deleted, rewritten or
///     re-pointed in this path — the user's filing history is never altered.
///
/// <para>Only paths are touched, never a case, client, deadline, invoice or time entry. The relink
/// writes <c>Documents.FilePath</c> only on rows whose file is absent, plus the configured document
/// folders that the accepted move covers.</para>
/// </summary>
public static class DocumentLinkGuardian
{
    /// <summary>Wall-clock budget: a relink that is still running blocks startup, so it must never try
    /// to be thorough at the cost of the app.</summary>
    private static readonly TimeSpan Budget = TimeSpan.FromSeconds(45);

    /// <summary>Sample size for the cheap gate.</summary>
    private const int GateSample = 40;

    /// <summary>At least this fraction of a sample must be unreachable before a full pass runs —
    /// so one genuinely-deleted PDF never costs a whole-table scan.</summary>
    private const double GateMissingFraction = 0.5;

    /// <summary>
    /// Range for the trailing path components carried over to a candidate root. Two means at least
    /// a parent folder plus the file name.
    /// </summary>
    private const int MinSuffixComponents = 2;
    private const int MaxSuffixComponents = 10;

    /// <summary>A mapping must hold for at least this many documents AND this share of them.</summary>
    private const int MinVotesForMapping = 3;
    /// <summary>
    /// Votes divided by the missing documents under the old root must reach this share. 4 of 10 is
    /// rejected; 6 of 10 is accepted.
    /// </summary>
    private const double MinShareForMapping = 0.5;

    /// <summary>Cheap when the links are healthy: see <see cref="LooksWholesaleBroken"/>.</summary>
    public static DocumentLinkReport EnsureDocumentLinks(string dbPath, Action<string>? log = null)
        => Run(dbPath, explicitRoot: null, log);

    /// <summary>
    /// Re-points every document that resolves under <paramref name="newRoot"/> instead of hunting for
    /// the old root.
    /// </summary>
    public static DocumentLinkReport RelinkTo(string dbPath, string newRoot, Action<string>? log = null)
        => Run(dbPath, newRoot, log);

    // ——— Core ———

    private static DocumentLinkReport Run(string dbPath, string? explicitRoot, Action<string>? log)
    {
        var dbDir = SafeDirOf(dbPath);
        void Log(string m)
        {
            // Written next to the database, whatever database path is passed in.
            try { File.AppendAllText(Path.Combine(dbDir, "guardian.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {m}{Environment.NewLine}"); }
            catch { /* logging is best-effort */ }
            log?.Invoke(m);
        }

        var report = new DocumentLinkReport();
        var clock = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            var rows = ReadDocumentPaths(dbPath);
            report.Total = rows.Count;
            if (rows.Count == 0) { report.Completed = true; report.Outcome = "ok"; return report; }

            // ——— Gate: do not pay for a full scan when the links are healthy. ———
            // Healthy is the common case, and a full existence check touches every file on disk.
            if (explicitRoot == null && !LooksWholesaleBroken(rows, Log))
            {
                report.Completed = true;
                report.Outcome = "ok";
                // Reachable is assumed, not measured, when the gate passes.
                report.Reachable = rows.Count;
                return report;
            }

            var missing = new List<(long Id, string Path)>();
            foreach (var r in rows)
            {
                // Rows not reached before the budget runs out are neither counted nor repaired.
                // Only the missing rows already found go to inference.
                if (clock.Elapsed > Budget) { report.Detail = "The check ran out of time before every document was examined."; break; }
                if (SafeExists(r.Path)) report.Reachable++;
                else missing.Add(r);
            }

            if (missing.Count == 0) { report.Completed = true; report.Outcome = "ok"; return report; }
            Log($"[DOCLINKS] {missing.Count} of {rows.Count} document link(s) do not resolve on this machine.");

            // ——— Strategy 1: infer a (old root → new root) move. ———
            var roots = CandidateRoots(dbPath, explicitRoot, rows, Log);
            var mapping = InferMappings(missing, roots, explicitRoot != null, clock, Log);

            if (mapping.Count > 0)
            {
                // Snapshot BEFORE the first rewrite: the original FilePath values are the only record
                // of where those documents were expected, and the file's own name can be ambiguous.
                SnapshotBeforeRewrite(dbPath, dbDir, Log);
                report.Remapped = ApplyMappings(dbPath, missing, mapping, Log);
                // Settings follow only when at least one document row was actually rewritten.
                if (report.Remapped > 0) RewriteConfiguredPaths(dbPath, mapping, Log);
                foreach (var m in mapping) report.Mappings.Add($"{m.OldRoot} → {m.NewRoot}");
            }

            // Whatever is left after the relink is genuinely unreachable.
            report.Unreachable = 0;
            // Re-read from the database so the count reflects the stored paths after the relink.
            // This final scan is not bounded by the budget.
            foreach (var r in ReadDocumentPaths(dbPath))
            {
                if (SafeExists(r.Path)) continue;
                report.Unreachable++;
                if (report.SampleUnreachable!.Count < 5) report.SampleUnreachable.Add(r.Path);
            }
            report.Reachable = report.Total - report.Unreachable;
            // A timeout at any stage, including the final scan, marks the run as not completed.
            report.Completed = clock.Elapsed <= Budget;
            // Any unreachable document outranks a successful remap in the outcome.
            report.Outcome = report.Unreachable > 0 ? "unreachable"
                           : report.Remapped > 0    ? "remapped"
                           : "ok";

            Log($"[DOCLINKS] {report}");
            return report;
        }
        catch (Exception ex)
        {
            // Last resort: a relink that throws must never stop the app from opening.
            Log("[DOCLINKS] Unexpected error (" + ex.GetType().Name + "): " + ex.Message);
            // Completed stays false on this path.
            report.Outcome = "error";
            report.Detail = ex.Message;
            return report;
        }
    }

    /// <summary>
    /// Writes the outcome onto the recovery notice so the gate screen lists this as one of the things
    /// that happened.
    ///
    /// <para>Deliberately writes nothing when the report is clean: a stale notice left by an earlier
    /// restore must not be overwritten by a later, unrelated check.</para>
    /// </summary>
    public static bool WriteNoticeFor(string dbPath, DocumentLinkReport report, Action<string>? log = null)
    {
        // A run that found nothing to report leaves any notice file as it is.
        if (report.Unreachable == 0 && report.Remapped == 0) return false;

        var dbDir = SafeDirOf(dbPath);
        void Log(string m)
        {
            try { File.AppendAllText(Path.Combine(dbDir, "guardian.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {m}{Environment.NewLine}"); }
            catch { /* best-effort */ }
            log?.Invoke(m);
        }

        var detail = report.Unreachable == 0
            ? $"Your documents were found in a new location on this computer and all {report.Remapped} " +
              "affected links have been updated. Nothing was moved or copied — only the links were corrected."
            : $"{report.Unreachable} of {report.Total} document links point to files that are not on this computer. " +
              (report.Remapped > 0 ? $"{report.Remapped} of them were matched to files found on this computer and have been corrected. " : "") +
              "Your records — clients, case files, deadlines, invoices and time entries — are complete and intact; " +
              "it is only the links to the document files on disk that are broken. This normally happens after " +
              "restoring a backup onto a different computer, because the documents themselves are not stored " +
              "inside the backup. Open Settings and set the documents folder to where your documents are on this " +
              "computer, and the links will be repaired automatically. Example of a link that could not be resolved: " +
              (report.SampleUnreachable!.FirstOrDefault() ?? "(none)");

        var path = Path.Combine(dbDir, "recovery_notice.json");
        RecoveryNotice merged;
        try
        {
            // Merge over any notice already on disk (the restore wrote one) so one screen reports the
            // whole picture rather than flashing between notices.
            RecoveryNotice? prior = null;
            // Fields from an earlier notice carry over, and its Detail is kept with this text
            // appended.
            if (File.Exists(path))
                prior = JsonSerializer.Deserialize<RecoveryNotice>(File.ReadAllText(path));

            merged = new RecoveryNotice
            {
                Kind = report.Unreachable > 0 ? "documents-unreachable" : "documents-relinked",
                Severity = report.Unreachable > 0 ? "error" : "success",
                DocsUnreachable = report.Unreachable,
                DocsRemapped = report.Remapped,
                DocsTotal = report.Total,
                QuickCheck = prior?.QuickCheck,
                QuarantinePath = prior?.QuarantinePath,
                RestoredFromBackup = prior?.RestoredFromBackup,
                BackupDate = prior?.BackupDate,
                RowCountsBefore = prior?.RowCountsBefore,
                RowCountsAfter = prior?.RowCountsAfter,
                Detail = string.IsNullOrWhiteSpace(prior?.Detail) ? detail : prior!.Detail + " " + detail,
            };
        }
        catch
        {
            // An unreadable earlier notice is replaced rather than merged.
            merged = new RecoveryNotice
            {
                Kind = report.Unreachable > 0 ? "documents-unreachable" : "documents-relinked",
                Severity = report.Unreachable > 0 ? "error" : "success",
                DocsUnreachable = report.Unreachable,
                DocsRemapped = report.Remapped,
                DocsTotal = report.Total,
                Detail = detail,
            };
        }

        try
        {
            File.WriteAllText(path, JsonSerializer.Serialize(merged, new JsonSerializerOptions { WriteIndented = true }));
            Log($"[DOCLINKS] Recovery notice written (documents-unreachable, {report.Unreachable} unresolved).");
            return true;
        }
        catch (Exception ex)
        {
            Log("[DOCLINKS] Could not write recovery notice: " + ex.Message);
            return false;
        }
    }

    // ——— Gate ———

    private static bool LooksWholesaleBroken(List<(long Id, string Path)> rows, Action<string> Log)
    {
        // Check both ends of the table: the newest and the oldest documents.
        var sample = rows.Take(20).Concat(rows.TakeLast(20)).Distinct().ToList();
        if (sample.Count == 0) return false;
        int missing = sample.Count(r => !SafeExists(r.Path));
        // Example: 20 dead out of 40 sampled is exactly 0.5, which triggers the full pass.
        if ((double)missing / sample.Count >= GateMissingFraction)
        { Log($"[DOCLINKS] {missing}/{sample.Count} sampled document links are dead — running a full check."); return true; }
        return false;
    }

    // ——— Strategy 1: infer a root mapping ———

    /// <summary>
    /// Every plausible "same folder, new home" root, in the order a human would check: the documents
    /// folder and extra_paths the user configured here, the usual Windows places, then the folders
    /// (and their parents) of documents that still resolve.
    /// </summary>
    private static List<string> CandidateRoots(string dbPath, string? explicitRoot,
                                               List<(long Id, string Path)> rows, Action<string> Log)
    {
        var roots = new List<string>();

        if (explicitRoot != null)
        {
            // A named root is the only candidate. If it does not exist the list is empty and no
            // mapping can be found.
            Add(explicitRoot);
            if (roots.Count == 0) Log("[DOCLINKS] The folder given does not exist on this computer: " + explicitRoot);
            return roots;
        }

        foreach (var p in ReadConfiguredPaths(dbPath)) Add(p);

        try
        {
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            Add(Path.Combine(docs, "IxriRa"));
            Add(docs);
            Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        }
        catch { /* special folder query is best-effort */ }

        // Folders of surviving documents: a sibling under the same parent is the strongest candidate.
        // Bounded to 20 folders.
        foreach (var r in rows.Where(r => SafeExists(r.Path)).Select(r => SafeDirOf(r.Path)).Distinct(StringComparer.OrdinalIgnoreCase).Take(20))
        {
            Add(r);
            try { Add(Path.GetDirectoryName(r)); } catch { /* */ }
        }

        return roots;

        void Add(string? p)
        {
            if (string.IsNullOrWhiteSpace(p)) return;
            // Trailing separators are dropped so the same folder with and without a slash is added
            // once. Only existing folders are kept.
            var trimmed = p.TrimEnd('\\', '/');
            if (trimmed.Length == 0) return;
            if (!roots.Contains(trimmed, StringComparer.OrdinalIgnoreCase) && SafeDirExists(trimmed))
                roots.Add(trimmed);
        }
    }

    /// <summary>
    /// For each missing document, finds the longest suffix (of ≥2 path components) that this machine
    /// possesses under some candidate root, records the implied root move, and keeps only moves that
    /// many documents agree on.
    ///
    /// <para>Deliberately conservative: a single document proves nothing (it might simply be gone),
    /// and two could be a coincidence. Three-plus and a majority share is the bar — unless the user
    /// named the new root (<paramref name="rootGiven"/>): then an old root with fewer missing documents
    /// needs all of them.</para>
    /// </summary>
    private static List<RootMove> InferMappings(List<(long Id, string Path)> missing, List<string> roots, bool rootGiven,
                                                System.Diagnostics.Stopwatch clock, Action<string> Log)
    {
        // (oldRoot, newRoot) -> number of missing documents that this move would repair.
        var votes = new Dictionary<RootMove, int>();

        foreach (var d in missing)
        {
            if (clock.Elapsed > Budget) break;
            var parts = SplitComponents(d.Path);
            // A path with a single component has no suffix to carry over.
            if (parts.Count < MinSuffixComponents) continue;

            foreach (var root in roots)
            {
                // Longest suffix first: a longer shared tail is stronger evidence than a bare filename.
                for (int n = Math.Min(MaxSuffixComponents, parts.Count - 1); n >= MinSuffixComponents; n--)
                {
                    var candidate = Path.Combine(new[] { root }.Concat(parts.Skip(parts.Count - n)).ToArray());
                    if (!SafeExists(candidate)) continue;

                    var oldRoot = string.Join(Path.DirectorySeparatorChar, parts.Take(parts.Count - n));
                    if (oldRoot.Length == 0) break;          // the suffix was the whole path — nothing to remap
                    // Restores what SplitComponents stripped, so a UNC path keeps its two leading
                    // backslashes in the old root.
                    var lead = d.Path[..(d.Path.Length - d.Path.TrimStart('\\', '/').Length)];   // the leading separators SplitComponents drops
                    var move = new RootMove(lead + oldRoot, root);
                    // One vote per document per root. A document found under several roots votes
                    // for each move.
                    votes[move] = votes.GetValueOrDefault(move) + 1;
                    break;                                   // first (longest) hit wins for this document+root
                }
            }
        }

        var accepted = new List<RootMove>();
        // Best-supported moves are considered first, so they win the overlap check below.
        foreach (var (move, votesFor) in votes.OrderByDescending(kv => kv.Value))
        {
            int affected = missing.Count(m => StartsWithRoot(m.Path, move.OldRoot));
            if (affected == 0) continue;
            // Without a named root: at least 3 votes and at least half the share. With a named
            // root the vote floor drops to min(3, affected), so an old root with 2 missing
            // documents needs both, and one with 1 needs that one.
            if (votesFor < (rootGiven ? Math.Min(MinVotesForMapping, affected) : MinVotesForMapping) || (double)votesFor / affected < MinShareForMapping)
            {
                Log($"[DOCLINKS] Rejected '{move.OldRoot}' → '{move.NewRoot}': resolved {votesFor} of {affected} document(s) under that root.");
                continue;
            }

            // A root already covered by an accepted mapping (the same root or one nested under it) is
            // not accepted a second time.
            if (accepted.Any(a => StartsWithRoot(move.OldRoot + Path.DirectorySeparatorChar + "x", a.OldRoot)
                               || string.Equals(a.OldRoot, move.OldRoot, StringComparison.OrdinalIgnoreCase)))
                continue;

            Log($"[DOCLINKS] Accepted '{move.OldRoot}' → '{move.NewRoot}' ({votesFor} of {affected} document(s) verified).");
            accepted.Add(move);
        }

        return accepted;
    }

    /// <summary>
    /// Rewrites each resolvable document's path under its accepted mapping. Only the path changes; a
    /// document is never re-assigned to a different case, client or matter.
    /// </summary>
    private static int ApplyMappings(string dbPath, List<(long Id, string Path)> missing,
                                     List<RootMove> mappings, Action<string> Log)
    {
        int updated = 0;
        try
        {
            // Unpooled, and pools cleared in finally, so no connection handle stays on the
            // database file after the call.
            using var conn = new SqliteConnection($"Data Source={dbPath};Pooling=False");
            conn.Open();

            using var tx = conn.BeginTransaction();
            using var update = conn.CreateCommand();
            update.Transaction = tx;
            update.CommandText = "UPDATE Documents SET FilePath = @new WHERE Id = @id";
            var pNew = update.Parameters.Add("@new", SqliteType.Text);
            var pId = update.Parameters.Add("@id", SqliteType.Integer);

            foreach (var doc in missing)
            {
                var move = mappings.FirstOrDefault(m => StartsWithRoot(doc.Path, m.OldRoot));
                // FirstOrDefault on this struct yields OldRoot null when no mapping covers the
                // path.
                if (move.OldRoot == null) continue;

                // C:\Users\old\Docs\Case\a.pdf under old root C:\Users\old\Docs gives
                // "Case\a.pdf", which becomes D:\Files\Case\a.pdf.
                var rel = doc.Path[move.OldRoot.Length..].TrimStart('\\', '/');
                var relocated = Path.Combine(move.NewRoot, rel);
                // A document under a mapped root that is not present at the new root keeps its old
                // path and is counted unreachable.
                if (!SafeExists(relocated)) continue;       // never persist a path that does not resolve

                pNew.Value = relocated;
                pId.Value = doc.Id;
                // A single failing row is logged; the other rows still commit.
                try { updated += update.ExecuteNonQuery(); }
                catch (SqliteException ex) { Log($"[DOCLINKS] Could not relink document {doc.Id} → '{relocated}': {ex.Message}"); }
            }

            tx.Commit();
        }
        catch (Exception ex) { updated = 0; Log("[DOCLINKS] Relink transaction failed (" + ex.GetType().Name + "): " + ex.Message); }
        finally { try { SqliteConnection.ClearAllPools(); } catch { /* */ } }

        if (updated > 0) Log($"[DOCLINKS] Relinked {updated} document(s).");
        return updated;
    }

    /// <summary>
    /// Keeps the <i>configured</i> paths in step with relocated documents, so the user is not told to
    /// relink documents the app will have found somewhere else.
    ///
    /// <para>Only paths the mapping actually moved are rewritten — an unrelated configured folder
    /// elsewhere on disk is left alone. The user's choice of folder is preserved wherever possible.</para>
    /// </summary>
    private static void RewriteConfiguredPaths(string dbPath, List<RootMove> mappings, Action<string> Log)
    {
        string? Remap(string? p)
        {
            if (string.IsNullOrWhiteSpace(p)) return p;
            foreach (var m in mappings)
                if (StartsWithRoot(p + Path.DirectorySeparatorChar, m.OldRoot))
                    return Path.Combine(m.NewRoot, p[m.OldRoot.Length..].TrimStart('\\', '/'));
            return p;
        }

        try
        {
            using var conn = new SqliteConnection($"Data Source={dbPath};Pooling=False");
            conn.Open();

            var have = new Dictionary<string, string>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Key, Value FROM AppSettings WHERE Key IN ('documents_folder','extra_paths')";
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) have[rd.GetString(0)] = rd.IsDBNull(1) ? "" : rd.GetString(1);
            }

            if (have.TryGetValue("documents_folder", out var df))
            {
                var nd = Remap(df);
                // Written only when the value actually changed, ignoring case.
                if (nd != null && !string.Equals(nd, df, StringComparison.OrdinalIgnoreCase))
                    WriteSetting(conn, "documents_folder", nd, Log);
            }

            if (have.TryGetValue("extra_paths", out var ep) && !string.IsNullOrWhiteSpace(ep))
            {
                try
                {
                    // extra_paths is stored as a JSON array of strings.
                    var paths = JsonSerializer.Deserialize<string[]>(ep) ?? Array.Empty<string>();
                    var remapped = paths.Select(p => Remap(p) ?? p).ToArray();
                    if (!paths.SequenceEqual(remapped, StringComparer.OrdinalIgnoreCase))
                        WriteSetting(conn, "extra_paths", JsonSerializer.Serialize(remapped), Log);
                }
                catch (Exception jex)
                {
                    // extra_paths is user-editable. Catching the parse here keeps malformed JSON from
                    // aborting the whole remap — the Documents rows have already been updated by
                    // ApplyMappings and documents_folder has already been written if it changed.
                    Log("[DOCLINKS] extra_paths not rewritten (" + jex.GetType().Name + "): " + jex.Message);
                }
            }
        }
        catch (Exception ex) { Log("[DOCLINKS] Could not rewrite configured paths: " + ex.Message); }
        finally { try { SqliteConnection.ClearAllPools(); } catch { /* */ } }
    }

    private static void WriteSetting(SqliteConnection conn, string key, string value, Action<string> Log)
    {
        using var cmd = conn.CreateCommand();
        // Parameterised: documents_folder and extra_paths are user-facing settings, so a value carrying
        // a quote must not be able to break out of the literal.
        cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES (@k, @v)";
        cmd.Parameters.AddWithValue("@k", key);
        cmd.Parameters.AddWithValue("@v", value);
        cmd.ExecuteNonQuery();
        Log($"[DOCLINKS] AppSettings.{key} updated to '{value}'.");
    }

    /// <summary>
    /// Copies the database BEFORE the first rewrite, so the original <c>FilePath</c> values are never
    /// the only copy of the data.
    /// </summary>
    private static void SnapshotBeforeRewrite(string dbPath, string dbDir, Action<string> Log)
    {
        try
        {
            var snap = Path.Combine(dbDir, "backups", "corrupt");
            Directory.CreateDirectory(snap);
            // Named to the second. A second relink within the same second keeps the first snapshot
            // rather than overwriting it.
            var dest = Path.Combine(snap, $"ixrira.pre-relink-{DateTime.Now:yyyyMMdd_HHmmss}.db");
            if (!File.Exists(dest)) File.Copy(dbPath, dest);
            Log("[DOCLINKS] Pre-relink snapshot → " + dest);
        }
        catch (Exception ex) { Log("[DOCLINKS] Pre-relink snapshot failed (non-fatal): " + ex.Message); }
    }

    // ——— Reads ———

    private static List<(long Id, string Path)> ReadDocumentPaths(string dbPath)
    {
        var rows = new List<(long, string)>();
        try
        {
            using var conn = new SqliteConnection($"Data Source={dbPath};Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Newest first. The sampling gate relies on this order to reach both ends of the
            // table.
            cmd.CommandText = "SELECT Id, FilePath FROM Documents WHERE FilePath IS NOT NULL AND FilePath <> '' ORDER BY Id DESC";
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) rows.Add((rd.GetInt64(0), rd.GetString(1)));
        }
        catch { /* best-effort: an unreadable database yields no rows */ }
        finally { try { SqliteConnection.ClearAllPools(); } catch { /* */ } }
        return rows;
    }

    private static IEnumerable<string> ReadConfiguredPaths(string dbPath)
    {
        var paths = new List<string>();
        try
        {
            using var conn = new SqliteConnection($"Data Source={dbPath};Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Key, Value FROM AppSettings WHERE Key IN ('documents_folder','extra_paths')";
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var key = rd.GetString(0);
                var val = rd.IsDBNull(1) ? "" : rd.GetString(1);
                if (key == "documents_folder") { if (!string.IsNullOrWhiteSpace(val)) paths.Add(val); }
                else
                {
                    try { paths.AddRange((JsonSerializer.Deserialize<string[]>(val) ?? Array.Empty<string>()).Where(p => !string.IsNullOrWhiteSpace(p))); }
                    catch { /* malformed extra_paths is a settings problem, not a link problem */ }
                }
            }
        }
        catch { /* best-effort */ }
        finally { try { SqliteConnection.ClearAllPools(); } catch { /* */ } }
        return paths;
    }

    // ——— Small helpers ———

    private readonly record struct RootMove(string OldRoot, string NewRoot);

    /// <summary>
    /// Empty entries are dropped, so leading separators vanish and a drive such as "C:" stays as
    /// the first component.
    /// </summary>
    private static List<string> SplitComponents(string path)
        => path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>
    /// The separator check keeps C:\Docs2\a from matching root C:\Docs. A path equal to the root
    /// never matches.
    /// </summary>
    private static bool StartsWithRoot(string path, string root)
        => path.Length > root.Length && path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
           && (path[root.Length] == '\\' || path[root.Length] == '/');

    // Defensive wrappers: antivirus / permission errors on a single path must not abort the pass.
    private static bool SafeExists(string p)      { try { return File.Exists(p); }      catch { return false; } }
    private static bool SafeDirExists(string p)   { try { return Directory.Exists(p); } catch { return false; } }
    /// <summary>
    /// Falls back to the app folder when the path cannot be resolved or has no parent.
    /// </summary>
    private static string SafeDirOf(string p)     { try { return Path.GetDirectoryName(Path.GetFullPath(p)) ?? AppPaths.AppFolder; } catch { return AppPaths.AppFolder; } }
}
