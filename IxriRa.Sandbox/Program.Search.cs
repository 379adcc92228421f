/*
 * Registers two read-only GET endpoints and the helpers they share. The search endpoint first
 * tries semantic ranking when the embedding cache is filled and an embedding model is available:
 * it embeds the query, narrows the candidates with an FTS5 match, and ranks each document by its
 * best chunk. If that ranking produces no scored document, it runs an FTS5 keyword search, and a
 * LIKE scan when FTS5 yields no row. It then appends matching files found by name in the
 * configured folders, deduplicated against paths already returned, and up to five matching
 * clients. The stats endpoint compares how many documents have extracted text with how many have
 * embedded chunks, with templates counted separately.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using IxriRa.Core;

namespace IxriRa.Sandbox;

internal partial class Program
{
    /// <summary>
    /// Both caches must be keyed by Documents.Id, which is also the FTS5 rowid, because the vector
    /// path looks up FTS rowids in them directly. docMetaCache supplies the name, path, date,
    /// category and text for a hit, and embeddingCache supplies each document's chunk vectors with
    /// their snippets. Both are only read here.
    /// </summary>
    private static void MapSearchEndpoints(
        WebApplication app,
        string dbPath,
        ConcurrentDictionary<int, (string FileName, string FilePath, string LastModified, string Category, string Text)> docMetaCache,
        ConcurrentDictionary<int, List<(float[] Vector, string Snippet)>> embeddingCache)
    {
        // [API] Search endpoint: /api/search?q=...&limit=20
        app.MapGet("/api/search", async (HttpContext ctx, string? q, IHttpClientFactory hf, int limit = 20) =>
        {
            // Zero or a negative limit falls back to 20, and any positive value is used as given.
            // The folder scan and the client lookup below add rows on top of this limit.
            limit = limit <= 0 ? 20 : limit;
            // q is required even when kw values are given, because the embedding query, the
            // single-keyword paths and the accent-free qn are all built from it.
            if (string.IsNullOrWhiteSpace(q)) return Results.BadRequest("Query 'q' required.");

            // Repeated kw parameters (?kw=a&kw=b) become separate keywords. Blank values are
            // dropped, and OfType removes nulls so the array is typed as string.
            var kwRaw = ctx.Request.Query["kw"]
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .OfType<string>()
                .ToArray();
            // kwNorm is index-aligned with kwRaw. The @kwn{i} LIKE parameters read kwNorm[i] next
            // to kwRaw[i].
            var kwNorm  = kwRaw.Select(StripDiacritics).ToArray();
            // A single kw does not count as multi-keyword, so q drives matching in that case. With
            // ?q=zmluva&kw=zmluva, multiKw is false.
            bool multiKw = kwRaw.Length > 1;

            var qn = StripDiacritics(q);
            var results = new List<object>();

            // Paths already returned — used to dedup the filesystem fallback scan.
            var resultPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Exceptions that the inner try blocks do not catch, such as failures in the folder
            // listing setup or the client query, end here as a generic problem response.
            try
            {
                // Each request opens its own connection, which is disposed when the handler
                // returns.
                using var conn = new SqliteConnection("Data Source=" + dbPath);
                conn.Open();

                // These folders both restrict vector candidates and drive the filesystem name
                // scan. An empty list means the vector candidates are not filtered by folder.
                var allConfiguredPaths = new List<string>();
                // If the extra_paths JSON is malformed, the exception leaves the loop, so any rows
                // not yet read are lost. The search then continues with the folders collected so
                // far.
                try
                {
                    using var pathCmd = conn.CreateCommand();
                    pathCmd.CommandText =
                        "SELECT Key, Value FROM AppSettings WHERE Key IN ('documents_folder','extra_paths')";
                    using var pathReader = pathCmd.ExecuteReader();
                    while (pathReader.Read())
                    {
                        var pk = pathReader.GetString(0);
                        // A NULL value becomes empty and is skipped by the checks below.
                        var pv = pathReader.IsDBNull(1) ? "" : pathReader.GetString(1);
                        if (pk == "documents_folder" && !string.IsNullOrWhiteSpace(pv))
                            allConfiguredPaths.Add(pv);
                        else if (pk == "extra_paths" && !string.IsNullOrWhiteSpace(pv))
                        {
                            // extra_paths is stored as a JSON array of strings.
                            var extras = System.Text.Json.JsonSerializer.Deserialize<string[]>(pv) ?? Array.Empty<string>();
                            allConfiguredPaths.AddRange(extras.Where(p => !string.IsNullOrWhiteSpace(p)));
                        }
                    }
                }
                catch (Exception ex) { SLog("[SEARCH] Could not read configured paths: " + ex.Message); }

                // Becomes true once any document is scored by similarity, even if none of them
                // then has metadata. In that case the keyword search is skipped and no documents
                // come from this stage.
                bool vectorDone = false;
                // With an empty embedding cache, no model lookup or embedding request is made.
                if (embeddingCache.Count > 0)
                {
                    try
                    {
                        var http   = hf.CreateClient("ollama-search");
                        var models = await GetOllamaModelsAsync(hf);
                        // The first model that IsEmbeddingModelId accepts is used. If none is
                        // accepted, vector search is skipped and the keyword path runs.
                        var embedModel = models.FirstOrDefault(IsEmbeddingModelId) ?? "";

                        if (!string.IsNullOrEmpty(embedModel))
                        {
                            // Only the raw q is embedded. The kw values influence this path only
                            // through the FTS candidate filter.
                            var qv = await EmbedSingleAsync(http, "http://localhost:11434", embedModel, q);
                            // A null or empty vector leaves vectorDone false, so the keyword
                            // search runs instead.
                            if (qv != null && qv.Length > 0)
                            {
                                // Holds at most 50 FTS rowids, used only to narrow which cached
                                // documents are scored. It does not limit the output.
                                var candidateSet = new HashSet<int>();
                                try
                                {
                                    using var ftsCmd = conn.CreateCommand();
                                    ftsCmd.CommandText = @"
                                            SELECT rowid FROM DocumentsFTS
                                            WHERE  DocumentsFTS MATCH @q
                                            ORDER  BY rank
                                            LIMIT  50";
                                    // This is the same match expression as the keyword search
                                    // below: an OR over the kw values when there are several,
                                    // otherwise q as a phrase.
                                    ftsCmd.Parameters.AddWithValue(
                                        "@q", multiKw ? FtsOr(kwRaw) : FtsPhrase(q));
                                    using var ftsR = ftsCmd.ExecuteReader();
                                    while (ftsR.Read()) candidateSet.Add(ftsR.GetInt32(0));
                                }
                                catch (Exception ftsEx)
                                {
                                    // An FTS error, such as a query that FTS5 cannot parse, leaves
                                    // the set empty. Every cached document is then scored.
                                    SLog($"[SEARCH] FTS5 query error ({ftsEx.GetType().Name}): {ftsEx.Message} — scoring all cached docs");
                                }

                                // An empty set, whether from an FTS error or from no match, falls
                                // back to scoring every cached document. The cast gives both
                                // branches the same type.
                                var candidates = candidateSet.Count > 0
                                    ? (IEnumerable<int>)candidateSet
                                    : embeddingCache.Keys;

                                // A candidate survives only if it has metadata and its path lies
                                // under a configured folder plus a separator. For example,
                                // "C:\Docs\" trims to "C:\Docs", so "C:\Docs\a.pdf" passes and
                                // "C:\Docs2\a.pdf" does not. The filter runs lazily inside the
                                // foreach below.
                                if (allConfiguredPaths.Count > 0)
                                    candidates = candidates.Where(id =>
                                    {
                                        if (!docMetaCache.TryGetValue(id, out var m)) return false;
                                        return !string.IsNullOrWhiteSpace(m.FilePath) && allConfiguredPaths.Any(
                                            p => m.FilePath.StartsWith(p.TrimEnd('\\', '/') + "\\", StringComparison.OrdinalIgnoreCase)
                                              || m.FilePath.StartsWith(p.TrimEnd('\\', '/') + "/", StringComparison.OrdinalIgnoreCase));
                                    });

                                var vectorScored = new List<(int docId, string snippet, float score)>();
                                foreach (var docId in candidates)
                                {
                                    // FTS hits that have no cached embeddings are skipped.
                                    if (!embeddingCache.TryGetValue(docId, out var chunks)) continue;

                                    // float.MinValue is a sentinel. It survives only when no chunk
                                    // has the query's dimension.
                                    float  maxCos     = float.MinValue;
                                    string bestChunk  = "";

                                    foreach (var (cv, snippet) in chunks)
                                    {
                                        // Chunks whose vector length differs from the query's, for
                                        // example vectors made by another model, are not compared.
                                        if (cv.Length != qv.Length) continue;
                                        var cos = CosineSimilarity(qv, cv);
                                        if (cos > maxCos) { maxCos = cos; bestChunk = snippet; }
                                    }

                                    // A document with no comparable chunk is left out rather than
                                    // ranked last.
                                    if (maxCos > float.MinValue)
                                        vectorScored.Add((docId, bestChunk, maxCos));
                                }

                                // Documents are ranked by their single best chunk's cosine, and
                                // the top `limit` are kept.
                                if (vectorScored.Count > 0)
                                {
                                    foreach (var (docId, snippet, score) in
                                        vectorScored.OrderByDescending(x => x.score).Take(limit))
                                    {
                                        // A scored document without metadata is skipped, so fewer
                                        // than `limit` rows may come back.
                                        if (!docMetaCache.TryGetValue(docId, out var meta)) continue;
                                        // Snippets over 1300 characters are cut and end with "…".
                                        // The text is cut at 4000 characters, the same length the
                                        // SQL paths use in SUBSTR.
                                        var snippetOut = snippet.Length > 1300
                                            ? snippet[..1300] + "…"
                                            : snippet;
                                        var textOut = meta.Text.Length > 4000 ? meta.Text[..4000] : meta.Text;

                                        // relevancePercent carries the raw cosine rounded to four
                                        // decimals, not a value times 100. For example, 0.83217
                                        // becomes 0.8322.
                                        results.Add(new
                                        {
                                            type           = "doc",
                                            id             = docId,
                                            fileName       = meta.FileName,
                                            filePath       = meta.FilePath,
                                            lastModified   = meta.LastModified,
                                            category       = meta.Category,
                                            snippet        = snippetOut,
                                            text           = textOut,
                                            relevancePercent = MathF.Round(score, 4),
                                            naDevici       = false
                                        });
                                        // The path is recorded so the folder scan does not list
                                        // the same file again.
                                        if (!string.IsNullOrEmpty(meta.FilePath))
                                            resultPaths.Add(meta.FilePath);
                                    }
                                    vectorDone = true;
                                }
                            }
                        }
                    }
                    catch (Exception embEx)
                    {
                        // Any failure in the embedding stage, such as the service being
                        // unreachable, leaves vectorDone false, so keyword search takes over.
                        SLog($"[SEARCH] Embedding search error ({embEx.GetType().Name}): {embEx.Message} — falling through to keyword search");
                    }
                }

                // ── Keyword / LIKE fallback ───────────────────────────────────
                if (!vectorDone)
                {
                    // Becomes true as soon as one FTS row is read. If it stays false, the LIKE
                    // scan below runs.
                    bool ftsDone = false;
                    try
                    {
                        using var ftsCmd = conn.CreateCommand();
                        // The predicate adds its @fp parameters to ftsCmd itself, so it must be
                        // built on this command. Its SQL starts with " AND", so it is appended
                        // directly after the MATCH condition.
                        var ftsPathPredicate = PathTraversalProtection.BuildPathPredicate(ftsCmd, "d.FilePath", "fp");
                        ftsCmd.CommandText = @"
                                SELECT d.Id, d.FileName, d.FilePath, d.LastModified, d.Category,
                                       SUBSTR(COALESCE(d.ExtractedText,''), 1, 4000)
                                FROM   DocumentsFTS
                                JOIN   Documents d ON d.Id = DocumentsFTS.rowid
                                WHERE  DocumentsFTS MATCH @q" + ftsPathPredicate.Sql + @"
                                ORDER  BY rank
                                LIMIT  @limit";
                        ftsCmd.Parameters.AddWithValue(
                            "@q", multiKw ? FtsOr(kwRaw) : FtsPhrase(q));
                        ftsCmd.Parameters.AddWithValue("@limit", limit);
                        using var ftsR = ftsCmd.ExecuteReader();

                        while (ftsR.Read())
                        {
                            // LastModified is shown as "dd. MM. yyyy" when DateTime.TryParse
                            // accepts it under the current culture. Otherwise the stored string is
                            // passed through unchanged.
                            var lmStr = ftsR.IsDBNull(3) ? "" : ftsR.GetString(3);
                            var lm    = DateTime.TryParse(lmStr, out var lmDt)
                                        ? lmDt.ToString("dd. MM. yyyy") : lmStr;

                            // The SQL has already cut the text to its first 4000 characters.
                            var txt = ftsR.IsDBNull(5) ? "" : ftsR.GetString(5);
                            var fp  = ftsR.IsDBNull(2) ? "" : ftsR.GetString(2);

                            // Pending OCR placeholder — strip from snippet
                            bool isPending = IxriRa.Core.DeferredOcrService.IsPendingText(txt);
                            // Placeholder text is emptied, so the snippet is empty too, and the
                            // row is flagged through naDevici.
                            if (isPending) txt = "";

                            results.Add(new
                            {
                                type = "doc",
                                id = ftsR.GetInt32(0),
                                fileName = ftsR.IsDBNull(1) ? "Neznámy dokument" : ftsR.GetString(1),
                                filePath = fp,
                                lastModified = lm,
                                category = ftsR.IsDBNull(4) ? "Nezaradené" : ftsR.GetString(4),
                                snippet = multiKw ? BuildSnippetMulti(txt, kwRaw, 200)
                                                  : BuildSnippet(txt, q, 200),
                                text = txt,
                                naDevici = isPending
                            });
                            if (!string.IsNullOrEmpty(fp)) resultPaths.Add(fp);
                            ftsDone = true;
                        }
                    }
                    catch (Exception ftsSearchEx)
                    {
                        // The error is logged and ftsDone stays false, so the LIKE scan runs.
                        SLog($"[SEARCH] FTS5 keyword search error ({ftsSearchEx.GetType().Name}): {ftsSearchEx.Message} — falling through to LIKE scan");
                    }

                    // ── LIKE-based scan fallback (when FTS5 finds nothing) ──
                    if (!ftsDone)
                    {
                        // Runs both when FTS5 threw and when it matched nothing.
                        var cmd = conn.CreateCommand();
                        string docWhere;
                        if (multiKw)
                        {
                            // Each keyword gets two parameters, the original and the accent-free
                            // form, each wrapped in %. A keyword matches if either form appears in
                            // the file name or the extracted text. The groups are joined with OR,
                            // so for kw=žaloba&kw=návrh, a document matching "zaloba" alone is
                            // returned.
                            var parts = kwRaw.Select((kw, i) =>
                            {
                                cmd.Parameters.AddWithValue($"@kw{i}", "%" + kw + "%");
                                cmd.Parameters.AddWithValue($"@kwn{i}", "%" + kwNorm[i] + "%");
                                return $@"(LOWER(FileName) LIKE LOWER(@kw{i}) ESCAPE '\' " +
                                       $@"OR LOWER(FileName) LIKE LOWER(@kwn{i}) ESCAPE '\' " +
                                       $@"OR LOWER(ExtractedText) LIKE LOWER(@kw{i}) ESCAPE '\' " +
                                       $@"OR LOWER(ExtractedText) LIKE LOWER(@kwn{i}) ESCAPE '\')";
                            }).ToArray();
                            docWhere = string.Join(" OR ", parts);
                        }
                        else
                        {
                            // With a single query, only the file name is matched, in original or
                            // accent-free form, not the extracted text.
                            cmd.Parameters.AddWithValue("@q",  "%" + q + "%");
                            cmd.Parameters.AddWithValue("@qn", "%" + qn + "%");
                            docWhere = "LOWER(FileName) LIKE LOWER(@q) OR LOWER(FileName) LIKE LOWER(@qn)";
                        }
                        // The "lp" prefix keeps the path parameters apart from @q, @qn and @kw{i}
                        // on the same command.
                        var docPathPredicate = PathTraversalProtection.BuildPathPredicate(cmd, "FilePath", "lp");

                        // docWhere is wrapped in parentheses so that the path predicate's AND
                        // applies to the whole OR group. There is no ORDER BY, so rows come in
                        // SQLite's scan order.
                        cmd.CommandText = $@"
                                SELECT Id, FileName, FilePath, LastModified, Category,
                                       SUBSTR(COALESCE(ExtractedText,''), 1, 4000)
                                FROM   Documents
                                WHERE  ({docWhere}){docPathPredicate.Sql}
                                LIMIT  @limit;";
                        cmd.Parameters.AddWithValue("@limit", limit);

                        using var r = cmd.ExecuteReader();

                        while (r.Read())
                        {
                            // Dates are reformatted the same way as in the FTS rows.
                            var lm_str2 = r.IsDBNull(3) ? "" : r.GetString(3);
                            var lm2     = DateTime.TryParse(lm_str2, out var lmDt2)
                                          ? lmDt2.ToString("dd. MM. yyyy") : lm_str2;

                            var txt = r.IsDBNull(5) ? "" : r.GetString(5);
                            var fp  = r.IsDBNull(2) ? "" : r.GetString(2);

                            // Pending placeholders are handled the same way as in the FTS rows.
                            bool isPending = IxriRa.Core.DeferredOcrService.IsPendingText(txt);
                            if (isPending) txt = "";

                            results.Add(new
                            {
                                type = "doc",
                                id = r.GetInt32(0),
                                fileName = r.IsDBNull(1) ? "Neznámy dokument" : r.GetString(1),
                                filePath = fp,
                                lastModified = lm2,
                                category = r.IsDBNull(4) ? "Nezaradené" : r.GetString(4),
                                snippet = multiKw ? BuildSnippetMulti(txt, kwRaw, 200)
                                                  : BuildSnippet(txt, q, 200),
                                text = txt,
                                naDevici = isPending
                            });
                            if (!string.IsNullOrEmpty(fp)) resultPaths.Add(fp);
                        }
                    }
                }

                // Only files with these extensions are considered by the name scan of the
                // configured folders.
                var supported = new[] { ".pdf", ".docx", ".doc", ".txt", ".odt",
                                        ".xlsx", ".xls" };
                // This scan runs whichever stage produced the database results, so the total can
                // exceed `limit`.
                foreach (var extraPath in allConfiguredPaths)
                {
                    // Folders that do not exist are skipped without logging.
                    if (string.IsNullOrWhiteSpace(extraPath) || !Directory.Exists(extraPath))
                        continue;
                    try
                    {
                        // The scan is recursive and skips unreadable directories. AttributesToSkip
                        // = 0 also includes hidden and system files, which .NET skips by default.
                        foreach (var fp in Directory.EnumerateFiles(extraPath, "*.*",
                                     new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                                 .Where(f => supported.Any(e =>
                                     f.EndsWith(e, StringComparison.OrdinalIgnoreCase))))
                        {
                            // resultPaths ignores case, so a file already returned under a
                            // differently cased path is not repeated.
                            if (resultPaths.Contains(fp)) continue;

                            // Only the name without its extension is matched, so a query such as
                            // "pdf" does not hit the extension.
                            var fileName = Path.GetFileNameWithoutExtension(fp);
                            // With several keywords, any one is enough. Each keyword is compared
                            // both as typed and with accents stripped from both the name and the
                            // keyword.
                            bool nameMatch = multiKw
                                ? kwRaw.Any(kw =>
                                    fileName.Contains(kw, StringComparison.OrdinalIgnoreCase) ||
                                    StripDiacritics(fileName).Contains(StripDiacritics(kw),
                                        StringComparison.OrdinalIgnoreCase))
                                : fileName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                                  StripDiacritics(fileName).Contains(qn,
                                      StringComparison.OrdinalIgnoreCase);

                            if (!nameMatch) continue;

                            var fi = new FileInfo(fp);
                            // Files that are not in the database get a negative, path-derived id,
                            // so they never clash with Documents.Id values.
                            int syntheticId = StablePathId(fp);
                            // Name-scan hits carry no snippet or text, a relevance of 0, and the
                            // default category.
                            results.Add(new
                            {
                                type = "doc",
                                id = syntheticId,
                                fileName = fi.Name,
                                filePath = fp,
                                lastModified = fi.LastWriteTime.ToString("dd. MM. yyyy"),
                                category = "Nezaradené",
                                snippet = (string?)null,
                                text = "",
                                relevancePercent = 0f,
                                naDevici = false
                            });
                            // Adding the path prevents a duplicate when two configured folders
                            // overlap.
                            resultPaths.Add(fp);
                        }
                    }
                    catch (Exception epEx) { SLog("[SEARCH] Extra-path scan error for '" + extraPath + "': " + epEx.Message); }
                }

                // Clients are matched by name on every request, at most five, and appended after
                // all document rows.
                var cCmd = conn.CreateCommand();
                string clientWhere;
                // Uses the same two-parameter-per-keyword scheme as the LIKE document scan, on a
                // separate command.
                if (multiKw)
                {
                    var clParts = kwRaw.Select((kw, i) =>
                    {
                        cCmd.Parameters.AddWithValue($"@kw{i}", "%" + kw + "%");
                        cCmd.Parameters.AddWithValue($"@kwn{i}", "%" + kwNorm[i] + "%");
                        return $@"(LOWER(Name) LIKE LOWER(@kw{i}) ESCAPE '\' OR LOWER(Name) LIKE LOWER(@kwn{i}) ESCAPE '\')";
                    }).ToArray();
                    clientWhere = string.Join(" OR ", clParts);
                }
                else
                {
                    cCmd.Parameters.AddWithValue("@q",  "%" + q + "%");
                    cCmd.Parameters.AddWithValue("@qn", "%" + qn + "%");
                    clientWhere = "LOWER(Name) LIKE LOWER(@q) OR LOWER(Name) LIKE LOWER(@qn)";
                }
                cCmd.CommandText = $@"
                        SELECT Id, Name, COALESCE(Phone,''), COALESCE(Email,''), COALESCE(Status,'Aktívny')
                        FROM Clients
                        WHERE {clientWhere}
                        LIMIT 5;";

                using var rc = cCmd.ExecuteReader();

                while (rc.Read())
                {
                    results.Add(new
                    {
                        type   = "client",
                        id     = rc.GetInt32(0),
                        name   = rc.GetString(1),
                        phone  = rc.GetString(2),
                        email  = rc.GetString(3),
                        status = rc.GetString(4)
                    });
                }

                // Reports the count from DeferredOcrService.CountPendingCached in a response
                // header. The header is set before the body is returned.
                ctx.Response.Headers["X-Ocr-Pending"] =
                    IxriRa.Core.DeferredOcrService.CountPendingCached().ToString();
                // Row order is documents from the vector, FTS or LIKE stage, then folder-scan
                // files, then clients.
                return Results.Ok(results);
            }
            catch (Exception endpointEx)
            {
                // Only the exception type and message are logged, and the caller receives a
                // generic problem response.
                SLog("[ENDPOINT ERROR] (" + endpointEx.GetType().Name + "): " + endpointEx.Message);
                return Results.Problem("An internal error occurred.");
            }
        });
        
        // [API] OCR / embedding stats for the UI.
        // Extraction counts exclude pending OCR placeholders; documents and
        // templates ("Vzor") are reported separately.
        app.MapGet("/api/ocr-stats", () =>
        {
            try
            {
                using var conn = new SqliteConnection("Data Source=" + dbPath);
                conn.Open();

                var cmd = conn.CreateCommand();
                // Counts documents with non-empty extracted text that is not a pending-OCR
                // placeholder. Type 'Vzor' counts as a template, and any other type, including
                // NULL, counts as a document.
                cmd.CommandText = $@"
                        SELECT
                            SUM(CASE WHEN Type IS NULL OR Type != 'Vzor' THEN 1 ELSE 0 END),
                            SUM(CASE WHEN Type = 'Vzor'                  THEN 1 ELSE 0 END)
                        FROM Documents
                        WHERE ExtractedText IS NOT NULL AND ExtractedText != ''
                          AND NOT {IxriRa.Core.DeferredOcrService.PendingSqlPredicate("")}";
                long processed = 0, templates = 0;
                using (var r1 = cmd.ExecuteReader())
                {
                    // An aggregate without GROUP BY always returns one row. SUM over no rows is
                    // NULL, which is why NULL reads as 0.
                    r1.Read();
                    processed = r1.IsDBNull(0) ? 0L : r1.GetInt64(0);
                    templates = r1.IsDBNull(1) ? 0L : r1.GetInt64(1);
                }

                // The command is reused with new text and no parameters. This query counts
                // distinct documents that have at least one embedded chunk.
                cmd.CommandText = @"
                        SELECT
                            COUNT(DISTINCT CASE WHEN d.Type IS NULL OR d.Type != 'Vzor' THEN dc.DocumentId END),
                            COUNT(DISTINCT CASE WHEN d.Type = 'Vzor'                    THEN dc.DocumentId END)
                        FROM DocumentChunks dc
                        JOIN Documents d ON d.Id = dc.DocumentId
                        WHERE dc.Embedding IS NOT NULL";
                long semanticProcessed = 0, semanticTemplates = 0;
                using (var r2 = cmd.ExecuteReader())
                {
                    r2.Read();
                    semanticProcessed = r2.IsDBNull(0) ? 0L : r2.GetInt64(0);
                    semanticTemplates = r2.IsDBNull(1) ? 0L : r2.GetInt64(1);
                }

                // processed is the embedded count and total is the extracted count, so 100
                // embedded out of 120 extracted gives pending = true. Embedded documents are
                // counted regardless of their current text, so processed can exceed total.
                return Results.Ok(new
                {
                    processed = semanticProcessed,
                    total     = processed,
                    pending   = semanticProcessed < processed,
                    templates = new
                    {
                        processed = semanticTemplates,
                        total     = templates,
                        pending   = semanticTemplates < templates
                    }
                });
            }
            catch (Exception ex)
            {
                SLog("[ENDPOINT ERROR] (" + ex.GetType().Name + "): " + ex.Message);
                return Results.Problem("An internal error occurred.");
            }
        });
    }

    // The text without accents ("Návrh žaloby" → "Navrh zaloby"), for accent-blind name and LIKE matching.
    private static string StripDiacritics(string s)
    {
        // Null becomes "", and an empty string is returned unchanged.
        if (string.IsNullOrEmpty(s)) return s ?? "";
        var sb = new System.Text.StringBuilder(s.Length);
        // FormD splits accented letters into a base letter plus combining marks. The marks are
        // dropped and the result is recomposed with FormC. Letters that Unicode does not decompose
        // stay unchanged.
        foreach (var c in s.Normalize(System.Text.NormalizationForm.FormD))
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    // About `len` characters of the text around the first hit of the query (case and accents ignored),
    // or the start of the text when nothing matches.
    private static string BuildSnippet(string text, string q, int len) => BuildSnippetMulti(text, new[] { q }, len);

    /// <summary>
    /// Finds the earliest hit among all keywords and cuts a window of about `len` characters around
    /// it. The result gets ellipses on each side where text was cut.
    /// </summary>
    private static string BuildSnippetMulti(string text, string[] keywords, int len)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Fold char by char so positions in the folded text are positions in the original.
        var folded = new string(text.Select(c => char.IsSurrogate(c) ? c : c.ToString().Normalize(System.Text.NormalizationForm.FormD)[0]).ToArray());
        // Keywords are trimmed, stripped of surrounding quotes and of accents, and empty ones are
        // dropped. The smallest index found wins, and if no keyword matches, the window starts at
        // 0.
        int hit = keywords.Select(k => StripDiacritics((k ?? "").Trim().Trim('"')))
            .Where(k => k.Length > 0)
            .Select(k => folded.IndexOf(k, StringComparison.OrdinalIgnoreCase))
            .Where(i => i >= 0)
            .DefaultIfEmpty(0).Min();
        // The window is centred on the hit and clamped to fit the text. For a 1000-character text
        // with a hit at 500 and len 200, it covers 400 to 600 with "…" on both sides. A hit at 50
        // gives start 0, and a 120-character text is returned whole without ellipses.
        int start = Math.Max(0, Math.Min(hit - len / 2, text.Length - len));
        int end = Math.Min(text.Length, start + len);
        // Runs of whitespace, including line breaks, collapse to single spaces.
        var snippet = System.Text.RegularExpressions.Regex.Replace(text[start..end], @"\s+", " ").Trim();
        return (start > 0 ? "…" : "") + snippet + (end < text.Length ? "…" : "");
    }

    // Id for a file that is not in the database (file-name scan, folder listing): the same path always
    // gets the same id, in every run, and it is negative so it never collides with a Documents.Id.
    private static int StablePathId(string path)
    {
        // This is 32-bit FNV-1a, using its standard offset basis and prime, and multiplication
        // wraps in C#'s default unchecked context. The path is lowercased first, so "C:\A.pdf" and
        // "c:\a.pdf" get the same id.
        uint h = 2166136261;
        foreach (var c in (path ?? "").ToLowerInvariant()) { h ^= c; h *= 16777619; }
        // Setting the top bit makes the value negative. Two different paths can still share an id.
        return (int)(h | 0x80000000);
    }

    // Keeps a document query inside the configured document folders (AppSettings documents_folder and
    // extra_paths): the stored path must lie under one of them, and may not climb out of it with "..".
    // With no folder configured nothing is restricted.
    private static class PathTraversalProtection
    {
        /// <summary>
        /// Holds the SQL fragment to append. An empty Sql means no restriction is applied.
        /// </summary>
        internal readonly record struct PathPredicate(string Sql);

        /// <summary>
        /// Reads the roots through cmd.Connection, so the command must already be attached to an
        /// open connection. The parameters are added to cmd itself, and `prefix` keeps their names
        /// unique on that command.
        /// </summary>
        internal static PathPredicate BuildPathPredicate(SqliteCommand cmd, string column, string prefix)
        {
            var roots = new List<string>();
            using (var rootCmd = cmd.Connection!.CreateCommand())
            {
                rootCmd.CommandText = "SELECT Key, Value FROM AppSettings WHERE Key IN ('documents_folder','extra_paths')";
                using var r = rootCmd.ExecuteReader();
                while (r.Read())
                {
                    var v = r.IsDBNull(1) ? "" : r.GetString(1);
                    // A documents_folder value is taken as given, and malformed extra_paths JSON
                    // is ignored silently. Blank entries from either source are removed below.
                    if (r.GetString(0) == "documents_folder") roots.Add(v);
                    else try { roots.AddRange(System.Text.Json.JsonSerializer.Deserialize<string[]>(v) ?? Array.Empty<string>()); } catch { }
                }
            }
            // Trailing separators are trimmed, so "C:\Docs\" and "C:\Docs" give the same root.
            roots = roots.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.TrimEnd('\\', '/')).ToList();
            if (roots.Count == 0) return new PathPredicate("");

            // Backslash, % and _ are escaped so that the root matches literally under ESCAPE '\'.
            // For example, "C:\My_Docs" becomes "C:\\My\_Docs".
            static string Esc(string s) => s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
            var clauses = roots.Select((root, i) =>
            {
                // Each root gets two patterns, one with a backslash and one with a slash as the
                // next character. For root "C:\Docs" at index 0 with prefix fp, @fp0b matches
                // paths starting "C:\Docs\" and @fp0s matches paths starting "C:\Docs/".
                cmd.Parameters.AddWithValue($"@{prefix}{i}b", Esc(root) + "\\\\%");
                cmd.Parameters.AddWithValue($"@{prefix}{i}s", Esc(root) + "/%");
                return $"{column} LIKE @{prefix}{i}b ESCAPE '\\' OR {column} LIKE @{prefix}{i}s ESCAPE '\\'";
            });
            // The leading " AND (" lets callers append the fragment straight after an existing
            // condition. Any root may match, and paths containing "\..\" or "/../" are excluded in
            // every case.
            return new PathPredicate(" AND (" + string.Join(" OR ", clauses) + ")" +
                $" AND {column} NOT LIKE '%\\..\\%' AND {column} NOT LIKE '%/../%'");
        }
    }
}
