/*
 * Tags endpoints with singleton marker objects through two chainable extension methods. Describe
 * then walks the endpoints of every data source and reports each route's methods, pattern and
 * access class, which it takes from the markers present. Detection is a type test on the metadata.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using IxriRa.Core;

namespace IxriRa.Sandbox;

/// <summary>
/// Endpoint metadata that classifies a route's access policy without relying
/// on regex over endpoint source text. Describe lists every route endpoint
/// with its methods and access class.
/// </summary>
internal sealed class PreLoginMarker
{
    private PreLoginMarker() { }
    internal static readonly PreLoginMarker Instance = new();
}

internal sealed class RequireSessionMarker
{
    private RequireSessionMarker() { }
    internal static readonly RequireSessionMarker Instance = new();
}

internal static class RouteAccessMarkers
{
    internal static TBuilder PreLogin<TBuilder>(this TBuilder builder) where TBuilder : IEndpointConventionBuilder
    {
        // The convention runs when the endpoint is built and adds the shared instance to its
        // metadata; returning the builder lets calls chain.
        builder.Add(b => b.Metadata.Add(PreLoginMarker.Instance));
        return builder;
    }

    internal static TBuilder RequireSession<TBuilder>(this TBuilder builder) where TBuilder : IEndpointConventionBuilder
    {
        builder.Add(b => b.Metadata.Add(RequireSessionMarker.Instance));
        return builder;
    }

    internal static IReadOnlyList<ApiRouteInfo> Describe(IEndpointRouteBuilder app)
    {
        var rows = new List<ApiRouteInfo>();
        foreach (Endpoint endpoint in app.DataSources.SelectMany(ds => ds.Endpoints))
        {
            if (endpoint is not RouteEndpoint route) continue;

            var pattern = route.RoutePattern.RawText ?? "";
            // Gives every pattern a leading slash, so "api/clients" becomes "/api/clients".
            if (!pattern.StartsWith('/')) pattern = "/" + pattern;

            var preLogin = route.Metadata.Any(m => m is PreLoginMarker);
            var requireSession = route.Metadata.Any(m => m is RequireSessionMarker);
            // Both markers give Conflicting and neither gives Unclassified, so untagged routes
            // stay visible in the report.
            var access = (preLogin, requireSession) switch
            {
                (true, false) => RouteAccess.PreLogin,
                (false, true) => RouteAccess.RequireSession,
                (true, true) => RouteAccess.Conflicting,
                _ => RouteAccess.Unclassified,
            };

            var methods = route.Metadata.GetMetadata<IHttpMethodMetadata>()?.HttpMethods;
            // Missing or empty method metadata is reported as "ANY"; several methods are joined,
            // for example "GET/POST".
            rows.Add(new ApiRouteInfo(
                methods != null && methods.Count > 0 ? string.Join("/", methods) : "ANY",
                pattern,
                access));
        }
        return rows;
    }
}
