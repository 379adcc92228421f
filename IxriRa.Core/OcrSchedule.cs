namespace IxriRa.Core;

/// <summary>Scheduling tier for an OCR pass.</summary>
public enum OcrSchedule
{
    /// <summary>Extract synchronously, inside the current request or job.</summary>
    Inline,

    /// <summary>Queue for the background supervisor.</summary>
    Background,
}
