using System.Globalization;
using System.Text.Json;
using IxriRa.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;

namespace IxriRa.Sandbox;

/// <summary>
/// Read-only mode once the paid subscription period has ended: mutating API
/// routes are refused unless they are on the allow-list.
/// </summary>
static class ReadOnlyMode
{
    /// <summary>
    /// Both values live in the AppSettings key/value table. CheckedAtKey is rewritten on every
    /// store, whatever date is stored.
    /// </summary>
    internal const string PaidUntilKey = "licence_paid_until";
    internal const string CheckedAtKey = "licence_paid_until_checked_at";

    // Cached paid-until date in UTC ticks; 0 means none.
    static long _paidUntilTicks;
    /// <summary>
    /// Read on every mutating request. Interlocked.Read keeps the 64-bit ticks from tearing on
    /// 32-bit runtimes. The value is null when nothing is cached.
    /// </summary>
    internal static DateTimeOffset? PaidUntil
    {
        get { var t = Interlocked.Read(ref _paidUntilTicks); return t == 0 ? null : new DateTimeOffset(t, TimeSpan.Zero); }
    }

    /// <summary>
    /// Evaluated against the current UTC clock on every call, so the mode moves from full to grace
    /// to read-only with no store or reload.
    /// </summary>
    internal static LicenceEndingState Current() => LicenceEnding.Evaluate(PaidUntil, DateTimeOffset.UtcNow);

    /// <summary>
    /// Fills the cache from the database at start. Any failure, such as a missing table or an
    /// unreadable value, ends with an empty cache, and an empty cache evaluates to full mode rather
    /// than locking the user out.
    /// </summary>
    internal static void Load(string dbPath)
    {
        try
        {
            using var conn = Program.OpenDb(dbPath);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Value FROM AppSettings WHERE Key = @k";
            cmd.Parameters.AddWithValue("@k", PaidUntilKey);
            // A missing row gives a null scalar, and "as string" also turns a non-text value into
            // null; both reach ParseDate as null.
            SetCache(LicenceEnding.ParseDate(cmd.ExecuteScalar() as string));
            // Boot state must reach the log: the first question in any later
            // read-only report is whether the app knew about the date at all.
            var s = Current();
            // Full mode is not logged here, so a normal start adds no licence line.
            if (s.Mode != LicenceMode.Full)
                Program.SLog($"[LICENCE] Paid period ended {Day(s.PaidUntil)} — "
                              + (s.Mode == LicenceMode.GracePeriod
                                    ? $"grace until {Day(s.ReadOnlyFrom)}." : "read-only."));
        }
        catch (Exception ex)
        {
            // Clears even a date the try block already cached, so a failure while evaluating or
            // logging also ends in full mode.
            SetCache(null);
            Program.SLog($"[LICENCE] Could not read the stored paid-until date ({ex.GetType().Name}): {ex.Message} — full mode.");
        }
    }

