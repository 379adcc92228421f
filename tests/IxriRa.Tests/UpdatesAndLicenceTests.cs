using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using IxriRa.Core;
using Xunit;

namespace IxriRa.Tests;

// Updates, device heartbeat, licence state and the read-only gate (issue 8). GitHub is not reachable and the
// vendor's server refuses everything, so the update and heartbeat jobs end in the code's own failure handling.
// The tests restart the server with a stored paid-until date, so this class has its own server.
public class UpdatesAndLicenceTests : IClassFixture<ServerFixture>
{
    private const string DeviceToken = "dev-token-h8-test";
    private readonly ServerFixture _f;

    public UpdatesAndLicenceTests(ServerFixture f) => _f = f;

    private static async Task<JsonElement> Json(HttpResponseMessage r) =>
        JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;

    private void SetDeviceToken(string? token)
    {
        using var conn = _f.OpenDb();
        using var cmd = conn.CreateCommand();
        // Id is always 1, so INSERT OR REPLACE keeps a single device row; a null token deletes it.
        cmd.CommandText = token is null
            ? "DELETE FROM LocalDeviceToken"
            : @"INSERT OR REPLACE INTO LocalDeviceToken (Id, DeviceToken, LoginCode, RegisteredAt, LastHeartbeat)
                VALUES (1, @t, @lc, datetime('now'), datetime('now'))";
        if (token is not null)
        {
            cmd.Parameters.AddWithValue("@t", token);
            cmd.Parameters.AddWithValue("@lc", ServerFixture.LoginCode);
        }
        cmd.ExecuteNonQuery();
    }

    private string? StoredDeviceToken()
    {
        using var conn = _f.OpenDb();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT DeviceToken FROM LocalDeviceToken WHERE Id = 1";
        // The cast gives null both when no row exists and when the column is NULL.
        return cmd.ExecuteScalar() as string;
    }

