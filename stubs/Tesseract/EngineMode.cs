// Stand-in for the charlesw Tesseract .NET wrapper (NuGet "Tesseract"), which is not served here.
// Only the members OcrExtractor calls; the OCR itself is done by Debian's `tesseract` command
// (packages tesseract-ocr, tesseract-ocr-slk, tesseract-ocr-ces, tesseract-ocr-eng).

namespace Tesseract;

/// <summary>Which recognition engine to use; passed to the command as <c>--oem</c>.</summary>
public enum EngineMode
{
    /// <summary>Whatever the language data supports (<c>--oem 3</c>).</summary>
    Default = 3,
}
