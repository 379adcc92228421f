/*
 * Serves the document endpoints: on-demand OCR, re-extraction of a document's text, a health
 * probe, document-link checking and relinking, database repair, and the recent-files list, plus a
 * reader for .odt text. All handlers share the SQLite database at dbPath and open a new connection
 * for each step. OcrDoc and ReExtractText follow the same path: find the file, produce text, write
 * ExtractedText and LastModified, update the fifth item of any existing docMetaCache entry with
 * the first 4000 chars, and return a 600-char excerpt. Health reads docMetaCache and
 * embeddingCache but never changes them, while DocLinksRelink reloads them after remapping.
 */
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Net.Sockets;
using IxriRa.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.Sqlite;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Web.WebView2.WinForms;

namespace IxriRa.Sandbox;

partial class Program
{
    private sealed partial class EndpointHandlers
    {
        /// <summary>
        /// Has two routes. If the stored text is a pending marker, the backlog service reads the
        /// document. Success returns there, and four known failure reasons map to 409, 400 or 404.
        /// Any other reason, including null, falls through to the direct route below. That route
        /// looks up the file, checks the OCR language data, runs OcrExtractor, saves the text and
        /// updates the cache.
        /// </summary>
        internal async Task<IResult> OcrDoc(int id)
        {
            var backlogSvc = DeferredOcrService.Instance;
            // Stays false if the check below throws, so a database error here only skips the
            // backlog route and goes straight to direct OCR.
            bool isPending = false;
            try
            {
                using var pendingConn = new SqliteConnection($"Data Source={dbPath}");
                pendingConn.Open();
                using var pendingCmd = pendingConn.CreateCommand();
                // COALESCE turns a NULL ExtractedText into an empty string, so IsPendingText gets
                // a string. A missing row still makes ExecuteScalar return null.
                pendingCmd.CommandText = "SELECT COALESCE(ExtractedText,'') FROM Documents WHERE Id = @id";
                pendingCmd.Parameters.AddWithValue("@id", id);
                isPending = DeferredOcrService.IsPendingText(pendingCmd.ExecuteScalar() as string);
            }
            catch (Exception pgEx)
            {
                SLog($"[OCR-DEMAND] Pending check failed for doc {id}: {pgEx.Message}");
            }

            if (isPending)
            {
                // ReadNow is synchronous, so it runs on the thread pool. Its result carries Read,
                // Text and Reason.
                var result = await Task.Run(() => backlogSvc.ReadNow(id));
                if (result.Read)
                {
                    // Only entries already in the cache are refreshed, and none are added. For a
                    // 10,000-char text the cache keeps 4000 chars and the response 600, while the
                    // full text stays wherever ReadNow stored it.
                    if (docMetaCache.TryGetValue(id, out var cachedMeta))
                    {
                        var freshText = result.Text.Length > 4000 ? result.Text.Substring(0, 4000) : result.Text;
                        docMetaCache[id] = (cachedMeta.Item1, cachedMeta.Item2, cachedMeta.Item3,
                                            cachedMeta.Item4, freshText);
                    }
                    SLog($"[OCR-DEMAND] Doc {id} read on demand — {result.Text.Length} chars.");
                    return Results.Ok(new { text = result.Text.Length > 600 ? result.Text.Substring(0, 600) : result.Text });
                }

                // A null Reason becomes "" and matches none of the cases below. Like any unlisted
                // reason, it continues to the direct OCR route.
                string reason = result.Reason ?? "";
                if (reason == "busy")
                    return Results.Conflict(new { error = "OCR práve prebieha na inom dokumente. Skúste o chvíľu znova." });

                if (reason == "OCR_MISSING_LANGDATA")
                    return Results.BadRequest(new { error = "OCR nie je nainštalovaný — chýbajú tessdata súbory." });

                if (reason == "missing-file")
                    return Results.NotFound(new { error = "Dokument nebol nájdený alebo súbor neexistuje." });

                if (reason == "failed")
                    return Results.BadRequest(new { error = "OCR nevrátilo žiadny text. Skontrolujte tessdata súbory." });
            }

            // Direct route. It is also reached when the pending check failed or the text was not
            // pending.
            string? filePath = null;
            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT FilePath FROM Documents WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", id);
                filePath = cmd.ExecuteScalar() as string;
            }
            catch (Exception ex) { Program.SLog($"[OCR-DEMAND] DB lookup failed for doc {id}: {ex.Message}"); }

