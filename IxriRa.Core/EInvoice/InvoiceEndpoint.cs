namespace IxriRa.Core.EInvoice;

/// <summary>Why a subject cannot be invoiced over the e-invoicing network.</summary>
public enum EndpointProblem
{
    /// <summary>
    /// None is zero, so a default-initialised value reads as no problem.
    /// </summary>
    None,
    /// <summary>No endpoint recorded.</summary>
    Missing,
    /// <summary>A Slovak party uses scheme 9950.</summary>
    SlovakPartyUses9950,
    /// <summary>An endpoint value with no scheme prefix.</summary>
    BareIdWithoutScheme,
    /// <summary>Stored DIČ is not valid.</summary>
    InvalidDic,
}
