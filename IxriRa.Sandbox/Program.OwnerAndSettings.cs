/*
 * Maps the team-ownership and settings HTTP endpoints onto the web app, plus helpers for those
 * routes. Each handler opens its own SQLite connection, checks the caller, then reads or writes
 * the Users, OwnerTransfers, OwnerTransferNotices or AppSettings tables. An ownership transfer
 * runs in one transaction that promotes the target, optionally demotes the caller, and queues a
 * notice for both users. /team/owner-notices lists those notices until
 * /team/owner-notices/acknowledge marks them read. The RequireOwnerAccess filter re-checks
 * ownership per request for the settings writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using IxriRa.Core;
using IxriRa.Core.Auth;

namespace IxriRa.Sandbox;

internal partial class Program
{
    /// <summary>
    /// Registers every route in this file; must run during startup before the app starts serving,
    /// since each route is added with MapGet or MapPost on the live app.
    /// </summary>
    private static void RegisterOwnerAndSettingsEndpoints(
        WebApplication app, string adminUrl, string adminSubmitKey, EncryptionService encSvc)
    {
        // Captured once, so every handler registered here uses the same database path for its
        // whole lifetime.
        var dbPath = AppPaths.DbPath;
        // Resolved from the service container at registration time; none of the handlers in this
        // method use it.
        IHttpClientFactory adminHttp = app.Services.GetRequiredService<IHttpClientFactory>();

        // ── Team → ownership transfer ────────────────────────────────
        app.MapPost("/team/transfer-owner/{id:int}", async (int id, HttpContext ctx) =>
        {
            // The owner check comes first, so a non-owner gets 403 before the body is read or any
            // user data is looked up.
            using var conn = OpenDb(dbPath);
            var owner = RequireOwner(ctx, conn);
            if (!owner.HasValue) return Results.Json(new { message = "Owner access required." }, statusCode: 403);
            var (callerId, companyId) = owner.Value;

            // stepDown is true only for a JSON true literal; a missing field, false, a string or a
            // number all mean the caller stays an owner.
            var body = await ParseBodyAsync(ctx);
            var stepDown = body.TryGetProperty("stepDown", out var sd) && sd.ValueKind == JsonValueKind.True;
            if (id == callerId)
                return Results.BadRequest(new { message = "You are already the owner. Pick a colleague to transfer to." });

            string targetName;
            bool targetIsOwner;
            using (var cmd = conn.CreateCommand())
            {
                // The CompanyId filter means an id from another firm returns 404 rather than being
                // promoted.
                cmd.CommandText = "SELECT FullNameEncrypted, IsOwner FROM Users WHERE Id = @id AND CompanyId = @cid";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@cid", companyId);
                using var r = cmd.ExecuteReader();
                if (!r.Read()) return Results.NotFound(new { message = "User not found." });
                targetName = encSvc.Decrypt(r.IsDBNull(0) ? "" : r.GetString(0), "UserData");
                targetIsOwner = r.GetInt32(1) == 1;
            }
            // An existing owner can only be the target of a handover where the caller steps down;
            // a plain promotion of an owner is refused.
            if (targetIsOwner && !stepDown)
                return Results.BadRequest(new { message = "That profile is already an owner." });

            string callerName;
            using (var cmd = conn.CreateCommand())
            {
                // Looked up without a company filter because callerId came from RequireOwner for
                // this company; a missing row decrypts an empty string.
                cmd.CommandText = "SELECT FullNameEncrypted FROM Users WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", callerId);
                callerName = encSvc.Decrypt(cmd.ExecuteScalar() as string ?? "", "UserData");
            }

            // ISO 8601 round-trip format, so stored timestamps sort as text in time order.
            var at = DateTime.UtcNow.ToString("o");
            long transferId;
            // Promotion, demotion, owner count, history row and notices either all commit or all
            // roll back together.
            using (var tx = conn.BeginTransaction())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE Users SET IsOwner = 1 WHERE Id = @id AND CompanyId = @cid";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@cid", companyId);
                    cmd.ExecuteNonQuery();
                }
                if (stepDown)
                {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = "UPDATE Users SET IsOwner = 0 WHERE Id = @id AND CompanyId = @cid";
                    cmd.Parameters.AddWithValue("@id", callerId);
                    cmd.Parameters.AddWithValue("@cid", companyId);
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Counts owners after both updates but before commit, so the transaction is
                    // rolled back if the firm would end with none. Example: caller is sole owner,
                    // target update changes no row, caller is demoted, count is 0, nothing is
                    // saved.
                    cmd.CommandText = "SELECT COUNT(*) FROM Users WHERE CompanyId = @cid AND IsOwner = 1";
                    cmd.Parameters.AddWithValue("@cid", companyId);
                    if (Convert.ToInt32(cmd.ExecuteScalar()) < 1)
                    {
                        tx.Rollback();
                        SLog($"[TEAM] Ownership transfer {callerId} -> {id} REFUSED: would leave the firm with no owner.");
                        return Results.BadRequest(new { message = "A firm must always have at least one owner." });
                    }
                }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // Names are stored encrypted as copies taken at transfer time. Kind is not set
                    // here, and readers treat a NULL Kind as "handover".
                    cmd.CommandText = @"INSERT INTO OwnerTransfers
                                                (CompanyId, FromUserId, FromNameEncrypted,
                                                 ToUserId, ToNameEncrypted, SteppedDown, TransferredAt)
                                            VALUES (@cid, @from, @fromN, @to, @toN, @sd, @at);
                                            SELECT last_insert_rowid();";
                    cmd.Parameters.AddWithValue("@cid", companyId);
                    cmd.Parameters.AddWithValue("@from", callerId);
                    cmd.Parameters.AddWithValue("@fromN", encSvc.Encrypt(callerName, "UserData"));
                    cmd.Parameters.AddWithValue("@to", id);
                    cmd.Parameters.AddWithValue("@toN", encSvc.Encrypt(targetName, "UserData"));
                    cmd.Parameters.AddWithValue("@sd", stepDown ? 1 : 0);
                    cmd.Parameters.AddWithValue("@at", at);
                    // last_insert_rowid() in the same command returns the new transfer id, which
                    // the notice rows below point to.
                    transferId = Convert.ToInt64(cmd.ExecuteScalar());
                }
                // Both sides of the transfer get an unacknowledged notice. OR IGNORE skips a row a
                // table constraint rejects instead of failing the transaction.
                foreach (var noticeUserId in new[] { callerId, id })
                {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = "INSERT OR IGNORE INTO OwnerTransferNotices (TransferId, UserId) VALUES (@t, @u)";
                    cmd.Parameters.AddWithValue("@t", transferId);
                    cmd.Parameters.AddWithValue("@u", noticeUserId);
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }

            // A new token is issued only when the caller stepped down. It passes false in the
            // argument where /team/owner-notices passes the database owner flag. A promotion
            // returns a null token and the caller keeps the current one.
            var token = stepDown ? GenerateJwt(callerId, companyId, ctx.User.FindFirstValue("username") ?? "", "full", TimeSpan.FromHours(8), false, false) : null;
            SLog($"[TEAM] Ownership transfer #{transferId}: user {callerId} -> user {id} "
                + (stepDown ? "(handover — caller stepped down)" : "(promotion — caller remains owner)"));
            return Results.Ok(new { id, transferId, steppedDown = stepDown, name = targetName, token });
        }).RequireAuthorization();

        // ── Team → ownership history ─────────────────────────────────
        app.MapGet("/team/owner-transfers", (HttpContext ctx) =>
        {
            // Owner-only history, newest first and capped at 50 rows for the caller's company.
            using var conn = OpenDb(dbPath);
            var owner = RequireOwner(ctx, conn);
            if (!owner.HasValue) return Results.Json(new { message = "Owner access required." }, statusCode: 403);
            var transfers = new List<object>();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT Id, FromUserId, FromNameEncrypted, ToUserId, ToNameEncrypted,
                                           SteppedDown, TransferredAt, Kind
                                    FROM OwnerTransfers WHERE CompanyId = @cid
                                    ORDER BY Id DESC LIMIT 50";
            cmd.Parameters.AddWithValue("@cid", owner.Value.companyId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                transfers.Add(new
                {
                    id = r.GetInt32(0),
                    fromUserId = r.GetInt32(1),
                    fromName = encSvc.Decrypt(r.IsDBNull(2) ? "" : r.GetString(2), "UserData"),
                    toUserId = r.GetInt32(3),
                    toName = encSvc.Decrypt(r.IsDBNull(4) ? "" : r.GetString(4), "UserData"),
                    steppedDown = r.GetInt32(5) == 1,
                    transferredAt = r.IsDBNull(6) ? "" : r.GetString(6),
                    kind = r.IsDBNull(7) ? "handover" : r.GetString(7)
                });
            }
            return Results.Ok(new { transfers });
        }).RequireAuthorization();

        // ── Team → ownership notices for the signed-in user ──────────
        app.MapGet("/team/owner-notices", (HttpContext ctx) =>
        {
            // Open to any signed-in user, not just owners, since a demoted or newly promoted user
            // must still see their notice.
            var userId = GetUserId(ctx);
            if (!userId.HasValue) return Results.Unauthorized();
            using var conn = OpenDb(dbPath);

            int companyId;
            bool isOwner;
            using (var cmd = conn.CreateCommand())
            {
                // IsOwner is read from the database rather than the token, so a change made in
                // another session is picked up here.
                cmd.CommandText = "SELECT CompanyId, IsOwner FROM Users WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", userId.Value);
                using var r = cmd.ExecuteReader();
                // A token whose user row no longer exists is treated as unauthenticated.
                if (!r.Read()) return Results.Unauthorized();
                companyId = r.GetInt32(0);
                isOwner = r.GetInt32(1) == 1;
            }

            var notices = new List<object>();
            using (var cmd = conn.CreateCommand())
            {
                // Only unacknowledged notices addressed to this user, oldest first, so several
                // transfers are shown in the order they happened.
                cmd.CommandText = @"SELECT t.Id, t.FromUserId, t.FromNameEncrypted,
                                               t.ToUserId, t.ToNameEncrypted, t.SteppedDown,
                                               t.TransferredAt, t.Kind
                                        FROM OwnerTransferNotices n
                                        JOIN OwnerTransfers t ON t.Id = n.TransferId
                                        WHERE n.UserId = @uid AND n.AcknowledgedAt IS NULL
                                        ORDER BY t.Id ASC";
                cmd.Parameters.AddWithValue("@uid", userId.Value);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var toUserId = r.GetInt32(3);
                    var steppedDown = r.GetInt32(5) == 1;
                    var isRecipient = toUserId == userId.Value;
                    var transferKind = r.IsDBNull(7) ? "handover" : r.GetString(7);
                    var isEmergency = transferKind == "emergency";
                    var isAuto = transferKind == "auto";
                    // Picks the notice type from the transfer kind and the viewer's side. Example:
                    // a handover with SteppedDown = 1 reads "gained" for the target and "lost" for
                    // the former owner. Without a step-down it reads "shared" and "granted".
                    var kind = isAuto ? (isRecipient ? "auto_gained" : "auto_alert")
                        : isEmergency ? (isRecipient ? "claimed" : "claim_alert")
                        : isRecipient ? (steppedDown ? "gained" : "shared")
                        : (steppedDown ? "lost" : "granted");
                    notices.Add(new
                    {
                        id = r.GetInt32(0),
                        kind,
                        fromName = encSvc.Decrypt(r.IsDBNull(2) ? "" : r.GetString(2), "UserData"),
                        toName = encSvc.Decrypt(r.IsDBNull(4) ? "" : r.GetString(4), "UserData"),
                        transferredAt = r.IsDBNull(6) ? "" : r.GetString(6)
                    });
                }
            }

            // A session whose owner claim no longer matches the database gets a fresh token.
            var claimsOwner = ctx.User.FindFirstValue("is_owner") == "1";
            // A token is returned only when the "is_owner" claim differs from the database value;
            // otherwise token is null and the client keeps its current one.
            var token = claimsOwner != isOwner ? GenerateJwt(userId.Value, companyId, ctx.User.FindFirstValue("username") ?? "", "full", TimeSpan.FromHours(8), false, isOwner) : null;
            return Results.Ok(new { notices, isOwner, token });
        }).RequireAuthorization();

        // Marks every pending notice for the caller as read in one update, not a selected one.
        app.MapPost("/team/owner-notices/acknowledge", (HttpContext ctx) =>
        {
            var userId = GetUserId(ctx);
            if (!userId.HasValue) return Results.Unauthorized();
            using var conn = OpenDb(dbPath);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"UPDATE OwnerTransferNotices SET AcknowledgedAt = @at
                                    WHERE UserId = @uid AND AcknowledgedAt IS NULL";
            cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
            cmd.Parameters.AddWithValue("@uid", userId.Value);
            // Returns the number of notices marked; 0 when none were pending, which is not an
            // error.
            return Results.Ok(new { acknowledged = cmd.ExecuteNonQuery() });
        }).RequireAuthorization();

        // ── Installation reset (owner, host machine only) ────────────
        app.MapPost("/settings/reset-installation", async (HttpContext ctx) =>
        {
            using var conn = OpenDb(dbPath);
            var owner = RequireOwner(ctx, conn);
            if (!owner.HasValue) return Results.Json(new { message = "Owner access required." }, statusCode: 403);
            // Ownership is checked before the host-machine check, so a remote non-owner gets the
            // owner message, not the host one.
            if (!IsLocalCaller(ctx))
                return Results.Json(new { message = "This action is only available on the host machine." }, statusCode: 403);

            var body = await ParseBodyAsync(ctx);
            // Unknown scope names are dropped and duplicates collapse. Example: ["all","x","all"]
            // becomes {"all"}, while ["x"] leaves the set empty and returns 400.
            var scopes = body.TryGetProperty("scopes", out var s) && s.ValueKind == JsonValueKind.Array
                ? s.EnumerateArray()
                    .Select(e => e.GetString() ?? "")
                    .Where(x => x is "all" or "appdata" or "database")
                    .ToHashSet()
                : new HashSet<string>();
            if (scopes.Count == 0) return Results.BadRequest(new { message = "No reset scope selected." });

            var manifest = new
            {
                requestedAt = DateTime.UtcNow.ToString("o"),
                scopes = scopes.ToArray(),
                dbPath = AppPaths.DbPath,
                appFolder = AppPaths.AppFolder
            };
            // Written to the temp folder with a fixed name, so a second request overwrites an
            // earlier pending manifest.
            var manifestPath = Path.Combine(Path.GetTempPath(), "dynamicadvocate_reset.json");
            try
            {
                // Nothing is wiped here; the manifest only records the scopes and paths for the
                // work the log says runs on the next launch.
                await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(manifest));
            }
            catch (Exception ex)
            {
                SLog("[RESET] failed to write manifest: " + ex.Message);
                return Results.Problem("Could not prepare the reset.");
            }
            SLog($"[RESET] Installation reset queued by owner {owner.Value.userId} (scopes={string.Join(",", scopes)}) — exiting to wipe on next launch.");
            // The exit is delayed about one second on a background task so the OK response below
            // can reach the client before the process ends.
            _ = Task.Run(async () =>
            {
                await Task.Delay(1000);
                Environment.Exit(0);
            });
            return Results.Ok(new { queued = true, exiting = true });
        }).RequireAuthorization();

        // ── Settings → path override ─────────────────────────────────
        app.MapGet("/settings/path", () =>
        {
            try
            {
                // Any signed-in user may read this setting, while the matching POST is owner-only.
                using var c = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath}"); c.Open();
                using var cmd = c.CreateCommand();
                cmd.CommandText = "SELECT Value FROM AppSettings WHERE Key = 'documents_folder'";
                // A missing row or a non-string value yields an empty path. A database error is
                // logged and also returns an empty path, not an error status.
                var val = cmd.ExecuteScalar() as string ?? "";
                return Results.Ok(new { path = val });
            }
            catch (Exception ex) { SLog("[SETTINGS/PATH] GET error: " + ex.Message); return Results.Ok(new { path = "" }); }
        }).RequireAuthorization();

        // Owner-only through RequireOwnerAccess, which runs the owner check before this body.
        app.MapPost("/settings/path", async (HttpContext ctx) =>
        {
            try
            {
                var body = await ParseBodyAsync(ctx);
                string path = body.TryGetProperty("path", out var p) ? (p.GetString() ?? "") : "";
                if (string.IsNullOrWhiteSpace(path)) return Results.BadRequest(new { message = "Path is required." });
                // Only checks that the path is rooted; it does not check that the folder exists or
                // can be written.
                if (!Path.IsPathRooted(path)) return Results.BadRequest(new { message = "Path must be absolute (e.g. C:\\Users\\...\\Documents\\IxriRa)." });
                using var c = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath}"); c.Open();
                using var cmd = c.CreateCommand();
                // INSERT OR REPLACE lets a second save overwrite the earlier value where
                // AppSettings enforces a unique Key.
                cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES ('documents_folder', @v)";
                cmd.Parameters.AddWithValue("@v", path);
                cmd.ExecuteNonQuery();
                SLog("[SETTINGS/PATH] Primary documents folder set to: " + path);
                return Results.Ok(new { path });
            }
            catch (Exception ex) { SLog("[SETTINGS/PATH] POST error: " + ex.Message); return Results.Problem("Could not save path."); }
        }).RequireOwnerAccess();

        // ── Settings → extra watched paths ───────────────────────────
        app.MapGet("/settings/extra-paths", () =>
        {
            try
            {
                using var c = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath}"); c.Open();
                using var cmd = c.CreateCommand();
                cmd.CommandText = "SELECT Value FROM AppSettings WHERE Key = 'extra_paths'";
                // Stored as a JSON array string; a missing row falls back to "[]", so callers get
                // an empty list rather than null.
                var raw = cmd.ExecuteScalar() as string ?? "[]";
                var paths = System.Text.Json.JsonSerializer.Deserialize<string[]>(raw) ?? Array.Empty<string>();
                return Results.Ok(new { paths });
            }
            catch (Exception ex) { SLog("[SETTINGS/EXTRA-PATHS] GET error: " + ex.Message); return Results.Ok(new { paths = Array.Empty<string>() }); }
        }).RequireAuthorization();

        // A body without "paths" saves an empty array and so clears the list. A "paths" value that
        // is not a string array makes Deserialize throw, which the catch turns into a problem
        // response.
        app.MapPost("/settings/extra-paths", async (HttpContext ctx) =>
        {
            try
            {
                var body = await ParseBodyAsync(ctx);
                var paths = body.TryGetProperty("paths", out var p)
                    ? (System.Text.Json.JsonSerializer.Deserialize<string[]>(p) ?? Array.Empty<string>())
                    : Array.Empty<string>();
                // Re-serialized after parsing, so only a well-formed JSON array of strings is ever
                // stored.
                var serialized = System.Text.Json.JsonSerializer.Serialize(paths);
                using var c = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath}"); c.Open();
                using var cmd = c.CreateCommand();
                cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES ('extra_paths', @v)";
                cmd.Parameters.AddWithValue("@v", serialized);
                cmd.ExecuteNonQuery();
                SLog($"[SETTINGS/EXTRA-PATHS] Saved {paths.Length} path(s)");
                return Results.Ok(new { message = "Extra paths saved." });
            }
            catch (Exception ex) { SLog("[SETTINGS/EXTRA-PATHS] POST error: " + ex.Message); return Results.Problem("Could not save extra paths."); }
        }).RequireOwnerAccess();

        // ── Settings → signature image ────────────────────────────────
        app.MapGet("/settings/signature", () =>
        {
            try
            {
                // Read-only here; this file maps no route that writes signature_image.
                using var c = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath}"); c.Open();
                using var cmd = c.CreateCommand();
                cmd.CommandText = "SELECT Value FROM AppSettings WHERE Key = 'signature_image'";
                var val = cmd.ExecuteScalar() as string ?? "";
                return Results.Ok(new { dataUrl = val }); // "" = none
            }
            catch (Exception ex) { SLog("[SETTINGS/SIG] GET error: " + ex.Message); return Results.Ok(new { dataUrl = "" }); }
        }).RequireAuthorization();
    }

    // POST to the vendor's admin/licensing service (owner claim); 503 when it cannot be reached.
    internal static async Task<(int Status, string Body)> PostToAdminAsync(string path, object payload)
    {
        // No admin URL configured is reported as 503 without making any request, the same result
        // as a failed call.
        if (string.IsNullOrWhiteSpace(adminUrl)) return (503, "");
        try
        {
            using var http = adminHttp!.CreateClient("admin-api");
            // Trailing slashes are trimmed from the base so a base ending in '/' plus path
            // "/claim" gives a single slash between them.
            using var req = new HttpRequestMessage(HttpMethod.Post, adminUrl.TrimEnd('/') + path);
            req.Headers.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
            req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            // One 20-second budget covers both sending and reading the body; a timeout lands in
            // the catch and returns 503.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var resp = await http.SendAsync(req, cts.Token);
            var text = await resp.Content.ReadAsStringAsync(cts.Token);
            SLog($"[OWNCLAIM] {path} → HTTP {(int)resp.StatusCode}");
            // Any HTTP status, including 4xx and 5xx, is passed back unchanged with its body; only
            // exceptions are mapped to 503.
            return ((int)resp.StatusCode, text);
        }
        catch (Exception ex)
        {
            SLog($"[OWNCLAIM] {path} failed ({ex.GetType().Name}): {ex.Message}");
            return (503, "");
        }
    }

    /// <summary>
    /// Decrypts the caller-supplied connection's stored name; a missing user or a NULL column
    /// decrypts an empty string.
    /// </summary>
    internal static string UserFullName(SqliteConnection conn, int userId)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT FullNameEncrypted FROM Users WHERE Id = @id";
        cmd.Parameters.AddWithValue("@id", userId);
        return encSvc.Decrypt(cmd.ExecuteScalar() as string ?? "", "UserData");
    }
}


internal static class OwnerAccessRouteExtensions
{
    // Owner-only route: a signed-in caller who owns their firm; anyone else gets 403.
    internal static RouteHandlerBuilder RequireOwnerAccess(this RouteHandlerBuilder builder) =>
        builder.RequireAuthorization().AddEndpointFilter(async (efc, next) =>
        {
            // Opens a separate connection for each request just for the check, independent of any
            // connection the handler opens.
            using var conn = Program.OpenDb(AppPaths.DbPath);
            return Program.RequireOwner(efc.HttpContext, conn) is null
                ? Results.Json(new { message = "Owner access required." }, statusCode: 403)
                : await next(efc);
        });
}
