/*
 * Reads each page's embedded text layer with PdfPig in content order, first passing the password
 * to PdfPig's parsing options when one is given. After a page's text, it appends a bracketed
 * marker with the image count and page number for every page that holds images. A page can
 * therefore add both text and a marker, or neither. Failures come back as marker strings instead
 * of exceptions.
 */
using System;
using System.Linq;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace IxriRa.Core
{
    public class PdfExtractor
    {
        public string ExtractText(string filePath, string password = null)
        {
            var extractedText = new StringBuilder();
            try
            {
                var parsingOptions = new ParsingOptions();
                if (!string.IsNullOrEmpty(password))
                {
                    parsingOptions.Password = password; // Pass password to PdfPig's decryption
                }

                using (var document = PdfDocument.Open(filePath, parsingOptions))
                {
                    foreach (var page in document.GetPages())
                    {
                        string pageText = ContentOrderTextExtractor.GetText(page);
                        if (!string.IsNullOrWhiteSpace(pageText))
                        {
                            extractedText.AppendLine(pageText);
                        }

                        // Scanned/Image-based page detection
                        var images = page.GetImages().ToList();
                        // This check runs whether or not the page had text, so a page with both
                        // text and a logo or stamp still gets the marker.
                        if (images.Any())
                        {
                            // Tag output with scanned image marker for the OCR layer engine
                            extractedText.AppendLine($"\n[SCANNED_IMAGE_DETECTED: Found {images.Count} image(s) on Page {page.Number}. Local OCR engine required to read this content.]\n");
                        }
                    }
                }
                return extractedText.ToString();
            }
            catch (Exception ex)
            {
                // The match is on the lower-cased message, so any exception whose text contains
                // "encrypt" or "password" gives the password marker instead of the corrupted-file
                // one.
                string errorMsg = ex.Message.ToLower();
                if (errorMsg.Contains("encrypt") || errorMsg.Contains("password"))
                {
                    return "[REQUIRES_PASSWORD]"; // Password-protected trigger code
                }
                return "[FILE_CORRUPTED] Reason: " + ex.Message;
            }
        }
    }
}
