/*
 * Runs the local document endpoints over a SQLite database. The embedding run reads documents that
 * have extracted text, splits each into chunks and gets a vector per chunk from a local embedding
 * server over HTTP. It writes each fully embedded document's chunks back in one transaction,
 * updates the in-memory caches and streams progress to the caller as server-sent events. The other
 * endpoints open a stored document or a path with the default application (unpacking .asice
 * containers first), copy user-picked files into a configured archive folder, or ingest a folder.
 * The embedding run and folder ingestion share ingestSem, so only one runs at a time and a second
 * caller is refused at once. LoadDocumentCaches fills docMetaCache and embeddingCache, which the
 * embedding run then updates per document.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxriRa.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;

namespace IxriRa.Sandbox;

internal partial class Program
{
    // State shared by the local API endpoints (database path, caches, ingestion gate).
    private sealed partial class ServerState
    {
        // ── /embed-missing: streams indexing progress as server-sent events ──────
        internal async Task EmbedMissingAsync(HttpContext ctx, IHostApplicationLifetime appLifetime, IHttpClientFactory hf)
        {
            // The sink wraps this response. run.sink is set to the same object, so the heartbeat
            // task started later and this loop both send through one sink and its one-slot
            // semaphore.
            var sse = new EmbeddingEventSink();
            sse.ctx = ctx;
            // Headers go out before the first event. no-cache keeps caches from storing the
            // stream, and X-Accel-Buffering: no asks a buffering reverse proxy to pass each event
            // on at once.
            sse.ctx.Response.ContentType = "text/event-stream";
            sse.ctx.Response.Headers["Cache-Control"] = "no-cache";
            sse.ctx.Response.Headers["X-Accel-Buffering"] = "no";
            sse.sseSem = new SemaphoreSlim(1, 1);

            // Single-flight: a second run would race the first one for the same rows.
            if (!await ingestSem.WaitAsync(0))
            {
                // WaitAsync(0) does not wait. When another run holds the gate, the client gets one
                // error event and the method returns before the try/finally, so a semaphore it
                // never took is not released.
                await sse.SendAsync(new { type = "error", message = "Indexácia alebo extrakcia textu práve prebieha. Počkajte na dokončenie a skúste znova." });
                return;
            }

            // force counts only when it equals "true" in any case: ?force=TRUE forces a full
            // rebuild, while ?force=1 or a bare ?force does not.
            bool forceAll = sse.ctx.Request.Query.ContainsKey("force")
                && sse.ctx.Request.Query["force"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase);
            // paths may repeat (?paths=a&paths=b). Blank values are dropped and trailing slashes
            // trimmed, so "C:\Docs\" becomes "C:\Docs" and later matches as the LIKE prefix
            // "C:\Docs%".
            string[] scopePaths = sse.ctx.Request.Query["paths"]
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .OfType<string>()
                .Select(p => p.TrimEnd('\\', '/'))
                .ToArray();

            // Every path after the gate is taken ends in the outer finally, so the early returns
            // (nothing to do, no model, low memory) and a fatal error all release ingestSem.
            try
            {
                try
                {
                    // The heartbeat object carries the sink, the current progress value and its
                    // own cancellation source, which the document loop updates and stops.
                    var run = new EmbeddingHeartbeat();
                    run.sink = sse;

                    // Only ids and names are collected here, so this connection is closed before
                    // the long embedding loop starts.
                    var toIndex = new List<(int Id, string Name)>();
                    using (var conn = new SqliteConnection("Data Source=" + dbPath))
                    {
                        conn.Open();
                        var cmd = conn.CreateCommand();
                        string scopeFilter = "";
                        if (scopePaths.Length != 0)
                        {
                            // Select is lazy: the parameters are added only when string.Join
                            // enumerates it on the next step, once each. For two paths the filter
                            // reads " AND (FilePath LIKE @sp0 OR FilePath LIKE @sp1)".
                            var likes = scopePaths.Select((p, i) =>
                            {
                                cmd.Parameters.AddWithValue($"@sp{i}", p + "%");
                                return $"FilePath LIKE @sp{i}";
                            });
                            scopeFilter = " AND (" + string.Join(" OR ", likes) + ")";
                        }
                        // The negated DeferredOcrService predicate keeps the rows it matches out
                        // of the queue.
                        string ocrFilter = " AND NOT " + DeferredOcrService.PendingSqlPredicate("");
                        // With force, every document with non-empty text is queued. Otherwise,
                        // only documents without any chunk that has an embedding are queued, so a
                        // document whose chunks all have a null embedding is queued again.
                        cmd.CommandText = forceAll
                            ? @"SELECT Id, FileName FROM Documents
                                WHERE  ExtractedText IS NOT NULL AND ExtractedText != ''" + ocrFilter + scopeFilter
                            : @"SELECT Id, FileName FROM Documents
                                WHERE  ExtractedText IS NOT NULL AND ExtractedText != ''" + ocrFilter + @"
                                  AND  Id NOT IN (
                                      SELECT DISTINCT DocumentId FROM DocumentChunks
                                      WHERE  Embedding IS NOT NULL)" + scopeFilter;
                        using var reader = cmd.ExecuteReader();
                        while (reader.Read())
                            toIndex.Add((reader.GetInt32(0), reader.GetString(1)));
                    }

                    SLog($"[embed] {toIndex.Count} docs queued for indexing (forceAll={forceAll})");

                    // With nothing queued, the done event reports how many documents already have
                    // at least one embedded chunk, and the return still passes through the finally
                    // that releases the gate.
                    if (toIndex.Count == 0)
                    {
                        long alreadyIndexed = 0L;
                        using (var conn = new SqliteConnection("Data Source=" + dbPath))
                        {
                            conn.Open();
                            var countCmd = conn.CreateCommand();
                            countCmd.CommandText = "SELECT COUNT(DISTINCT DocumentId) FROM DocumentChunks WHERE Embedding IS NOT NULL";
                            // ExecuteScalar boxes the COUNT result. The null fallback keeps the
                            // conversion from failing when nothing is returned.
                            alreadyIndexed = Convert.ToInt64(countCmd.ExecuteScalar() ?? 0L);
                        }
                        await run.sink.SendAsync(new { type = "done", indexed = alreadyIndexed, message = "Všetky dokumenty sú už zaindexované." });
                        return;
                    }

                    // Progress runs 2 here, 5 once the model is known, and then 5 to 97 across the
                    // document loop.
                    await run.sink.SendAsync(new { type = "phase", message = $"Dokumenty na indexovanie: {toIndex.Count}.", progress = 2 });

                    HttpClient embedHttp = hf.CreateClient("ollama");
                    string embedModel = "";
                    try
                    {
                        SLog("[embed] Probing Ollama for available models");
                        // The first model whose id passes IsEmbeddingModelId is used, in the order
                        // the server lists them.
                        List<string> models = await GetOllamaModelsAsync(hf);
                        embedModel = models.FirstOrDefault(IsEmbeddingModelId) ?? "";
                        if (models.Count > 0)
                            SLog("[embed] Models available: " + string.Join(", ", models));
                        // When models exist but none is an embedding model, a specific error is
                        // sent. A failed probe or an empty list leaves embedModel empty and falls
                        // through to the general error below.
                        if (models.Count > 0 && string.IsNullOrEmpty(embedModel))
                        {
                            await run.sink.SendAsync(new { type = "error", message = "Nie je nainštalovaný embedding model. Stiahnite odporúčaný model v Nastaveniach → Technické detaily (sekcia Embedding model) a spustite indexovanie znova." });
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        SLog("[embed] Ollama probe failed: " + ex.Message);
                    }

                    if (string.IsNullOrEmpty(embedModel))
                    {
                        await run.sink.SendAsync(new { type = "error", message = "Ollama nie je dostupná alebo nie je stiahnutý žiadny model. Skontrolujte AI v Nastaveniach → Technické detaily." });
                        return;
                    }

                    await run.sink.SendAsync(new { type = "phase", message = "Model: " + embedModel, progress = 5 });

                    // Refuse to start when the machine is already short on physical memory.
                    var memStatus = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
                    // dwLength must hold the struct size before the Win32 call. On other systems,
                    // or when the call fails, the memory check is skipped and indexing goes ahead.
                    if (OperatingSystem.IsWindows() && GlobalMemoryStatusEx(ref memStatus))
                    {
                        // 1.073741824e+09 is 1024³ bytes, so this value is in GiB: 1.5 GiB free
                        // gives 1.5, which is below 2 and stops the run.
                        double freeGb = memStatus.ullAvailPhys / 1.073741824e+09;
                        SLog($"[embed] Available RAM before indexing: {freeGb:F1} GB");
                        if (freeGb < 2d)
                        {
                            await run.sink.SendAsync(new
                            {
                                type = "error",
                                message = string.Concat($"Nedostatok operačnej pamäte — voľných iba {freeGb:F1} GB. ",
                                    "Uvoľnite pamäť zatvorením iných aplikácií alebo reštartovaním Ollama (napr. uvoľnite veľký model z pamäte) a skúste znova. Na indexovanie sú potrebné aspoň 2 GB voľnej RAM.")
                            });
                            return;
                        }
                    }

                    // totalIndexed counts only documents whose chunks were saved. Skipped and
                    // failed documents count toward totalDocs only.
                    int totalIndexed = 0;
                    int totalDocs = toIndex.Count;
                    // The source is created before the try whose finally disposes it, so it exists
                    // on every exit from the loop.
                    run.hbCts = new CancellationTokenSource();
                    try
                    {
                        // Progress is set before the heartbeat starts, so the first value it reads
                        // is 5.
                        run.currentProgress = 5d;
                        // The heartbeat runs on the thread pool alongside the loop. The finally
                        // below cancels it and awaits it, so it has ended before the done event is
                        // sent.
                        Task heartbeat = Task.Run(() => run.RunAsync());
                        MemoryDiagnosticsLogger embedLog = MemoryDiagnosticsLogger.Instance;
                        embedLog.Checkpoint("EMBED_LOOP_START", $"totalDocs={totalDocs}");
                        SLog($"[embed] Starting document loop ({totalDocs} docs)");
                        try
                        {
                            for (int di = 0; di < totalDocs; di++)
                            {
                                var (docId, docName) = toIndex[di];
                                SLog($"[embed] [{di + 1}/{totalDocs}] '{docName}' (id={docId})");
                                embedLog.Sample("EMBED_DOC_START", $"[{di + 1}/{totalDocs}] {docName}");
                                // A document's base progress is 5 + di·92/totalDocs: with 4
                                // documents, di = 2 gives 5 + 46 = 51. The value stays below 97
                                // until the loop ends.
                                run.currentProgress = 5d + di * 92d / totalDocs;

                                string docText, docPath;
                                // Text and path are read per document rather than in the queue
                                // query, so only one document's text is held at a time. This
                                // connection has pooling turned off.
                                using (var conn = new SqliteConnection("Data Source=" + dbPath + ";Pooling=False"))
                                {
                                    conn.Open();
                                    var textCmd = conn.CreateCommand();
                                    textCmd.CommandText = "SELECT COALESCE(ExtractedText,'') FROM Documents WHERE Id = @id";
                                    textCmd.Parameters.AddWithValue("@id", docId);
                                    object value = textCmd.ExecuteScalar();
                                    // A value that is not a string is turned into text with
                                    // ToString. A missing row gives "".
                                    docText = value as string ?? value?.ToString() ?? "";
                                    textCmd.CommandText = "SELECT COALESCE(FilePath,'') FROM Documents WHERE Id = @id";
                                    // The same command and @id parameter are reused with new SQL
                                    // for the path.
                                    docPath = textCmd.ExecuteScalar() as string ?? "";
                                }

                                // The text can be empty or blank here. Such a document is skipped,
                                // is not counted, and no progress event is sent for it.
                                if (string.IsNullOrWhiteSpace(docText))
                                {
                                    SLog($"[embed] [{di + 1}/{totalDocs}] '{docName}' — skipped (no text)");
                                    continue;
                                }

                                await run.sink.SendAsync(new { type = "progress", message = $"[{di + 1}/{totalDocs}] {docName}", progress = (int)run.currentProgress });

                                List<string> chunks = ChunkText(docText, 1200, 150);
                                // Each entry keeps the chunk index, the chunk text and its vector
                                // as bytes, or null when embedding failed.
                                var storedChunks = new List<(int Index, string Text, byte[]? Blob)>();
                                SLog($"[embed] [{di + 1}/{totalDocs}] '{docName}' — {chunks.Count} chunk(s)");
                                embedLog.Sample("EMBED_CHUNKS_READY", $"[{di + 1}/{totalDocs}] {docName}  chunks={chunks.Count}  textLen={docText.Length}");

                                for (int ci = 0; ci < chunks.Count; ci++)
                                {
                                    // Progress moves within the document's share: with 4
                                    // documents, di = 1, 3 chunks and ci = 2, it is 5 + (1 +
                                    // 2/3)·23 ≈ 43.3. Math.Max guards the division against zero
                                    // chunks.
                                    run.currentProgress = 5d + (di + (ci + 0d) / Math.Max(chunks.Count, 1)) * 92d / totalDocs;
                                    float[]? vec = null;
                                    long chunkMs = 0L;
                                    try
                                    {
                                        // The linked token ends the call when the client
                                        // disconnects, when the application stops, or after 120
                                        // seconds for this one chunk.
                                        using var cts = CancellationTokenSource.CreateLinkedTokenSource(run.sink.ctx.RequestAborted, appLifetime.ApplicationStopping);
                                        cts.CancelAfter(TimeSpan.FromSeconds(120d));
                                        var swChunk = Stopwatch.StartNew();
                                        vec = await EmbedSingleAsync(embedHttp, "http://localhost:11434", embedModel, chunks[ci], cts.Token);
                                        swChunk.Stop();
                                        chunkMs = swChunk.ElapsedMilliseconds;
                                    }
                                    catch (Exception ex)
                                    {
                                        SLog($"[embed]   chunk {ci + 1}/{chunks.Count} error: {ex.GetType().Name}: {ex.Message}");
                                    }
                                    // A failed chunk is recorded with a null blob, and the loop
                                    // stops at once, so later chunks of the document are not
                                    // tried.
                                    storedChunks.Add((ci, chunks[ci], vec != null ? FloatsToBytes(vec) : null));
                                    if (vec == null) break;

                                    // Give a slow model a short breather between chunks.
                                    if (chunkMs > 400L)
                                        await Task.Delay(50);
                                }

                                // A chunk without its vector (timeout, Ollama error, client gone): the document keeps
                                // the chunks it had and is not counted as indexed.
                                if (storedChunks.Any(c => c.Blob == null))
                                {
                                    // When the client has gone or the application is stopping, the
                                    // whole document loop ends. Otherwise the next document is
                                    // tried.
                                    SLog($"[embed] [{di + 1}/{totalDocs}] '{docName}' — not saved, embedding failed");
                                    if (run.sink.ctx.RequestAborted.IsCancellationRequested || appLifetime.ApplicationStopping.IsCancellationRequested)
                                        break;
                                    continue;
                                }

                                // Delete and inserts run in one transaction. An exception before
                                // Commit disposes the transaction without committing, which rolls
                                // it back, so the document's old chunks stay.
                                using (var conn = new SqliteConnection("Data Source=" + dbPath))
                                {
                                    conn.Open();
                                    using var tx = conn.BeginTransaction();

                                    var deleteCmd = conn.CreateCommand();
                                    deleteCmd.Transaction = tx;
                                    // With force, all of the document's chunks are replaced.
                                    // Otherwise only chunks without an embedding are deleted, and
                                    // chunks that already have vectors stay.
                                    deleteCmd.CommandText = forceAll
                                        ? "DELETE FROM DocumentChunks WHERE DocumentId = @did"
                                        : "DELETE FROM DocumentChunks WHERE DocumentId = @did AND Embedding IS NULL";
                                    deleteCmd.Parameters.AddWithValue("@did", docId);
                                    deleteCmd.ExecuteNonQuery();

                                    var insertCmd = conn.CreateCommand();
                                    insertCmd.Transaction = tx;
                                    insertCmd.CommandText = @"
                                    INSERT INTO DocumentChunks (DocumentId, ChunkIndex, ChunkText, Embedding)
                                    VALUES (@did, @ci, @txt, @emb)";
                                    // The parameters are created once with their types. Only their
                                    // values change per row, so one command serves every insert.
                                    SqliteParameter pDocId = insertCmd.Parameters.Add("@did", SqliteType.Integer);
                                    SqliteParameter pIndex = insertCmd.Parameters.Add("@ci", SqliteType.Integer);
                                    SqliteParameter pText = insertCmd.Parameters.Add("@txt", SqliteType.Text);
                                    SqliteParameter pEmbedding = insertCmd.Parameters.Add("@emb", SqliteType.Blob);
                                    foreach (var (index, text, blob) in storedChunks)
                                    {
                                        pDocId.Value = docId;
                                        pIndex.Value = index;
                                        pText.Value = text;
                                        pEmbedding.Value = (object?)blob ?? DBNull.Value;
                                        insertCmd.ExecuteNonQuery();
                                    }
                                    tx.Commit();
                                    SLog($"[embed]   saved {storedChunks.Count} chunks to DB for '{docName}'");
                                }

                                // The cache entries are rebuilt from the stored bytes with
                                // BytesToFloats, so memory and database hold the same values.
                                var cachedVectors = new List<(float[], string)>();
                                foreach (var (_, text, blob) in storedChunks)
                                {
                                    if (blob != null)
                                        cachedVectors.Add((BytesToFloats(blob), text));
                                }
                                if (cachedVectors.Count > 0)
                                {
                                    // An existing entry is always replaced. A new document is
                                    // cached only while fewer than 2000 are held, the same cap
                                    // LoadDocumentCaches uses: at 2000 entries, a newly indexed
                                    // document is stored but not cached.
                                    if (embeddingCache.ContainsKey(docId) || embeddingCache.Count < 2000)
                                        embeddingCache[docId] = cachedVectors;
                                }
                                // Metadata is added only for a document not yet in the cache. It
                                // gets today's date, a placeholder category and the first 4000
                                // characters of text, the same length LoadDocumentCaches reads.
                                // Existing entries keep their values.
                                if (!docMetaCache.ContainsKey(docId))
                                {
                                    docMetaCache[docId] = (docName, docPath, DateTime.Now.ToString("dd. MM. yyyy"), "Nezaradené",
                                        docText.Length > 4000 ? docText.Substring(0, 4000) : docText);
                                }

                                // totalIndexed + 1 is this document's position among saved
                                // documents, because the counter is raised only on the next line.
                                embedLog.Sample("EMBED_DOC_END", $"[{totalIndexed + 1}/{totalDocs}] {docName}");
                                totalIndexed++;
                            }
                        }
                        finally
                        {
                            // The heartbeat is stopped even when the loop throws, and awaiting it
                            // lets it finish before the method goes on or unwinds.
                            run.hbCts.Cancel();
                            await heartbeat;
                        }

                        embedLog.Checkpoint("EMBED_LOOP_END", $"indexed={totalIndexed}/{totalDocs}");
                        // indexed can be less than totalDocs when documents were skipped for empty
                        // text or failed embedding.
                        await run.sink.SendAsync(new { type = "done", indexed = totalIndexed });
                    }
                    finally
                    {
                        // The null-conditional call is there because hbCts is assigned inside this
                        // try.
                        run.hbCts?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    // Type, message and stack go to the log only. The client gets a generic
                    // message.
                    SLog("[embed] FATAL " + ex.GetType().Name + ": " + ex.Message);
                    SLog("[embed] Stack: " + ex.StackTrace);
                    // Sending can itself fail once the response is broken, so that failure is
                    // swallowed.
                    try
                    {
                        await sse.SendAsync(new { type = "error", message = "Nastala interná chyba pri indexovaní. Skúste to znova." });
                    }
                    catch
                    {
                        // client already gone
                    }
                }
            }
            finally
            {
                // This is the only release for the gate taken at the top of the method.
                ingestSem.Release();
            }
        }

        // ── Opens a stored document with its default application ──────────────
        internal IResult OpenDocument(int id)
        {
            try
            {
                using var conn = OpenDb(dbPath);
                string filePath;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT FilePath FROM Documents WHERE Id = @id";
                    cmd.Parameters.AddWithValue("@id", id);
                    object result = cmd.ExecuteScalar();
                    // A missing row and a NULL FilePath both give 404.
                    if (result == null || result == DBNull.Value)
                        return Results.NotFound("Dokument nebol nájdený v databáze.");
                    filePath = result.ToString()!;
                }

                // The database can hold a path whose file was later deleted or moved.
                if (!File.Exists(filePath))
                    return Results.NotFound("Súbor už neexistuje na disku.");

                string target = ResolveAsiceInnerDocument(filePath);
                // With UseShellExecute, the operating system opens the file with its associated
                // application. Process.Start returns without waiting for it.
                Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });

                // Recent-files bookkeeping runs only after the file was started. A failure here is
                // logged, and the response is still Ok.
                try
                {
                    using var deleteCmd = conn.CreateCommand();
                    // Deleting first leaves one row per document, holding the newest open time.
                    deleteCmd.CommandText = "DELETE FROM RecentFiles WHERE DocumentId = @docId";
                    deleteCmd.Parameters.AddWithValue("@docId", id);
                    deleteCmd.ExecuteNonQuery();

                    using var insertCmd = conn.CreateCommand();
                    insertCmd.CommandText = "INSERT INTO RecentFiles (DocumentId, OpenedAt) VALUES (@docId, @opened)";
                    insertCmd.Parameters.AddWithValue("@docId", id);
                    // "o" gives ISO 8601 text whose leading date and time fields sort in time
                    // order, which the text ORDER BY in the trim step relies on.
                    insertCmd.Parameters.AddWithValue("@opened", DateTime.Now.ToString("o"));
                    insertCmd.ExecuteNonQuery();

                    // Keep only the 20 most recently opened documents.
                    using var trimCmd = conn.CreateCommand();
                    // Only the 20 newest rows by OpenedAt stay: with 21 rows, the oldest is
                    // deleted.
                    trimCmd.CommandText = @"DELETE FROM RecentFiles WHERE Id NOT IN (
                            SELECT Id FROM RecentFiles ORDER BY OpenedAt DESC LIMIT 20)";
                    trimCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    SLog("[OPEN] RecentFiles tracking failed (non-critical): " + ex.Message);
                }

                return Results.Ok();
            }
            catch (Exception ex)
            {
                SLog("[ENDPOINT ERROR] (" + ex.GetType().Name + "): " + ex.Message);
                // Details stay in the log, and the client sees a generic 500.
                return Results.Problem("An internal error occurred.");
            }
        }

        // ── Opens a file by path, limited to the allowed extensions ───────────
        internal async Task<IResult> OpenByPathAsync(HttpContext ctx)
        {
            try
            {
                using JsonDocument doc = await JsonDocument.ParseAsync(ctx.Request.Body);
                // A body that is not JSON throws while parsing and ends in the generic 500. A JSON
                // body without "path" gives 400.
                if (!doc.RootElement.TryGetProperty("path", out JsonElement pathElement))
                    return Results.BadRequest("Field 'path' is required.");

                // A JSON null gives "", which then fails the existence check. A number or other
                // non-string throws and ends in the 500.
                string path = pathElement.GetString() ?? "";
                if (!File.Exists(path))
                    return Results.NotFound("Súbor neexistuje na disku.");

                // Path.GetExtension includes the dot (".pdf"), and a name without an extension
                // gives "". Existence is checked before the extension.
                string extension = Path.GetExtension(path);
                if (!openByPathAllowed.Contains(extension))
                    return Results.BadRequest("Typ súboru '" + extension + "' nie je povolený na otvorenie.");

                // The allowed-extension check applies to the path given, so for an .asice file it
                // checks the container, not the document opened from it.
                string target = ResolveAsiceInnerDocument(path);
                Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });
                return Results.Ok();
            }
            catch (Exception ex)
            {
                SLog("[open-by-path ERROR] " + ex.Message);
                return Results.Problem("An internal error occurred.");
            }
        }

        // ── Lets the user pick files and copies them into a configured folder ──
        internal async Task<IResult> AddFilesAsync(HttpContext ctx)
        {
            try
            {
                string documentsFolder = "";
                var configured = new List<string>();
                using (var conn = OpenDb(dbPath))
                using (var cmd = conn.CreateCommand())
                {
                    // Both settings come from one query. Rows can arrive in any order, because
                    // each key is handled on its own.
                    cmd.CommandText = "SELECT Key, Value FROM AppSettings WHERE Key IN ('documents_folder','extra_paths')";
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        string key = reader.GetString(0);
                        string value = reader.IsDBNull(1) ? "" : reader.GetString(1);
                        // A blank documents_folder is ignored, as if it were not set.
                        if (key == "documents_folder" && !string.IsNullOrWhiteSpace(value))
                        {
                            documentsFolder = value;
                        }
                        else if (key == "extra_paths")
                        {
                            try
                            {
                                // extra_paths holds a JSON array of strings, and blank entries are
                                // dropped. A NULL value reads as "", which fails to parse and,
                                // like any malformed JSON, is ignored.
                                configured.AddRange((JsonSerializer.Deserialize<string[]>(value) ?? Array.Empty<string>())
                                    .Where(p => !string.IsNullOrWhiteSpace(p)));
                            }
                            catch
                            {
                                // malformed setting — ignore
                            }
                        }
                    }
                }

                // The documents folder goes first, so it is the default target and the first root
                // for the duplicate check.
                if (!string.IsNullOrWhiteSpace(documentsFolder))
                    configured.Insert(0, documentsFolder);
                // With no folder configured, the client gets 409 with error "no-folder".
                if (configured.Count == 0)
                    return Results.Conflict(new { error = "no-folder" });

                string wanted = "";
                string title = "";
                string filterLabel = "";
                try
                {
                    // A missing or unreadable body leaves all three values empty, and the defaults
                    // apply.
                    JsonElement body = await ParseBodyAsync(ctx);
                    if (body.TryGetProperty("folder", out JsonElement folderElement))
                        wanted = folderElement.GetString() ?? "";
                    if (body.TryGetProperty("title", out JsonElement titleElement))
                        title = SanitizeDialogText(titleElement.GetString() ?? "");
                    if (body.TryGetProperty("filterLabel", out JsonElement filterElement))
                        filterLabel = SanitizeDialogText(filterElement.GetString() ?? "");
                }
                catch
                {
                    // body is optional
                }

                // The requested folder is matched to a configured one after normalizing both,
                // ignoring case: "c:\docs\" matches "C:\Docs". An empty or unknown request falls
                // back to the first configured folder.
                string targetFolder = configured.FirstOrDefault(p =>
                    string.Equals(NormalizeFolderPath(p), NormalizeFolderPath(wanted), StringComparison.OrdinalIgnoreCase))
                    ?? configured[0];
                // The chosen folder must exist on disk. Otherwise the client gets the same
                // no-folder conflict.
                if (!Directory.Exists(targetFolder))
                    return Results.Conflict(new { error = "no-folder" });

                if (string.IsNullOrWhiteSpace(title))
                    title = "Pridať súbory";
                if (string.IsNullOrWhiteSpace(filterLabel))
                    filterLabel = "Dokumenty";

                string[] picked = Array.Empty<string>();
                // The first open form owns the dialog. With no form open, the endpoint fails with
                // 500.
                Form? mainForm = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                if (mainForm == null)
                {
                    SLog("[ADD-FILES] No main form — cannot show the file dialog.");
                    return Results.Problem("An internal error occurred.");
                }

                // Invoke runs the dialog on the UI thread and blocks this request thread until the
                // user closes it. picked is set inside the closure.
                mainForm.Invoke(new Action(() =>
                {
                    using var dialog = new OpenFileDialog
                    {
                        Title = title,
                        Multiselect = true,
                        CheckFileExists = true,
                        Filter = filterLabel + " (*.pdf;*.docx;*.txt;*.asice)|*.pdf;*.docx;*.txt;*.asice|(*.*)|*.*"
                    };
                    if (dialog.ShowDialog(mainForm) == DialogResult.OK)
                        picked = dialog.FileNames;
                }));

                // Cancel, or closing the dialog without picking, returns Ok with cancelled = true
                // and no copy.
                if (picked.Length == 0)
                    return Results.Ok(new { cancelled = true, folder = targetFolder });

                // All configured folders are passed along, so a picked file already inside any of
                // them counts as a duplicate, not only one inside the target folder.
                ArchiveFileAdder.Result result = ArchiveFileAdder.CopyInto(picked, targetFolder, configured,
                    m => SLog("[ADD-FILES] " + m));
                int copied = result.Copied;
                int duplicates = result.Duplicates;
                int unsupported = result.Unsupported;
                int failed = result.Failed;
                List<string> names = result.Names;
                SLog($"[ADD-FILES] {targetFolder} ← {copied} copied, {duplicates} already present, {unsupported} unsupported, {failed} failed");
                // The four counters cover every picked file once, and names lists only the files
                // actually copied.
                return Results.Ok(new { cancelled = false, folder = targetFolder, copied, duplicates, unsupported, failed, names });
            }
            catch (Exception ex)
            {
                SLog("[ENDPOINT ERROR] (" + ex.GetType().Name + "): " + ex.Message);
                return Results.Problem("An internal error occurred.");
            }
        }

        // ── Ingests a folder; OCR of scanned files is deferred ─────────────────
        internal async Task<IResult> IngestFolderAsync(HttpContext ctx)
        {
            // The same gate as the embedding run. When busy, the client gets 409, and the return
            // comes before the try, so nothing is released.
            if (!await ingestSem.WaitAsync(0))
                return Results.Conflict(new { error = "Indexácia alebo embeddovanie práve prebieha. Počkajte na dokončenie a skúste znova." });

            try
            {
                JsonElement body = await ParseBodyAsync(ctx);
                // A missing "path" property gives "". A present one is trimmed, so a path padded
                // with spaces still matches a folder.
                string folder = !body.TryGetProperty("path", out JsonElement pathElement)
                    ? ""
                    : pathElement.GetString()?.Trim() ?? "";

                if (string.IsNullOrWhiteSpace(folder))
                    return Results.BadRequest(new { error = "Field 'path' is required." });
                if (!Directory.Exists(folder))
                    return Results.BadRequest(new { error = "Priečinok neexistuje: " + folder });

                // The orchestrator is built with OcrSchedule.Background and runs synchronously on
                // this request thread. Its Last* counters are read after RunIngestion returns.
                var orchestrator = new IngestionOrchestrator(OcrSchedule.Background);
                int saved = orchestrator.RunIngestion(folder);
                int deferredOcr = orchestrator.LastDeferredOcrCount;
                SLog($"[INGEST] {folder} → {saved} saved, {orchestrator.LastSkippedCount} unchanged, {deferredOcr} awaiting OCR");
                return Results.Ok(new { saved, skipped = orchestrator.LastSkippedCount, path = folder, deferredOcr });
            }
            catch (Exception ex)
            {
                SLog("[ENDPOINT ERROR] (" + ex.GetType().Name + "): " + ex.Message);
                return Results.Problem("An internal error occurred.");
            }
            finally
            {
                // Reached on every path after the gate is taken, bad requests included.
                ingestSem.Release();
            }
        }
    }

    // Fills the document caches from the database at start-up and after a relink: docMetaCache (up to 10 000 documents;
    // read by search, the document list and /api/health) and embeddingCache (the stored chunk vectors
    // of up to 2 000 documents; without them search never ranks by embeddings after a restart).
    internal static void LoadDocumentCaches()
    {
        try
        {
            using var conn = OpenDb(dbPath);
            using (var cmd = conn.CreateCommand())
            {
                // The lowest 10 000 ids are loaded, with text cut to its first 4000 characters,
                // the same length the embedding run caches.
                cmd.CommandText = "SELECT Id, FileName, FilePath, LastModified, Category, SUBSTR(COALESCE(ExtractedText,''), 1, 4000) FROM Documents ORDER BY Id LIMIT 10000";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // A LastModified that parses is shown as "dd. MM. yyyy". Text that does not
                    // parse is kept as it is, and NULL becomes "".
                    string lm = r.IsDBNull(3) ? "" : r.GetString(3);
                    string text = r.GetString(5);
                    // Existing entries are overwritten by id. Text that DeferredOcrService marks
                    // as pending is cached as "". A NULL name or category gets a fixed
                    // placeholder.
                    docMetaCache[r.GetInt32(0)] = (r.IsDBNull(1) ? "Neznámy dokument" : r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2),
                        DateTime.TryParse(lm, out var lmDt) ? lmDt.ToString("dd. MM. yyyy") : lm,
                        r.IsDBNull(4) ? "Nezaradené" : r.GetString(4), DeferredOcrService.IsPendingText(text) ? "" : text);
                }
            }
            using (var cmd = conn.CreateCommand())
            {
                // Only embedded chunks of the first 2000 document ids with any embedding are read.
                // Ordering by DocumentId and ChunkIndex keeps each list in chunk order.
                cmd.CommandText = @"SELECT DocumentId, ChunkText, Embedding FROM DocumentChunks
                                    WHERE Embedding IS NOT NULL AND DocumentId IN (
                                        SELECT DISTINCT DocumentId FROM DocumentChunks WHERE Embedding IS NOT NULL ORDER BY DocumentId LIMIT 2000)
                                    ORDER BY DocumentId, ChunkIndex";
                using var r = cmd.ExecuteReader();
                embeddingCache.Clear(); // a reload after a relink would otherwise add every chunk twice
                // GetOrAdd creates a document's list on its first chunk. Later chunks append to
                // it.
                while (r.Read())
                    embeddingCache.GetOrAdd(r.GetInt32(0), _ => new List<(float[] Vector, string Snippet)>())
                        .Add((BytesToFloats((byte[])r.GetValue(2)), r.GetString(1)));
            }
            SLog($"[STARTUP] Document caches loaded — {docMetaCache.Count} documents, {embeddingCache.Count} with embeddings");
        }
        catch (Exception ex)
        {
            // Metadata is loaded before the chunk query, so a failure in the second step leaves
            // docMetaCache filled and embeddingCache cleared or only partly filled.
            SLog("[STARTUP] Document cache load failed: (" + ex.GetType().Name + ") " + ex.Message);
        }
    }

    // Free physical memory (Windows only; callers check OperatingSystem.IsWindows() first).
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    // An .asice container is opened as the signed document inside it: the first .pdf/.docx/.txt
    // outside META-INF/ is copied to a temporary folder and that copy is opened. Any other file,
    // or a container without such a document, is opened as it is.
    private static string ResolveAsiceInnerDocument(string filePath)
    {
        // The extension test ignores case. Any other file is returned unchanged.
        if (!filePath.EndsWith(".asice", StringComparison.OrdinalIgnoreCase)) return filePath;
        try
        {
            using var zip = System.IO.Compression.ZipFile.OpenRead(filePath);
            // Entries are checked in archive order, skipping META-INF/, where an ASiC-E container
            // keeps its manifest and signatures. The extension test is on the lowercased last
            // segment of the entry name.
            var entry = zip.Entries.FirstOrDefault(e =>
                !e.FullName.StartsWith("META-INF/", StringComparison.OrdinalIgnoreCase) &&
                new[] { ".pdf", ".docx", ".txt" }.Contains(Path.GetExtension(e.Name).ToLowerInvariant()));
            if (entry == null) return filePath;
            // The folder is named from StablePathId of the container path in 8 hex digits, so the
            // same container always unpacks to the same folder.
            string dir = Path.Combine(Path.GetTempPath(), "ixrira-asice", StablePathId(filePath).ToString("x8"));
            Directory.CreateDirectory(dir);
            // Only the file name of the entry is kept. Extracting with overwrite replaces an
            // earlier copy, so reopening gets the container's current content.
            string target = Path.Combine(dir, Path.GetFileName(entry.Name));
            System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, target, overwrite: true);
            return target;
        }
        catch (Exception ex)
        {
            // A broken or locked archive is logged, and the container itself is opened.
            SLog("[OPEN] ASiC-E container could not be unpacked, opening it as is: " + ex.Message);
            return filePath;
        }
    }

    // Text from the UI shown in a file dialog: one line, no control characters, no '|' (the filter
    // separator), at most 120 characters.
    private static string SanitizeDialogText(string text)
    {
        // null becomes "". Control characters and '|' are removed before trimming: "  Report|x\n"
        // becomes "Reportx".
        var clean = new string((text ?? "").Where(c => !char.IsControl(c) && c != '|').ToArray()).Trim();
        // Text over 120 characters is cut to its first 120.
        return clean.Length > 120 ? clean.Substring(0, 120) : clean;
    }

    // A folder path in one form for comparison: full path, no trailing separator; "" when empty or invalid.
    private static string NormalizeFolderPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        // "C:\Docs\ " becomes "C:\Docs", and a relative path resolves against the current
        // directory. A path GetFullPath rejects is returned trimmed but otherwise unchanged.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim())); }
        catch { return path.Trim(); }
    }

    // Copies files picked in the add-files dialog into an archive folder. Only the types ingestion reads
    // (.pdf, .docx, .txt, .asice) are copied. A file already inside a configured folder, or one whose
    // identical copy is already in the target folder, is a duplicate; a different file of the same name
    // is copied as "name (2).ext".
    private static class ArchiveFileAdder
    {
        /// <summary>
        /// One counter per outcome. Names holds the file names given to copied files, including any
        /// " (n)" suffix.
        /// </summary>
        internal sealed class Result
        {
            public int Copied, Duplicates, Unsupported, Failed;
            public List<string> Names = new List<string>();
        }

        internal static Result CopyInto(string[] files, string targetFolder, List<string> configuredFolders, Action<string> log)
        {
            var result = new Result();
            // Extensions are compared in lower case, so "REPORT.PDF" counts as supported.
            var supported = new[] { ".pdf", ".docx", ".txt", ".asice" };
            // Roots are normalized once. Empty results are dropped so they cannot match every
            // path.
            var roots = configuredFolders.Select(NormalizeFolderPath).Where(r => r.Length > 0).ToList();
            foreach (var file in files)
            {
                try
                {
                    if (!supported.Contains(Path.GetExtension(file).ToLowerInvariant()))
                    {
                        result.Unsupported++;
                        log("unsupported: " + file);
                        continue;
                    }
                    string full = Path.GetFullPath(file);
                    // The separator is appended so that "C:\Docs2\a.pdf" does not count as inside
                    // "C:\Docs". A file already under a configured folder is not copied.
                    if (roots.Any(r => full.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                    {
                        result.Duplicates++;
                        continue;
                    }
                    string name = Path.GetFileNameWithoutExtension(file), ext = Path.GetExtension(file);
                    string dest = Path.Combine(targetFolder, name + ext);
                    bool duplicate = false;
                    // Each taken name is compared by content first: when report.pdf and report
                    // (2).pdf both exist and differ from the file, it is copied as report (3).pdf.
                    // An identical existing copy stops the search as a duplicate.
                    for (int n = 2; File.Exists(dest); n++)
                    {
                        if (SameContent(full, dest)) { duplicate = true; break; }
                        dest = Path.Combine(targetFolder, $"{name} ({n}){ext}");
                    }
                    if (duplicate)
                    {
                        result.Duplicates++;
                        continue;
                    }
                    // File.Copy does not overwrite, so a file that appears at dest in the meantime
                    // throws and the file counts as failed.
                    File.Copy(full, dest);
                    result.Copied++;
                    result.Names.Add(Path.GetFileName(dest));
                }
                catch (Exception ex)
                {
                    // One file's failure is counted and logged, and the remaining files are still
                    // processed.
                    result.Failed++;
                    log("failed: " + file + " — " + ex.Message);
                }
            }
            return result;
        }

        private static bool SameContent(string a, string b)
        {
            // Different sizes settle it without reading the files. Equal sizes are compared by
            // SHA-256 hash of each whole file.
            if (new FileInfo(a).Length != new FileInfo(b).Length) return false;
            using var sha = System.Security.Cryptography.SHA256.Create();
            using var fa = File.OpenRead(a);
            using var fb = File.OpenRead(b);
            return sha.ComputeHash(fa).AsSpan().SequenceEqual(sha.ComputeHash(fb));
        }
    }
}
