namespace IxriRa.Core;

/// <summary>
/// Why a document was left for OCR.  The names are written into the pending placeholder in the
/// database (<c>[OCR_PENDING:ScannedPdf]</c>) and parsed back, so they must not be renamed.
/// </summary>
public enum OcrReason
{
    /// <summary>The document does not need OCR.</summary>
    None,

    /// <summary>A PDF with no text layer.</summary>
    ScannedPdf,

    /// <summary>A PDF whose text layer does not decode; the text is carried along.</summary>
    GarbledPdf,

    /// <summary>A raster image file.</summary>
    ImageFile,
}
