// Stand-in for the charlesw Tesseract .NET wrapper (NuGet "Tesseract"), which is not served here.
// Only the members OcrExtractor calls; the OCR itself is done by Debian's `tesseract` command
// (packages tesseract-ocr, tesseract-ocr-slk, tesseract-ocr-ces, tesseract-ocr-eng).

using System.Diagnostics;
using System.Globalization;

namespace Tesseract;

/// <summary>
/// An OCR engine for one tessdata folder and one language set ("slk+ces+eng").
///
/// Every language's <c>&lt;lang&gt;.traineddata</c> must be in the tessdata folder, or the
/// constructor throws <see cref="TesseractException"/>; no other folder is searched.
/// </summary>
public class TesseractEngine : IDisposable
{
    private readonly string _datapath;
    private readonly string _language;
    private readonly EngineMode _engineMode;

    // 1 while a Page from Process has not been disposed: one image at a time.
    private int _busy;

    public TesseractEngine(string datapath, string language, EngineMode engineMode)
    {
        foreach (string lang in language.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!File.Exists(Path.Combine(datapath, lang + ".traineddata")))
                throw new TesseractException(
                    $"Failed to initialise tesseract engine: {lang}.traineddata not found in tessdata folder '{datapath}'.");
        }
        _datapath = datapath;
        _language = language;
        _engineMode = engineMode;
    }

    /// <summary>
    /// Recognises <paramref name="image"/>: runs
    /// <c>tesseract &lt;image&gt; &lt;out&gt; -l &lt;languages&gt; --tessdata-dir &lt;datapath&gt; --oem &lt;mode&gt;</c>
    /// writing the text and the TSV word table (whose conf column gives the mean confidence).
    /// </summary>
    public Page Process(Pix image)
    {
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            throw new InvalidOperationException(
                "Only one image can be processed at once. Dispose of the previous page before processing the next image.");
        try
        {
            var (text, confidence) = Recognise(image.Bytes);
            return new Page(text, confidence, () => Volatile.Write(ref _busy, 0));
        }
        catch
        {
            Volatile.Write(ref _busy, 0);
            throw;
        }
    }

    public void Dispose() { }

    private (string Text, float MeanConfidence) Recognise(byte[] imageBytes)
    {
        string dir = Path.Combine(Path.GetTempPath(), "tess_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string input = Path.Combine(dir, "image");
            string outBase = Path.Combine(dir, "out");
            File.WriteAllBytes(input, imageBytes);

            var psi = new ProcessStartInfo("tesseract")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string arg in new[]
            {
                input, outBase,
                "-l", _language,
                "--tessdata-dir", _datapath,
                "--oem", ((int)_engineMode).ToString(CultureInfo.InvariantCulture),
                "-c", "tessedit_create_txt=1",
                "-c", "tessedit_create_tsv=1",
            })
            {
                psi.ArgumentList.Add(arg);
            }

            using var process = System.Diagnostics.Process.Start(psi)!;
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            string errors = stderr.Result.Trim();
            _ = stdout.Result;

            if (process.ExitCode != 0)
            {
                if (errors.Contains("traineddata", StringComparison.OrdinalIgnoreCase) ||
                    errors.Contains("tessdata", StringComparison.OrdinalIgnoreCase))
                    throw new TesseractException($"Failed to load tessdata from '{_datapath}': {errors}");
                throw new InvalidOperationException($"tesseract exited with code {process.ExitCode}: {errors}");
            }

            string text = File.ReadAllText(outBase + ".txt");
            return (text, MeanConfidence(File.ReadAllLines(outBase + ".tsv")));
        }
        finally
        {
            try { Directory.Delete(dir, recursive: true); } catch { }
        }
    }

    // TSV columns: level page_num block_num par_num line_num word_num left top width height conf text.
    // Word rows are level 5; conf is 0..100, -1 where there is no word.
    private static float MeanConfidence(string[] tsvLines)
    {
        double sum = 0;
        int words = 0;
        foreach (string line in tsvLines.Skip(1))
        {
            string[] cols = line.Split('\t');
            if (cols.Length < 11 || cols[0] != "5") continue;
            if (!double.TryParse(cols[10], NumberStyles.Float, CultureInfo.InvariantCulture, out double conf) || conf < 0) continue;
            sum += conf;
            words++;
        }
        return words == 0 ? 0f : (float)(sum / words / 100.0);
    }
}
