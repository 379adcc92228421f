// Stand-in for the charlesw Tesseract .NET wrapper (NuGet "Tesseract"), which is not served here.
// Only the members OcrExtractor calls; the OCR itself is done by Debian's `tesseract` command
// (packages tesseract-ocr, tesseract-ocr-slk, tesseract-ocr-ces, tesseract-ocr-eng).

namespace Tesseract;

/// <summary>
/// An image to recognise. Holds the encoded bytes; the command decodes them. Loading refuses
/// anything that is not a PNG, JPEG, TIFF, BMP, GIF or WebP image: the command would read such a
/// file as a list of image paths to OCR instead.
/// </summary>
public sealed class Pix : IDisposable
{
    internal byte[] Bytes { get; private set; }

    private Pix(byte[] bytes) => Bytes = bytes;

    /// <summary>An image from encoded bytes.</summary>
    public static Pix LoadFromMemory(byte[] bytes) =>
        IsImage(bytes) ? new(bytes) : throw new IOException("Failed to load image from memory.");

    /// <summary>An image from a file.</summary>
    public static Pix LoadFromFile(string filename)
    {
        byte[] bytes = File.ReadAllBytes(filename);
        return IsImage(bytes) ? new(bytes) : throw new IOException($"Failed to load image: {filename}");
    }

    public void Dispose() => Bytes = Array.Empty<byte>();

    private static bool IsImage(byte[] b)
    {
        bool Starts(params byte[] magic) => b.Length >= magic.Length && b.AsSpan(0, magic.Length).SequenceEqual(magic);
        return Starts(0x89, 0x50, 0x4E, 0x47)                       // PNG
            || Starts(0xFF, 0xD8, 0xFF)                             // JPEG
            || Starts(0x49, 0x49, 0x2A, 0x00) || Starts(0x4D, 0x4D, 0x00, 0x2A) // TIFF
            || Starts(0x42, 0x4D)                                   // BMP
            || Starts(0x47, 0x49, 0x46, 0x38)                       // GIF
            || (Starts(0x52, 0x49, 0x46, 0x46) && b.Length >= 12 && b.AsSpan(8, 4).SequenceEqual("WEBP"u8)); // WebP
    }
}
