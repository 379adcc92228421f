/*
 * Serves local HTTP endpoints for joining or leaving the firm's Headscale/Tailscale network,
 * showing licence status and buying advocate seats, and also sends the device heartbeat to the
 * admin portal. Each outbound call uses the "admin-api" HttpClient with the X-Submission-Key
 * header against adminUrl, and each feature stops early when adminUrl is empty. State is shared
 * through the AppSettings table and the LocalDeviceToken row with Id 1. The heartbeat writes the
 * licence-cache keys that GetLicenceStatusView reads, and enrollment writes the headscale_* keys
 * that unenrollment and revocation later read or delete.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using IxriRa.Core;
using IxriRa.Core.Auth;

namespace IxriRa.Sandbox
{
    internal partial class Program
    {
        /// <summary>
        /// Joins this machine to the firm's tailnet as a device in three steps: ask the admin
        /// portal for an auth key, run the Tailscale join through HeadscaleService, then persist
        /// the result. Settings are saved only after both steps succeed, so a failed join leaves no
        /// headscale_role behind. Refusals from the portal or Tailscale come back as HTTP 200 with
        /// success=false; only an exception while talking to the portal becomes a Problem response.
        /// </summary>
        static async Task<IResult> EnrollDeviceAsync(HttpContext ctx)
        {
            var userId = GetUserId(ctx);
            if (userId is null) return Results.Unauthorized();
            // Guards run in order: signed-in user, then local caller, then admin URL, activation
            // code and Tailscale presence, so an unauthenticated caller never learns which of the
            // later checks would fail.
            if (!IsLocalCaller(ctx)) return Results.StatusCode(403);

            if (string.IsNullOrWhiteSpace(adminUrl))
                return Results.Ok(new { success = false, adminNotConfigured = true, message = "Enrollment is not yet available." });

            // The activation code is stored by a separate licence-activation step; without it the
            // portal has nothing to enrol against.
            var activationCode = appState.LoadSetting("headscale_activation_code") ?? "";
            if (string.IsNullOrWhiteSpace(activationCode))
                return Results.BadRequest(new { error = "Activate a license code first." });

            if (!HeadscaleService.IsInstalled())
                return Results.Ok(new { success = false, message = "Tailscale is not installed on this machine." });

            // The firm login code goes to the portal with the request and is saved locally after a
            // successful join.
            var firmLoginCode = apiContext.GetFirmLoginCode(userId);

            // Declared outside the try so that the values read from the portal's reply stay in
            // scope for the Tailscale join and the saves after the catch.
            string? authKey, loginServer, serverTailscaleIp;
            int serverPort;
            try
            {
                using var http = adminHttp.CreateClient("admin-api");
                http.DefaultRequestHeaders.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
                // The portal receives the raw machine name, while the tailnet node name built
                // further down is prefixed and lowercased.
                var payload = JsonSerializer.Serialize(new { activationCode, loginCode = firmLoginCode, hostname = Environment.MachineName });
                using var content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
                var resp = await http.PostAsync(adminUrl.TrimEnd('/') + "/api/headscale/enroll-device", content);
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    // AdminErrorMessage turns the status and body into a user-facing message, with
                    // the given text as its fallback.
                    var msg = AdminErrorMessage((int)resp.StatusCode, body, "Device enrollment failed.");
                    SLog($"[HEADSCALE] enroll-device admin error (HTTP {(int)resp.StatusCode}): {msg}");
                    return Results.Ok(new { success = false, message = msg });
                }
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // Missing or null string properties collapse to an empty string, so the
                // completeness check below only has to test for blank values.
                authKey            = root.TryGetProperty("authKey", out var ak) ? ak.GetString() ?? "" : "";
                loginServer        = root.TryGetProperty("loginServer", out var ls) ? ls.GetString() ?? "" : "";
                serverTailscaleIp  = root.TryGetProperty("serverIp", out var si) ? si.GetString() ?? "" : "";
                serverPort         = root.TryGetProperty("serverPort", out var sp) ? sp.GetInt32() : 0;
                // A missing, zero or negative port falls back to 7474, so the saved
                // headscale_server_port always holds a positive number.
                if (serverPort <= 0) serverPort = 7474;

                // The auth key and login server are both required by the join. The server IP may
                // be blank and is still saved as an empty string.
                if (string.IsNullOrWhiteSpace(authKey) || string.IsNullOrWhiteSpace(loginServer))
                    return Results.Ok(new { success = false, message = "Admin service returned incomplete enrollment data." });
            }
            catch (Exception ex)
            {
                SLog($"[HEADSCALE] enroll-device step1 error: ({ex.GetType().Name}) {ex.Message}");
                return Results.Problem("Could not reach admin service.");
            }

            // Unique per-device hostname, stable across re-launches on the same PC.
            var hostname = $"da-device-{Environment.MachineName}".ToLowerInvariant();
            // For example, a machine named OFFICE-PC joins as da-device-office-pc. The name is
            // lowercased with the invariant culture, so it does not depend on the machine's
            // locale.
            var (ok, err) = await HeadscaleService.EnrollAsync(loginServer, authKey, hostname);
            if (!ok)
            {
                SLog($"[HEADSCALE] enroll-device tailscale up failed: {err}");
                return Results.Ok(new { success = false, message = $"Tailscale enrollment failed: {err}" });
            }

            // headscale_role = "device" is the marker that later revocation in SendHeartbeatAsync
            // checks before logging this node out of the tailnet.
            appState.SaveSetting("headscale_role", "device");
            appState.SaveSetting("headscale_login_server", loginServer);
            // The login code is written only when non-empty, so a blank value never overwrites one
            // saved earlier.
            if (!string.IsNullOrWhiteSpace(firmLoginCode))
                appState.SaveSetting("headscale_login_code", firmLoginCode);
            appState.SaveSetting("headscale_server_ip", serverTailscaleIp);
            appState.SaveSetting("headscale_server_port", serverPort.ToString());
            SLog($"[HEADSCALE] Device enrolled — serverIp={serverTailscaleIp}:{serverPort}");
            return Results.Ok(new { success = true, serverIp = serverTailscaleIp, serverPort, charlieTailscaleActive = true });
        }

        /// <summary>
        /// Leaves the tailnet in three independent steps, each of which runs even if an earlier one
        /// failed. It notifies the portal (best effort), logs out of Tailscale, then wipes the
        /// local headscale_* settings. The reported success reflects only the Tailscale logout, not
        /// the portal call or the database cleanup.
        /// </summary>
        static async Task<IResult> UnenrollDeviceAsync(HttpContext ctx)
        {
            var userId = GetUserId(ctx);
            if (userId is null) return Results.Unauthorized();
            if (!IsLocalCaller(ctx)) return Results.StatusCode(403);

            // Read before anything is deleted, because the role and server IP go into the portal
            // notice and the role also decides the host-mode reset below.
            var activationCode = appState.LoadSetting("headscale_activation_code") ?? "";
            var role = appState.LoadSetting("headscale_role") ?? "";
            var serverIp = appState.LoadSetting("headscale_server_ip") ?? "";

            // The portal is told only when an admin URL and an activation code both exist. Without
            // the code it would have no licence to match the device against.
            if (!string.IsNullOrWhiteSpace(adminUrl) && !string.IsNullOrWhiteSpace(activationCode))
            {
                try
                {
                    using var http = adminHttp.CreateClient("admin-api");
                    http.DefaultRequestHeaders.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
                    var payload = JsonSerializer.Serialize(new {
                        activationCode,
                        loginCode = apiContext.GetFirmLoginCode(userId),
                        role = string.IsNullOrWhiteSpace(role) ? "device" : role,
                        hostname = Environment.MachineName,
                        serverIp
                    });
                    using var content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
                    // The response is not inspected. A failure here only surfaces as a thrown
                    // exception, which the catch logs as a warning before unenrollment carries on
                    // locally.
                    await http.PostAsync(adminUrl.TrimEnd('/') + "/api/headscale/unenroll", content);
                }
                catch (Exception ex) { SLog($"[HEADSCALE] unenroll notify warning: ({ex.GetType().Name}) {ex.Message}"); }
            }

            // When Tailscale is not installed there is nothing to log out of, so the step counts
            // as succeeded.
            bool logoutOk = HeadscaleService.IsInstalled() ? await HeadscaleService.UnenrollAsync() : true;

            try
            {
                // Opens its own connection rather than going through appState, so all six keys go
                // in one DELETE statement.
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                        DELETE FROM AppSettings WHERE Key IN (
                            'headscale_role',
                            'headscale_login_server',
                            'headscale_activation_code',
                            'headscale_login_code',
                            'headscale_server_ip',
                            'headscale_server_port'
                        )";
                cmd.ExecuteNonQuery();
                // A machine that had been the server also gets tailscale_host_mode set to 'false'.
                // INSERT OR REPLACE makes this work whether or not the key already existed.
                if (role == "server")
                {
                    using var back = conn.CreateCommand();
                    back.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES ('tailscale_host_mode', 'false')";
                    back.ExecuteNonQuery();
                }
            }
            catch (Exception ex) { SLog($"[HEADSCALE] unenroll DB cleanup error: ({ex.GetType().Name}) {ex.Message}"); }

            SLog($"[HEADSCALE] Unenrolled — role={role} logoutOk={logoutOk}");
            return Results.Ok(new { success = logoutOk, wasServer = role == "server" });
        }

        // Licence-ending state for the setup-page notice. Read from the local cache
        // the heartbeat maintains, so it works even when the admin portal's unreachable.
        static IResult GetLicenceStatusView()
        {
            // Mode and dates come from ReadOnlyMode's current snapshot, which
            // CacheLicenceEndingState feeds through ApplyFromHeartbeat. Null dates stay null in
            // the JSON.
            var snapshot = ReadOnlyMode.Current();
            string mode = global::IxriRa.Core.LicenceEnding.WireName(snapshot.Mode);
            string? paidUntil = snapshot.PaidUntil.HasValue
                ? global::IxriRa.Core.LicenceEnding.Format(snapshot.PaidUntil.Value) : null;
            string? readOnlyFrom = snapshot.ReadOnlyFrom.HasValue
                ? global::IxriRa.Core.LicenceEnding.Format(snapshot.ReadOnlyFrom.Value) : null;

            // Defaults used when a key is absent: no rows means 0 licensed, 0 reported and no
            // timestamps.
            int licensed = 0, reported = 0;
            string? overSince = null, checkedAt = null;
            try
            {
                using var conn = OpenDb(dbPath);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"SELECT Key, Value FROM AppSettings WHERE Key IN (
                        'licence_advocates_licensed', 'licence_advocates_reported',
                        'licence_over_limit_since',   'licence_state_checked_at')";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    string key = r.GetString(0);
                    // A NULL value is treated as an empty string. That makes int.TryParse leave
                    // the count at 0 and makes the timestamp fields null.
                    string val = r.IsDBNull(1) ? "" : r.GetString(1);
                    switch (key)
                    {
                        case "licence_advocates_licensed": int.TryParse(val, out licensed); break;
                        case "licence_advocates_reported": int.TryParse(val, out reported); break;
                        // An empty string means "cleared": CacheLicenceEndingState and
                        // AddAdvocateSeatAsync reset this key to "" rather than deleting it, and
                        // it is mapped back to null here.
                        case "licence_over_limit_since":   overSince = val.Length == 0 ? null : val; break;
                        case "licence_state_checked_at":   checkedAt = val.Length == 0 ? null : val; break;
                    }
                }
            }
            catch (Exception ex)
            {
                SLog($"[LICENCE] status read failed ({ex.GetType().Name}): {ex.Message}");
                // Any read failure resets every value to its default, so the response never mixes
                // some keys that were read with others that were not.
                licensed = 0; reported = 0;
                overSince = null; checkedAt = null;
            }

            // The DB-derived counts and the snapshot-derived mode and dates come from separate
            // sources and are returned side by side. graceDays is a fixed 7 in this response.
            return Results.Ok(new {
                advocatesLicensed = licensed, advocatesReported = reported,
                overLimitSince = overSince, checkedAt,
                mode, paidUntil, readOnlyFrom,
                graceDays = 7,
            });
        }

        /// <summary>Proxies "buy another advocate seat" to the admin portal, then
        /// caches the reconciled licensed count so the platform unlocks immediately.</summary>
        static async Task<IResult> AddAdvocateSeatAsync(HttpContext ctx)
        {
            // Only the firm's owner can spend money — a regular or admin advocate may sit at the
            // shared terminal this runs on, and must not be able to buy a seat on the firm's account.
            using var conn = OpenDb(dbPath);
            // The connection opened above stays open for the whole method. It is also used for the
            // device-token read and the MaxUsers update.
            var owner = RequireOwner(ctx, conn);
            // RequireOwner returns null for anyone who is not the company owner. Otherwise its
            // value carries the companyId used in the final MaxUsers update.
            if (owner is null) return Results.Json(new { error = "Owner access required." }, statusCode: 403);
            if (string.IsNullOrWhiteSpace(adminUrl))
                return Results.Json(new { success = false, code = "not_configured", message = "Buying a seat is not available on this installation." }, statusCode: 503);

            // Request defaults: buy one seat, not a preview, no client key. Any body that is
            // missing, not an object or fails to parse leaves all three unchanged.
            int add = 1;
            bool preview = false;
            string? idemIn = null;
            try
            {
                var body = await ParseBodyAsync(ctx);
                if (body.ValueKind == JsonValueKind.Object)
                {
                    // add is taken only when it is a JSON number that fits in an Int32. A string
                    // such as "2" is ignored and the default of 1 stays.
                    if (body.TryGetProperty("add", out var a) && a.ValueKind == JsonValueKind.Number && a.TryGetInt32(out var n)) add = n;
                    // Only a literal JSON true turns preview on; false, "true" or 1 all leave it
                    // off.
                    if (body.TryGetProperty("preview", out var p)) preview = p.ValueKind == JsonValueKind.True;
                    if (body.TryGetProperty("idempotencyKey", out var k) && k.ValueKind == JsonValueKind.String) idemIn = k.GetString();
                }
            }
            catch { /* defaults */ }

            // This device's token identifies the licence on the admin portal.
            string deviceToken;
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT DeviceToken FROM LocalDeviceToken WHERE Id = 1";
                // A missing row or a NULL value yields an empty token, which is then rejected with
                // 409 no_licence.
                deviceToken = (cmd.ExecuteScalar() as string) ?? "";
            }
            catch (Exception ex)
            {
                SLog($"[SEAT] add-advocate: device-token read failed ({ex.GetType().Name}): {ex.Message}");
                deviceToken = "";
            }
            if (deviceToken.Length == 0)
                return Results.Json(new { success = false, code = "no_licence", message = "This installation is not registered to a licence yet." }, statusCode: 409);

            // One key for the life of this request — re-sent with a network retry so the portal
            // treats a retry as the same purchase rather than two.
            var idem = (idemIn ?? "").Trim();
            // A client-supplied key is trimmed and used as is. Otherwise the key becomes "sb-"
            // followed by 32 hex digits from a new GUID.
            if (idem.Length == 0) idem = "sb-" + Guid.NewGuid().ToString("N");

            try
            {
                using var http = adminHttp.CreateClient("admin-api");
                http.DefaultRequestHeaders.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
                var payload = JsonSerializer.Serialize(new { deviceToken, add, preview, idempotencyKey = idem });
                using var content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
                // Sends the seat purchase or preview to the portal, along with this device's
                // token, the seat count and the idempotency key.
                var resp = await http.PostAsync(adminUrl.TrimEnd('/') + "/api/licence/add-advocate", content);
                var body = await resp.Content.ReadAsStringAsync();

                if (!resp.IsSuccessStatusCode)
                {
                    var friendly = AdminErrorMessage((int)resp.StatusCode, body, "The seat could not be added.");
                    // The portal's machine-readable code is passed through to the caller when the
                    // error body is a JSON object with a string "code". Otherwise the code stays
                    // empty.
                    string code = "";
                    try
                    {
                        using var doc = JsonDocument.Parse(body);
                        if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
                            code = c.GetString() ?? "";
                    }
                    catch { /* non-JSON error body */ }
                    SLog($"[SEAT] add-advocate refused (HTTP {(int)resp.StatusCode}, code={(code.Length > 0 ? code : "-")}): {friendly}");
                    // A 409 Conflict from the portal is passed on as 409. Every other refusal, for
                    // example a 402 or 500, is reported as 502.
                    return Results.Json(new { success = false, code, message = friendly }, statusCode: resp.StatusCode == System.Net.HttpStatusCode.Conflict ? 409 : 502);
                }

                // The success body is parsed before the preview branch, so a non-JSON success
                // reply throws into the outer catch and is reported as unreachable.
                using var doc2 = JsonDocument.Parse(body);
                var root = doc2.RootElement;

                // Preview just quotes — touch nothing locally.
                if (preview) return Results.Content(body, "application/json");

                // Mirror the reconciled count locally so the platform unlocks immediately.
                int advocatesLicensed = root.TryGetProperty("advocatesLicensed", out var al) && al.ValueKind == JsonValueKind.Number && al.TryGetInt32(out var alv) ? alv : 0;
                if (advocatesLicensed > 0)
                {
                    try
                    {
                        appState.SaveSetting("licence_advocates_licensed", advocatesLicensed.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        // Clearing this key makes GetLicenceStatusView report no over-limit
                        // period, without waiting for the next heartbeat.
                        appState.SaveSetting("licence_over_limit_since", "");   // cleared, not deleted
                        appState.SaveSetting("licence_state_checked_at", DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
                        using var syncCmd = conn.CreateCommand();
                        // The MaxUsers < @n condition means this update only ever raises the
                        // company's limit. For example, with MaxUsers 5 and a licensed count of 6
                        // it becomes 6; with MaxUsers 8 it stays at 8.
                        syncCmd.CommandText = "UPDATE Companies SET MaxUsers = @n WHERE Id = @cid AND MaxUsers < @n";
                        syncCmd.Parameters.AddWithValue("@n", advocatesLicensed);
                        syncCmd.Parameters.AddWithValue("@cid", owner.Value.companyId);
                        syncCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // The purchase already went through at this point, so a cache failure is
                        // only logged and the portal's success body is still returned.
                        SLog($"[SEAT] Seat bought, but the local licence cache could not be refreshed ({ex.GetType().Name}): {ex.Message}");
                    }
                }

                SLog($"[SEAT] Added {add} advocate seat(s) — now licensed for {advocatesLicensed}.");
                // Both preview and purchase return the portal's JSON body verbatim, so the caller
                // sees exactly the fields the portal sent.
                return Results.Content(body, "application/json");
            }
            catch (Exception ex)
            {
                SLog($"[SEAT] add-advocate error: ({ex.GetType().Name}) {ex.Message}");
                return Results.Json(new { success = false, code = "unreachable", message = "The licensing service could not be reached. If you press this again it will not be charged twice." }, statusCode: 502);
            }
        }

        /// <summary>
        /// Reports this device's version, OS, update state and disk use to the portal, then acts on
        /// the reply. It caches licence state, may trigger an update check, stores Google Calendar
        /// credentials, and then re-registers, confirms or disables the device depending on the
        /// status. Failures are logged or ignored and never thrown, and a non-success HTTP reply
        /// leaves all local state untouched.
        /// </summary>
        static async Task SendHeartbeatAsync()
        {
            // With no admin URL configured the heartbeat does nothing at all.
            if (string.IsNullOrEmpty(adminUrl)) return;
            string deviceToken, loginCode;
            try
            {
                using var conn = OpenDb(dbPath);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT DeviceToken, LoginCode FROM LocalDeviceToken WHERE Id = 1";
                using var reader = cmd.ExecuteReader();
                // An unregistered installation has no token row and sends no heartbeat. A read
                // error also returns silently.
                if (!reader.Read()) return;
                deviceToken = reader.GetString(0);
                loginCode   = reader.GetString(1);
            }
            catch { return; }

            try
            {
                using var http = adminHttp.CreateClient("admin-api");
                using var req = new HttpRequestMessage(HttpMethod.Post, adminUrl.TrimEnd('/') + "/api/device/heartbeat");
                req.Headers.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
                req.Content = new StringContent(
                    JsonSerializer.Serialize(new {
                        deviceToken,
                        cacheVersion   = AppVersion,
                        cacheOs        = $"{Environment.OSVersion.Platform} {Environment.OSVersion.Version}",
                        updateStatus    = updateCheckStatus,
                        updatePending   = pendingVersion,
                        updateFailCount = updateFailCount,
                        diskPercentUsed  = ComputeDiskPercentUsed(dbPath),
                    }),
                    System.Text.Encoding.UTF8, "application/json");

                // The 8-second limit covers only sending the request and receiving its response
                // headers. A timeout lands in the outer catch as a logged heartbeat error.
                using var startHbCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                var resp = await http.SendAsync(req, startHbCts.Token);
                if (!resp.IsSuccessStatusCode) return;

                var body = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                var status = doc.RootElement.TryGetProperty("status", out var statusEl) ? statusEl.GetString() ?? "" : "";
                var isActive = doc.RootElement.TryGetProperty("isActive", out var activeEl) && activeEl.GetBoolean();

                // Cache the licence-ending state for the setup-page notice.
                CacheLicenceEndingState(dbPath, doc.RootElement);

                // Admin can flag this device for an immediate update check from the
                // device list. Rate-limited to once per 30 s.
                if (doc.RootElement.TryGetProperty("forceUpdateCheck", out var forceEl) && forceEl.GetBoolean())
                {
                    // The cooldown compares ticks. For example, if the last manual check was 12 s
                    // ago this request is skipped; at 30 s or later it runs and the timestamp
                    // moves to now.
                    var nowTicks = DateTime.UtcNow.Ticks;
                    var lastTicks = Interlocked.Read(ref _lastManualCheckTicks);
                    if (TimeSpan.FromTicks(nowTicks - lastTicks).TotalSeconds >= 30)
                    {
                        Interlocked.Exchange(ref _lastManualCheckTicks, nowTicks);
                        SLog("[DEVICE] Admin requested force update check — running now.");
                        // The update check is started without being awaited, so the heartbeat
                        // finishes without waiting for it.
                        _ = Task.Run(appState.DoUpdateCheck);
                    }
                    else
                    {
                        SLog("[DEVICE] Admin force-check skipped — within 30 s cooldown.");
                    }
                }

                // GCal credentials — store any non-empty values from admin into the local DB
                // so admin can provision them without per-tenant code changes.
                var gcalId     = doc.RootElement.TryGetProperty("gcalClientId", out var gcalIdEl) ? gcalIdEl.GetString() ?? "" : "";
                var gcalSecret = doc.RootElement.TryGetProperty("gcalClientSecret", out var gcalSecretEl) ? gcalSecretEl.GetString() ?? "" : "";
                // Only non-empty values are written, so a heartbeat that omits one credential
                // never erases the stored value.
                if (!string.IsNullOrEmpty(gcalId) || !string.IsNullOrEmpty(gcalSecret))
                {
                    try
                    {
                        using var gcalConn = new SqliteConnection($"Data Source={dbPath}");
                        gcalConn.Open();
                        // Both keys are written in one transaction through a single prepared
                        // command whose parameters are reused, so they are stored together or, on
                        // failure, not at all.
                        using var tx = gcalConn.BeginTransaction();
                        using var gcalCmd = gcalConn.CreateCommand();
                        gcalCmd.Transaction = tx;
                        gcalCmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES (@k, @v)";
                        var kP = gcalCmd.Parameters.Add("@k", SqliteType.Text);
                        var vP = gcalCmd.Parameters.Add("@v", SqliteType.Text);
                        if (!string.IsNullOrEmpty(gcalId)) { kP.Value = "gcal_client_id"; vP.Value = gcalId; gcalCmd.ExecuteNonQuery(); }
                        if (!string.IsNullOrEmpty(gcalSecret)) { kP.Value = "gcal_client_secret"; vP.Value = gcalSecret; gcalCmd.ExecuteNonQuery(); }
                        tx.Commit();
                    }
                    catch { /* non-fatal — GCal simply won't work until next successful heartbeat */ }
                }

                // Status is checked before isActive, so an "unknown" reply always takes the
                // re-register path, whatever isActive says.
                if (status == "unknown")
                {
                    // Before re-registering, double-check the DB still holds the same
                    // DeviceToken we sent. If the token was swapped while this heartbeat
                    // was in flight, the 'unknown' response is for the OLD token.
                    try
                    {
                        using var rowConn = OpenDb(dbPath);
                        using var rowCmd = rowConn.CreateCommand();
                        rowCmd.CommandText = "SELECT DeviceToken FROM LocalDeviceToken WHERE Id = 1";
                        var currentToken = rowCmd.ExecuteScalar() as string;
                        // A NULL or missing current token is not treated as a swap, so self-heal
                        // still proceeds in that case.
                        if (currentToken != null && currentToken != deviceToken)
                        {
                            SLog("[DEVICE] Heartbeat: token was replaced while in flight — skipping self-heal.");
                            return;
                        }
                    }
                    catch { /* fall through to self-heal */ }

                    SLog("[DEVICE] Heartbeat: token unknown to admin (likely DB restore). Re-registering.");
                    // Re-registration uses the login code read at the start of this heartbeat.
                    await appState.TryReregister(loginCode, "Self-heal");
                }
                else if (isActive)
                {
                    SLog("[DEVICE] Heartbeat: device active.");
                }
                else
                {
                    // Admin has explicitly revoked this device: drop the token, the
                    // headscale codes and the matching company's access.
                    SLog("[DEVICE] Heartbeat: device revoked by admin. Disabling access.");

                    // Revocation removes the device token, so later heartbeats return early at the
                    // token read, and deletes the activation and login codes that enrollment
                    // needs.
                    try
                    {
                        using var conn = OpenDb(dbPath);
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = "DELETE FROM LocalDeviceToken WHERE Id = 1";
                        cmd.ExecuteNonQuery();
                        using var cleanupCmd = conn.CreateCommand();
                        cleanupCmd.CommandText = @"DELETE FROM AppSettings WHERE Key IN (
                            'headscale_activation_code', 'headscale_login_code')";
                        cleanupCmd.ExecuteNonQuery();

                        using var identCmd = conn.CreateCommand();
                        identCmd.CommandText = "SELECT Id FROM Companies WHERE LoginCode = @lc";
                        // The login code is canonicalised the same way the local Companies table
                        // stores it before looking up the company.
                        identCmd.Parameters.AddWithValue("@lc", global::IxriRa.Core.Auth.LoginCodeService.CanonicaliseForLocalDb(loginCode));
                        var result = identCmd.ExecuteScalar();
                        // The matched company is recorded in disabledCompanies with a time two
                        // hours before now. Without a matching company, nothing is added.
                        if (result != null)
                            disabledCompanies[Convert.ToInt32(result)] = DateTime.UtcNow.AddHours(-2);
                    }
                    catch (Exception cleanupEx) { SLog($"[DEVICE] Revocation cleanup error: ({cleanupEx.GetType().Name}) {cleanupEx.Message}"); }

                    // If this device was enrolled in the firm's Headscale network,
                    // tear its tailnet node down too — otherwise a revoked machine
                    // keeps access to its peers in the network.
                    try
                    {
                        var hsRole = appState.LoadSetting("headscale_role") ?? "";
                        // Only a machine enrolled with the "device" role is logged out here. A
                        // server-role machine keeps its tailnet connection.
                        if (hsRole == "device" && HeadscaleService.IsInstalled())
                        {
                            var done = await HeadscaleService.UnenrollAsync();
                            SLog($"[DEVICE] Revoked device: tailscale logout {(done ? "succeeded" : "FAILED")}.");
                        }
                    }
                    catch (Exception hfEx) { SLog($"[DEVICE] Revoked device tailnet-logout error: ({hfEx.GetType().Name}) {hfEx.Message}"); }
                }
            }
            catch (Exception ex) { SLog($"[DEVICE] Heartbeat error: ({ex.GetType().Name}) {ex.Message}"); }
        }

        /// <summary>How full the drive holding the database is, in percent (one decimal); -1 when unreadable.</summary>
        static double ComputeDiskPercentUsed(string dbPath)
        {
            try
            {
                // Resolves the drive from the root of the database's full path, so a relative
                // dbPath still maps to the right volume.
                var drive = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(dbPath))!);
                if (drive.TotalSize <= 0) return -1;
                // For example, a 500 GB drive with 125 GB free gives 100 × 375 / 500 = 75.0. Any
                // exception, such as an unreadable drive, yields -1.
                return Math.Round(100.0 * (drive.TotalSize - drive.AvailableFreeSpace) / drive.TotalSize, 1);
            }
            catch { return -1; }
        }

        /// <summary>Mirrors the licence part of a heartbeat answer into AppSettings (the seat counts
        /// GetLicenceStatusView shows) and hands its paid-until date to the read-only gate.</summary>
        static void CacheLicenceEndingState(string dbPath, JsonElement root)
        {
            // A non-object reply returns before anything is written, and then ApplyFromHeartbeat
            // is not called either.
            if (root.ValueKind != JsonValueKind.Object) return;
            try
            {
                // Returns a value only for an Int32 JSON number. Strings, nulls and absent
                // properties give null, so the stored count is left as it was.
                static int? Int(JsonElement r, string name) =>
                    r.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n) ? n : null;
                int? licensed = Int(root, "advocatesLicensed");
                int? reported = Int(root, "advocatesReported");
                var now = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                if (licensed is not null) appState.SaveSetting("licence_advocates_licensed", licensed.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (reported is not null) appState.SaveSetting("licence_advocates_reported", reported.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // The over-limit timestamp is set only on the first over-limit heartbeat and kept
                // on later ones. For example, with 5 licensed and 6 reported it is stamped once; a
                // later reply of 5 reported clears it to "".
                if (licensed is not null && reported is not null)
                {
                    // Over the limit since the first heartbeat that said so; cleared, not deleted, once back within it.
                    if (reported.Value <= licensed.Value)
                        appState.SaveSetting("licence_over_limit_since", "");
                    else if (string.IsNullOrEmpty(appState.LoadSetting("licence_over_limit_since")))
                        appState.SaveSetting("licence_over_limit_since", now);
                }
                // The checked-at stamp is written whenever caching succeeds, even if the reply
                // carried no counts.
                appState.SaveSetting("licence_state_checked_at", now);
            }
            catch (Exception ex) { SLog($"[LICENCE] Could not cache the licence state ({ex.GetType().Name}): {ex.Message}"); }
            // Called outside the try, so the read-only gate still receives the reply even when
            // saving the settings failed.
            ReadOnlyMode.ApplyFromHeartbeat(dbPath, root);
        }
    }
}
