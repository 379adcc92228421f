namespace IxriRa.Core;

/// <summary>
/// Keeps one decision per API route: does it need a signed-in session, and is it deliberately public?
///
/// The middleware has an allow-list (<c>publicAuthPaths</c>) that says which API paths may be reached without a
/// session. The audit compares the route registrations with that list and reports every contradiction: a route with
/// no access marker, a route with both markers, two endpoints registered at the same method and pattern, a
/// <c>PreLogin()</c> route that has route parameters or is missing from the allow-list, an allow-list entry that is
/// not an API path, looks like a template or has no route behind it, and a protected route that is reachable without
/// a session because its pattern matches a public path.
///
/// The extra rule for <c>neverPublicPaths</c>: anything on that list must never be reachable without a session, so
/// the audit treats "on the allow-list", a <c>PreLogin()</c> marker, or a public path swallowed by its pattern as an
/// error.
/// </summary>
public static class AuthRouteAudit
{
    /// <summary>The middleware protects API paths; anything outside this prefix is exempt by design.</summary>
    public const string ApiPrefix = "/api/";

    /// <summary>
    /// Returns every problem as a sentence that names the route and says what to do. An empty list means the
    /// registrations and the allow-list agree.
    /// </summary>
    public static IReadOnlyList<string> Audit(
        IReadOnlyCollection<ApiRouteInfo> routes,
        IReadOnlyCollection<string> publicAuthPaths,
        IReadOnlyCollection<string> neverPublicPaths)
    {
        var problems = new List<string>();
        // Only routes under ApiPrefix take part in any check below, so a route outside it never
        // needs a marker or an allow-list entry.
        var apiRoutes = routes.Where(r => IsApiPath(r.Pattern)).ToList();
        // Case-insensitive like every comparison here, so "/API/Login" and "/api/login" count as
        // the same entry.
        var allowList = new HashSet<string>(publicAuthPaths, Cmp);

        foreach (var r in apiRoutes.Where(r => r.Access == RouteAccess.Unclassified))
            problems.Add($"{r.Methods} {r.Pattern} is registered with no access marker. Append .RequireSession() if it needs a signed-in user (almost always the answer), or .PreLogin() if it must run before sign-in — and if .PreLogin(), also add the literal path to publicAuthPaths.");

        foreach (var r in apiRoutes.Where(r => r.Access == RouteAccess.Conflicting))
            problems.Add($"{r.Methods} {r.Pattern} carries both .PreLogin() and .RequireSession(). Exactly one, and the safe one is .RequireSession().");

        // The key is the methods text plus the pattern, compared case-insensitively. The same
        // pattern under different methods is therefore not a duplicate.
        foreach (var dupes in apiRoutes.GroupBy(r => r.Methods + " " + r.Pattern, Cmp).Where(g => g.Count() > 1))
            problems.Add(
                $"{dupes.Key} is registered {dupes.Count()} times. " +
                "ASP.NET reports this as AmbiguousMatchException on the first request, not at startup, and it breaks every caller of that path — including the endpoint that was there first. Give the new one a different name.");

        foreach (var r in apiRoutes.Where(r => r.Access == RouteAccess.PreLogin))
        {
            // The template check comes first. A templated pre-login route gets this one message
            // and not also "missing from publicAuthPaths".
            if (IsTemplate(r.Pattern))
                problems.Add($"{r.Methods} {r.Pattern} is marked .PreLogin() but its pattern has route parameters. The auth middleware compares literal paths, so this route can never match the allow-list and would 401 anyway. Give the pre-login endpoint a literal path.");
            else if (!allowList.Contains(r.Pattern))
                problems.Add($"{r.Methods} {r.Pattern} is marked .PreLogin() but is missing from publicAuthPaths. The auth middleware would 401 it, and the login screen renders that 401 as \"the login code and licence code do not match\". Add the exact path to the list with a comment saying why it is safe without a session.");
        }

        foreach (var path in publicAuthPaths)
        {
            // This is an else-if chain, so each entry reports at most one problem: not API, then
            // template, then no route.
            if (!IsApiPath(path))
                problems.Add(
                    $"publicAuthPaths contains \"{path}\", which is not under {ApiPrefix}. The middleware " +
                    "only consults the list for API paths, so this entry does nothing. Remove it.");
            else if (IsTemplate(path))
                problems.Add(
                    $"publicAuthPaths contains \"{path}\", which looks like a route template. The list is matched " +
                    "by string equality, so it can never match a request. Remove it.");
            else if (!apiRoutes.Any(r => Cmp.Equals(r.Pattern, path)))
                problems.Add(
                    $"publicAuthPaths contains \"{path}\", but no endpoint is registered at that path. " +
                    "Either it is a typo or the route was renamed/removed — a dead entry protects nothing and the " +
                    "real route is silently 401ing.");
        }

        // An allow-list entry also strips the session from every route it matches, not just the one named.
        foreach (var path in publicAuthPaths.Where(IsApiPath))
            foreach (var r in apiRoutes)
                if (r.Access != RouteAccess.PreLogin && PatternMatchesPath(r.Pattern, path))
                    problems.Add(
                        $"{r.Methods} {r.Pattern} is reachable without a session because publicAuthPaths " +
                        $"contains \"{path}\" (the list matches on path only — not on HTTP method, and not " +
                        "on route parameters), yet this route is not marked .PreLogin(). Either the route " +
                        "must not exist at that path, or it has to be reviewed and marked deliberately.");

        foreach (var neverPublic in neverPublicPaths)
        {
            // A route belongs to the entry if its pattern matches the entry as a path, or equals
            // it verbatim. The entry can therefore be written as a literal path or copied from the
            // registration.
            var matching = apiRoutes
                .Where(r => PatternMatchesPath(r.Pattern, neverPublic) || Cmp.Equals(r.Pattern, neverPublic))
                .ToList();

            if (matching.Count == 0)
            {
                problems.Add(
                    $"neverPublicPaths names \"{neverPublic}\", but no endpoint is registered there. " +
                    "The safeguard is pointing at nothing: fix the path or drop the entry.");
                // With no route behind the entry, the checks below have nothing to inspect.
                continue;
            }

            if (allowList.Contains(neverPublic))
                problems.Add(
                    $"\"{neverPublic}\" is in publicAuthPaths. This route is on the never-public list because " +
                    "making it reachable without a session is a security hole, not a bug fix. Do not widen the " +
                    "allow-list to make a check pass.");

            // Only explicit PreLogin markers are reported here. A route reachable through the
            // allow-list is reported by the checks around this one.
            foreach (var r in matching.Where(r => r.Access == RouteAccess.PreLogin))
                problems.Add(
                    $"{r.Methods} {r.Pattern} is marked .PreLogin() but matches the never-public entry " +
                    $"\"{neverPublic}\". Remove the marker.");

            // A public literal path that falls under a never-public route's pattern makes that route public too.
            foreach (var p in publicAuthPaths.Where(p =>
                         IsApiPath(p) && matching.Any(r => PatternMatchesPath(r.Pattern, p))))
                problems.Add(
                    $"publicAuthPaths entry \"{p}\" reaches the never-public route \"{neverPublic}\". " +
                    "A public literal path is swallowed by that route's pattern — change the pattern or the entry.");
        }

        return problems;
    }

