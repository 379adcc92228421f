namespace IxriRa.Core;

/// <summary>Whether a route may be reached before login or needs a session.</summary>
public enum RouteAccess
{
    /// <summary>
    /// Unclassified is zero, so a default-initialised value falls here.
    /// </summary>
    Unclassified,
    PreLogin,
    RequireSession,
    Conflicting,
}
