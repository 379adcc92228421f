namespace IxriRa.Core;

/// <summary>When an available update is applied.</summary>
public enum UpdateTiming
{
    /// <summary>
    /// OnTrayMinimise is zero, so it is the value when unset.
    /// </summary>
    OnTrayMinimise,
    Immediate,
    Manual,
}
