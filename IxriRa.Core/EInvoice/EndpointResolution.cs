namespace IxriRa.Core.EInvoice;

/// <summary>A party's Peppol address (EAS scheme and value), or why it has none.</summary>
public readonly record struct EndpointResolution(string Scheme, string Value, EndpointProblem Problem)
{
    /// <summary>
    /// Ok is true only for None. Value is still read for failures such as BareIdWithoutScheme and
    /// InvalidDic.
    /// </summary>
    public bool Ok => Problem == EndpointProblem.None;
}
