namespace IxriRa.Core;

/// <summary>What caused an update to be applied.</summary>
public enum UpdateTrigger
{
    /// <summary>
    /// Decide handles each value separately; a value it doesn't list lands in its default and never
    /// installs.
    /// </summary>
    TrayMinimise,
    Launch,
    Staged,
    /// <summary>The user asked for the update to be applied now.</summary>
    User,
}
