/*
 * Helper objects for the server's request handlers, each holding the state one request or task
 * needs and a few methods that use it. One group talks to the admin server. It looks up the
 * contact details behind a login code and sends the device heartbeat, whose reply is applied to
 * the local SQLite database: licence state, forced update checks, calendar credentials,
 * re-registration or revocation. The search scopes build SQL fragments and add their LIKE
 * parameters to a shared command as they go, so each returned fragment must be used with the
 * command it was built against. The event sinks write Server-Sent Events frames, and all but one
 * of them share a semaphore so frames from concurrent writers don't interleave. The progress loops
 * push periodic events through those sinks until they are cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using IxriRa.Core;
using IxriRa.Core.Auth;

namespace IxriRa.Sandbox
{
    partial class Program
    {
        private sealed partial class ServerScope
        {
            // Asks the admin server for the contact details behind a login code.
            // Any failure yields empty values.
            internal async Task<(string Email, string Phone)> FetchLoginContactAsync(string licenseCode)
            {
                // With no admin server configured no request is made, and the caller gets the same
                // empty pair as on any failure.
                if (string.IsNullOrEmpty(adminUrl)) return ("", "");
                try
                {
                    using var http = adminHttp.CreateClient("admin-api");
                    http.DefaultRequestHeaders.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
                    // The same token is passed to the POST and to the body read, so the 4 seconds
                    // cover the whole exchange.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                    using var content = new StringContent(
                        JsonSerializer.Serialize(new { code = licenseCode.Trim() }),
                        Encoding.UTF8, "application/json");
                    // TrimEnd keeps a trailing slash in adminUrl from doubling. The status code is
                    // not inspected: fields are read from whatever JSON comes back, and a body
                    // that isn't JSON throws into the catch below.
                    var resp = await http.PostAsync(adminUrl.TrimEnd('/') + "/api/admin/validate-login-code", content, cts.Token);
                    string body = await resp.Content.ReadAsStringAsync(cts.Token);
                    using var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;
                    // A missing property or a JSON null gives "". A non-string value, or a root
                    // that isn't an object, throws and ends in the catch, which empties both
                    // fields.
                    string email = root.TryGetProperty("email", out var e) ? e.GetString() ?? "" : "";
                    string phone = root.TryGetProperty("phone", out var p) ? p.GetString() ?? "" : "";
                    return (email, phone);
                }
                catch
                {
                    // Timeouts, cancellation, network and parse errors all land here, so the
                    // caller cannot tell an unknown code from an unreachable server.
                    return ("", "");
                }
            }

            // When the licence was last refreshed by hand (UTC ticks): at most one refresh in 30 s.
            long lastLicenceRefreshTicks;

            // The licence state comes with the device heartbeat: refreshing it is sending one.
            internal Task MaybeRefreshLicenceAsync() => SendHeartbeatAsync();
        }

        /// <summary>Number of documents in the library, for the login heartbeat; -1 when unreadable.</summary>
        static int GetDocumentCount(string dbPath)
        {
            // Counts every row in Documents, with no path filter. A missing database or table, or
            // a count too large for an int, gives -1, so the heartbeat can still be sent.
            try
            {
                using var conn = OpenDb(dbPath);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM Documents";
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch { return -1; }
        }

        /// <summary>
        /// Directory.Exists returns false for a null or empty folder and for a path that names a
        /// file.
        /// </summary>
        private sealed class FolderCheck
        {
            public string targetFolder;

            internal bool FolderExists()
            {
                return System.IO.Directory.Exists(targetFolder);
            }
        }

        /// <summary>
        /// State for one search. kwNorm is indexed in parallel with the raw keywords passed to the
        /// clause builders, so index i must be valid in both.
        /// </summary>
        private sealed class DocumentSearchScope
        {
            public string[] kwNorm;
            public List<string> allConfiguredPaths;
            public string[] supported;
            public SqliteCommand companyCmd;
            public ServerScope server;

            internal bool IsInConfiguredPaths(string filePath)
            {
                // No configured roots means no restriction. An empty path is also accepted.
                if (allConfiguredPaths.Count == 0 || string.IsNullOrEmpty(filePath))
                    return true;
                // A root must be followed by a separator. With root "C:\Docs\", trimmed to
                // "C:\Docs", both "C:\Docs\a.pdf" and "c:\docs/b.txt" match (case-insensitive),
                // but "C:\Docs2\a.pdf" and "C:\Docs" itself do not.
                return allConfiguredPaths.Any(p =>
                    filePath.StartsWith(p.TrimEnd('\\', '/') + "\\", StringComparison.OrdinalIgnoreCase)
                    || filePath.StartsWith(p.TrimEnd('\\', '/') + "/", StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// The SQL form of IsInConfiguredPaths. It adds two parameters per root to cmd2 and
            /// returns a fragment to append to a WHERE clause. col goes into the SQL text as is,
            /// and pfx must not clash with other parameter names on cmd2.
            /// </summary>
            internal string BuildPathFilter(SqliteCommand cmd2, string col, string pfx)
            {
                if (allConfiguredPaths.Count == 0)
                    return "";
                // Select is lazy, so the parameters are added while string.Join enumerates below.
                // With pfx "p" and two roots this yields @p0, @p0s, @p1 and @p1s, and " AND ((col
                // LIKE @p0 OR col LIKE @p0s) OR (col LIKE @p1 OR col LIKE @p1s))".
                var clauses = allConfiguredPaths.Select((p, i) =>
                {
                    cmd2.Parameters.AddWithValue($"@{pfx}{i}", p.TrimEnd('\\', '/') + "\\%");
                    cmd2.Parameters.AddWithValue($"@{pfx}{i}s", p.TrimEnd('\\', '/') + "/%");
                    return $"({col} LIKE @{pfx}{i} OR {col} LIKE @{pfx}{i}s)";
                });
                return " AND (" + string.Join(" OR ", clauses) + ")";
            }

            internal bool IsDocumentInConfiguredPaths(int id)
            {
                // An id missing from docMetaCache is rejected, even when no roots are configured.
                // Item2 of the cached entry is taken as the file path.
                return docMetaCache.TryGetValue(id, out var meta) && IsInConfiguredPaths(meta.Item2);
            }

            internal bool IsSupported(string f)
            {
                // GetExtension keeps the dot and the lowercasing makes ".PDF" match ".pdf", so
                // entries in supported must be lowercase with a leading dot. A file without an
                // extension yields "".
                return supported.Contains(System.IO.Path.GetExtension(f).ToLowerInvariant());
            }

            internal string BuildCompanyKeywordClause(string kw, int i)
            {
                // Each keyword is matched in both its raw and its normalised form, with two
                // parameters per index i.
                companyCmd.Parameters.AddWithValue($"@ckw{i}", "%" + kw + "%");
                companyCmd.Parameters.AddWithValue($"@ckwn{i}", "%" + kwNorm[i] + "%");
                // Unlike the FileName clause below, this one has no outer parentheses, so a caller
                // joining it with AND must add them.
                return $"LOWER(Name) LIKE LOWER(@ckw{i}) OR LOWER(Name) LIKE LOWER(@ckwn{i})";
            }
        }

        /// <summary>
        /// Builds the FileName counterpart of the company clause on its own command, using the
        /// kwNorm array of the search scope.
        /// </summary>
        private sealed class FileKeywordScope
        {
            public SqliteCommand cmd;
            public DocumentSearchScope search;

            internal string BuildFileKeywordClause(string kw, int i)
            {
                cmd.Parameters.AddWithValue($"@kw{i}", "%" + kw + "%");
                cmd.Parameters.AddWithValue($"@kwn{i}", "%" + search.kwNorm[i] + "%");
                return $"(LOWER(FileName) LIKE LOWER(@kw{i}) OR LOWER(FileName) LIKE LOWER(@kwn{i}))";
            }
        }

        /// <summary>
        /// Each payload becomes one SSE frame, "data: &lt;json&gt;" followed by a blank line, and
        /// is flushed so the client gets it at once. Serialize&lt;object&gt; uses the runtime type,
        /// so anonymous objects keep their properties.
        /// </summary>
        private sealed class EmbeddingEventSink
        {
            public HttpContext ctx;
            public SemaphoreSlim sseSem;

            internal async Task SendAsync(object payload)
            {
                // There is no timeout here: a write that stalls holds up every other sender on the
                // same semaphore.
                await sseSem.WaitAsync();
                try
                {
                    await ctx.Response.WriteAsync("data: " + JsonSerializer.Serialize<object>(payload) + "\n\n");
                    await ctx.Response.Body.FlushAsync();
                }
                finally
                {
                    // Releasing in finally means a failed write, such as a disconnected client,
                    // does not leave the semaphore held.
                    sseSem.Release();
                }
            }
        }

        /// <summary>
        /// currentProgress is written by the code doing the work and read here on each tick. It is
        /// cast to int, so 42.9 is sent as 42.
        /// </summary>
        private sealed class EmbeddingHeartbeat
        {
            public CancellationTokenSource hbCts;
            public double currentProgress;
            public EmbeddingEventSink sink;

            // Re-sends the current progress every 3 s until cancelled.
            internal async Task RunAsync()
            {
                while (!hbCts.Token.IsCancellationRequested)
                {
                    try
                    {
                        // Task.Delay throws when the token is cancelled, and the catch below then
                        // ends the loop.
                        await Task.Delay(3000, hbCts.Token);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    // Cancellation during the last delay skips the send; continue re-tests the
                    // loop condition, which then exits.
                    if (hbCts.Token.IsCancellationRequested) continue;
                    try
                    {
                        await sink.SendAsync(new { type = "progress", message = "Generujem embeddingy…", progress = (int)currentProgress });
                    }
                    catch
                    {
                        // A failed send, such as a closed response, stops the heartbeat without
                        // rethrowing.
                        return;
                    }
                }
            }
        }

        private sealed class BackgroundIngestion
        {
            public string ingestionPath;

            /// <summary>
            /// Runs synchronously with OCR set to the background schedule. Any exception is logged
            /// and not rethrown.
            /// </summary>
            internal void Run()
            {
                try
                {
                    var orchestrator = new IngestionOrchestrator(OcrSchedule.Background);
                    orchestrator.RunIngestion(ingestionPath);
                    // LastDeferredOcrCount is read after RunIngestion returns, so it reflects this
                    // run.
                    SLog($"[STARTUP] Background ingestion completed — {orchestrator.LastDeferredOcrCount} document(s) awaiting OCR");
                }
                catch (Exception ex)
                {
                    SLog("[STARTUP] Background ingestion error: (" + ex.GetType().Name + ") " + ex.Message);
                }
            }
        }

        private sealed class BatchEventSink
        {
            public HttpContext ctx;
            public SemaphoreSlim sem;

            internal async Task SendAsync(object payload)
            {
                await sem.WaitAsync();
                try
                {
                    await ctx.Response.WriteAsync("data: " + JsonSerializer.Serialize<object>(payload) + "\n\n");
                    await ctx.Response.Body.FlushAsync();
                }
                finally
                {
                    sem.Release();
                }
            }
        }

        private sealed class BatchState
        {
            public int batchCount;
            /// <summary>
            /// batchIndex is zero-based. Messages show it plus one, so index 0 of 3 appears as
            /// "1/3".
            /// </summary>
            public int batchIndex;
            public BatchEventSink sink;
        }

        private sealed class PlacementFilter
        {
            public HashSet<int> placed;

            /// <summary>
            /// A predicate for lists of tuples, keeping the entries whose id (Item1) is not yet in
            /// placed.
            /// </summary>
            internal bool IsNotPlaced((int, string, string) d)
            {
                return !placed.Contains(d.Item1);
            }
        }

        private sealed class PromptTimer
        {
            public CancellationTokenSource timerCts;
            public bool firstToken;
            public double timerProg;
            public double pPrompt;
            public BatchState batch;

            // Eases the progress towards pPrompt until the first token arrives.
            internal async Task RunAsync()
            {
                while (!timerCts.IsCancellationRequested)
                {
                    // On cancellation Delay throws TaskCanceledException, which is not caught here
                    // and reaches whoever awaits RunAsync.
                    await Task.Delay(400, timerCts.Token).ConfigureAwait(false);
                    // firstToken is set elsewhere and checked after each delay, so the loop stops
                    // without sending once output has begun.
                    if (firstToken) break;
                    // Moves 9% of the remaining gap each 400 ms, so the value approaches pPrompt
                    // without reaching it. With 0 and 50 it goes 4.5, 8.595, 12.32. Unlike the
                    // embedding heartbeat, the value is sent unrounded.
                    timerProg += (pPrompt - timerProg) * 0.09;
                    await batch.sink.SendAsync(new
                    {
                        type = "progress",
                        progress = timerProg,
                        message = $"Spracúvam zadanie — dávka {batch.batchIndex + 1}/{batch.batchCount}…"
                    });
                }
            }
        }

        private sealed class StreamEventSink
        {
            public HttpContext ctx;
            public SemaphoreSlim sem;

            internal async Task SendAsync(object payload)
            {
                await sem.WaitAsync();
                try
                {
                    await ctx.Response.WriteAsync("data: " + JsonSerializer.Serialize<object>(payload) + "\n\n");
                    await ctx.Response.Body.FlushAsync();
                }
                finally
                {
                    sem.Release();
                }
            }
        }

        /// <summary>
        /// An entry is (failure count, window start). The key parameters are not used.
        /// </summary>
        private sealed class LoginAttemptUpdate
        {
            public bool success;
            public DateTime now;
            public bool blocked;

            internal (int, DateTime) AddEntry(string key)
            {
                // The first attempt opens a window at now with one failure, or with zero on
                // success.
                return success ? (0, now) : (1, now);
            }

            // Resets the counter after 15 minutes; blocks after 10 failures.
            internal (int, DateTime) UpdateEntry(string key, (int, DateTime) entry)
            {
                // A window started 15 minutes or more ago is reset, so (10, 16 minutes ago)
                // becomes (0, now) and the attempt is counted afresh.
                if ((now - entry.Item2).TotalMinutes >= 15)
                    entry = (0, now);
                // At 10 or more failures the entry is returned unchanged and the attempt is
                // blocked: it isn't counted, and a success does not clear it. blocked is only ever
                // set to true here.
                if (entry.Item1 >= 10)
                {
                    blocked = true;
                    return entry;
                }
                // A success clears the count but keeps the window start. A failure adds one.
                return (success ? 0 : entry.Item1 + 1, entry.Item2);
            }
        }

        private sealed class LoginCodeScope
        {
            public string code;
            public ServerScope server;
        }

        private sealed class LoginCodeChange
        {
            public string _code;
            public LoginCodeScope scope;

            internal Task ReRegisterAsync()
            {
                // Re-registers with this object's own _code, not with scope.code.
                return appState.TryReregister(_code, "Login-code change");
            }
        }

        private sealed class LoginHeartbeat
        {
            public string _tok;
            public LoginCodeScope scope;

            internal async Task SendAsync()
            {
                try
                {
                    using var http = adminHttp.CreateClient("admin-api");
                    using var req = new HttpRequestMessage(HttpMethod.Post, adminUrl.TrimEnd('/') + "/api/device/heartbeat");
                    req.Headers.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
                    // documentCount can be -1 when the local database can't be read.
                    req.Content = new StringContent(JsonSerializer.Serialize(new
                    {
                        deviceToken = _tok,
                        appVersion = AppVersion,
                        os = $"{Environment.OSVersion.Platform} {Environment.OSVersion.Version}",
                        updateCheckStatus = updateCheckStatus,
                        pendingVersion = pendingVersion,
                        updateFailCount = updateFailCount,
                        documentCount = GetDocumentCount(dbPath)
                    }), Encoding.UTF8, "application/json");

                    // SendAsync buffers the whole response by default, so the 8 seconds also cover
                    // downloading the body read below.
                    using var loginHbCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                    var resp = await http.SendAsync(req, loginHbCts.Token);
                    // On a non-success status nothing is logged and LastHeartbeat is not updated.
                    if (!resp.IsSuccessStatusCode) return;

                    string json = await resp.Content.ReadAsStringAsync();
                    using var hbDoc = JsonDocument.Parse(json);
                    var root = hbDoc.RootElement;

                    string status = root.TryGetProperty("status", out var st) ? st.GetString() ?? "" : "";
                    // A missing isActive counts as false, so such a reply is treated as a
                    // revocation below unless the status is "unknown". A non-boolean value throws
                    // into the outer catch.
                    bool isActive = root.TryGetProperty("isActive", out var act) && act.GetBoolean();
                    // Cached before any branch, so the licence state is stored even when the
                    // device is then re-registered or revoked.
                    CacheLicenceEndingState(dbPath, root);

                    if (root.TryGetProperty("forceUpdateCheck", out var force) && force.GetBoolean())
                    {
                        long nowTicks = DateTime.UtcNow.Ticks;
                        long lastTicks = Interlocked.Read(ref _lastManualCheckTicks);
                        // A 30 s cooldown shared through _lastManualCheckTicks: with the last
                        // check 12 s ago the request is skipped, with 31 s ago it runs. The check
                        // runs on the thread pool and is not awaited.
                        if (TimeSpan.FromTicks(nowTicks - lastTicks).TotalSeconds >= 30)
                        {
                            Interlocked.Exchange(ref _lastManualCheckTicks, nowTicks);
                            SLog("[DEVICE] Admin requested force update check via login heartbeat.");
                            _ = Task.Run(() => appState.DoUpdateCheck());
                        }
                        else
                        {
                            SLog("[DEVICE] Admin force-check skipped — within 30 s cooldown.");
                        }
                    }

                    string gcalClientId = root.TryGetProperty("gcalClientId", out var gid) ? gid.GetString() ?? "" : "";
                    string gcalClientSecret = root.TryGetProperty("gcalClientSecret", out var gsec) ? gsec.GetString() ?? "" : "";
                    // Only non-empty values are written, so an empty field keeps the stored
                    // setting. The single transaction writes both values or neither, and failures
                    // are swallowed so the rest of the reply is still handled.
                    if (!string.IsNullOrEmpty(gcalClientId) || !string.IsNullOrEmpty(gcalClientSecret))
                    {
                        try
                        {
                            using var conn = new SqliteConnection("Data Source=" + dbPath);
                            conn.Open();
                            using var tx = conn.BeginTransaction();
                            using var cmd = conn.CreateCommand();
                            cmd.Transaction = tx;
                            cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES (@k, @v)";
                            var pKey = cmd.Parameters.Add("@k", SqliteType.Text);
                            var pValue = cmd.Parameters.Add("@v", SqliteType.Text);
                            if (!string.IsNullOrEmpty(gcalClientId))
                            {
                                pKey.Value = "gcal_client_id";
                                pValue.Value = gcalClientId;
                                cmd.ExecuteNonQuery();
                            }
                            if (!string.IsNullOrEmpty(gcalClientSecret))
                            {
                                pKey.Value = "gcal_client_secret";
                                pValue.Value = gcalClientSecret;
                                cmd.ExecuteNonQuery();
                            }
                            tx.Commit();
                        }
                        catch { }
                    }

                    // Tested before isActive, so an unknown token leads to re-registration rather
                    // than revocation. LastHeartbeat is not updated on this path.
                    if (status == "unknown")
                    {
                        SLog("[DEVICE] Login heartbeat: token unknown to admin (likely DB restore). Re-registering.");
                        await appState.TryReregister(scope.code, "Self-heal");
                        return;
                    }

                    if (!isActive)
                    {
                        SLog("[DEVICE] Login heartbeat: device revoked. Clearing token.");
                        // The token row and both stored codes are deleted in one transaction. The
                        // company lookup afterwards runs outside that transaction.
                        using var conn = OpenDb(dbPath);
                        using var tx = conn.BeginTransaction();
                        using var delToken = conn.CreateCommand();
                        delToken.Transaction = tx;
                        delToken.CommandText = "DELETE FROM LocalDeviceToken WHERE Id = 1";
                        delToken.ExecuteNonQuery();
                        using var delCodes = conn.CreateCommand();
                        delCodes.Transaction = tx;
                        delCodes.CommandText = "DELETE FROM AppSettings WHERE Key IN ('headscale_activation_code', 'headscale_login_code')";
                        delCodes.ExecuteNonQuery();
                        tx.Commit();
                        using var find = conn.CreateCommand();
                        find.CommandText = "SELECT Id FROM Companies WHERE LoginCode = @lc";
                        // The code is canonicalised the way LoginCodes are stored locally before
                        // it is compared.
                        find.Parameters.AddWithValue("@lc", LoginCodeService.CanonicaliseForLocalDb(scope.code));
                        object companyId = find.ExecuteScalar();
                        if (companyId != null)
                            disabledCompanies[Convert.ToInt32(companyId)] = DateTime.UtcNow.AddHours(-2);
                        return;
                    }

                    // Only a known, active device gets LastHeartbeat stamped, in ISO 8601
                    // round-trip form in UTC.
                    using var dbConn = OpenDb(dbPath);
                    using var update = dbConn.CreateCommand();
                    update.CommandText = "UPDATE LocalDeviceToken SET LastHeartbeat = @now WHERE Id = 1";
                    update.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                    update.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // This catch covers the whole method, including database and JSON errors, not
                    // only network failures.
                    SLog("[HEARTBEAT] Network error updating LastSeenAt (" + ex.GetType().Name + "): " + ex.Message);
                }
            }
        }

        private sealed class UpdateRequest
        {
            public IReadOnlyList<string> uiBlockers;
            public ServerScope server;

            internal bool TryStart()
            {
                // The update is requested as user-triggered, with uiBlockers passed on. Whether it
                // started is the return value.
                return appState.TryApplyScheduledUpdate(UpdateTrigger.User, uiBlockers);
            }
        }

        private sealed class PlainEventSink
        {
            public HttpContext ctx;

            /// <summary>
            /// Unlike the other sinks this one takes no lock, so callers must not call SendAsync on
            /// it concurrently.
            /// </summary>
            internal async Task SendAsync(object payload)
            {
                await ctx.Response.WriteAsync("data: " + JsonSerializer.Serialize<object>(payload) + "\n\n");
                await ctx.Response.Body.FlushAsync();
            }
        }

        private sealed class UpdateEventSink
        {
            public HttpContext ctx;
            public SemaphoreSlim sseSem;

            internal async Task SendAsync(object payload)
            {
                await sseSem.WaitAsync();
                try
                {
                    await ctx.Response.WriteAsync("data: " + JsonSerializer.Serialize<object>(payload) + "\n\n");
                    await ctx.Response.Body.FlushAsync();
                }
                finally
                {
                    sseSem.Release();
                }
            }
        }

        private sealed partial class RootRequest
        {
            public int? raw;
            public string root;
        }
    }
}
