namespace IxriRa.Core.Auth;

/// <summary>The part of <c>tailscale status --json</c> the server reads.</summary>
public sealed class TailscaleStatus
{
    /// <summary>"Running" once this machine is connected to its tailnet; "NeedsLogin", "Stopped"... otherwise.</summary>
    public string BackendState { get; set; } = "";

    /// <summary>
    /// Null when the JSON carries no Self.
    /// </summary>
    public TailscalePeer? Self { get; set; }

    /// <summary>The other machines of the tailnet, keyed by node key (null when there are none).</summary>
    public Dictionary<string, TailscalePeer>? Peer { get; set; }
}

/// <summary>One machine in <c>tailscale status --json</c> (Self or an entry of Peer).</summary>
public sealed class TailscalePeer
{
    public string HostName { get; set; } = "";

    public string OS { get; set; } = "";

    /// <summary>
    /// Empty when the JSON omits the field.
    /// </summary>
    public string[] TailscaleIPs { get; set; } = Array.Empty<string>();

    /// <summary>
    /// False when the JSON omits the field.
    /// </summary>
    public bool Online { get; set; }
}
