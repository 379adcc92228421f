namespace IxriRa.Core;

/// <summary>
/// Orchestrates the document ingestion pipeline by crawling directories and mapping extracted text to the database.
/// </summary>
public class IngestionOrchestrator
{
    private readonly DocumentCrawler _crawler;
    private readonly PdfExtractor _pdfExtractor;
    private readonly WordExtractor _wordExtractor;
    private readonly TextExtractor _textExtractor;
    private readonly AsiceExtractor _asiceExtractor;
    private readonly DocumentRepository _repository;

    /// <summary>The OCR strategy for this run — see <see cref="OcrSchedule"/>.</summary>
    private readonly OcrSchedule _ocrSchedule;

    /// <summary>
    /// How many documents are extracted in parallel.
    ///
    /// <para>Extraction is the part of a run that costs real time.  The cap is eight rather than
    /// the core count: PDF text extraction is partly memory- and I/O-bound, and past a certain
    /// point more threads only thrash the disk.  OCR is deliberately NOT done during this
    /// parallel extraction — see <see cref="ExtractWithoutOcr"/>.</para>
    /// </summary>
    private static readonly int ExtractionParallelism =
        Math.Max(1, Math.Min(Environment.ProcessorCount, 8));

    /// <summary>How many documents are extracted before their results are persisted and the
    /// chunk's memory is released.  Bounds the run's peak footprint.</summary>
    private const int ChunkSize = 64;

    /// <summary>
    /// OCR runs inline unless the caller asks for the background drain.
    /// </summary>
    public IngestionOrchestrator(OcrSchedule ocrSchedule = OcrSchedule.Inline)
    {
        _crawler = new DocumentCrawler();
        _pdfExtractor = new PdfExtractor();
        _wordExtractor = new WordExtractor();
        _textExtractor = new TextExtractor();
        _asiceExtractor = new AsiceExtractor();
        _repository = new DocumentRepository();
        _ocrSchedule = ocrSchedule;
    }

    /// <summary>How many candidate files were left untouched on the last run because their
    /// last-write timestamp matched the one recorded at the last ingest.  Surfaced after a
    /// scan so a user sees "indexed 12, skipped 846 unchanged" rather than a bare count.</summary>
    public int LastSkippedCount { get; private set; }

    /// <summary>
    /// How many documents were still awaiting OCR when the last run returned.  Under
    /// <see cref="OcrSchedule.Inline"/> this is what the inline drain left outstanding; under
    /// <see cref="OcrSchedule.Background"/> it is the queue handed to the background drain.
    /// Surfaced so "indexed 200/1000, 800 awaiting OCR" is a sentence the user can read rather
    /// than a count that must be inferred by comparing the indexed total with the folder size.
    /// </summary>
    public int LastDeferredOcrCount { get; private set; }