            // A missing row, a NULL path, a failed lookup and a deleted file all give the same
            // 404.
            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
                return Results.NotFound(new { error = "Dokument nebol nájdený alebo súbor neexistuje." });

            // TESSDATA_PREFIX, when set, replaces the default tessdata folder beside the
            // application. It has no fallback, so a set but empty folder gives the 400 below.
            var tessdataDir = Environment.GetEnvironmentVariable("TESSDATA_PREFIX")
                              ?? System.IO.Path.Combine(AppContext.BaseDirectory, "tessdata");
            // The folder must hold at least one *.traineddata file. Which languages are present is
            // not checked.
            var tessdataValid = System.IO.Directory.Exists(tessdataDir) &&
                                System.IO.Directory.GetFiles(tessdataDir, "*.traineddata").Any();
            if (!tessdataValid)
                return Results.BadRequest(new { error = "OCR nie je nainštalovaný — chýbajú tessdata súbory." });

            string ocrText;
            try
            {
                var ocr = new OcrExtractor();
                var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
                // The extension is lower-cased, so ".PDF" also takes the scanned-PDF route. Every
                // other extension is treated as an image.
                ocrText = await Task.Run(() => ext == ".pdf"
                    ? ocr.ExtractTextFromScannedPdf(filePath)
                    : ocr.ExtractTextFromImage(filePath));
            }
            catch (Exception ex)
            {
                Program.SLog($"[OCR-DEMAND] Failed on doc {id}: {ex.GetType().Name}: {ex.Message}");
                return Results.Problem("OCR zlyhalo: " + ex.Message);
            }

            // The extractor can report failure as text beginning with a bracketed marker instead
            // of throwing. These markers and blank text all return one 400, and nothing is saved.
            if (string.IsNullOrWhiteSpace(ocrText) ||
                ocrText.StartsWith("[OCR_MISSING_LANGDATA]") ||
                ocrText.StartsWith("[FILE_CORRUPTED]") ||
                ocrText.StartsWith("[OCR_ERROR]"))
                return Results.BadRequest(new { error = "OCR nevrátilo žiadny text. Skontrolujte tessdata súbory." });

            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE Documents SET ExtractedText = @t, LastModified = @lm WHERE Id = @id";
                cmd.Parameters.AddWithValue("@t", ocrText);
                cmd.Parameters.AddWithValue("@lm", File.GetLastWriteTime(filePath).ToString("o")); // the file's time, as ingestion compares it
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Program.SLog($"[OCR-DEMAND] DB save failed for doc {id}: {ex.Message}");
                return Results.Problem("Chyba pri ukladaní OCR textu do databázy.");
            }

            // Same cache rule as the backlog route: an existing entry gets at most 4000 chars, and
            // an absent one is not created.
            if (docMetaCache.TryGetValue(id, out var oldMeta))
            {
                var freshText = ocrText.Length > 4000 ? ocrText.Substring(0, 4000) : ocrText;
                docMetaCache[id] = (oldMeta.Item1, oldMeta.Item2, oldMeta.Item3, oldMeta.Item4, freshText);
            }

