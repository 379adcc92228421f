/*
 * Serves local support endpoints for suggestions, bug reports and the session log, all wrapped in
 * RouteAccessMarkers.RequireSession, and mirrors those submissions to a central admin API. A POST
 * inserts a SQLite row with status 'sent' and a fresh ClientKey, so the row joins an outbox.
 * RelayPendingAsync posts outbox rows and stores the AdminId the admin returns. SyncStatusesAsync
 * then pulls statuses and replies for linked rows back into the local tables, and it first tries
 * to link keyless, unlinked rows by header. Map starts a background loop that runs both; the POST
 * and GET routes also start relay passes, and a one-permit semaphore lets only one pass run at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Velopack;
using Velopack.Sources;
using WinFormsApp = System.Windows.Forms.Application;
using Core = IxriRa.Core;

namespace IxriRa.Sandbox;

/// <summary>
/// Static holder for the log caps and helpers used by Map; everything else lives as local functions
/// and route lambdas inside Map, sharing its captured parameters.
/// </summary>
internal static class SupportRoutes
{
    /// <summary>
    /// Cap on the combined backend and frontend log kept in a local BugReports row: 2 × 1024 × 1024
    /// = 2,097,152 characters.
    /// </summary>
    const int MaxLocalLogChars = 2 * 1024 * 1024;
    /// <summary>
    /// Cap on the log text sent to the admin, 262,144 characters, applied after scrubbing, so the
    /// relayed log is much shorter than the stored one.
    /// </summary>
    const int MaxRelayLogChars = 256 * 1024;

    /// <summary>
    /// Keeps the end of the string because the newest log lines are at the bottom. With s of length
    /// 10 and maxChars 4, the result is the marker line plus the last 4 characters. The marker is
    /// added on top of the cap, so the result is slightly longer than maxChars. Null, empty or
    /// short strings come back unchanged.
    /// </summary>
    static string TruncateTail(string s, int maxChars)
    {
        return string.IsNullOrEmpty(s) || s.Length <= maxChars
            ? s
            : "[… truncated — showing last " + maxChars + " chars …]\n" + s[^maxChars..];
    }

    /// <summary>
    /// Scrubs filesystem paths, path/user/machine values, IP addresses and user/company ids
    /// from a log before it is relayed to the admin. The original log on the sender's disk is untouched.
    /// </summary>
    static string ScrubLogForTransmission(string log)
    {
        // Null or empty input comes back as is. The replacements run in order, and each one sees
        // the output of the previous one.
        if (string.IsNullOrEmpty(log)) return log;
        // Drive-letter paths run from the letter to the next whitespace or quote. For example
        // C:\Logs\app.txt becomes [PATH], but a path containing a space is masked only up to that
        // space.
        log = System.Text.RegularExpressions.Regex.Replace(log, @"[A-Za-z]:\\[^\s\n""']+", "[PATH]");
        // UNC paths starting with two backslashes; paths already turned into [PATH] above no
        // longer match.
        log = System.Text.RegularExpressions.Regex.Replace(log, @"\\\\[^\s\n""']+", "[UNC_PATH]");
        // Case-insensitive key=value pairs keep the key through $1 and mask the value up to the
        // next whitespace. For example UserName=abc becomes UserName=[REDACTED].
        log = System.Text.RegularExpressions.Regex.Replace(log, @"(?i)\b(Machine|User(?:Name)?|DbPath|FilePath|Path)=[^\s\n]+", "$1=[REDACTED]");
        log = System.Text.RegularExpressions.Regex.Replace(log, @"(?i)\bip[=:]\s*\d{1,3}(\.\d{1,3}){3}", "ip=[REDACTED]");
        // Any remaining dotted quad of 1–3 digit groups becomes [IP].
        log = System.Text.RegularExpressions.Regex.Replace(log, @"\b\d{1,3}(\.\d{1,3}){3}\b", "[IP]");
        // Only numeric ids are masked, for example companyId=42 becomes companyId=[REDACTED];
        // non-numeric values are left as they are.
        log = System.Text.RegularExpressions.Regex.Replace(log, @"(?i)\b(userId|companyId)=\d+", "$1=[REDACTED]");
        return log;
    }

    /// <summary>
    /// Registers the routes and starts the background loop; the local functions close over these
    /// parameters. An empty adminUrl or adminSubmitKey turns relay and sync into no-ops, while
    /// local storage and the GET routes keep working.
    /// </summary>
    internal static void Map(
        WebApplication app,
        string dbPath,
        string attachmentsFolder,
        System.Net.Http.IHttpClientFactory adminHttp,
        string adminUrl,
        string adminSubmitKey,
        string sessionLogPath,
        string appVersion)
    {
        // One permit shared by every caller of RelayPendingAsync. It is taken with a zero timeout,
        // so an overlapping call skips its pass instead of queueing.
        var relaySem = new System.Threading.SemaphoreSlim(1, 1);
        // Background pass roughly every 2 minutes (with jitter) — delivers support that was submitted
        // while the admin was down, WITHOUT waiting on per-row sync (now fire-and-forget).
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            // Used only for the random delay offsets.
            var rnd = new Random();
            // Runs for the life of the process. Each step swallows its own exceptions, so a
            // failing call never ends the loop.
            while (true)
            {
                // First wait is 90 + Next(0, 61) seconds, which is 90–150 s because the upper
                // bound of Next is exclusive.
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(90 + rnd.Next(0, 61)));
                // Relay errors are already logged inside RelayPendingAsync, so the empty catch
                // only guards the loop.
                try { await RelayPendingAsync(); } catch { }

                // Status/reply sync at a slower cadence (every ~15 min) so admin-side changes
                // (e.g. company-admin replies) make their way back into local support tables
                // without hammering the relay through the per-inbox GETs below.
                try
                {
                    // Suggestions are synced before bug reports; an exception in the first skips
                    // the second for this iteration.
                    await SyncStatusesAsync("suggestion");
                    await SyncStatusesAsync("bug-report");
                }
                catch { }
                // Because this wait comes after the relay and sync, background relay passes end up
                // about 16.5–18 minutes apart, plus the time the calls take. Route calls are what
                // trigger relay sooner.
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromMinutes(15) + TimeSpan.FromSeconds(rnd.Next(0, 91)));
            }
        });

        // Queries the central admin API for statuses by AdminId, then syncs locally
        async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<long, string>> SyncStatusesAsync(string type)
        {
            // Maps AdminId to the status received from the admin. It is returned so callers can
            // use it; on an early return or an error it is empty or partly filled.
            var result = new System.Collections.Generic.Dictionary<long, string>();
            // Unconfigured admin: no database or network access at all.
            if (string.IsNullOrEmpty(adminUrl) || string.IsNullOrEmpty(adminSubmitKey)) return result;

            try
            {
                // Any type other than "suggestion" selects BugReports. The table name is
                // interpolated into SQL, but only these two literals can reach it.
                var table = type == "suggestion" ? "Suggestions" : "BugReports";
                // Repair-link: rows with AdminId NULL may stem from a DB swap in older builds.
                // The admin knows every header/status by (type, header, submitKey) — match locally
                // and backfill AdminId so the rows get real relay statuses again. Rows with a
                // ClientKey are still waiting in the outbox (RelayPendingAsync) and are left to it.
                System.Collections.Generic.List<(long Id, string Header)> unlinked;
                // Scoped block, so this connection is disposed before the network round-trip
                // below.
                using (var cn = new SqliteConnection("Data Source=" + dbPath))
                {
                    cn.Open();
                    using var unlCmd = cn.CreateCommand();
                    // Selects rows with neither AdminId nor ClientKey; rows that still have a
                    // ClientKey stay with the outbox.
                    unlCmd.CommandText = $"SELECT Id, Header FROM {table} WHERE AdminId IS NULL AND ClientKey IS NULL";
                    using var unlR = unlCmd.ExecuteReader();
                    unlinked = new();
                    while (unlR.Read()) unlinked.Add((unlR.GetInt64(0), unlR.GetString(1)));
                }
                // No unlinked rows means no index request. A failure inside is logged and the
                // status sync below still runs.
                if (unlinked.Count > 0)
                {
                    try
                    {
                        using var httpR = adminHttp.CreateClient("admin-api");
                        using var reqR = new HttpRequestMessage(HttpMethod.Post, adminUrl.TrimEnd('/') + "/api/support/submissions-index");
                        reqR.Headers.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
                        // Sends distinct, non-empty headers only. Distinct is case-sensitive here,
                        // while the lookup built from the response ignores case.
                        var idxBody = JsonSerializer.Serialize(
                            new { type, headers = unlinked.Select(u => u.Header).Where(h => !string.IsNullOrEmpty(h)).Distinct().ToArray() });
                        reqR.Content = new StringContent(idxBody, System.Text.Encoding.UTF8, "application/json");
                        using var idxResp = await httpR.SendAsync(reqR);
                        if (idxResp.IsSuccessStatusCode)
                        {
                            var idxTxt = await idxResp.Content.ReadAsStringAsync();
                            using var idxDoc = JsonDocument.Parse(idxTxt);
                            // If the admin returns several rows with the same header
                            // (case-insensitive), the last one wins.
                            var byHeader = new Dictionary<string, (long Aid, string Status)>(StringComparer.OrdinalIgnoreCase);
                            foreach (var row in idxDoc.RootElement.EnumerateArray())
                            {
                                if (row.TryGetProperty("id", out var aidEl)
                                    && row.TryGetProperty("header", out var hEl)
                                    && row.TryGetProperty("status", out var stEl))
                                {
                                    var h = hEl.GetString() ?? "";
                                    // Rows with an empty header are ignored; a missing status
                                    // string is stored as "".
                                    if (!string.IsNullOrEmpty(h)) byHeader[h] = (aidEl.GetInt64(), stEl.GetString() ?? "");
                                }
                            }
                            using var cn2 = new SqliteConnection("Data Source=" + dbPath);
                            cn2.Open();
                            int repaired = 0;
                            // Every local unlinked row whose header matches gets linked, so two
                            // local rows with the same header end up with the same AdminId.
                            foreach (var (localId, header) in unlinked)
                            {
                                if (!byHeader.TryGetValue(header, out var match)) continue;
                                using var upd = cn2.CreateCommand();
                                // Takes over the admin status too, so a repaired row shows its
                                // real state right away.
                                upd.CommandText = $"UPDATE {table} SET AdminId = @aid, Status = @s WHERE Id = @id";
                                upd.Parameters.AddWithValue("@aid", match.Aid);
                                upd.Parameters.AddWithValue("@s", match.Status);
                                upd.Parameters.AddWithValue("@id", localId);
                                upd.ExecuteNonQuery();
                                repaired++;
                            }
                            if (repaired > 0) Program.SLog($"[SUPPORT] Repair-linked {repaired} unlinked row(s) to admin ({type}).");
                        }
                    }
                    catch (Exception repEx) { Program.SLog($"[SUPPORT] Repair-link skipped ({type}): {repEx.Message}"); }
                }

                // Collects every row that has an AdminId; a NULL ClientKey becomes '' so that
                // legacy rows can be split off by length.
                var linked = new System.Collections.Generic.List<(long adminId, string clientKey)>();
                using (var cn = new SqliteConnection("Data Source=" + dbPath))
                {
                    cn.Open();
                    using var cmd = cn.CreateCommand();
                    cmd.CommandText = $"SELECT AdminId, COALESCE(ClientKey,'') FROM {table} WHERE AdminId IS NOT NULL";
                    using var rdr = cmd.ExecuteReader();
                    while (rdr.Read()) linked.Add((rdr.GetInt64(0), rdr.GetString(1)));
                }
                // Nothing linked: no HTTP calls, and result is returned empty.
                if (!linked.Any()) return result;

                using var http = adminHttp.CreateClient("admin-api");
                // Rows with a key go into the POST batch, which returns status plus reply.
                var linkedWithKey = linked.Where(x => x.clientKey.Length > 0).ToList();

                // Batch by ClientKey (current relay contract). Key holders get status + any
                // admin reply; legacy rows with no stored key still fall back to plain ids.
                var batchBody = JsonSerializer.Serialize(new
                {
                    type,
                    items = linkedWithKey.Select(x => new { aid = x.adminId, key = x.clientKey }).ToArray()
                });
                // This request is sent even when linkedWithKey is empty, in which case it carries
                // an empty items array.
                using var batchReq = new HttpRequestMessage(HttpMethod.Post, adminUrl.TrimEnd('/') + "/api/support/replies");
                batchReq.Content = new StringContent(batchBody, System.Text.Encoding.UTF8, "application/json");
                batchReq.Headers.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
                using var batchResp = await http.SendAsync(batchReq);
                // Rows without a key can only be queried by AdminId through the GET below, and
                // that call returns statuses but no replies.
                var legacyIds = linked.Where(x => x.clientKey.Length == 0).Select(x => x.adminId).ToList();

                // Maps AdminId to (reply, repliedAt) and is filled only from the keyed batch.
                var replies = new System.Collections.Generic.Dictionary<long, (string reply, string repliedAt)>();
                if (batchResp.IsSuccessStatusCode)
                {
                    var txt = await batchResp.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(txt);
                    foreach (var row in doc.RootElement.EnumerateArray())
                    {
                        if (row.TryGetProperty("id", out var idEl) && row.TryGetProperty("status", out var stEl))
                        {
                            long adminId = idEl.GetInt64();
                            string st = stEl.GetString() ?? "";
                            // An empty status is left out of result, but the row's reply is still
                            // recorded below.
                            if (!string.IsNullOrEmpty(st)) result[adminId] = st;
                            // A missing reply or repliedAt field becomes "".
                            replies[adminId] = (
                                !row.TryGetProperty("reply", out var rEl) ? "" : (rEl.GetString() ?? ""),
                                !row.TryGetProperty("repliedAt", out var rtEl) ? "" : (rtEl.GetString() ?? ""));
                        }
                    }
                }
                // Legacy ids go in a comma-joined query string, for example ids=12,15. The type is
                // one of two literals, so it needs no escaping.
                if (legacyIds.Any())
                {
                    using var reqL = new HttpRequestMessage(HttpMethod.Get,
                        $"{adminUrl.TrimEnd('/')}/api/support/statuses?type={type}&ids={string.Join(",", legacyIds)}");
                    reqL.Headers.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
                    using var respL = await http.SendAsync(reqL);
                    if (respL.IsSuccessStatusCode)
                    {
                        var txt = await respL.Content.ReadAsStringAsync();
                        using var doc = JsonDocument.Parse(txt);
                        foreach (var row in doc.RootElement.EnumerateArray())
                        {
                            if (row.TryGetProperty("id", out var idEl) && row.TryGetProperty("status", out var stEl))
                            {
                                string st = stEl.GetString() ?? "";
                                // Legacy rows only ever get status updates from this response.
                                if (!string.IsNullOrEmpty(st)) result[idEl.GetInt64()] = st;
                            }
                        }
                    }
                }

                // Opens a connection only when there is something to write back.
                if (result.Any() || replies.Any())
                {
                    using var cn = new SqliteConnection("Data Source=" + dbPath);
                    cn.Open();
                    foreach (var (adminId, st) in result)
                    {
                        using var upd = cn.CreateCommand();
                        // The Status != @s condition skips rows whose status is already current.
                        upd.CommandText = $"UPDATE {table} SET Status = @s WHERE AdminId = @aid AND Status != @s";
                        upd.Parameters.AddWithValue("@s", st);
                        upd.Parameters.AddWithValue("@aid", adminId);
                        upd.ExecuteNonQuery();
                    }
                    // Mirror the admin reply and its timestamp locally.
                    foreach (var (adminId, r) in replies)
                    {
                        using var upd = cn.CreateCommand();
                        // Writes only when the reply text differs, so a change in RepliedAt alone
                        // is not stored. A "" reply from the admin replaces a stored non-empty
                        // one.
                        upd.CommandText = $"UPDATE {table} SET Reply = @r, RepliedAt = @t WHERE AdminId = @aid AND COALESCE(Reply,'') != @r";
                        upd.Parameters.AddWithValue("@r", r.reply);
                        upd.Parameters.AddWithValue("@t", r.repliedAt);
                        upd.Parameters.AddWithValue("@aid", adminId);
                        upd.ExecuteNonQuery();
                    }
                    // The status count is the number of statuses received, not the number of rows
                    // changed; the reply count includes only non-empty replies.
                    Program.SLog($"[SUPPORT] Synced {result.Count} status update(s), {replies.Count(x => x.Value.reply.Length > 0)} reply(ies) from admin ({type}).");
                }
            }
            catch (Exception ex)
            {
                // Errors from the local DB, HTTP or JSON parsing end the sync here; whatever is
                // already in result is still returned.
                Program.SLog($"[SUPPORT] Status sync skipped ({type}): {ex.Message}");
            }
            return result;
        }

        // Relays pending (AdminId IS NULL, has ClientKey) submissions to the admin API.
        // Re-entrancy is guarded so a manual GET /suggestions can't overlap the background loop.
        async System.Threading.Tasks.Task RelayPendingAsync()
        {
            // Returns before touching the semaphore, so no Release is owed.
            if (string.IsNullOrEmpty(adminUrl) || string.IsNullOrEmpty(adminSubmitKey)) return;
            // WaitAsync(0) returns false at once if another pass holds the permit. The return
            // happens before the try, so the finally only releases a permit that this call
            // acquired.
            if (!await relaySem.WaitAsync(0)) return;
            try
            {
                // Common shape for both tables: category is set only for suggestions and logText
                // only for bug reports.
                var pending = new System.Collections.Generic.List<(string type, long localId, string header, string body, string? category, string? logText, string clientKey)>();
                // The outbox connection is disposed before any HTTP call is made.
                using (var cn = Program.OpenDb(dbPath))
                {
                    using (var cmd = cn.CreateCommand())
                    {
                        // At most 5 rows per table, oldest first, so one pass delivers at most 10
                        // rows. The rest wait for later passes.
                        cmd.CommandText = @"SELECT Id, Header, Description, Category, ClientKey FROM Suggestions
                                               WHERE AdminId IS NULL AND ClientKey IS NOT NULL ORDER BY Id LIMIT 5";
                        using var rdr = cmd.ExecuteReader();
                        while (rdr.Read())
                            pending.Add(("suggestion", rdr.GetInt64(0), rdr.GetString(1), rdr.GetString(2),
                                rdr.IsDBNull(3) ? "suggestion" : rdr.GetString(3), null, rdr.GetString(4)));
                    }
                    using (var cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = @"SELECT Id, Header, Description, LogText, ClientKey FROM BugReports
                                               WHERE AdminId IS NULL AND ClientKey IS NOT NULL ORDER BY Id LIMIT 5";
                        using var rdr = cmd.ExecuteReader();
                        while (rdr.Read())
                            pending.Add(("bug-report", rdr.GetInt64(0), rdr.GetString(1), rdr.GetString(2),
                                null, rdr.IsDBNull(3) ? "" : rdr.GetString(3), rdr.GetString(4)));
                    }
                }
                // An empty outbox means no HTTP client is created.
                if (pending.Count == 0) return;

                using var http = adminHttp.CreateClient("admin-api");
                int delivered = 0;
                foreach (var row in pending)
                {
                    string path = row.type == "suggestion" ? "/api/submit/suggestion" : "/api/submit/bug-report";
                    // The bug-report log is scrubbed first and then tail-truncated to
                    // MaxRelayLogChars, so the cap measures the scrubbed text. The clientKey goes
                    // along so later reply syncs can identify the row.
                    object payload = row.type == "suggestion"
                        ? new { header = row.header, description = row.body, category = row.category, appVersion, clientKey = row.clientKey }
                        // LogText may carry paths/ids — scrub + cap for server-side storage; the
                        // local row keeps the raw log.
                        : new { header = row.header, description = row.body, frontendLog = TruncateTail(ScrubLogForTransmission(row.logText ?? ""), MaxRelayLogChars), appVersion, clientKey = row.clientKey };
                    using var req = new HttpRequestMessage(HttpMethod.Post, adminUrl.TrimEnd('/') + path);
                    req.Headers.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
                    req.Content = new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
                    HttpResponseMessage resp;
                    // A network exception ends the whole pass; this row and the remaining ones
                    // keep AdminId NULL and are retried on a later pass.
                    try { resp = await http.SendAsync(req); }
                    catch (Exception ex) { Program.SLog($"[SUPPORT] Outbox: admin unreachable ({ex.GetType().Name}) — will retry later."); return; }
                    using (resp)
                    {
                        // HTTP 429 stops the whole pass, not just this row.
                        if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests) { Program.SLog("[SUPPORT] Outbox: rate-limited by admin — pausing this pass."); return; }
                        // Other non-success codes skip only this row. It stays in the outbox and
                        // is sent again next pass.
                        if (!resp.IsSuccessStatusCode)
                        {
                            Program.SLog($"[SUPPORT] Outbox: {row.type} #{row.localId} rejected (HTTP {(int)resp.StatusCode}) — will retry later.");
                            continue;
                        }
                        var txt = await resp.Content.ReadAsStringAsync();
                        using var doc = JsonDocument.Parse(txt);
                        // A success response without an id leaves the row pending, so it will be
                        // posted again on a later pass.
                        if (!doc.RootElement.TryGetProperty("id", out var idEl)) continue;
                        long aid = idEl.GetInt64();
                        var table = row.type == "suggestion" ? "Suggestions" : "BugReports";
                        // A fresh connection is opened for each delivered row, so rows delivered
                        // before a later failure stay recorded.
                        using var cn = Program.OpenDb(dbPath);
                        using var upd = cn.CreateCommand();
                        // Setting AdminId takes the row out of the outbox query and adds it to the
                        // linked set in SyncStatusesAsync. ClientKey is kept so the row joins the
                        // keyed reply batch.
                        upd.CommandText = $"UPDATE {table} SET AdminId = @aid WHERE Id = @id";
                        upd.Parameters.AddWithValue("@aid", aid);
                        upd.Parameters.AddWithValue("@id", row.localId);
                        upd.ExecuteNonQuery();
                        delivered++;
                    }
                }
                if (delivered > 0) Program.SLog($"[SUPPORT] Outbox: delivered {delivered} pending submission(s) to admin.");
            }
            catch (Exception ex)
            {
                // Parse or database errors end the pass here; the finally still frees the permit
                // for the next caller.
                Program.SLog("[SUPPORT] Outbox pass error (" + ex.GetType().Name + "): " + ex.Message);
            }
            finally { relaySem.Release(); }
        }

        // ── Support: Suggestions ─────────────────────────────────────────────

        RouteAccessMarkers.RequireSession(app.MapGet("/api/support/suggestions", async () =>
        {
            try
            {
                // Fire-and-forget: don't hold the UI's GET hostage to the admin round-trips.
                _ = System.Threading.Tasks.Task.Run(RelayPendingAsync);
                // Awaited so the list below reflects fresh statuses and replies. SyncStatusesAsync
                // logs its own errors, so an unreachable admin does not fail this request.
                await SyncStatusesAsync("suggestion");

                using var cn = new SqliteConnection("Data Source=" + dbPath);
                cn.Open();
                using var cmd = cn.CreateCommand();
                // Newest first. COALESCE turns NULL replies into '' so GetString never meets a
                // NULL, while Category is null-checked when read.
                cmd.CommandText = "SELECT Id, Header, Description, Status, CreatedAt, Category, COALESCE(Reply,''), COALESCE(RepliedAt,'') FROM Suggestions ORDER BY Id DESC";
                using var rdr = cmd.ExecuteReader();
                var list = new List<object>();
                while (rdr.Read())
                    list.Add(new { id = rdr.GetInt32(0), header = rdr.GetString(1), description = rdr.GetString(2), status = rdr.GetString(3), createdAt = rdr.GetString(4), category = rdr.IsDBNull(5) ? "suggestion" : rdr.GetString(5), reply = rdr.GetString(6), repliedAt = rdr.GetString(7) });
                Program.SLog($"[SUPPORT] GET suggestions — {list.Count} rows");
                return Results.Ok(list);
            }
            catch (Exception ex) { Program.SLog("[SUPPORT] GET suggestions error: (" + ex.GetType().Name + ") " + ex.Message); return Results.Problem("Failed to load suggestions."); }
        }));

        RouteAccessMarkers.RequireSession(app.MapPost("/api/support/suggestions", async (HttpContext ctx) =>
        {
            try
            {
                // Reads text fields and uploaded files from one multipart or urlencoded form;
                // header and description are trimmed before the required check.
                var form      = await ctx.Request.ReadFormAsync();
                var header    = form["header"].FirstOrDefault()?.Trim() ?? "";
                var description = form["description"].FirstOrDefault()?.Trim() ?? "";
                if (string.IsNullOrEmpty(header) || string.IsNullOrEmpty(description))
                    return Results.BadRequest(new { error = "Header and description are required." });
                // Only three categories are kept. " Language" becomes "language", while "feature"
                // or a missing field falls back to "suggestion".
                var category  = form["category"].FirstOrDefault()?.Trim().ToLowerInvariant() ?? "suggestion";
                if (category != "suggestion" && category != "language" && category != "other") category = "suggestion";
                var savedPaths = new List<string>();
                // Files with any other extension, or none, are dropped without an error.
                var allowedExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".pdf", ".png", ".jpg", ".jpeg", ".gif", ".txt", ".docx", ".xlsx", ".csv" };
                // One folder per second of local time. Two submissions in the same second share a
                // folder, which is why name collisions are handled below.
                var subDir = Path.Combine(attachmentsFolder, "suggestions", $"{DateTime.Now:yyyyMMdd_HHmmss}");
                foreach (var f in form.Files)
                {
                    var ext = Path.GetExtension(f.FileName);
                    if (!allowedExt.Contains(ext)) continue;
                    // The folder is created only once at least one file passes the extension
                    // check.
                    Directory.CreateDirectory(subDir);
                    // Path.GetFileName keeps just the name part of the client-supplied file name,
                    // and any ".." is replaced with "_".
                    var dest = Path.Combine(subDir, Path.GetFileName(f.FileName).Replace("..", "_"));
                    // On a name clash, 8 hex characters from a new GUID are prefixed, for example
                    // 3fa9c2d1_report.pdf.
                    if (File.Exists(dest)) dest = Path.Combine(subDir, Guid.NewGuid().ToString("N")[..8] + "_" + Path.GetFileName(dest));
                    using var fs = File.Create(dest); await f.CopyToAsync(fs); savedPaths.Add(dest);
                }
                // A non-null ClientKey with a NULL AdminId is what puts the row in the outbox.
                var clientKey = Guid.NewGuid().ToString("N");
                using var cn = Program.OpenDb(dbPath);
                using var cmd = cn.CreateCommand();
                cmd.CommandText = @"INSERT INTO Suggestions (Header, Description, Status, CreatedAt, FilePaths, Category, ClientKey)
                                        VALUES ($h, $d, 'sent', $ca, $fp, $cat, $ck)";
                cmd.Parameters.AddWithValue("$h",  header);
                cmd.Parameters.AddWithValue("$d",  description);
                // Local time with no offset, in the same text format that the GET routes return.
                cmd.Parameters.AddWithValue("$ca", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // Saved paths are pipe-joined, or NULL when no file was kept.
                cmd.Parameters.AddWithValue("$fp", savedPaths.Count > 0 ? (object)string.Join("|", savedPaths) : DBNull.Value);
                cmd.Parameters.AddWithValue("$cat", category);
                cmd.Parameters.AddWithValue("$ck", clientKey);
                cmd.ExecuteNonQuery();
                using var cmd2 = cn.CreateCommand();
                cmd2.CommandText = "SELECT last_insert_rowid()";
                // last_insert_rowid is per connection, so it has to run on the same connection as
                // the INSERT.
                long newId = Convert.ToInt64(cmd2.ExecuteScalar() ?? 0L);
                Program.SLog($"[SUPPORT] Suggestion #{newId} submitted: \"{header}\"");
                // Not awaited. If a pass is already running, this call returns at once, and the
                // new row waits for a later pass unless the running pass had not yet read the
                // outbox.
                _ = System.Threading.Tasks.Task.Run(RelayPendingAsync);
                return Results.Ok(new { id = newId });
            }
            catch (Exception ex) { Program.SLog("[SUPPORT] POST suggestion error: (" + ex.GetType().Name + ") " + ex.Message); return Results.Problem("Failed to save suggestion."); }
        }));

        // ── Support: Bug Reports ─────────────────────────────────────────────

        RouteAccessMarkers.RequireSession(app.MapGet("/api/support/bug-reports", async () =>
        {
            try
            {
                // Same pattern as the suggestions list: start a relay pass without waiting, then
                // await this type's sync.
                _ = System.Threading.Tasks.Task.Run(RelayPendingAsync);
                await SyncStatusesAsync("bug-report");

                using var cn = new SqliteConnection("Data Source=" + dbPath);
                cn.Open();
                using var cmd = cn.CreateCommand();
                // Newest first; NULL reply columns come back as ''.
                cmd.CommandText = "SELECT Id, Header, Description, Status, CreatedAt, COALESCE(Reply,''), COALESCE(RepliedAt,'') FROM BugReports ORDER BY Id DESC";
                using var rdr = cmd.ExecuteReader();
                var list = new List<object>();
                while (rdr.Read())
                    list.Add(new { id = rdr.GetInt32(0), header = rdr.GetString(1), description = rdr.GetString(2), status = rdr.GetString(3), createdAt = rdr.GetString(4), reply = rdr.GetString(5), repliedAt = rdr.GetString(6) });
                Program.SLog($"[SUPPORT] GET bug-reports — {list.Count} rows");
                return Results.Ok(list);
            }
            catch (Exception ex) { Program.SLog("[SUPPORT] GET bug-reports error: (" + ex.GetType().Name + ") " + ex.Message); return Results.Problem("Failed to load bug reports."); }
        }));

        RouteAccessMarkers.RequireSession(app.MapPost("/api/support/bug-reports", async (HttpContext ctx) =>
        {
            try
            {
                var form        = await ctx.Request.ReadFormAsync();
                var header      = form["header"].FirstOrDefault()?.Trim() ?? "";
                var description = form["description"].FirstOrDefault()?.Trim() ?? "";
                // Not trimmed, so the frontend log is stored exactly as sent.
                var frontendLog = form["frontendLog"].FirstOrDefault() ?? "";
                if (string.IsNullOrEmpty(header) || string.IsNullOrEmpty(description))
                    return Results.BadRequest(new { error = "Header and description are required." });

                // Read the session log written by Program.SLog during this run
                string backendLog = "";
                // A read failure leaves the backend part empty and the report is still saved.
                if (!string.IsNullOrEmpty(sessionLogPath) && File.Exists(sessionLogPath))
                {
                    try { backendLog = File.ReadAllText(sessionLogPath); } catch { }
                }

                // The backend log comes first, so when the total is too long the tail cut below
                // removes backend text before any frontend text.
                var combinedLog = $"=== BACKEND LOG ==={Environment.NewLine}{backendLog}{Environment.NewLine}=== FRONTEND LOG ==={Environment.NewLine}{frontendLog}";

                // Keeps the last 2,097,152 characters plus the marker; the stored log is not
                // scrubbed, which happens only when it is relayed.
                combinedLog = TruncateTail(combinedLog, MaxLocalLogChars);

                // Save file attachments (skip frontendLog which is handled above)
                var savedPaths  = new List<string>();
                // Differs from the suggestion list: .mp4 is allowed and .xlsx is not.
                var allowedExt  = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".pdf", ".png", ".jpg", ".jpeg", ".gif", ".mp4", ".txt", ".docx", ".csv" };
                var subDir      = Path.Combine(attachmentsFolder, "bug-reports", $"{DateTime.Now:yyyyMMdd_HHmmss}");

                // Skips a file part named frontendLog; the log is taken from the form field
                // instead.
                foreach (var f in form.Files.Where(f => f.Name != "frontendLog"))
                {
                    var ext = Path.GetExtension(f.FileName);
                    if (!allowedExt.Contains(ext)) continue;
                    Directory.CreateDirectory(subDir);
                    var dest = Path.Combine(subDir, Path.GetFileName(f.FileName).Replace("..", "_"));
                    if (File.Exists(dest)) dest = Path.Combine(subDir, Guid.NewGuid().ToString("N")[..8] + "_" + Path.GetFileName(dest));
                    using var fs = File.Create(dest);
                    await f.CopyToAsync(fs);
                    savedPaths.Add(dest);
                }

                var clientKey = Guid.NewGuid().ToString("N");
                using var cn = Program.OpenDb(dbPath);
                using var cmd = cn.CreateCommand();
                // Stores the full combined log with the row, which lets the relay rebuild its
                // payload on every retry.
                cmd.CommandText = @"INSERT INTO BugReports (Header, Description, Status, CreatedAt, FilePaths, LogText, ClientKey)
                                        VALUES ($h, $d, 'sent', $ca, $fp, $log, $ck)";
                cmd.Parameters.AddWithValue("$h",  header);
                cmd.Parameters.AddWithValue("$d",  description);
                cmd.Parameters.AddWithValue("$ca", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.Parameters.AddWithValue("$fp", savedPaths.Count > 0 ? (object)string.Join("|", savedPaths) : DBNull.Value);
                cmd.Parameters.AddWithValue("$log", combinedLog);
                cmd.Parameters.AddWithValue("$ck", clientKey);
                cmd.ExecuteNonQuery();

                using var cmd2 = cn.CreateCommand();
                cmd2.CommandText = "SELECT last_insert_rowid()";
                // Read on the same connection as the INSERT, as in the suggestion route.
                long newId = Convert.ToInt64(cmd2.ExecuteScalar() ?? 0L);

                Program.SLog($"[SUPPORT] Bug report #{newId} submitted: \"{header}\"");
                // Starts a relay pass without waiting, so the response does not depend on the
                // admin being reachable.
                _ = System.Threading.Tasks.Task.Run(RelayPendingAsync);
                return Results.Ok(new { id = newId });
            }
            catch (Exception ex) { Program.SLog("[SUPPORT] POST bug-report error: (" + ex.GetType().Name + ") " + ex.Message); return Results.Problem("Failed to save bug report."); }
        }));

        // ── Support: Session Log ─────────────────────────────────────────────

        RouteAccessMarkers.RequireSession(app.MapGet("/api/support/session-log", () =>
        {
            // Returns 404 when no path is configured or the file does not exist.
            if (string.IsNullOrEmpty(sessionLogPath) || !File.Exists(sessionLogPath))
                return Results.NotFound(new { error = "No session log found." });
            try
            {
                // Returns the whole file as plain text, neither scrubbed nor truncated, unlike the
                // log stored with a bug report.
                var content = File.ReadAllText(sessionLogPath);
                return Results.Text(content, "text/plain");
            }
            catch (Exception ex) { Program.SLog("[SUPPORT] GET session-log error: (" + ex.GetType().Name + ") " + ex.Message); return Results.Problem("Failed to read session log."); }
        }));
    }
}
