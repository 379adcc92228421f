// Stand-in for the charlesw Tesseract .NET wrapper (NuGet "Tesseract"), which is not served here.
// Only the members OcrExtractor calls; the OCR itself is done by Debian's `tesseract` command
// (packages tesseract-ocr, tesseract-ocr-slk, tesseract-ocr-ces, tesseract-ocr-eng).

namespace Tesseract;

/// <summary>
/// The result of <see cref="TesseractEngine.Process"/>. The engine takes no other image until
/// this page is disposed.
/// </summary>
public sealed class Page : IDisposable
{
    private readonly string _text;
    private readonly float _meanConfidence;
    private Action? _release;

    internal Page(string text, float meanConfidence, Action release)
    {
        _text = text;
        _meanConfidence = meanConfidence;
        _release = release;
    }

    public string GetText() => _text;

    /// <summary>Mean word confidence, 0..1 (0 when no word was found).</summary>
    public float GetMeanConfidence() => _meanConfidence;

    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}