    private string SessionLog()
    {
        var sb = new StringBuilder();
        string logs = Path.Combine(_f.AppFolder, "logs");
        // The server keeps its session log open for writing, so the file is opened with
        // FileShare.ReadWrite; a default open would fail while the server runs.
        if (Directory.Exists(logs))
            foreach (string file in Directory.GetFiles(logs, "session_*.log"))
                using (var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    sb.Append(new StreamReader(s).ReadToEnd());
        return sb.ToString();
    }

    // The licence cache is read at start (ReadOnlyMode.Load): a stored date takes effect with a restart.
    private async Task RestartWithPaidUntilAsync(DateTimeOffset? paidUntil)
    {
        _f.Stop();
        // An empty string is stored for no date, which ParseDate reads as null.
        _f.SetSetting("licence_paid_until", paidUntil is null ? "" : LicenceEnding.Format(paidUntil.Value));
        await _f.StartAsync();
    }

    // ── Job 1: update status and choices ──────────────────────────────────

    [Fact]
    public async Task Update_status_check_defer_timing_and_apply_end_in_the_failed_check()
    {
        using HttpClient c = await _f.SignedInClientAsync();

        using (var r = await c.GetAsync("/api/update/status"))
        {
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            JsonElement s = await Json(r);
            Assert.False(string.IsNullOrEmpty(s.GetProperty("currentVersion").GetString()));
            Assert.Equal(JsonValueKind.Null, s.GetProperty("pendingVersion").ValueKind);
        }

        // The check reaches Velopack (not installed here, GitHub unreachable) and ends in its failure handling.
        using (var first = await c.PostAsync("/api/update/check", null))
        {
            // The first check may already be rate-limited, so either answer passes; the second,
            // sent straight after, must be refused.
            Assert.True(first.StatusCode is HttpStatusCode.OK or HttpStatusCode.TooManyRequests);
            using var second = await c.PostAsync("/api/update/check", null);
            Assert.Equal(HttpStatusCode.TooManyRequests, second.StatusCode);
        }
        // The failure shows only in the session log, whichever status the first check returned.
        Assert.Contains("[UPDATE] Check failed", SessionLog());

        // Nothing is pending, so nothing can be deferred or applied.
        using (var r = await c.PostAsJsonAsync("/api/update/defer", new { }))
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        using (var r = await c.PostAsync("/api/update/apply", null))
        {
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            Assert.Equal("No update available.", (await Json(r)).GetProperty("error").GetString());
        }

        // The banner's names (later-today, only-ask) are stored as the scheduler's timings.
        foreach (var (sent, stored) in new[] { ("later-today", "immediate"), ("only-ask", "manual"), ("wake", "tray") })
        {
            using var r = await c.PostAsJsonAsync("/api/update/timing", new { timing = sent });
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            Assert.Equal(stored, (await Json(r)).GetProperty("timing").GetString());
            Assert.Equal(stored, _f.Setting("update_timing"));
        }
    }

    // ── Job 2: what's new after an update ─────────────────────────────────

    [Fact]
    public async Task Just_updated_reports_the_version_change_until_the_changelog_is_acknowledged()
    {
        using HttpClient c = await _f.SignedInClientAsync();
        _f.SetSetting("last_known_version", "0.9.0");
        _f.SetSetting("changelog_shown", "true");

        using (var r = await c.GetAsync("/api/update/just-updated"))
        {
            JsonElement j = await Json(r);
            Assert.True(j.GetProperty("justUpdated").GetBoolean());
            Assert.Equal("0.9.0", j.GetProperty("previousVersion").GetString());
            // Admin refuses and GitHub is unreachable: no notes, and the new version is recorded.
            Assert.True(string.IsNullOrEmpty(j.GetProperty("notes").GetString()));
            // The new version is recorded on the first call, yet the next call still reports
            // justUpdated; only the acknowledgement clears it.
            Assert.Equal(j.GetProperty("version").GetString(), _f.Setting("last_known_version"));
        }

        // Still not acknowledged: asked again, it is still "just updated".
        using (var r = await c.GetAsync("/api/update/just-updated"))
            Assert.True((await Json(r)).GetProperty("justUpdated").GetBoolean());

        using (var r = await c.PostAsync("/api/update/changelog-acknowledged", null))
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        using (var r = await c.GetAsync("/api/update/just-updated"))
            Assert.False((await Json(r)).GetProperty("justUpdated").GetBoolean());
    }

    // ── Job 3: device heartbeat at start-up ───────────────────────────────

    [Fact]
    public async Task Start_up_heartbeat_carries_the_device_token_and_a_refusal_changes_nothing()
    {
        // Declared outside the try so the listener is still answering while the finally block
        // restarts the server; it is disposed only after that restart.
        using var admin = new RefusingRecorder();
        try
        {
            _f.Stop();
            SetDeviceToken(DeviceToken);
            // An empty paid-until parses to no date, which evaluates to full mode, so the
            // heartbeat runs from a known licence state.
            _f.SetSetting("licence_paid_until", "");
            // The extra environment is read only when the server starts, hence set while it is
            // stopped and removed again in the finally block.
            _f.ExtraEnvironment["IXRIRA_ADMIN_PORT"] = admin.Port.ToString();
            await _f.StartAsync();

            // Admin discovery (GitHub, unreachable) runs first, then the heartbeat.
            JsonElement? hb = null;
            // Admin discovery against unreachable GitHub runs before the heartbeat, so the wait is
            // bounded generously rather than expecting the request at once.
            var until = DateTime.UtcNow.AddSeconds(60);
            while (hb is null && DateTime.UtcNow < until)
            {
                // Requests is a concurrent queue because the listener loop adds to it on another
                // thread while this loop reads it.
                hb = admin.Requests.Where(q => q.Path == "/api/device/heartbeat")
                    .Select(q => (JsonElement?)JsonDocument.Parse(q.Body).RootElement).FirstOrDefault();
                if (hb is null) await Task.Delay(250);
            }
            Assert.True(hb.HasValue, "no heartbeat reached the admin server");
            Assert.Equal(DeviceToken, hb.Value.GetProperty("deviceToken").GetString());
            Assert.True(hb.Value.TryGetProperty("cacheVersion", out _));
            Assert.True(hb.Value.TryGetProperty("diskPercentUsed", out _));

            // A refused heartbeat keeps the token and the licence state as they were.
            await Task.Delay(500);
            // The half-second pause above lets the refusal be handled before the token and mode
            // are checked; without it a change could land after the checks.
            Assert.Equal(DeviceToken, StoredDeviceToken());
            using HttpClient c = await _f.SignedInClientAsync();
            using var r = await c.GetAsync("/api/licence/status");
            Assert.Equal("full", (await Json(r)).GetProperty("mode").GetString());
        }
        finally
        {
            _f.ExtraEnvironment.Remove("IXRIRA_ADMIN_PORT");
            // The class shares one server, so it is put back to no paid-until date and no admin
            // port for the other tests.
            await RestartWithPaidUntilAsync(null);
        }
    }

    // ── Job 4: licence state and the read-only gate ───────────────────────

    [Fact]
    public async Task Past_paid_until_date_gives_grace_then_read_only_with_423_off_the_list()
    {
        try
        {
            // Ended three days ago: grace, everything still works.
            DateTimeOffset paid = DateTimeOffset.UtcNow.AddDays(-3);
            await RestartWithPaidUntilAsync(paid);
            using (HttpClient c = await _f.SignedInClientAsync())
            {
                JsonElement s = await Json(await c.GetAsync("/api/licence/status"));
                Assert.Equal("grace_period", s.GetProperty("mode").GetString());
                // Paid three days ago plus seven days of grace puts readOnlyFrom four days from
                // now; it is compared to within one second, not exactly.
                Assert.Equal(paid.AddDays(7).UtcDateTime, DateTimeOffset.Parse(s.GetProperty("readOnlyFrom").GetString()!).UtcDateTime, TimeSpan.FromSeconds(1));
                Assert.Equal(7, s.GetProperty("graceDays").GetInt32());
                using var r = await c.PostAsJsonAsync("/api/clients", new { name = "Klient počas odkladu" });
                // Only the gate is under test here, so any answer but 423 passes.
                Assert.NotEqual((HttpStatusCode)423, r.StatusCode);
            }

            // Ended ten days ago: read-only. Signing in still works (its route is on the list).
            await RestartWithPaidUntilAsync(DateTimeOffset.UtcNow.AddDays(-10));
            using (HttpClient c = await _f.SignedInClientAsync())
            {
                Assert.Equal("read_only", (await Json(await c.GetAsync("/api/licence/status"))).GetProperty("mode").GetString());

                using (var r = await c.PostAsJsonAsync("/api/clients", new { name = "Nový klient" }))
                {
                    Assert.Equal((HttpStatusCode)423, r.StatusCode);
                    Assert.Equal("read_only", (await Json(r)).GetProperty("error").GetString());
                }
                using (var r = await c.DeleteAsync("/api/clients/1"))
                    Assert.Equal((HttpStatusCode)423, r.StatusCode);

                // Reading, routes on the list (also under the names the first commit maps), and paths with no route pass.
                using (var r = await c.GetAsync("/api/clients"))
                    Assert.Equal(HttpStatusCode.OK, r.StatusCode);
                using (var r = await c.PostAsync("/api/update/changelog-acknowledged", null))
                    Assert.Equal(HttpStatusCode.OK, r.StatusCode);
                using (var r = await c.PostAsync("/api/health/recovery-notice/ack", null))
                    Assert.Equal(HttpStatusCode.OK, r.StatusCode);
                // A path with no route passes the gate and gets the ordinary 404, not 423.
                using (var r = await c.PostAsync("/api/no-such-route", null))
                    Assert.Equal(HttpStatusCode.NotFound, r.StatusCode);

                // The owner can still free a seat: removing a colleague is on the list.
                int colleague;
                using (var conn = _f.OpenDb())
                    colleague = _f.AddUser(conn, "Peter Kolega", "peter", "heslo-petra-1", owner: false);
                using (var r = await c.DeleteAsync($"/api/team/user/{colleague}"))
                    Assert.Equal(HttpStatusCode.OK, r.StatusCode);

                // A refresh asks the vendor's server (refused): the state stays; a second one within 30 s does not run.
                JsonElement first = await Json(await c.PostAsync("/api/licence/refresh", null));
                // The refused call still counts as a refresh; only the mode shows that nothing
                // changed.
                Assert.True(first.GetProperty("refreshed").GetBoolean());
                Assert.Equal("read_only", first.GetProperty("mode").GetString());
                // Sent within 30 s of the first, so it is skipped and reports refreshed false.
                JsonElement second = await Json(await c.PostAsync("/api/licence/refresh", null));
                Assert.False(second.GetProperty("refreshed").GetBoolean());
            }
            Assert.Contains("[READ-ONLY] Refused POST /api/clients", SessionLog());
        }
        finally
        {
            await RestartWithPaidUntilAsync(null);
        }
    }

    [Fact]
    public async Task Add_advocate_seat_is_for_the_owner_and_needs_a_registered_device()
    {
        SetDeviceToken(null);
        using HttpClient owner = await _f.SignedInClientAsync();
        using HttpClient second = await _f.SignedInClientAsync(_f.SecondId);

        // The non-owner is refused with 403 even though no device is registered, so the owner
        // check comes before the device check.
        using (var r = await second.PostAsJsonAsync("/api/licence/add-advocate", new { add = 1 }))
            Assert.Equal(HttpStatusCode.Forbidden, r.StatusCode);

        using (var r = await owner.PostAsJsonAsync("/api/licence/add-advocate", new { add = 1 }))
        {
            // With no device token row the owner gets 409 and the no_licence code rather than a
            // call to the licensing service.
            Assert.Equal(HttpStatusCode.Conflict, r.StatusCode);
            Assert.Equal("no_licence", (await Json(r)).GetProperty("code").GetString());
        }

        // Registered, but the licensing service refuses: no seat, nothing cached, MaxUsers as it was.
        SetDeviceToken(DeviceToken);
        try
        {
            using var r = await owner.PostAsJsonAsync("/api/licence/add-advocate", new { add = 1, idempotencyKey = "test-1" });
            Assert.Equal(HttpStatusCode.BadGateway, r.StatusCode);
            Assert.False((await Json(r)).GetProperty("success").GetBoolean());
            // A refused purchase must leave the cached seat count unset.
            Assert.Null(_f.Setting("licence_advocates_licensed"));
            using var conn = _f.OpenDb();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT MaxUsers FROM Companies WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", _f.CompanyId);
            // SQLite hands back integer columns as Int64, so the expected value must be 5L; an int
            // 5 would not equal the boxed long.
            Assert.Equal(5L, cmd.ExecuteScalar());
        }
        finally { SetDeviceToken(null); }
    }

    // ── The rules these jobs rest on ──────────────────────────────────────

    [Fact]
    public void Licence_ending_full_until_paid_then_seven_days_grace_then_read_only()
    {
        // A fixed instant keeps the boundaries exact to the tick.
        var paid = new DateTimeOffset(2026, 11, 30, 12, 0, 0, TimeSpan.Zero);

        Assert.Equal(new LicenceEndingState(LicenceMode.Full, null, null), LicenceEnding.Evaluate(null, paid));
        // At the paid instant itself the mode is still full; one tick later grace starts.
        Assert.Equal(LicenceMode.Full, LicenceEnding.Evaluate(paid, paid).Mode);
        LicenceEndingState grace = LicenceEnding.Evaluate(paid, paid.AddTicks(1));
        Assert.Equal(LicenceMode.GracePeriod, grace.Mode);
        Assert.Equal(paid.AddDays(7), grace.ReadOnlyFrom);
        Assert.Equal(LicenceMode.GracePeriod, LicenceEnding.Evaluate(paid, paid.AddDays(7).AddTicks(-1)).Mode);
        // The read-only boundary is inclusive: paid plus exactly seven days is read-only, one tick
        // earlier is grace.
        Assert.Equal(LicenceMode.ReadOnly, LicenceEnding.Evaluate(paid, paid.AddDays(7)).Mode);

        // Stored dates: a date without a zone is UTC, an offset is kept as the same instant, junk is no date.
        Assert.Equal(new DateTimeOffset(2026, 11, 30, 0, 0, 0, TimeSpan.Zero), LicenceEnding.ParseDate("2026-11-30"));
        var local = new DateTimeOffset(2026, 11, 30, 14, 0, 0, TimeSpan.FromHours(2));
        // DateTimeOffset equality compares instants, so 14:00 at +02:00 must come back as 12:00
        // UTC or the same instant under any offset.
        Assert.Equal(local, LicenceEnding.ParseDate(LicenceEnding.Format(local)));
        Assert.Null(LicenceEnding.ParseDate(""));
        Assert.Null(LicenceEnding.ParseDate("zaplatené"));
        Assert.Equal(new[] { "full", "grace_period", "read_only" },
            new[] { LicenceMode.Full, LicenceMode.GracePeriod, LicenceMode.ReadOnly }.Select(LicenceEnding.WireName));
    }

    /// <summary>Answers every request with 403, as the vendor's server stand-in does, and keeps what it was sent.</summary>
    private sealed class RefusingRecorder : IDisposable
    {
        private readonly HttpListener _listener = new();
        public int Port { get; }
        public ConcurrentQueue<(string Path, string Body)> Requests { get; } = new();

        public RefusingRecorder()
        {
            Port = ServerFixture.FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContextAsync throws once the listener is stopped; returning ends the
                    // loop.
                    try { ctx = await _listener.GetContextAsync(); } catch { return; }
                    string body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                    Requests.Enqueue((ctx.Request.Url!.AbsolutePath, body));
                    byte[] refusal = Encoding.UTF8.GetBytes("{\"error\":\"refused\"}");
                    ctx.Response.StatusCode = 403;
                    ctx.Response.ContentType = "application/json";
                    await ctx.Response.OutputStream.WriteAsync(refusal);
                    ctx.Response.Close();
                }
            });
        }

        /// <summary>
        /// Stop or Close can throw on an already stopped listener; disposal ignores that.
        /// </summary>
        public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }
    }
}