    /// <summary>
    /// Executes the ingestion pipeline on the target directory path.
    ///
    /// <para>Writes an INGEST_START / INGEST_FILTERED / INGEST_COMPLETE checkpoint bracket into
    /// the diagnostics log, so a long run can be told apart from a hung one.</para>
    /// </summary>
    public int RunIngestion(string rootDirectory)
    {
        var log = MemoryDiagnosticsLogger.Instance;
        Console.WriteLine($"[ORCHESTRATOR] Starting master scan on: {rootDirectory}");
        log.Checkpoint("INGEST_START", $"folder={rootDirectory}  ocr={_ocrSchedule}");

        var filePaths = _crawler.FindProcessableFiles(rootDirectory);
        Console.WriteLine($"[ORCHESTRATOR] Found {filePaths.Count} supported files. Beginning extraction…");

        // Incremental re-index: only extract and save files whose last-write timestamp differs
        // from the one recorded at the last ingest, so a re-run costs in proportion to what has
        // actually changed.
        var storedTimestamps = _repository.GetFileTimestamps();
        var toProcess = new List<string>(filePaths.Count);
        int skipped = 0;
        foreach (string path in filePaths)
        {
            try
            {
                // An empty stored stamp counts as unknown, so the file is extracted again.
                if (storedTimestamps.TryGetValue(path, out var storedStamp) && storedStamp.Length > 0)
                {
                    // 'o' output is fixed-width ("2026-07-04T05:03:46.1339030+01:00"), so a
                    // string compare is exact and skips a per-row DateTime parse.  Truncated
                    // timestamps from a pre-round-trip save fail the compare and re-extract
                    // once.
                    if (storedStamp == File.GetLastWriteTime(path).ToString("o"))
                    {
                        skipped++;
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                // The file is still queued below. Failing to read a timestamp errs toward
                // re-extracting, never toward skipping.
                log.Warn($"[MTIME] {Path.GetFileName(path)}: {ex.Message}");
            }
            toProcess.Add(path);
        }

        log.Checkpoint("INGEST_FILTERED",
            $"changed={toProcess.Count}  unchanged={skipped}  total={filePaths.Count}  dop={ExtractionParallelism}");

        int savedCount = 0;
        int processedCount = 0;
        var deferred = new List<Extraction>();
        var options = new ParallelOptions { MaxDegreeOfParallelism = ExtractionParallelism };

        // The run proceeds in chunks: a chunk is extracted in PARALLEL and then its results are
        // persisted and forgotten before the next chunk begins.
        //
        // Parallelism cuts the wall clock; bounding a chunk to ChunkSize documents bounds memory:
        // at any moment the run holds one chunk's worth of text, not all of it.
        //
        // Persisting a chunk before extracting the next means the UI starts lighting up within
        // the first couple of seconds of a run rather than appearing frozen until the very end.
        int start = 0;
        while (start < toProcess.Count)
        {
            // The last chunk may be short: 150 files make chunks of 64, 64 and 22.
            int count = Math.Min(ChunkSize, toProcess.Count - start);
            // Each worker writes only its own slot, so no locking is needed and results keep the
            // order of toProcess.
            var results = new Extraction[count];

            Parallel.For(0, count, options, k =>
            {
                // Parallel.For returns only after every iteration ends, so start is not advanced
                // while workers still read it.
                results[k] = ExtractWithoutOcr(toProcess[start + k], log);
            });

            var batch = new List<DocumentSave>(count);
            // This loop is sequential, so processedCount, deferred and batch need no
            // synchronisation.
            for (int k = 0; k < count; k++)
            {
                processedCount++;
                var extraction = results[k];
                string fileName = Path.GetFileName(extraction.Path);

                // A few updates per second, never a line per file.
                log.Sample("DOC", $"[{processedCount}/{toProcess.Count}] {fileName}");

                if (extraction.NeedsOcr != OcrReason.None)
                {
                    // Deferred extractions, including garbled PDF text, are held across all chunks
                    // until they are written after the loop.
                    deferred.Add(extraction);
                    continue;
                }

                // Unusable text is neither saved nor counted, and no row is written for the file.
                if (IsUsable(extraction.Path, extraction.Text))
                    batch.Add(new DocumentSave(extraction.Path, extraction.Text));
            }

            savedCount += PersistBatch(batch);
            start += count;
        }

        // Write the rows that need OCR *before* the OCR phase begins, so the outstanding-work
        // list reflects reality while OCR runs and survives a crash mid-OCR.
        //
        // Done inline even under OcrSchedule.Background: it is a handful of cheap INSERTs, so
        // the UI's count becomes correct at once instead of for however long OCR then takes.
        if (deferred.Count > 0)
        {
            var pending = new List<DeferredOcrService.PendingWrite>(deferred.Count);
            foreach (var d in deferred) pending.Add(new DeferredOcrService.PendingWrite(d.Path, d.NeedsOcr, d.Text));
            // Rows waiting for OCR count as saved, so the return value includes them.
            savedCount += DeferredOcrService.WritePendingRows(pending, log);
        }

        if (deferred.Count > 0)
        {
            log.Checkpoint("OCR_PHASE_DEFERRED",
                $"documents={deferred.Count}  schedule={_ocrSchedule}");
        }

        LastSkippedCount = skipped;

        // ---- Phase, after extraction completes -----------------------------------------
        //
        // Inline (default): OCR what needs it, right here, so the run returns with the folder
        // as fully indexed as the drain manages.
        //
        // Background: return now, with the indexed total immediately accurate, and let the
        // drain thread read what was just written from the database.
        if (_ocrSchedule == OcrSchedule.Inline)
        {
            // This blocks until the drain stops, and cannot be cancelled from here.
            DeferredOcrService.Instance.DrainNow(CancellationToken.None);

            // The drain may stop while rows remain; LastDeferredOcrCount carries what is still
            // outstanding out of the run rather than leaving the library quietly half-searchable.
            LastDeferredOcrCount = DeferredOcrService.CountPending();
        }
        else
        {
            // Background: the pending rows are already written, so the queue count is known
            // before the drain thread is started.
            LastDeferredOcrCount = DeferredOcrService.CountPending();
            // The count is read before the drain starts, so it is the full queue handed over, not
            // a number the drain has already reduced.
            DeferredOcrService.Instance.EnsureRunning();
        }

        log.Checkpoint("INGEST_COMPLETE",
            $"saved={savedCount}  skipped={skipped}  ocr-deferred={deferred.Count}  " +
            $"ocr-outstanding={LastDeferredOcrCount}  total={filePaths.Count}  folder={rootDirectory}");
        Console.WriteLine($"[ORCHESTRATOR] Scan complete. Saved {savedCount}, skipped {skipped} unchanged, of {filePaths.Count} files." +
            (LastDeferredOcrCount > 0
                ? $" {LastDeferredOcrCount} awaiting OCR."
                : ""));
        // Counts saved rows and pending-OCR rows. Unchanged files and failures are excluded.
        return savedCount;
    }

    /// <summary>
    /// Extracts one file WITHOUT running OCR.
    ///
    /// <para>Image-only PDFs, PDFs with a garbled text layer and image files are returned with
    /// the reason they need OCR, so that OCR can be deferred and run apart from the parallel
    /// extraction.  Extraction is pure — text in, outcome out.</para>
    /// </summary>
    private Extraction ExtractWithoutOcr(string filePath, MemoryDiagnosticsLogger log)
    {
        try
        {
            // The lowercased extension matches the literals below. ImageExtensions ignores case
            // anyway.
            string ext = Path.GetExtension(filePath).ToLowerInvariant();
            if (ext == ".pdf")
            {
                var pdfText = _pdfExtractor.ExtractText(filePath);
                // The image-only check comes first and drops the text. A garbled PDF keeps its
                // text alongside the OCR reason.
                if (ExtractedTextRules.IsImageOnlyPdf(pdfText))
                    return new Extraction(filePath, string.Empty, OcrReason.ScannedPdf);
                if (ExtractedTextRules.IsGarbledText(pdfText))
                    return new Extraction(filePath, pdfText, OcrReason.GarbledPdf);
                return new Extraction(filePath, pdfText);
            }
            if (ext == ".docx")
                return new Extraction(filePath, _wordExtractor.ExtractText(filePath));
            if (ext == ".txt")
                return new Extraction(filePath, _textExtractor.ExtractText(filePath));
            if (ext == ".asice")
                return new Extraction(filePath, _asiceExtractor.ExtractText(filePath));
            if (ImageExtensions.Contains(ext))
                return new Extraction(filePath, string.Empty, OcrReason.ImageFile);

            // An unsupported extension yields empty text with no OCR reason, so IsUsable rejects
            // it and nothing is stored.
            return new Extraction(filePath, string.Empty);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ORCHESTRATOR_ERROR] Failed to process {Path.GetFileName(filePath)}. Reason: {ex.Message}");
            // The file is not stored as a row — absence is recoverable and visible here; a
            // silent placeholder is neither — but it is logged, not invisible.
            log.Warn($"[ORCHESTRATOR_ERROR] {Path.GetFileName(filePath)}: {ex.Message}");
            // An empty result with no OCR reason is never deferred, and IsUsable drops it.
            return new Extraction(filePath, string.Empty);
        }
    }

    /// <summary>
    /// Whether extracted text is worth storing as this file's row.
    ///
    /// <para>Image-only and garbled outcomes are NOT handled here — they were deferred to OCR
    /// and never reach this method (see <see cref="ExtractWithoutOcr"/>).  Empty text, or text
    /// that is a diagnostics/error sentinel, is a genuine extraction failure, so the file is not
    /// saved rather than stored as placeholder text (e.g. "[REQUIRES_PASSWORD]"), which would
    /// then be indexed as a document's real content, show up in search, and be handed to an AI
    /// client as if it were the file.</para>
    /// </summary>
    internal static bool IsUsable(string filePath, string? extractedText)
    {
        // A sentinel is recognised anywhere in the rules, not just by its first line; FirstLine
        // only shortens the log message.
        if (string.IsNullOrWhiteSpace(extractedText) || ExtractedTextRules.IsExtractionSentinel(extractedText))
        {
            Console.WriteLine($"[SKIPPED] {Path.GetFileName(filePath)} — {ExtractedTextRules.FirstLine(extractedText)}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Persists a completed chunk: the whole chunk is written in ONE call to
    /// <see cref="DocumentRepository.SaveDocuments"/> rather than one per file, so fewer, larger
    /// transactions are committed.
    /// </summary>
    private int PersistBatch(List<DocumentSave> batch)
    {
        if (batch.Count == 0) return 0;

        // This expects exactly one flag per batch entry, in the same order, and indexes by
        // position.
        bool[] saved = _repository.SaveDocuments(batch);
        int count = 0;
        for (int i = 0; i < batch.Count; i++)
        {
            string fileName = Path.GetFileName(batch[i].FilePath);
            if (saved[i])
            {
                Console.WriteLine($"[SAVED] {fileName}");
                count++;
            }
            else
            {
                Console.WriteLine($"[SAVE_FAILED] {fileName} — database rejected.");
            }
        }
        return count;
    }

    /// <summary>File kinds whose content is a rasterised image and so always route to OCR.</summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".tiff", ".tif", ".bmp", ".gif", ".webp"
    };

    /// <summary>
    /// What extracting one file produced.  Returned rather than written, so extraction is a
    /// pure function of its input.
    ///
    /// <para>Not to be confused with <c>ComputeService.ExtractionResult</c>, the shape a
    /// subprocess writes onto stdout.</para>
    /// </summary>
    private readonly record struct Extraction(string Path, string Text, OcrReason NeedsOcr = OcrReason.None);
}
