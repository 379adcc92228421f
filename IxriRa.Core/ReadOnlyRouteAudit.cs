namespace IxriRa.Core;

/// <summary>
/// How the read-only gate names a route: "METHOD /pattern", the form of its allow-list, and which
/// methods count as mutating (GET, HEAD and OPTIONS only read).
/// </summary>
public static class ReadOnlyRouteAudit
{
    /// <summary>
    /// Null counts as empty and so is not mutating; the comparison ignores case, so "post" is
    /// mutating.
    /// </summary>
    public static bool IsMutatingMethod(string method)
        => MutatingMethods.Contains(method ?? "");

    /// <summary>
    /// Only the method is upper-cased and the pattern is kept as given, e.g. Key("get", "/api/x")
    /// gives "GET /api/x".
    /// </summary>
    public static string Key(string method, string routePattern)
        => (method ?? "").ToUpperInvariant() + " " + routePattern;

    private static readonly HashSet<string> MutatingMethods =
        new(new[] { "POST", "PUT", "PATCH", "DELETE" }, StringComparer.OrdinalIgnoreCase);
}
