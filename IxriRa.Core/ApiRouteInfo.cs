namespace IxriRa.Core;

/// <summary>
/// One route registration as <see cref="AuthRouteAudit"/> sees it: its methods ("GET", "GET/POST",
/// or "ANY" when it takes every method), its pattern, and its access marker.
/// </summary>
public sealed record ApiRouteInfo(string Methods, string Pattern, RouteAccess Access);