            // The client gets only the first 600 chars. The full text is in the database.
            var excerpt = ocrText.Length > 600 ? ocrText.Substring(0, 600) : ocrText;
            Program.SLog($"[OCR-DEMAND] Doc {id} done — {ocrText.Length} chars extracted.");
            return Results.Ok(new { text = excerpt });
        }

        /// <summary>
        /// Reruns the extractor chosen by the file extension and replaces the stored text with its
        /// output. Unlike OcrDoc, it stores empty or whitespace text instead of rejecting it, and
        /// it replaces unreadable text with an encoding-error marker.
        /// </summary>
        internal async Task<IResult> ReExtractText(int id)
        {
            string? filePath = null;
            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT FilePath FROM Documents WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", id);
                filePath = cmd.ExecuteScalar() as string;
            }
            catch (Exception ex) { Program.SLog($"[RE-EXTRACT] DB lookup failed for doc {id}: {ex.Message}"); }

            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
                return Results.NotFound(new { error = "Dokument nebol nájdený alebo súbor neexistuje." });

            var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
            string? newText;
            try
            {
                newText = await Task.Run(() =>
                {
                    // Five extensions have an extractor, and any other returns null. .odt is read
                    // by ExtractOdtText below, and .pdf passes null as the extractor's second
                    // argument.
                    switch (ext)
                    {
                        case ".pdf":  return new PdfExtractor().ExtractText(filePath, null);
                        case ".docx": return new WordExtractor().ExtractText(filePath);
                        case ".odt":  return Program.ExtractOdtText(filePath);
                        case ".txt":  return new TextExtractor().ExtractText(filePath);
                        case ".asice": return new AsiceExtractor().ExtractText(filePath);
                        default:      return null;
                    }
                });
            }
            catch (Exception ex) { Program.SLog($"[RE-EXTRACT] Extraction failed for doc {id}: {ex.Message}"); return Results.Problem("Chyba pri čítaní súboru."); }

            // A type the extractors don't read (e.g. a picture read by OCR) keeps its stored text.
            if (newText == null)
                return Results.BadRequest(new { error = "Tento typ súboru sa nedá znova prečítať. Použite OCR." });

            // Markers are prefixes the extractors return instead of throwing. Each one gives its
            // own 400 before anything is written, so the earlier stored text stays.
            if (!string.IsNullOrWhiteSpace(newText))
            {
                if (newText.StartsWith("[FILE_CORRUPTED]"))
                    return Results.BadRequest(new { error = "Súbor je poškodený alebo nečitateľný." });
                if (newText.StartsWith("[REQUIRES_PASSWORD]"))
                    return Results.BadRequest(new { error = "Súbor je chránený heslom." });
                if (newText.StartsWith("[ENCRYPTED_OR_LEGACY_DOCX]"))
                    return Results.BadRequest(new { error = "Súbor je zašifrovaný alebo vo formáte .doc (starý Word)." });
            }

            // Text that IsGibberish rejects is stored as an ENCODING_ERROR marker in place of the
            // text. That marker is also what the response excerpt returns.
            if (!string.IsNullOrWhiteSpace(newText) && Program.IsGibberish(newText))
            {
                Program.SLog($"[RE-EXTRACT] Doc {id}: garbled encoding — storing ENCODING_ERROR marker.");
                newText = "[ENCODING_ERROR: PDF font encoding produced unreadable text. Use OCR to extract content from the visual page rendering.]";
            }

            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE Documents SET ExtractedText = @t, LastModified = @lm WHERE Id = @id";
                // newText cannot be null here because null returned earlier. Whitespace-only text
                // is stored as is.
                cmd.Parameters.AddWithValue("@t", newText ?? "");
                cmd.Parameters.AddWithValue("@lm", File.GetLastWriteTime(filePath).ToString("o")); // the file's time, as ingestion compares it
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Program.SLog($"[RE-EXTRACT] DB save failed for doc {id}: {ex.Message}");
                return Results.Problem("Chyba pri ukladaní textu do databázy.");
            }

            if (docMetaCache.TryGetValue(id, out var oldMeta))
            {
                // Same rule as OcrDoc: at most 4000 chars, and only into an entry that already
                // exists.
                var freshText = (newText ?? "").Length > 4000 ? (newText ?? "").Substring(0, 4000) : (newText ?? "");
                docMetaCache[id] = (oldMeta.Item1, oldMeta.Item2, oldMeta.Item3, oldMeta.Item4, freshText);
            }

            var excerpt = (newText ?? "").Length > 600 ? (newText ?? "").Substring(0, 600) : (newText ?? "");
            Program.SLog($"[RE-EXTRACT] Doc {id} done — {(newText ?? "").Length} chars stored.");
            return Results.Ok(new { text = excerpt });
        }

        /// <summary>
        /// Runs four probes that each catch their own errors, so one failing probe does not hide
        /// the others: database counts and checks, the recovery notice, in-memory cache sizes, and
        /// the model list. It always answers 200, with per-area ok flags and error strings.
        /// </summary>
        internal async Task<IResult> Health(IHttpClientFactory hf)
        {
            int dbDocCount     = 0;
            int dbChunkCount   = 0;
            bool dbOk            = false;
            string dbError       = "";
            // -1 and "unknown" remain when the probe fails before reading these values.
            long schemaVersion   = -1;
            string quickCheck    = "unknown";
            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM Documents";
                // SQLite returns COUNT(*) as a 64-bit integer, so it is converted down to int.
                dbDocCount = Convert.ToInt32(cmd.ExecuteScalar());
                using var cmdChunks = conn.CreateCommand();
                // Counts only chunks that already have an embedding. This database count, not the
                // cache, decides embeddings.ok.
                cmdChunks.CommandText = "SELECT COUNT(*) FROM DocumentChunks WHERE Embedding IS NOT NULL";
                dbChunkCount = Convert.ToInt32(cmdChunks.ExecuteScalar());
                schemaVersion = DatabaseManager.ReadUserVersion(conn);
                quickCheck    = DatabaseManager.QuickCheck(conn);
                dbOk = true;
            }
            catch (Exception ex) { Program.SLog("[health] DB probe error: " + ex.Message); dbError = "DB probe failed."; }

            // Stays null when no notice file exists, when it deserializes to null, or when reading
            // fails. It is then sent as null.
            object? recovery = null;
            try
            {
                if (File.Exists(AppPaths.RecoveryNoticePath))
                {
                    var notice = System.Text.Json.JsonSerializer
                        .Deserialize<RecoveryNotice>(File.ReadAllText(AppPaths.RecoveryNoticePath));
                    if (notice != null)
                        recovery = new {
                            kind = notice.Kind, severity = notice.Severity, timestamp = notice.Timestamp,
                            quickCheck = notice.QuickCheck, quarantinePath = notice.QuarantinePath,
                            restoredFromBackup = notice.RestoredFromBackup, backupDate = notice.BackupDate,
                            rowCountsBefore = notice.RowCountsBefore, rowCountsAfter = notice.RowCountsAfter,
                            detail = notice.Detail };
                }
            }
            catch (Exception ex) { Program.SLog("[health] recovery notice read error: " + ex.Message); }

            // Cache figures: document entries, documents that have embeddings, and the chunk count
            // summed over all embedding lists.
            int  cachedDocCount    = docMetaCache.Count;
            int  cachedEmbeddedDocs = embeddingCache.Count;
            int  cachedChunkCount  = embeddingCache.Values.Sum(l => l.Count);

            // docs.ok depends on the cache and embeddings.ok on the database. With an empty cache
            // but 500 embedded chunks in the database, docs.ok is false and embeddings.ok is true.
            bool docsOk       = cachedDocCount > 0;
            bool embeddingsOk = dbChunkCount > 0;

            bool aiOk           = false;
            var  aiModels       = new List<string>();
            string aiError      = "";
            try
            {
                // Uses a named client from the factory and lists the models of the local model
                // endpoint.
                var aiClient = hf.CreateClient("ollama-search");
                var resp = await aiClient.GetAsync("http://localhost:11434/v1/models");
                if (resp.IsSuccessStatusCode)
                {
                    var body = await resp.Content.ReadAsStringAsync();
                    using var doc = System.Text.Json.JsonDocument.Parse(body);
                    // ai.ok needs a success status and a "data" property. Entries without a
                    // non-empty string id are skipped, so ok can be true with zero models. A
                    // non-array "data" throws and, like any other exception, reports offline.
                    if (doc.RootElement.TryGetProperty("data", out var data))
                    {
                        foreach (var m in data.EnumerateArray())
                            if (m.TryGetProperty("id", out var name) && name.GetString() is string n && !string.IsNullOrEmpty(n))
                                aiModels.Add(n);
                        aiOk = true;
                    }
                }
                else aiError = $"HTTP {(int)resp.StatusCode}";
            }
            catch { aiError = "Ollama offline"; }

            // The anonymous object's property names become the JSON keys the client reads.
            return Results.Ok(new
            {
                db        = new { ok = dbOk, docs = dbDocCount, error = dbError, schema = schemaVersion, quick = quickCheck },
                docs      = new { ok = docsOk, cached = cachedDocCount, chunks = cachedChunkCount, embeddedDocs = cachedEmbeddedDocs },
                embeddings = new { ok = embeddingsOk, chunks = dbChunkCount },
                ai        = new { ok = aiOk, models = aiModels.Count, modelNames = aiModels, error = aiError },
                recovery
            });
        }

        /// <summary>
        /// Runs the link check off the request thread and returns its report. needsUser is true
        /// when any document is unreachable. Unlike DocLinksRelink, it neither writes a notice nor
        /// reloads the caches.
        /// </summary>
        internal async Task<IResult> DocLinksEnsure()
        {
            var report = await Task.Run(() =>
                DocumentLinkGuardian.EnsureDocumentLinks(dbPath, Program.SLog));
            return Results.Ok(new
            {
                total = report.Total, reachable = report.Reachable,
                unreachable = report.Unreachable, remapped = report.Remapped,
                outcome = report.Outcome, completed = report.Completed,
                mappings = report.Mappings, sampleUnreachable = report.SampleUnreachable,
                needsUser = report.Unreachable > 0, detail = report.Detail
            });
        }

        /// <summary>
        /// Takes an optional JSON body with "root". With no root it runs the automatic link check.
        /// With a root it remaps documents to that folder, then writes a notice and reloads the
        /// caches if anything moved.
        /// </summary>
        internal async Task<IResult> DocLinksRelink(HttpContext ctx)
        {
            string? root = null;
            try
            {
                var body = await Program.ParseBodyAsync(ctx);
                if (body.ValueKind == System.Text.Json.JsonValueKind.Object &&
                    body.TryGetProperty("root", out var rEl)) root = rEl.GetString();
            }
            catch { }

            // Blank root counts as absent. A given root must be an absolute path to an existing
            // directory, or the handler returns 400.
            if (!string.IsNullOrWhiteSpace(root))
            {
                if (!Path.IsPathRooted(root))
                    return Results.BadRequest(new { error = "Cesta musí byť absolútna (napr. D:\\Kancelária\\Spisy)." });
                if (!Directory.Exists(root))
                    return Results.BadRequest(new { error = "Priečinok na tomto počítači neexistuje.", rootMissing = true });
            }

            var report = await Task.Run(() =>
            {
                return string.IsNullOrWhiteSpace(root)
                    ? DocumentLinkGuardian.EnsureDocumentLinks(dbPath, Program.SLog)
                    : DocumentLinkGuardian.RelinkTo(dbPath, root, Program.SLog);
            });

            // The notice is written in both modes. Caches reload only when at least one path was
            // remapped, so cached metadata follows the new locations.
            DocumentLinkGuardian.WriteNoticeFor(dbPath, report, Program.SLog);
            if (report.Remapped > 0) Program.LoadDocumentCaches();
            Program.SLog($"[DOCLINKS] Manual relink (root='{root ?? "auto"}'): {report}");
            return Results.Ok(new
            {
                total = report.Total, reachable = report.Reachable,
                unreachable = report.Unreachable, remapped = report.Remapped,
                outcome = report.Outcome, mappings = report.Mappings,
                sampleUnreachable = report.SampleUnreachable, needsUser = report.Unreachable > 0
            });
        }

        /// <summary>
        /// Clears every connection pool before the health routine runs and again after it. No
        /// pooled connection opened before the repair is reused afterwards.
        /// </summary>
        internal async Task<IResult> Repair()
        {
            try
            {
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                var report = await Task.Run(() =>
                    DatabaseGuardian.EnsureHealthy(dbPath, Program.SLog));
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                return Results.Ok(new
                {
                    healthy     = report.Healthy,
                    action      = report.Action,
                    quickCheck  = report.QuickCheck,
                    schemaVersion = report.SchemaVersion,
                    detail      = report.Detail
                });
            }
            catch (Exception ex)
            {
                Program.SLog("[REPAIR] Manual repair failed: " + ex.Message);
                // Exception details go only to the log. The client gets a generic message.
                return Results.Problem("An internal error occurred.");
            }
        }

        /// <summary>
        /// Joins RecentFiles to Documents, so entries whose document row is gone drop out. It
        /// returns the 10 newest entries by the stored OpenedAt value.
        /// </summary>
        internal IResult ListRecentFiles()
        {
            var items = new List<object>();
            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                        SELECT rf.Id, d.Id, d.FileName, rf.OpenedAt
                        FROM RecentFiles rf
                        JOIN Documents d ON d.Id = rf.DocumentId
                        ORDER BY rf.OpenedAt DESC
                        LIMIT 10";
                using var rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    // A NULL OpenedAt becomes "". A value DateTime.TryParse accepts with the
                    // current culture is shown as "dd. MM. yyyy HH:mm", and any other value is
                    // shown raw.
                    var rawDate = rdr.IsDBNull(3) ? "" : rdr.GetString(3);
                    string dateFmt;
                    if (DateTime.TryParse(rawDate, out var dt))
                        dateFmt = dt.ToString("dd. MM. yyyy HH:mm");
                    else
                        dateFmt = rawDate;

                    // A NULL file name gets a placeholder title. ext is lower-case without the
                    // dot, and empty when the name has no extension.
                    var fileName = rdr.IsDBNull(2) ? "Neznámy" : rdr.GetString(2);
                    var ext = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();

                    items.Add(new
                    {
                        recentId = rdr.GetInt32(0),
                        docId = rdr.GetInt32(1),
                        title = fileName,
                        openedAt = dateFmt,
                        ext = ext,
                    });
                }
                return Results.Ok(items);
            }
            catch (Exception ex)
            {
                Program.SLog("[ENDPOINT ERROR] (" + ex.GetType().Name + "): " + ex.Message);
                return Results.Problem("An internal error occurred.");
            }
        }
    }

    // Text of an OpenDocument text file (.odt): a zip whose content.xml holds the body; each
    // paragraph or heading becomes one line. "[FILE_CORRUPTED]" when the file cannot be read.
    internal static string ExtractOdtText(string filePath)
    {
        try
        {
            // Any failure, such as a missing file, a non-zip file or malformed XML, is caught
            // below and returned as a FILE_CORRUPTED marker with the exception message.
            using var zip = System.IO.Compression.ZipFile.OpenRead(filePath);
            var entry = zip.GetEntry("content.xml");
            if (entry == null) return "[FILE_CORRUPTED] Reason: content.xml missing";
            using var stream = entry.Open();
            var xml = System.Xml.Linq.XDocument.Load(stream);
            System.Xml.Linq.XNamespace text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
            // Takes text:p and text:h elements not nested inside another p or h, so nested
            // paragraphs are not output twice. Their text still reaches the outer line through
            // DescendantNodes. Text nodes give their value, text:s gives one space, and tab and
            // line-break give a tab character.
            var lines = xml.Descendants().Where(e => e.Name == text + "p" || e.Name == text + "h")
                .Where(e => !e.Ancestors().Any(a => a.Name == text + "p" || a.Name == text + "h"))
                .Select(e => string.Concat(e.DescendantNodes().Select(n =>
                    n is System.Xml.Linq.XText t ? t.Value :
                    n is System.Xml.Linq.XElement el && el.Name == text + "s" ? " " :
                    n is System.Xml.Linq.XElement el2 && (el2.Name == text + "tab" || el2.Name == text + "line-break") ? "\t" : "")));
            // Lines are joined with the platform newline. A document with no paragraphs or
            // headings yields an empty string.
            return string.Join(Environment.NewLine, lines);
        }
        catch (Exception ex)
        {
            return "[FILE_CORRUPTED] Reason: " + ex.Message;
        }
    }
}