    private static bool IsApiPath(string path) =>
        path.StartsWith(ApiPrefix, StringComparison.OrdinalIgnoreCase);

    private static bool IsTemplate(string pattern) =>
        pattern.Contains('{') || pattern.Contains('*');

    /// <summary>
    /// True when <paramref name="pattern"/> matches <paramref name="path"/>.
    /// Segment by segment: a {name} segment matches one segment, a {*name}/{**name} catch-all matches the rest.
    /// </summary>
    public static bool PatternMatchesPath(string pattern, string path)
    {
        // A leading "/" gives an empty first segment on both sides, e.g. "/api/a/{id}" becomes "",
        // "api", "a", "{id}". A trailing "/" adds an empty segment, so "/api/x/" does not match
        // "/api/x".
        var p = pattern.Split('/');
        var a = path.Split('/');
        for (var i = 0; i < p.Length; i++)
        {
            // The catch-all is tested before the length check because it also matches zero
            // remaining segments: "/api/f/{*rest}" matches "/api/f".
            if (p[i].StartsWith("{*", StringComparison.Ordinal) || p[i].StartsWith("{**", StringComparison.Ordinal))
                return a.Length >= i;
            if (i >= a.Length)
                return false;
            // A parameter matches any single segment, including an empty one. A segment like
            // "{id}.json" is compared literally.
            if (p[i].Length > 1 && p[i][0] == '{' && p[i][^1] == '}')
                continue;
            if (!Cmp.Equals(p[i], a[i]))
                return false;
        }
        // Matching every pattern segment is not enough. A longer path such as "/api/a/b/c" must
        // not match "/api/a/b".
        return p.Length == a.Length;
    }
    /// <summary>
    /// All route and path comparisons are ordinal and ignore case.
    /// </summary>
    private static readonly StringComparer Cmp = StringComparer.OrdinalIgnoreCase;
}
