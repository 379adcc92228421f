namespace IxriRa.Core.EInvoice;

/// <summary>Severity of a validation finding.</summary>
public enum IssueSeverity
{
    /// <summary>
    /// Declared most severe first, so a lower numeric value means a worse finding.
    /// </summary>
    Fatal,
    Error,
    Warning,
}
