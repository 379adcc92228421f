namespace IxriRa.Core;

/// <summary>
/// The parts of the ingestion pipeline that hold no database, no RPC channel and no UI.
///
/// <para>Until 1.14.3 these were private statics on <c>MainWindow</c>, so the one decision that
/// materially changes what ends up searchable — whether a page's text layer can be trusted —
/// had no test at all, and the rule that keeps the two sources of extractor error-sentinels in
/// step lived only in a comment.  Moving them here gives that decision a test, and takes
/// <c>MainWindow</c> out of the pipeline's compile-time graph.</para>
/// </summary>
internal static class ExtractedTextRules
{
    /// <summary>
    /// Text outcomes that mean "the extractor ran but produced no content" — as opposed to
    /// "this file has no text".
    ///
    /// <para><b>Two extractors write these, and they MUST be kept in step.</b>
    /// <c>ComputeService.HandleExtractText</c> is what rows are saved from;
    /// <c>IxriRa.Tests.AuxExtraction</c> builds the same strings at test time, and a
    /// contract test in <c>IngestionTests</c> fails if this list stops covering them.  Add a
    /// sentinel to one and not the other and a genuine extraction failure is either stored as
    /// document text (and indexed as if it were the file) or silently dropped.</para>
    /// </summary>
    internal static readonly string[] ExtractionSentinels =
    {
        "[FILE_CORRUPTED]",
        "[OCR_MISSING_LANGDATA]",
        "[OCR_ERROR]",
        "[REQUIRES_PASSWORD]",
        "[ASICE_EMPTY]",
        "[ENCRYPTED_OR_LEGACY_DOCX]",
    };

