namespace IxriRa.Core;

/// <summary>What caused an update to be applied.</summary>
public enum UpdateTrigger
{
    TrayMinimise,
    Launch,
    Staged,
}