    /// <summary>
    /// Anything other than a string at subscription.paidUntil counts as no date and is stored as
    /// such, which clears read-only. This covers a missing object, a missing field and a non-string
    /// value. Errors are logged and swallowed so the caller's heartbeat handling goes on.
    /// </summary>
    internal static void ApplyFromHeartbeat(string dbPath, JsonElement root)
    {
        try
        {
            DateTimeOffset? paid = null;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("subscription", out var sub)
                && sub.ValueKind == JsonValueKind.Object && sub.TryGetProperty("paidUntil", out var pu)
                && pu.ValueKind == JsonValueKind.String)
                paid = LicenceEnding.ParseDate(pu.GetString());
            // Called even when paid is null, so a heartbeat that stops stating a date lifts
            // read-only.
            Store(dbPath, paid);
        }
        catch (Exception ex) { Program.SLog($"[LICENCE] Could not apply the paid-until date ({ex.GetType().Name}): {ex.Message}"); }
    }

    /// <summary>
    /// Writes the date and its check time in one transaction, so the two keys never disagree. The
    /// cache is updated only after commit: if the write throws, the gate keeps enforcing the
    /// previous date.
    /// </summary>
    internal static void Store(string dbPath, DateTimeOffset? paidUntil)
    {
        // Taken before the write, so the transition check below compares against the mode the gate
        // was enforcing until now.
        var before = Current();
        using (var conn = Program.OpenDb(dbPath))
        using (var tx = conn.BeginTransaction())
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES (@k, @v)";
            // One command runs twice, once per key, with its parameters rebound between runs.
            var k = cmd.Parameters.Add("@k", SqliteType.Text);
            var v = cmd.Parameters.Add("@v", SqliteType.Text);
            // Recorded even when absent: an empty date must clear read-only
            // rather than leave the last one standing.
            k.Value = PaidUntilKey; v.Value = paidUntil is null ? "" : LicenceEnding.Format(paidUntil.Value);
            cmd.ExecuteNonQuery();
            // Round-trip format in invariant culture, so the stored timestamp does not depend on
            // the machine's locale.
            k.Value = CheckedAtKey; v.Value = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
        SetCache(paidUntil);
        // The log line is what lets us reconstruct the timeline from a customer
        // report — so only mode transitions are logged, not every run.
        var after = Current();
        // A date that changes but stays in the same mode logs nothing, e.g. a renewal that keeps
        // full mode.
        if (after.Mode == before.Mode) return;
        Program.SLog(after.Mode switch
        {
            LicenceMode.Full => paidUntil is null
                                    ? "[LICENCE] No subscription end date stated — full mode."
                                    : $"[LICENCE] Paid until {Day(paidUntil)} — full mode.",
            LicenceMode.GracePeriod => $"[LICENCE] Paid period ended {Day(after.PaidUntil)} — grace until {Day(after.ReadOnlyFrom)}, then read-only.",
            _ => $"[LICENCE] Paid period ended {Day(after.PaidUntil)} — READ-ONLY since {Day(after.ReadOnlyFrom)}.",
        });
    }

    /// <summary>
    /// Keeps only UtcTicks, so PaidUntil always comes back with a zero offset whatever offset the
    /// stored date had.
    /// </summary>
    static void SetCache(DateTimeOffset? d) =>
        Interlocked.Exchange(ref _paidUntilTicks, d is null ? 0 : d.Value.UtcTicks);

    /// <summary>
    /// "-" marks a missing date in log lines.
    /// </summary>
    static string Day(DateTimeOffset? d) => d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "-";

    /// <summary>
    /// The routes a read-only user may still call. Anything mutating NOT listed
    /// here is refused by the gate — so adding an endpoint without deciding what
    /// read-only means for it fails closed rather than quietly keeping the
    /// client list editable. The backup routes are here on purpose: backing up
    /// does not depend on the licence.
    /// </summary>
    internal static readonly string[] AllowedWhileReadOnly =
    {
        "POST /api/window/show",
        "POST /api/settings/autostart",
        "POST /api/settings/deadline-alert-days",
        "POST /api/notify/test",
        "POST /api/update/defer",
        "POST /api/update/timing",
        "POST /api/update/check",
        "POST /api/update/apply",
        "POST /api/update/changelog-acknowledged",
        "POST /api/documents/{id}/open",
        "POST /api/documents/open-by-path",
        "POST /api/ingest",
        "POST /api/documents/embed",
        "POST /api/documents/extract-texts",
        "POST /api/ocr/run",
        "POST /api/ocr/tessdata/install",
        "POST /api/documents/{id}/ocr",
        "POST /api/documents/{id}/re-extract",
        "POST /api/backup",
        "POST /api/backup/passphrase",
        "PUT /api/backup/auto-settings",
        "POST /api/backup/restore",
        "PUT /api/backup/copy",
        "POST /api/backup/copy/run",
        "POST /api/backup/restore-file",
        "POST /api/system/repair",
        "POST /api/system/documents/relink",
        "POST /api/health/recovery-notice/ack",
        "POST /api/health/disk-encryption/open",
        "POST /api/auth/validate-code",
        // Signing in to a team database is not a mutation of it: it opens that
        // database and takes a session for it.
        "POST /api/auth/users",
        "POST /api/auth/register",
        "POST /api/login",
        "POST /api/auth/device-renew",
        "POST /api/login/totp/verify",
        "POST /api/auth/verify-backup-code",
        "POST /api/2fa/setup-authenticator/begin",
        "POST /api/2fa/setup-authenticator/confirm",
        "POST /api/auth/totp/remove",
        "POST /api/auth/backup-codes/generate",
        "PUT /api/team/profile",
        "POST /api/auth/owner-notices/ack",
        "POST /api/team/users/{id:int}/role",
        "POST /api/team/reset-password/{id:int}",
        "DELETE /api/team/user/{id:int}",
        "POST /api/team/users/{id:int}/transfer-ownership",
        "POST /api/team/claim-ownership/request",
        "POST /api/team/claim-ownership",
        "POST /api/settings/path",
        "POST /api/settings/extra-paths",
        "POST /api/settings/signature-image",
        "DELETE /api/settings/signature-image",
        "POST /api/settings/gcal-credentials",
        "POST /api/settings/gcal-token",
        "PUT /api/settings/smtp",
        "POST /api/settings/smtp/test",
        "POST /api/licence/add-advocate",
        "POST /api/licence/refresh",
        "POST /api/auth/switch-license",
        "POST /api/auth/tailscale/host-mode",
        "POST /api/auth/headscale/activate",
        "POST /api/auth/headscale/enroll-server",
        "POST /api/auth/headscale/enroll-device",
        "POST /api/auth/headscale/unenroll",
        "POST /api/device/install-tailscale",
        "POST /api/device/connect",
        "POST /api/device/precheck",
        "POST /api/device/seats",
        "POST /api/device/release",
        "POST /api/export/all-data",
        // Export and preview only build a file; sending stays refused.
        "POST /api/invoices/{id}/einvoice/preview",
        "POST /api/invoices/{id}/einvoice/export",
        "POST /api/lm/chat",
        "POST /api/lm/pull",
        "POST /api/lm/open",
        "DELETE /api/lm/model",
        "POST /api/lm/unload",
        "POST /api/lm/ollama-update",
        "POST /api/lm/ollama-install",
        "POST /api/lm/ollama-start",
        "POST /api/support/suggestions",
        "POST /api/support/bug-reports",
    };

    /// <summary>
    /// Named apart from the allow-list so it can be said exactly which mutating
    /// routes a read-only profile is refused.
    /// </summary>
    internal static readonly string[] NeverAllowed =
    {
        "POST /api/clients",
        "PUT /api/clients/{id}",
        "DELETE /api/clients/{id}",
        "POST /api/clients/{clientId}/subcategories",
        "PUT /api/subcategories/{id}",
        "DELETE /api/subcategories/{id}",
        "POST /api/tasks",
        "PUT /api/tasks/{id}",
        "DELETE /api/tasks/{id}",
        "POST /api/events",
        "PUT /api/events/{id}",
        "DELETE /api/events/{id}",
        "POST /api/invoices",
        "PUT /api/invoices/{id}",
        "DELETE /api/invoices/{id}",
        "POST /api/invoices/{id}/einvoice/send",
        "POST /api/time-entries",
        "PUT /api/time-entries/{id}",
        "DELETE /api/time-entries/{id}",
        "POST /api/time-entries/mark-billed",
        "PUT /api/documents/{id}/link",
        "PATCH /api/documents/{id}/category",
        "POST /api/documents/add-files",
        "POST /api/import/clients/commit",
        "POST /api/documents/categorize-ai",
        "POST /api/documents/detect-vzor",
        "POST /api/clients/detect-ai",
        "POST /api/system/reset",
    };

    /// <summary>
    /// Only this set is consulted by the gate. Any mutating /api route absent from it is refused
    /// whether or not NeverAllowed names it. Matching ignores case.
    /// </summary>
    static readonly HashSet<string> AllowedSet =
        new(AllowedWhileReadOnly, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True when this request must be refused. Mutating /api/* only. A null
    /// route pattern (unmatched path) is NOT refused — there is nothing to gate.
    /// </summary>
    internal static bool Refuses(string method, string? routePattern, LicenceMode mode)
        => mode == LicenceMode.ReadOnly
           && routePattern is not null
           && routePattern.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
           && ReadOnlyRouteAudit.IsMutatingMethod(method)
           && !AllowedSet.Contains(ReadOnlyRouteAudit.Key(method, routePattern));

    /// <summary>
    /// Needs routing to have matched an endpoint before this middleware runs. With no matched
    /// endpoint the pattern is null and the request passes.
    /// </summary>
    internal static void UseGate(WebApplication app)
    {
        app.Use(async (ctx, next) =>
        {
            var method = ctx.Request.Method;

            // Non-mutating methods skip licence evaluation entirely.
            if (ReadOnlyRouteAudit.IsMutatingMethod(method))
            {
                var state = Current();
                if (state.Mode == LicenceMode.ReadOnly)
                {
                    // The lists name route patterns, so match on the pattern
                    // of the matched endpoint rather than on the raw path.
                    var pattern = (ctx.GetEndpoint() as RouteEndpoint)?.RoutePattern.RawText;
                    // RawText may lack the leading slash. Adding it keeps the pattern comparable
                    // with the "/api/" prefix check and with the list keys.
                    if (pattern is not null && !pattern.StartsWith('/')) pattern = "/" + pattern;
                    if (Refuses(method, pattern, state.Mode))
                    {
                        Program.SLog($"[READ-ONLY] Refused {method} {ctx.Request.Path} — subscription ended {Day(state.PaidUntil)}.");
                        ctx.Response.StatusCode = 423; // Locked — distinct from 401/403 so the UI can tell them apart.
                        ctx.Response.ContentType = "application/json";
                        // Returns without calling next, so the endpoint never runs for a refused
                        // request.
                        await ctx.Response.WriteAsync(RefusalBody);
                        return;
                    }
                }
            }

            await next();
        });
    }

    internal const string RefusalBody = "{\"error\":\"read_only\"}";
}
