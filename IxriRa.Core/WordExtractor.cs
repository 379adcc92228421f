/*
 * Reads a DOCX read-only and returns its top-level paragraph text, one line each, or a bracketed
 * marker string instead of throwing on failure.
 */
using System;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace IxriRa.Core
{
    public class WordExtractor
    {
        /// <summary>
        /// Extrahuje text odsekov z dokumentu DOCX.
        /// </summary>
        public string ExtractText(string filePath)
        {
            try
            {
                StringBuilder sb = new StringBuilder();

                // Otvorenie dokumentu pre čítanie
                using (WordprocessingDocument wordDocument = WordprocessingDocument.Open(filePath, false))
                {
                    // A package with no main document part or no body yields an empty string
                    // rather than an error.
                    Body body = wordDocument.MainDocumentPart?.Document.Body;
                    if (body != null)
                    {
                        // Prejde odseky priamo v tele dokumentu
                        foreach (var element in body.Elements<Paragraph>())
                        {
                            // Only direct children of the body are visited, so paragraphs inside
                            // tables are skipped; an empty paragraph still adds an empty line.
                            sb.AppendLine(element.InnerText);
                        }
                    }
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                string msg = ex.Message.ToLower();
                // Failures are sorted by substrings of the lowercased message, so any message
                // containing "format" gets the encrypted-or-legacy marker; callers tell a failure
                // from text by the leading bracket tag.
                if (msg.Contains("encrypt") || msg.Contains("corrupted") || msg.Contains("format"))
                {
                    return "[ENCRYPTED_OR_LEGACY_DOCX] This file is locked by Microsoft Office encryption or is an older legacy format. Native Microsoft Word is required to read it.";
                }
                return $"[FILE_CORRUPTED] Reason: {ex.Message}";
            }
        }
    }
}
