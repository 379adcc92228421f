using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace IxriRa.Core
{
    // Extracts the text of the signed document(s) inside an ASiC-E container (.asice), the Slovak
    // e-signature format. The container is a ZIP: a "mimetype" entry, the signatures and manifest
    // under META-INF/, and the signed files themselves. Each signed .pdf/.docx/.txt is read by the
    // same extractor a loose file of that kind goes through.
    public class AsiceExtractor
    {
        private readonly PdfExtractor _pdfExtractor = new PdfExtractor();
        private readonly WordExtractor _wordExtractor = new WordExtractor();
        private readonly TextExtractor _textExtractor = new TextExtractor();

        public string ExtractText(string filePath)
        {
            var texts = new List<string>();
            try
            {
                using (var zip = ZipFile.OpenRead(filePath))
                {
                    foreach (var entry in zip.Entries)
                    {
                        // The signatures and the manifest hold no document text.
                        if (entry.FullName.StartsWith("META-INF/", StringComparison.OrdinalIgnoreCase)) continue;

                        // The extension is lower-cased, so "Zmluva.PDF" is read as a PDF. Entries
                        // with any other extension or none, "mimetype" included, are skipped.
                        string ext = Path.GetExtension(entry.Name).ToLowerInvariant();
                        if (ext != ".pdf" && ext != ".docx" && ext != ".txt") continue;

                        string text = ExtractEntry(entry, ext);

                        // A signed document that could not be read (or a scan with no text layer)
                        // adds nothing; its error text must not be stored as the container's text.
                        if (string.IsNullOrWhiteSpace(text) ||
                            ExtractedTextRules.IsExtractionSentinel(text) ||
                            (ext == ".pdf" && ExtractedTextRules.IsImageOnlyPdf(text)))
                            continue;

                        texts.Add(text);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure opening or walking the ZIP (not a ZIP, truncated) discards texts
                // already collected and returns only this marker.
                return "[FILE_CORRUPTED] Reason: " + ex.Message;
            }

            if (texts.Count == 0)
            {
                return "[ASICE_EMPTY] The ASiC-E container holds no signed document whose text could be read.";
            }
            // Documents are joined in archive entry order, one newline between each.
            return string.Join(Environment.NewLine, texts);
        }

        // The extractors read from a path, so the entry is copied to a temporary file of the same
        // kind first. The temporary name is our own, never the entry's path.
        private string ExtractEntry(ZipArchiveEntry entry, string ext)
        {
            // The random name means an entry named like "../x.pdf" cannot choose where the file is
            // written, and two containers extracted at once do not collide.
            string tmp = Path.Combine(Path.GetTempPath(), $"asice_{Guid.NewGuid():N}{ext}");
            try
            {
                entry.ExtractToFile(tmp, overwrite: true);
                switch (ext)
                {
                    case ".pdf": return _pdfExtractor.ExtractText(tmp);
                    case ".docx": return _wordExtractor.ExtractText(tmp);
                    default: return _textExtractor.ExtractText(tmp);
                }
            }
            finally
            {
                // A failed delete is ignored, so it cannot replace the extracted text with an
                // error.
                try { File.Delete(tmp); } catch { }
            }
        }
    }
}
