using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using Tesseract;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace IxriRa.Core
{
    // Extracts text from scanned (image-only) PDFs or raster images using Tesseract.
    //
    // Uses Docnet.Core (PDFium) to rasterise pages to BGRA bitmaps in-process, then feeds each
    // bitmap to Tesseract via Pix.LoadFromMemory.
    public class OcrExtractor
    {
        // Language configuration. slk = Slovak, ces = Czech, eng = English.
        // Both Slovak and Czech are valid - laws and court rulings can exist in either language.
        private const string TessLanguages = "slk+ces+eng";

        // PDFium target DPI for rasterisation. A 200 DPI A4 page is 1654x2339x4 = 15.5 MB raw
        // as BGRA; pages are processed one at a time.
        // Higher DPI improves OCR accuracy; 200 is the standard sharp/fast trade-off for Tesseract.
        private const int DpiTarget = 200;

        // Tessdata folder from TESSDATA_PREFIX, falling back to a tessdata folder next to the
        // application.
        private static readonly string TessDataPath =
            Environment.GetEnvironmentVariable("TESSDATA_PREFIX") ??
            Path.Combine(AppContext.BaseDirectory, "tessdata");

        // Singleton TesseractEngine. Constructing an engine is expensive (loads the language
        // models off disk and initialises the inference runtime), so one engine is reused
        // across pages and files.
        private static volatile TesseractEngine _sharedEngine;
        private static readonly object _engineLock = new();

        public string ExtractTextFromScannedPdf(string filePath)
        {
            // A page with a non-blank text layer is read as-is; OCR only covers pages without one.
            return ExtractPdf(filePath, trustEmbeddedText: true);
        }

        // OCRs every page, even pages that already have a text layer.
        public string ExtractTextIgnoringEmbeddedText(string filePath)
        {
            return ExtractPdf(filePath, trustEmbeddedText: false);
        }

        // Shared page loop. When trustEmbeddedText, a page whose text layer is not blank is read
        // as-is and only the remaining pages go through Tesseract; otherwise every page is OCRed.
        private string ExtractPdf(string filePath, bool trustEmbeddedText)
        {
            var ocrText = new StringBuilder();
            var diag = MemoryDiagnosticsLogger.Instance;
            string safeName = Path.GetFileName(filePath);

            IDocReader docReader = null;
            try
            {
                // The engine is fetched before the file is read, so missing language data is
                // reported even for a PDF whose pages all have a text layer.
                var engine = GetOrCreateEngine();

                // Shared read so the file can be read while another process holds it open.
                byte[] pdfBytes = ReadAllBytesShared(filePath);

                using (var pdf = PdfDocument.Open(pdfBytes))
                {
                    int pageCount = pdf.NumberOfPages;
                    diag.Checkpoint("OCR_PDF_START", $"file={safeName} pages={pageCount} embedded-text={(trustEmbeddedText ? "trusted" : "ignored")}");

                    for (int i = 0; i < pageCount; i++)
                    {
                        int pageNum = i + 1;

                        if (trustEmbeddedText)
                        {
                            // PdfPig numbers pages from 1 and Docnet from 0, hence pageNum here
                            // and i for the page reader.
                            string embedded = ContentOrderTextExtractor.GetText(pdf.GetPage(pageNum));
                            // A whitespace-only text layer counts as none, so that page is
                            // rasterised.
                            if (!string.IsNullOrWhiteSpace(embedded))
                            {
                                ocrText.AppendLine(embedded);
                                continue;
                            }
                        }
                        diag.Sample("OCR_PDF_PAGE", $"page={pageNum}/{pageCount} no-text-layer");

                        // The DocReader is constructed lazily here - only when a page actually
                        // needs to be rasterised.
                        if (docReader == null)
                            docReader = DocLib.Instance.GetDocReader(
                                pdfBytes,
                                new PageDimensions(DpiTarget / 72.0));

                        // The scale DpiTarget / 72.0 turns PDF points (1/72 inch) into pixels. 200
                        // / 72 is about 2.78, so a 595x842 pt A4 page renders at about 1654x2339.
                        using (var pageReader = docReader.GetPageReader(i)) // i is 0-based in Docnet
                        {
                            int width = pageReader.GetPageWidth();
                            int height = pageReader.GetPageHeight();
                            byte[] bgraBytes = pageReader.GetImage();
                            diag.LogOcrPage(pageNum, pageCount, width, height);

                            // An empty image is skipped without OCR and adds nothing to the
                            // output.
                            if (bgraBytes.Length == 0)
                            {
                                diag.Checkpoint("OCR_PDF_PAGE_EMPTY", $"page={pageNum}/{pageCount}");
                                bgraBytes = Array.Empty<byte>();
                                continue;
                            }

                            // Encode as PNG in-memory and let Pix.LoadFromMemory decode it.
                            byte[] png = BgraToPng(bgraBytes, width, height);
                            bgraBytes = null;

                            using (var img = Pix.LoadFromMemory(png))
                            using (var tessPage = engine.Process(img))
                            {
                                string pageText = tessPage.GetText()?.Trim() ?? string.Empty;
                                // Pages below 0.30 mean confidence are dropped entirely. Pages
                                // from 0.30 up to 0.55 are kept but logged as low confidence.
                                float conf = tessPage.GetMeanConfidence();

                                // Blank page (stamp only, handwriting only, or a notarial
                                // seal): emit nothing rather than a low-confidence fragment.
                                if (conf < 0.30f || string.IsNullOrWhiteSpace(pageText))
                                {
                                    diag.Checkpoint("OCR_PDF_PAGE_BLANK",
                                        $"page={pageNum} conf={conf:P0}");
                                    continue;
                                }
                                if (conf < 0.55f)
                                {
                                    diag.Checkpoint("OCR_PDF_PAGE_LOW_CONF",
                                        $"page={pageNum} conf={conf:P0}");
                                }
                                ocrText.AppendLine(pageText);
                            }
                        }
                    }

                    // Per-page bitmap arrays land on the Large Object Heap; compact it after
                    // rasterising so the next file starts from a clean LOH floor.
                    if (docReader != null)
                        diag.ForceLohCompaction($"post-OCR {safeName}");
                    return ocrText.ToString();
                }
            }
            catch (Exception ex) when (IsMissingLangData(ex))
            {
                // Failures come back as text, never as an exception. The caller gets a bracketed
                // [OCR_MISSING_LANGDATA] or [OCR_ERROR] marker in place of the text, and pages
                // already read are discarded.
                return MissingLangDataMessage();
            }
            catch (Exception ex)
            {
                diag.Warn($"OCR_ERROR in {safeName}: {ex.GetType().Name}: {ex.Message}");
                return $"[OCR_ERROR] {ex.GetType().Name}: {ex.Message}";
            }
            finally
            {
                // docReader is non-null only if at least one page was rasterised, which is also
                // what gates the LOH compaction. The finally disposes it on every exit, including
                // the error returns.
                docReader?.Dispose();
            }
        }

        // Named helper rather than File.ReadAllBytes so the read never takes the default
        // exclusive-write share.
        private static byte[] ReadAllBytesShared(string path)
        {
            // Write and Delete sharing let other processes keep writing, rename or delete the file
            // while it is being read.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var ms = new MemoryStream(fs.CanSeek ? (int)Math.Min(fs.Length, int.MaxValue) : 0))
            {
                // The stream is pre-sized to the file length, capped at int.MaxValue, so a
                // seekable file copies without regrowth. A non-seekable one starts empty and
                // grows.
                fs.CopyTo(ms);
                return ms.ToArray();
            }
        }

        // Public single-image OCR entry point - used for image-based files (PNG, JPG, TIFF, etc.)
        public string ExtractTextFromImage(string filePath)
        {
            try
            {
                var engine = GetOrCreateEngine();
                using (var img = Pix.LoadFromFile(filePath))
                using (var page = engine.Process(img))
                {
                    string text = page.GetText()?.Trim() ?? string.Empty;
                    // Image files go to Tesseract whole with no confidence cutoff; the mean
                    // confidence is only logged.
                    float conf = page.GetMeanConfidence();
                    MemoryDiagnosticsLogger.Instance.Checkpoint("OCR_IMAGE_DONE",
                        $"file={Path.GetFileName(filePath)} conf={conf:P0}");
                    return text;
                }
            }
            catch (Exception ex) when (IsMissingLangData(ex))
            {
                return MissingLangDataMessage();
            }
            catch (Exception ex)
            {
                return $"[OCR_ERROR] {ex.GetType().Name}: {ex.Message}";
            }
        }

        private static TesseractEngine GetOrCreateEngine()
        {
            // Lazy init via double-checked locking: the singleton is built once on the first OCR
            // call, never thrown away.
            if (_sharedEngine != null) return _sharedEngine;
            lock (_engineLock)
            {
                // The volatile field plus the second null check under the lock mean only one
                // engine is constructed, even when several threads make their first OCR call
                // together.
                return _sharedEngine ??= new TesseractEngine(TessDataPath, TessLanguages, EngineMode.Default);
            }
        }

        // Encode a top-down BGRA buffer as a minimal valid PNG byte array.
        // The image data is DEFLATE-compressed at the Fastest level to keep CPU well below the
        // PDF rendering step.
        // CRC32 is implemented via lookup table to avoid per-byte polynomial division.
        //
        // The raw filtered pixel buffer is rented from ArrayPool<byte>.Shared and returned
        // before the method exits; the zlib bytes are written straight from their MemoryStream
        // into the PNG writer.
        private static byte[] BgraToPng(byte[] bgra, int width, int height)
        {
            // One filter byte precedes each row's pixels. Width 1654 gives 1 + 6616 = 6617 bytes
            // per row, and height 2339 gives 15,477,163 bytes in all.
            int rowSize = 1 + width * 4;
            int rawSize = height * rowSize;

            // Rent the raw filtered pixel buffer - DEFLATE consumes it directly and we return
            // it to the shared pool already dirty (rows are overwritten fully on next call so
            // no clear is needed).
            byte[] raw = ArrayPool<byte>.Shared.Rent(rawSize);
            // Rent may return an array longer than rawSize. Bytes past rawSize are ignored because
            // rawSize is passed on as the logical length.
            try
            {
                for (int y = 0; y < height; y++)
                {
                    int rowBase = y * rowSize;
                    raw[rowBase] = 0; // PNG filter type 0 = None
                    for (int x = 0; x < width; x++)
                    {
                        // src advances 4 bytes per pixel with no row padding, so bgra must hold
                        // exactly width*4 bytes per row.
                        int src = (y * width + x) * 4;
                        int dst = rowBase + 1 + x * 4;
                        // BGRA from PDFium -> RGBA for PNG
                        raw[dst]     = bgra[src + 2]; // R
                        raw[dst + 1] = bgra[src + 1]; // G
                        raw[dst + 2] = bgra[src];     // B
                        raw[dst + 3] = bgra[src + 3]; // A
                    }
                }

                // Pre-size to half the raw estimate; PNG compresses 200-DPI OCR pages
                // typically 50–120x so 0.5x is a comfortable over-shoot that avoids
                // doubling growth without over-allocating the initial backing array.
                using var outerMs = new MemoryStream(rawSize / 2);
                using var outerWriter = new BinaryWriter(outerMs);

                outerWriter.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }); // PNG signature

                // IHDR must be the first chunk and IEND the last, with IDAT between them. The IHDR
                // body is 13 bytes.
                WriteChunk(outerWriter, "IHDR", w =>
                {
                    WriteUInt32Be(w, (uint)width);
                    WriteUInt32Be(w, (uint)height);
                    w.Write((byte)8);  // bit depth
                    w.Write((byte)6);  // colour type: RGBA
                    w.Write((byte)0);  // compression method: deflate
                    w.Write((byte)0);  // filter method
                    w.Write((byte)0);  // interlace: none
                });

                // Stream the zlib bytes directly from the inner MemoryStream into the outer
                // writer; the Adler32 is computed over the raw pixel data already held in `raw`.
                WriteChunkStreamed(outerWriter, "IDAT", raw, rawSize);

                WriteChunk(outerWriter, "IEND", _ => { });

                // Flushing before ToArray makes every buffered byte reach outerMs. ToArray copies,
                // so the pooled raw buffer can be returned afterwards.
                outerWriter.Flush();
                // The raw buffer goes back to the pool in the finally block; its contents are
                // never read again once the IDAT chunk has been emitted above.
                return outerMs.ToArray();
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(raw, clearArray: false);
            }
        }

        // Write zlib (2-byte header) + DEFLATE + Adler32 into a sized MemoryStream, then emit
        // the chunk header + zlib bytes + CRC32 to the outer writer without copying the zlib
        // output into a separate array.
        private static void WriteChunkStreamed(BinaryWriter outer, string type,
                                               byte[] data, int dataLen)
        {
            using var zMs = new MemoryStream(dataLen / 2);
            // DeflateStream emits bare DEFLATE data, so the two-byte zlib header and the Adler-32
            // trailer that PNG requires are written by hand around it.
            zMs.WriteByte(0x78); // zlib CMF: deflate method, window size 32 KB
            zMs.WriteByte(0x9C); // zlib FLG: default compression level

            // Disposing zs before zMs is read flushes the final DEFLATE block. leaveOpen keeps zMs
            // usable after that.
            using (var zs = new DeflateStream(zMs, CompressionLevel.Fastest, leaveOpen: true))
                zs.Write(data, 0, dataLen);

            // Adler-32 covers the uncompressed bytes and is stored big-endian after the compressed
            // data.
            uint adler = Adler32(data, dataLen);
            zMs.WriteByte((byte)((adler >> 24) & 0xFF));
            zMs.WriteByte((byte)((adler >> 16) & 0xFF));
            zMs.WriteByte((byte)((adler >> 8)  & 0xFF));
            zMs.WriteByte((byte)( adler        & 0xFF));

            // GetBuffer() + Length avoids the ToArray() copy. The underlying buffer may be
            // longer than Length; only the first Length bytes are part of the chunk body.
            byte[] zBuf = zMs.GetBuffer();
            // GetBuffer is permitted because zMs was created with a capacity. A stream built over
            // a caller's array would refuse it.
            int zLen = (int)zMs.Length;

            byte[] typeBytes = Encoding.ASCII.GetBytes(type);
            // The chunk length counts only the data bytes, not the type or the CRC.
            WriteUInt32Be(outer, (uint)zLen);
            outer.Write(typeBytes);
            outer.Write(zBuf, 0, zLen);

            // The CRC runs over the type and data but not the length field. The register starts at
            // 0xFFFFFFFF and is inverted once at the end.
            uint crc = Crc32Raw(typeBytes, typeBytes.Length);
            crc = Crc32Raw(zBuf, zLen, crc);
            WriteUInt32Be(outer, crc ^ 0xFFFFFFFF);
        }

        private static void WriteChunk(BinaryWriter outer, string type, Action<BinaryWriter> writeData)
        {
            using var dataMs = new MemoryStream();
            using var dataW  = new BinaryWriter(dataMs);
            writeData(dataW);
            dataW.Flush();

            byte[] data      = dataMs.ToArray();
            byte[] typeBytes = Encoding.ASCII.GetBytes(type);

            WriteUInt32Be(outer, (uint)data.Length);
            outer.Write(typeBytes);
            outer.Write(data);

            uint crc = Crc32Raw(typeBytes, typeBytes.Length);
            crc = Crc32Raw(data, data.Length, crc);
            WriteUInt32Be(outer, crc ^ 0xFFFFFFFF);
        }

        private static void WriteUInt32Be(BinaryWriter w, uint value)
        {
            // PNG integers are big-endian, while BinaryWriter.Write(uint) writes little-endian,
            // hence the byte-by-byte form.
            w.Write((byte)(value >> 24));
            w.Write((byte)(value >> 16));
            w.Write((byte)(value >> 8));
            w.Write((byte)value);
        }

        // Slicing-by-1 CRC32 lookup table built once at type initialisation.
        private static readonly uint[] CrcTable = BuildCrcTable();

        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        // Raw CRC32 - returns the un-finalised register so callers can chain across multiple
        // buffers; the caller XORs the final result with 0xFFFFFFFF before writing it.
        // `len` lets callers pass a logical length for a buffer sized larger than the data, so
        // ArrayPool<byte> rentals don't have to be exactly the right size.
        private static uint Crc32Raw(byte[] data, int len, uint crc = 0xFFFFFFFF)
        {
            for (int i = 0; i < len; i++)
                crc = CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        // Adler32 checksum required by the zlib stream wrapper in PNG IDAT chunks.
        // Reduces modulo 65521 on every byte so the sums never overflow on large inputs.
        // `len` lets callers pass a logical length for an over-sized buffer.
        private static uint Adler32(byte[] data, int len)
        {
            // s1 starts at 1, so an empty input yields 1.
            uint s1 = 1, s2 = 0;
            for (int i = 0; i < len; i++)
            {
                s1 = (s1 + data[i]) % 65521;
                s2 = (s2 + s1) % 65521;
            }
            return (s2 << 16) | s1;
        }

        /// <summary>
        /// Any TesseractException matches whatever its cause, so it is reported with the
        /// missing-language-data message rather than as [OCR_ERROR].
        /// </summary>
        private static bool IsMissingLangData(Exception ex)
        {
            // Tesseract.TesseractException is the typed surface; the message-substring checks
            // cover loaders that surface the same condition under other exception types.
            return ex is TesseractException ||
                   ex.Message.Contains("traineddata", StringComparison.OrdinalIgnoreCase) ||
                   ex.Message.Contains("tessdata", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The path shown is the resolved TessDataPath, which may come from TESSDATA_PREFIX.
        /// </summary>
        private static string MissingLangDataMessage() =>
            $"[OCR_MISSING_LANGDATA] Tesseract language files not found at: {TessDataPath}\n" +
            $"Download and place in IxriRa.Core\\tessdata\\ :\n" +
            $"  slk.traineddata  →  https://github.com/tesseract-ocr/tessdata/raw/main/slk.traineddata\n" +
            $"  ces.traineddata  →  https://github.com/tesseract-ocr/tessdata/raw/main/ces.traineddata\n" +
            $"  eng.traineddata  →  https://github.com/tesseract-ocr/tessdata/raw/main/eng.traineddata";
    }
}