    /// <summary>True when <paramref name="text"/> is one of the extractor's error sentinels.</summary>
    internal static bool IsExtractionSentinel(string text)
    {
        // Every sentinel begins with '[', so any other first character, or empty text, can be
        // refused without scanning the list.
        if (text.Length == 0 || text[0] != '[') return false;
        foreach (var sentinel in ExtractionSentinels)
        {
            // This is a prefix match, so a sentinel followed by detail text (for example
            // "[OCR_ERROR] …") still counts. Ordinal keeps the comparison free of culture rules.
            if (text.StartsWith(sentinel, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>First line of <paramref name="text"/>, for one-line logging.</summary>
    internal static string FirstLine(string? text)
    {
        // Null and empty both log as "empty" rather than throwing.
        if (string.IsNullOrEmpty(text)) return "empty";
        int newline = text.IndexOf('\n');
        // Lines are split only on '\n', so a CRLF first line keeps its trailing '\r'.
        return newline >= 0 ? text.Substring(0, newline) : text;
    }

    /// <summary>
    /// Character total below which a text layer is considered too small to judge as garbled.
    /// Thirty characters: a short caption or page number cannot be evidence of a broken
    /// encoding and must not be thrown away.
    /// </summary>
    private const int MinimumCharactersToJudge = 30;

    /// <summary>
    /// Fraction of undecodable characters above which a text layer is treated as garbled.
    /// </summary>
    private const double GarbleThreshold = 0.25;

    /// <summary>
    /// How much of the original text's length a repaired text layer must recover before it is
    /// worth preferring over it.
    ///
    /// <para>This floor stops a reading of a handful of characters from winning on fraction
    /// alone: the healed layer must be at least a quarter the size of the text it replaces.</para>
    /// </summary>
    private const double MinimumRecoveredFraction = 0.25;

    /// <summary>
    /// True when a PDF's extracted text layer is image-only — empty, or essentially nothing but
    /// the extractor's "[SCANNED_IMAGE_DETECTED" tagging.
    ///
    /// <para>Diagnostic tags start with a bracket, either directly or after indentation, so
    /// lines with leading whitespace removed are what get judged.  A real content line almost
    /// always runs past ten characters, so any line longer than ten with no leading bracket
    /// means the text layer holds content and the file is not image-only.</para>
    /// </summary>
    internal static bool IsImageOnlyPdf(string pdfExtractorOutput)
    {
        // No text at all counts as image-only, so it goes to the rasterise-and-OCR path.
        if (string.IsNullOrWhiteSpace(pdfExtractorOutput)) return true;
        // Without the scan tag, any non-blank output is treated as a real text layer, whatever it
        // contains.
        if (!pdfExtractorOutput.Contains("[SCANNED_IMAGE_DETECTED"))
            return false;

        // Walk the lines OVER the string rather than through a List<string>: on a
        // thousand-page scanned document the list alone was ~9.5 MB per file.  The
        // diagnostics this judges are boilerplate by construction, so a span has no
        // reason to be copied just to be measured.
        var text = pdfExtractorOutput.AsSpan();
        int pos = 0;
        while (pos < text.Length)
        {
            int newline = text.Slice(pos).IndexOf('\n');
            var raw = newline < 0 ? text.Slice(pos) : text.Slice(pos, newline);
            // The last line may have no trailing newline, so it jumps straight to the end and the
            // loop stops.
            pos = newline < 0 ? text.Length : pos + newline + 1;

            // Diagnostics start with '[' after at most leading indentation; a longer line
            // that does not is content.
            var content = raw.TrimStart();
            // Lines of ten characters or fewer after trimming both ends never count as content, so
            // a page number or a stray "\r" cannot make the file look like it has text.
            if (content.Length > 0 && content[0] != '[' && raw.Trim().Length > 10)
                return false;
        }
        // Every line was blank, a bracketed diagnostic, or too short to count.
        return true;
    }

    /// <summary>
    /// True when a PDF's extracted text is <i>present</i> but undecodable — the case
    /// <see cref="IsImageOnlyPdf"/> cannot see, because the blob is dozens or hundreds of
    /// characters long.
    ///
    /// <para>A report whose title and chart labels are drawn in a font with no usable ToUnicode
    /// map extracts as a run that is mostly U+FFFD, and the whole-PDF rasterise-and-OCR
    /// fallback would never fire because the blob is not empty.  What would ship instead is a
    /// row that is searchable for almost nothing.</para>
    /// </summary>
    internal static bool IsGarbledText(string text)
    {
        double ratio = GarbleRatio(text, out int significant);
        // Below 30 non-whitespace characters the answer is always false. Twenty U+FFFD characters
        // alone are not judged garbled.
        if (significant < MinimumCharactersToJudge) return false;
        // Strictly greater than the threshold: 10 garbled out of 40 (0.25) passes as readable,
        // while 11 out of 40 (0.275) is garbled.
        return ratio > GarbleThreshold;
    }

    /// <summary>
    /// How much of <paramref name="text"/> is not decodable text: U+FFFD, the white/black
    /// square boxes (U+25A1/U+25A0), Private-Use-Area code points (no decoder claims those —
    /// type-3 icon fonts land here), and unassigned code points mapped from byte garbage.
    /// Whitespace is excluded from both sides so layout does not dilute the ratio.
    /// </summary>
    internal static double GarbleRatio(string text, out int significant)
    {
        significant = 0;
        int garbled = 0;
        foreach (var c in text)
        {
            // Whitespace is counted as neither significant nor garbled.
            if (char.IsWhiteSpace(c)) continue;
            significant++;
            // The check runs per UTF-16 unit. Surrogate halves are not OtherNotAssigned, so a
            // character outside the BMP counts as two significant, ungarbled units.
            if (c == '\uFFFD' || c == 9633 || c == 9632 ||
                (c >= 0xE000 && c <= 0xF8FF) ||
                char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.OtherNotAssigned)
            {
                garbled++;
            }
        }
        // Text that is empty or all whitespace reports a ratio of 0 with significant = 0.
        return significant == 0 ? 0 : (double)garbled / significant;
    }

    /// <summary>
    /// Chooses between OCR over the rendered pages and the PDF's own text layer when both are
    /// available — OCR runs only for text that <see cref="IsGarbledText"/> has already judged
    /// unreadable, so this is a repair and never a general preference for OCR over a real text
    /// layer.  OCR reads what the page shows, which is exactly what a PDF whose text layer
    /// cannot be decoded does not offer the pipeline.
    ///
    /// <para>Prefers OCR when it actually recovered a cleaner reading; keeps the original text
    /// when OCR failed or produced nothing better — better a noisy text layer than an empty
    /// row with placeholder text indexed and handed to an AI client as if it were the file.</para>
    /// </summary>
    internal static string PreferLessGarbled(string fileName, string original, string? ocrText, MemoryDiagnosticsLogger log)
    {
        // The null/whitespace test must run first, because IsExtractionSentinel reads Length and
        // text[0].
        if (string.IsNullOrWhiteSpace(ocrText) || IsExtractionSentinel(ocrText))
        {
            Console.WriteLine($"[OCR_GARBLED_KEPT] {fileName} — OCR produced nothing usable; keeping the original text layer.");
            log.Warn($"Garbled-font OCR failed for {fileName}: {FirstLine(ocrText)}");
            return original;
        }

        double ocrRatio = GarbleRatio(ocrText, out int ocrSignificant);
        double origRatio = GarbleRatio(original, out int origSignificant);

        // OCR must be both cleaner and of substantial length compared with the original.
        bool cleaner = ocrRatio < origRatio;
        // Example: an original with 400 significant characters needs OCR to have at least 100. If
        // the original has 0, any OCR passes this test.
        bool substantial = ocrSignificant >= origSignificant * MinimumRecoveredFraction;
        if (cleaner && substantial)
        {
            Console.WriteLine($"[OCR_GARBLED_REPLACED] {fileName} — undecodable characters {origRatio:P0} -> {ocrRatio:P0}.");
            log.Checkpoint("OCR_GARBLED_REPLACED", $"file={fileName} garble={origRatio:P0}->{ocrRatio:P0} chars={origSignificant}->{ocrSignificant}");
            return ocrText;
        }

        Console.WriteLine($"[OCR_GARBLED_KEPT] {fileName} — OCR was no better ({origRatio:P0} -> {ocrRatio:P0}, {origSignificant} -> {ocrSignificant} characters); keeping the original text layer.");
        log.Warn($"Garbled-font OCR rejected for {fileName}: garble {origRatio:P0}->{ocrRatio:P0}, " +
                 $"chars {origSignificant}->{ocrSignificant}");
        return original;
    }
}
