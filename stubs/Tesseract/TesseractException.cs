// Stand-in for the charlesw Tesseract .NET wrapper (NuGet "Tesseract"), which is not served here.
// Only the members OcrExtractor calls; the OCR itself is done by Debian's `tesseract` command
// (packages tesseract-ocr, tesseract-ocr-slk, tesseract-ocr-ces, tesseract-ocr-eng).

namespace Tesseract;

/// <summary>The engine could not start: above all, language data missing from the tessdata folder.</summary>
public class TesseractException : Exception
{
    public TesseractException(string message) : base(message) { }
}
