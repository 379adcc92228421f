/*
 * Handles sign-in for a local SQLite-backed app. A company login code plus a profile id, checked
 * by password or by being on the machine itself, leads either to a five-minute partial JWT that
 * /api/login/totp/verify upgrades, or straight to an eight-hour full JWT. Between the credential
 * check and the token, the login registers, re-registers or heartbeats this machine with the admin
 * server, and the heartbeat updates the static grace fields from a background task.
 * Remember-device tokens skip TOTP or renew a session, are stored only as SHA-256 hashes, and are
 * deleted when accepted and replaced with fresh ones. Authenticator linking needs
 * setup-authenticator/begin to store an encrypted secret before setup-authenticator/confirm can
 * enable it.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Collections.Concurrent;
using IxriRa.Core.Auth;
using Microsoft.Data.Sqlite;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;

namespace IxriRa.Sandbox;

internal partial class Program
{
// Licence grace as the admin server's last heartbeat reported it (login heartbeat below).
internal static int GraceAllocationPolicy = 2;
/// <summary>
/// Written only by the login heartbeat from refreshedGraceExtensionDays, and set to 0 when the
/// response lacks that number; until a heartbeat finishes, readers see the previous value.
/// </summary>
internal static int CompanyGraceDays;

// Remember-this-device tokens: the holder keeps an opaque random token, RememberTokens keeps only
// its SHA-256 hash, valid 30 days. A token is spent when it is accepted; the login hands back a fresh one.
static readonly TimeSpan RememberTokenLifetime = TimeSpan.FromDays(30);

/// <summary>
/// Issuing and accepting both use this hash, so the stored and looked-up forms always match: 64
/// lowercase hex characters. A null token hashes the same as an empty one.
/// </summary>
internal static string HashRememberToken(string token) =>
    Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token ?? ""))).ToLowerInvariant();

/// <summary>
/// Returns the raw token to the caller and writes only its hash, so the database alone cannot
/// reproduce a usable token. Expiry is now plus 30 days, written in round-trip "o" form so
/// TryAcceptRememberToken and device-renew can parse it back as UTC.
/// </summary>
internal static string IssueRememberToken(int userId, SqliteConnection conn)
{
    // 32 random bytes encode to a 43-character base64url string without padding, which is safe to
    // carry in JSON.
    var token = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
    using var cmd = conn.CreateCommand();
    cmd.CommandText = "INSERT INTO RememberTokens (UserId, Token, ExpiresAt, CreatedAt) VALUES (@uid, @tok, @exp, @now)";
    cmd.Parameters.AddWithValue("@uid", userId);
    cmd.Parameters.AddWithValue("@tok", HashRememberToken(token));
    cmd.Parameters.AddWithValue("@exp", DateTime.UtcNow.Add(RememberTokenLifetime).ToString("o"));
    cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
    cmd.ExecuteNonQuery();
    return token;
}

/// <summary>
/// A token counts only when its hash exists for this exact user. Once the row is found it is
/// deleted before expiry is checked, so an expired or unparseable token is removed as well and the
/// same token can never be accepted twice.
/// </summary>
internal static bool TryAcceptRememberToken(string token, int userId, SqliteConnection conn)
{
    if (string.IsNullOrEmpty(token)) return false;
    var hash = HashRememberToken(token);
    using var cmd = conn.CreateCommand();
    cmd.CommandText = "SELECT ExpiresAt FROM RememberTokens WHERE Token = @tok AND UserId = @uid";
    cmd.Parameters.AddWithValue("@tok", hash);
    cmd.Parameters.AddWithValue("@uid", userId);
    // ExecuteScalar gives null when no row matches and DBNull for a null column. Neither is a
    // string, so both end in rejection before anything is deleted.
    if (cmd.ExecuteScalar() is not string expiresStr) return false;

    using var del = conn.CreateCommand();
    del.CommandText = "DELETE FROM RememberTokens WHERE Token = @tok";
    del.Parameters.AddWithValue("@tok", hash);
    del.ExecuteNonQuery();

    // RoundtripKind keeps the UTC kind from the "o" string, so comparing with UtcNow is like for
    // like. A token issued 30 days ago minus one minute still passes; one minute past expiry
    // fails, although its row is already gone.
    return DateTime.TryParse(expiresStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var expiresAt)
        && DateTime.UtcNow <= expiresAt;
}

// Sign-in routes: password, TOTP, remember-device renewal, licence switch and authenticator setup.
static void MapLoginEndpoints(WebApplication app)
{
// POST /api/login
app.MapPost("/api/login", async (HttpContext ctx) =>
{
    // Callers without a remote address all share the "unknown" rate-limit bucket.
    var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown";
    // The rate limit is checked before the body is read, so a limited caller costs no parsing or
    // database work.
    if (IsRateLimited(ip)) 
    {
        SLog($"[AUTH] Rate limit triggered (ip={ip})");
        return Results.Json(new { error = "Too many failed attempts. Please wait 15 minutes." }, 
            statusCode: 429);
    }
    // Every later step reads fields from this parsed JSON body.
    var body     = await ParseBodyAsync(ctx);

    var code     = body.TryGetProperty("code",     out var cv) ? cv.GetString() ?? "" : "";
    var password = body.TryGetProperty("password", out var pv) ? pv.GetString() ?? "" : "";
    // Remember-this-device: a previously issued opaque token, used to skip TOTP, and a flag
    // asking for a fresh one to be handed back on success.
    var inDeviceToken = body.TryGetProperty("deviceToken",     out var dtv) ? dtv.GetString() ?? "" : "";
    // Only a JSON true sets the flag. A missing property leaves it false.
    var wantRemember  = body.TryGetProperty("rememberDevice",  out var rdv) && rdv.GetBoolean();
    // A company may have several profiles sharing one login code, so the profile is
    // named by id rather than looked up from the username.
    var profileId = 0;
    if (body.TryGetProperty("userId", out var uiv))
    {
        // userId is accepted as a JSON number or a numeric string, so 12 and "12" both give 12.
        // Anything else, such as "abc" or 1.5, leaves 0, which the next check rejects.
        if (uiv.ValueKind == System.Text.Json.JsonValueKind.Number)       uiv.TryGetInt32(out profileId);
        else if (uiv.ValueKind == System.Text.Json.JsonValueKind.String)  int.TryParse(uiv.GetString(), out profileId);
    }

    // A missing code or profile is a 400 and is not recorded as a failed attempt, unlike an
    // unknown code or profile below.
    if (string.IsNullOrWhiteSpace(code) || profileId <= 0)
        return Results.BadRequest(new { error = "Login code and profile are required." });

    using var conn = new SqliteConnection($"Data Source={dbPath}");
    conn.Open();

    // 1. Resolve the login code to a company. The code identifies the company, not the
    //    person — the name/password/profile steps are what identify the person.
    var cmd = conn.CreateCommand();
    cmd.CommandText = "SELECT Id FROM Companies WHERE LoginCode = @lc";
    // The query uses the local-database canonical form, while the admin server is later sent
    // LoginCodeService.Canonicalise; the two forms are kept separate.
    cmd.Parameters.AddWithValue("@lc", LoginCodeService.CanonicaliseForLocalDb(code));
    using var cr = cmd.ExecuteReader();
    // An unknown code counts against the caller's rate limit, so guessing codes is throttled like
    // guessing passwords.
    if (!cr.Read())
    {
        RecordAttempt(ip, false);
        SLog($"[AUTH] Login failed — unknown code (ip={ip})");
        return Results.Unauthorized();
    }

    // The reader is closed at once because the same connection runs further commands.
    var companyId = cr.GetInt32(0);
    cr.Close();

    // A disabled company is refused after its code resolves, but this is not recorded as a failed
    // attempt.
    if (disabledCompanies.ContainsKey(companyId))
    {
        SLog($"[AUTH] Login rejected — company disabled (companyId={companyId} ip={ip})");
        return Results.Unauthorized();
    }

    // 2. The profile names the person. It must belong to the company just resolved.
    cmd = conn.CreateCommand();
    // Filtering on CompanyId as well as Id means a valid profile id from another company matches
    // nothing and fails like an unknown profile.
    cmd.CommandText = @"
                    SELECT Id, PasswordHash, UsernameEncrypted, TotpEnabled,
                           EmailTwoFaEnabled, EmailEncrypted, MachineFingerprint, IsOwner
                    FROM Users WHERE Id = @uid AND CompanyId = @cid";
    cmd.Parameters.AddWithValue("@uid", profileId);
    cmd.Parameters.AddWithValue("@cid", companyId);

    int    userId = 0;
    string storedUsernameEnc = "";
    bool   totpEnabled = false, emailTwoFa = false;
    string emailEnc = "", machineFingerprint = "", storedPasswordHash = "";
    bool   isOwner = false;

    // The using block closes this reader before the connection is used for the attempt insert and
    // the user update below.
    using (var r = cmd.ExecuteReader())
    {
        if (r.Read())
        {
            userId              = r.GetInt32(0);
            storedPasswordHash  = r.IsDBNull(1) ? "" : r.GetString(1);
            storedUsernameEnc   = r.IsDBNull(2) ? "" : r.GetString(2);
            totpEnabled         = r.GetInt32(3) == 1;
            emailTwoFa          = r.GetInt32(4) == 1;
            emailEnc            = r.IsDBNull(5) ? "" : r.GetString(5);
            machineFingerprint  = r.IsDBNull(6) ? "" : r.GetString(6);
            isOwner             = r.GetInt32(7) == 1;
        }
    }
    // Zero means no row matched. The 300 ms pause matches the wrong-password branch, so
    // unknown-profile and wrong-password responses take about the same time.
    if (userId == 0)
    {
        RecordAttempt(ip, false);
        SLog($"[AUTH] Login failed — unknown profile (companyId={companyId} ip={ip})");
        await Task.Delay(300);
        return Results.Unauthorized();
    }

    // A profile with no password is a passwordless seat: it signs in from the machine,
    // and only from the machine. Everywhere else it needs a password to prove who it is.
    bool profileHasPassword = !string.IsNullOrEmpty(storedPasswordHash);
    // IsLocalCaller is only consulted for profiles without a password hash.
    bool fromMachine        = IsLocalCaller(ctx);

    if (profileHasPassword)
    {
        // Wrong passwords are throttled per IP by RecordAttempt and delayed, then answered with
        // the same 401 as an unknown code or profile.
        if (!PasswordHasher.Verify(password, storedPasswordHash))
        {
            RecordAttempt(ip, false);
            SLog($"[AUTH] Login failed — wrong password (userId={userId} ip={ip})");
            await Task.Delay(300);
            return Results.Unauthorized();
        }
    }
    else if (!fromMachine)
    {
        SLog($"[AUTH] Passwordless profile refused from remote address (userId={userId} ip={ip})");
        // This refusal is a 400 with a message rather than a 401, and it does not count as a
        // failed attempt.
        return Results.BadRequest(new { error = "This profile needs a password to sign in from another device." });
    }

    // The credential step is recorded as a success here, even though a TOTP step may still follow.
    RecordAttempt(ip, true);

    // Record the attempt after credentials are verified
    cmd = conn.CreateCommand();
    // LoginAttempts gets a row only on this success path; failures above go to RecordAttempt
    // alone.
    cmd.CommandText = "INSERT INTO LoginAttempts (IpAddress, AttemptedAt, Success, UserId) VALUES (@ip, datetime('now'), 1, @uid)";
    cmd.Parameters.AddWithValue("@ip", ip);
    cmd.Parameters.AddWithValue("@uid", userId);
    cmd.ExecuteNonQuery();

    // The current machine's fingerprint. It is stored on the user below and sent to the admin
    // server on registration.
    var machineFp = MachineService.GetFingerprint();

    cmd = conn.CreateCommand();
    // This overwrites the stored fingerprint, so the comparison two lines down relies on
    // machineFingerprint having been read before this update.
    cmd.CommandText = "UPDATE Users SET LastLoginAt = datetime('now'), MachineFingerprint = @fp WHERE Id = @id";
    cmd.Parameters.AddWithValue("@fp", machineFp);
    cmd.Parameters.AddWithValue("@id", userId);
    cmd.ExecuteNonQuery();

    var displayName    = encSvc.Decrypt(storedUsernameEnc, "UserData");
    // True only when an earlier login stored a fingerprint that differs from this machine's. A
    // first login, with an empty stored value, gives false. The value is returned to the client as
    // totpOnly.
    var unknownMachine = !string.IsNullOrEmpty(machineFingerprint) && machineFingerprint != machineFp;

    // Ensure this device has a token: register when none is stored, re-register when the
    // stored one belongs to another login code, otherwise send a heartbeat.
    SLog($"[DEVICE-PRE] adminUrl={(string.IsNullOrEmpty(adminUrl) ? "EMPTY" : "set")}");
    // With no admin URL configured, the device registration and heartbeat are skipped entirely and
    // login goes straight to the token steps.
    if (!string.IsNullOrEmpty(adminUrl))
    {
        // LocalDeviceToken holds at most one row, Id 1, for the whole machine rather than per
        // user.
        string? existingToken = null;
        string existingLoginCode = "";
        try
        {
            using var tc = new SqliteConnection($"Data Source={dbPath}");
            tc.Open();
            using var tcmd = tc.CreateCommand();
            tcmd.CommandText = "SELECT DeviceToken, LoginCode FROM LocalDeviceToken WHERE Id = 1";
            using var tr = tcmd.ExecuteReader();
            if (tr.Read())
            {
                existingToken = tr.IsDBNull(0) ? null : tr.GetString(0);
                existingLoginCode = tr.IsDBNull(1) ? "" : tr.GetString(1);
            }
        }
        catch (Exception tokex) { SLog($"[DEVICE] LocalDeviceToken query failed: ({tokex.GetType().Name}) {tokex.Message}"); }

        SLog($"[DEVICE] existingToken={(string.IsNullOrEmpty(existingToken) ? "none" : "present")}, adminUrl={adminUrl}, submitKey={(string.IsNullOrEmpty(adminSubmitKey) ? "MISSING" : "set")}");

        // Registration is awaited because a 409 from the admin server must be able to block this
        // login; the later branches run in the background.
        if (string.IsNullOrEmpty(existingToken))
        {
            // First registration for this machine — register automatically
            SLog($"[DEVICE] No stored token — attempting registration for machine={Environment.MachineName}");
            try
            {
                // The named "admin-api" client is configured elsewhere. The X-Submission-Key
                // header below sends adminSubmitKey even when it is empty, as the log line above
                // shows.
                using var http = adminHttp.CreateClient("admin-api");
                var regBody = System.Text.Json.JsonSerializer.Serialize(new
                {
                    loginCode   = LoginCodeService.Canonicalise(code),
                    fingerprint = machineFp,
                    hostname    = $"{Environment.MachineName} / {Environment.UserName}",
                    app_version = AppVersion,
                    os_info     = $"{Environment.OSVersion.Platform} {Environment.OSVersion.Version}",
                });
                using var regReq = new HttpRequestMessage(HttpMethod.Post,
                    adminUrl.TrimEnd('/') + "/api/device/register");
                regReq.Headers.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
                regReq.Content = new StringContent(regBody, Encoding.UTF8, "application/json");
                // Passing RequestAborted ties the registration call to the client request, so a
                // disconnect cancels it and the outer catch logs it.
                var regResp = await http.SendAsync(regReq, ctx.RequestAborted);

                SLog($"[DEVICE] Registration response: HTTP {(int)regResp.StatusCode}");

                // A 409 is turned into a 403 for the client, carrying the server's message and
                // seat counts so it can offer self-service, and it counts as a failed attempt for
                // this IP.
                if (regResp.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    // Device limit reached — block this login with a clear message rather than
                    // letting the user in to find out later. The body carries the seat fields;
                    // we mirror them through so the client can offer self-service without a
                    // second round trip.
                    var conflictBody = await regResp.Content.ReadAsStringAsync();
                    string limitMsg = "Device limit reached. Contact your administrator.";
                    bool   selfService = false;
                    int    seatLimit2 = 0, seatsUsed2 = 0;
                    // If the conflict body is not JSON, the generic message, false and zero seat
                    // counts are sent instead.
                    try
                    {
                        using var ejd = System.Text.Json.JsonDocument.Parse(conflictBody);
                        var eroot = ejd.RootElement;
                        if (eroot.TryGetProperty("error",           out var ev) && ev.ValueKind == System.Text.Json.JsonValueKind.String)
                            limitMsg = ev.GetString() ?? limitMsg;
                        selfService = eroot.TryGetProperty("seatSelfService", out var ss) && ss.ValueKind == System.Text.Json.JsonValueKind.True;
                        if (eroot.TryGetProperty("seatLimit", out var sl) && sl.ValueKind == System.Text.Json.JsonValueKind.Number) sl.TryGetInt32(out seatLimit2);
                        if (eroot.TryGetProperty("seatsUsed", out var su) && su.ValueKind == System.Text.Json.JsonValueKind.Number) su.TryGetInt32(out seatsUsed2);
                    }
                    catch (System.Text.Json.JsonException) { SLog("[DEVICE] Registration 409 body was not JSON — using the generic message."); }
                    RecordAttempt(ip, false);
                    return Results.Json(new {
                        error          = limitMsg,
                        seatSelfService = selfService,
                        seatLimit      = seatLimit2,
                        seatsUsed      = seatsUsed2,
                    }, statusCode: 403);
                }

                // A 2xx reply that is not valid JSON makes Parse throw, and the outer catch logs
                // it and lets the login continue.
                if (regResp.IsSuccessStatusCode)
                {
                    var respBody = await regResp.Content.ReadAsStringAsync();
                    using var rjd = System.Text.Json.JsonDocument.Parse(respBody);
                    var issuedToken = rjd.RootElement.TryGetProperty("deviceToken", out var tv)
                        ? tv.GetString() ?? "" : "";

                    if (!string.IsNullOrEmpty(issuedToken))
                    {
                        // Store the issued token locally
                        using var sc = new SqliteConnection($"Data Source={dbPath}");
                        sc.Open();
                        using var scmd = sc.CreateCommand();
                        // INSERT OR REPLACE on Id 1 keeps the table at a single row. The canonical
                        // login code is saved with it so a later sign-in under another code can be
                        // detected.
                        scmd.CommandText = @"INSERT OR REPLACE INTO LocalDeviceToken
                                        (Id, DeviceToken, LoginCode, RegisteredAt, LastHeartbeat)
                                        VALUES (1, @dt, @lc, @now, @now)";
                        scmd.Parameters.AddWithValue("@dt", issuedToken);
                        scmd.Parameters.AddWithValue("@lc", LoginCodeService.Canonicalise(code));
                        scmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                        scmd.ExecuteNonQuery();
                        SLog($"[DEVICE] New device registered successfully. Token stored.");
                    }
                    else
                    {
                        SLog("[DEVICE] Registration succeeded but response contained no deviceToken.");
                    }
                }
                else
                {
                    // Any other status, such as a 5xx, is only logged, and the user is still
                    // signed in without a device token.
                    var failMsg = await regResp.Content.ReadAsStringAsync();
                    SLog($"[DEVICE] Registration failed HTTP {(int)regResp.StatusCode}: {failMsg}");
                    // Non-fatal — login proceeds; registration will be retried on next startup
                }
            }
            catch (Exception regEx)
            {
                SLog($"[DEVICE] Registration error (will retry on next startup): ({regEx.GetType().Name}) {regEx.Message}");
                // Non-fatal — login proceeds; registration will be retried on next startup
            }
        }
        else if (!string.IsNullOrEmpty(code)
            && !string.Equals(LoginCodeService.Canonicalise(existingLoginCode),
                              LoginCodeService.Canonicalise(code), StringComparison.OrdinalIgnoreCase))
        {
            // The stored token was registered under a different login code than this
            // sign-in; re-register under the current one in the background.
            SLog("[DEVICE] Token was registered under a different login code than this sign-in — re-registering under the current one.");
            // Fire and forget: the login response does not wait. The new token, if one comes back,
            // only affects later logins. The stored token is kept if this call fails.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var http = adminHttp.CreateClient("admin-api");
                    var regBody = System.Text.Json.JsonSerializer.Serialize(new
                    {
                        loginCode  = LoginCodeService.Canonicalise(code),
                        fingerprint = machineFp,
                        hostname   = $"{Environment.MachineName} / {Environment.UserName}",
                        app_version = AppVersion,
                        os_info    = $"{Environment.OSVersion.Platform} {Environment.OSVersion.Version}",
                    });
                    using var regReq = new HttpRequestMessage(HttpMethod.Post,
                        adminUrl.TrimEnd('/') + "/api/device/register");
                    regReq.Headers.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
                    regReq.Content = new StringContent(regBody, Encoding.UTF8, "application/json");
                    // No cancellation token is passed, so the call outlives the HTTP request that
                    // started it.
                    var regResp = await http.SendAsync(regReq);

                    // A non-success reply, including a 409 seat conflict, only logs here and
                    // leaves the old registration in place.
                    if (regResp.IsSuccessStatusCode)
                    {
                        var respBody = await regResp.Content.ReadAsStringAsync();
                        using var rjd = System.Text.Json.JsonDocument.Parse(respBody);
                        var issuedToken = rjd.RootElement.TryGetProperty("deviceToken", out var tv)
                            ? tv.GetString() ?? "" : "";
                        if (!string.IsNullOrEmpty(issuedToken))
                        {
                            using var sc = new SqliteConnection($"Data Source={dbPath}");
                            sc.Open();
                            using var scmd = sc.CreateCommand();
                            scmd.CommandText = @"INSERT OR REPLACE INTO LocalDeviceToken
                                        (Id, DeviceToken, LoginCode, RegisteredAt, LastHeartbeat)
                                        VALUES (1, @dt, @lc, @now, @now)";
                            scmd.Parameters.AddWithValue("@dt", issuedToken);
                            scmd.Parameters.AddWithValue("@lc", LoginCodeService.Canonicalise(code));
                            scmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                            scmd.ExecuteNonQuery();
                            SLog("[DEVICE] Token was for a different licence — re-registered under the new one (fixes an indefinitely-stuck backup).");
                        }
                    }
                    else
                    {
                        SLog($"[DEVICE] Cross-licence re-registration rejected: HTTP {regResp.StatusCode}");
                    }
                }
                catch (Exception ex) { SLog($"[DEVICE] Cross-licence re-registration error: {ex.Message}"); }
            });
        }
        else
        {
            // Token exists — send a heartbeat to re-evaluate licence status.
            // Non-blocking: fire and forget. Result updates CompanyGraceDays from the response.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var http = adminHttp.CreateClient("admin-api");
                    // The heartbeat identifies the machine by its stored device token alone,
                    // unlike registration, which sends fingerprint and host details.
                    var loginHbBody = System.Text.Json.JsonSerializer.Serialize(new { deviceToken = existingToken });
                    using var loginHbReq = new HttpRequestMessage(HttpMethod.Post,
                        adminUrl.TrimEnd('/') + "/api/device/heartbeat");
                    loginHbReq.Headers.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
                    loginHbReq.Content = new StringContent(loginHbBody, Encoding.UTF8, "application/json");
                    var hbResp = await http.SendAsync(loginHbReq);

                    if (hbResp.IsSuccessStatusCode)
                    {
                        var json = System.Text.Json.JsonSerializer.Deserialize<
                            System.Text.Json.JsonElement>(await hbResp.Content.ReadAsStringAsync(),
                            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                        // A missing or non-numeric value falls back to 2, the same value the field
                        // starts with.
                        int gapi = json.TryGetProperty("graceAllocationPolicy",
                            out var gapiEl) && gapiEl.ValueKind == System.Text.Json.JsonValueKind.Number
                            ? gapiEl.GetInt32() : 2;
                        // Both statics are written from a background thread, so other requests see
                        // the new values only after this task reaches these lines.
                        Program.GraceAllocationPolicy = gapi;
                        // A missing extension resets CompanyGraceDays to 0 rather than keeping the
                        // last value.
                        int extensionDays = json.TryGetProperty("refreshedGraceExtensionDays",
                            out var edEl) && edEl.ValueKind == System.Text.Json.JsonValueKind.Number
                            ? edEl.GetInt32() : 0;
                        // Written once per successful heartbeat, so the last heartbeat to finish
                        // determines the value.
                        Program.CompanyGraceDays = extensionDays;

                        // Persist the holding company name so the UI can show it on the next start.
                        if (json.TryGetProperty("holdingCompanyName", out var hcnEl)
                            && hcnEl.ValueKind == System.Text.Json.JsonValueKind.String
                            && !string.IsNullOrWhiteSpace(hcnEl.GetString()))
                        {
                            try
                            {
                                // A separate connection is used because this task may outlive the
                                // request connection.
                                using var gc = new SqliteConnection($"Data Source={dbPath}");
                                gc.Open();
                                var gcmd = gc.CreateCommand();
                                // INSERT OR IGNORE followed by UPDATE works as an upsert, creating
                                // the key if absent and then always setting its value, in one
                                // command with two statements.
                                gcmd.CommandText = "INSERT OR IGNORE INTO AppSettings(Key, Value) VALUES ('HoldingCompanyName', '') ; UPDATE AppSettings SET Value = @v WHERE Key = 'HoldingCompanyName'";
                                gcmd.Parameters.AddWithValue("@v", hcnEl.GetString()!);
                                gcmd.ExecuteNonQuery();
                            }
                            catch { /* non-fatal */ }
                        }
                        // Persist the MVA threshold the same way.
                        if (json.TryGetProperty("mvaThreshold", out var mvaEl) && mvaEl.ValueKind == System.Text.Json.JsonValueKind.Number)
                        {
                            try
                            {
                                using var gc = new SqliteConnection($"Data Source={dbPath}");
                                gc.Open();
                                var gcmd = gc.CreateCommand();
                                gcmd.CommandText = "INSERT OR IGNORE INTO AppSettings(Key, Value) VALUES ('MvaThreshold', '0') ; UPDATE AppSettings SET Value = @v WHERE Key = 'MvaThreshold'";
                                // The threshold is stored as the decimal text of the integer,
                                // matching the '0' text seeded by the insert.
                                gcmd.Parameters.AddWithValue("@v", mvaEl.GetInt32().ToString());
                                gcmd.ExecuteNonQuery();
                            }
                            catch { /* non-fatal */ }
                        }

                        Program.SLog($"[DEVICE] Heartbeat OK — extensionDays={extensionDays}");
                    }
                    else if (hbResp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        // Token no longer valid (seat suspended) — clear so a new token is issued next login
                        using var rc = new SqliteConnection($"Data Source={dbPath}");
                        // Deleting the row means the next login finds no token and goes through
                        // registration again. Status codes other than 2xx and 403 are ignored.
                        rc.Open();
                        using var rcmd = rc.CreateCommand();
                        rcmd.CommandText = "DELETE FROM LocalDeviceToken WHERE Id = 1";
                        rcmd.ExecuteNonQuery();
                        Program.SLog("[DEVICE] Heartbeat: token invalidated by server — cleared for re-registration");
                    }
                }
                catch (Exception hbex)
                {
                    // Network or parse failures are only logged, and the stored token and grace
                    // fields stay unchanged.
                    Program.SLog($"[DEVICE] Heartbeat failed (non-fatal): {hbex.Message}");
                }
            });
        }
    }

    // Accept a remember-device token and skip TOTP when it is valid for this user.
    var tokenAccepted = TryAcceptRememberToken(inDeviceToken, userId, conn);
    // The remember token is spent here whether or not TOTP is enabled, which is why a replacement
    // is issued further down whenever one was accepted.
    if (tokenAccepted)
        Program.SLog($"[AUTH] Remember-device token accepted — userId={userId} (ip={ip})");

    // Step 2a: TOTP (Authenticator app)
    if (totpEnabled && !tokenAccepted)
    {
        // The log records that the password step succeeded and TOTP is still pending.
        Program.SLog($"[AUTH] Login success — userId={userId} step=totp (ip={ip})");
        // The five-minute partial token carries the remember choice and owner flag.
        // /api/login/totp/verify rejects anything whose step claim is not "partial" and looks for
        // remember_device "1" to finish the choice.
        var partialJwt = GenerateJwt(userId, companyId, displayName, step: "partial",
                                      expiry: TimeSpan.FromMinutes(5),
                                      rememberDevice: wantRemember,
                                      isOwner: isOwner);
        // No remember token is issued yet at this step; it is issued after TOTP succeeds.
        return Results.Ok(new { step = "totp", partialToken = partialJwt, totpOnly = unknownMachine, username = displayName });
    }

    // Step 3: Full token
    Program.SLog($"[AUTH] Login success — userId={userId} step=done (ip={ip})");
    // Reached when TOTP is off, or when a valid remember token skipped it.
    var jwt = GenerateJwt(userId, companyId, displayName, step: "full",
                          expiry: TimeSpan.FromHours(8), isOwner: isOwner);

    // Issue a fresh remember-device token if asked, or if the one presented was just used.
    string? rememberToken = null;
    // Example: a client that sends a valid deviceToken with rememberDevice false still gets a
    // fresh token, because its old one was just deleted; without this it would fall back to TOTP
    // next time.
    if (wantRemember || tokenAccepted)
        rememberToken = IssueRememberToken(userId, conn);

    // emailTwoFa is always reported false here, whatever the user's EmailTwoFaEnabled column
    // holds.
    return Results.Ok(new { step = "done", token = jwt, username = displayName, totpEnabled, emailTwoFa = false, deviceToken = rememberToken });
});

// POST /api/auth/device-renew
// Issues a fresh session JWT and remember-device token in exchange for a valid,
// unexpired remember-device token.
app.MapPost("/api/auth/device-renew", async (HttpContext ctx) =>
{
    var ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown";
    // The "devrenew:" prefix keeps renewal failures in their own bucket, separate from password
    // failures from the same IP.
    if (IsRateLimited("devrenew:" + ip))
        return Results.StatusCode(429);

    var body        = await ParseBodyAsync(ctx);
    string inToken  = body.TryGetProperty("deviceToken", out var dv) ? dv.GetString() ?? "" : "";

    if (string.IsNullOrEmpty(inToken))
        return Results.BadRequest(new { error = "deviceToken is required." });

    // The raw token is never queried; only its hash, as IssueRememberToken stored it.
    var tokenHash = HashRememberToken(inToken);

    using var conn = new SqliteConnection($"Data Source={dbPath}");
    conn.Open();

    // Look up the token — must not be expired.
    var cmd = conn.CreateCommand();
    // Lookup is by hash alone; the user comes from the row, not from the request.
    cmd.CommandText = @"SELECT UserId, ExpiresAt FROM RememberTokens WHERE Token = @tok";
    cmd.Parameters.AddWithValue("@tok", tokenHash);
    using var rdr = cmd.ExecuteReader();

    // An unknown token counts as a failed attempt in the renew bucket.
    if (!rdr.Read())
    {
        RecordAttempt("devrenew:" + ip, false);
        SLog($"[AUTH] device-renew: token not found");
        return Results.Unauthorized();
    }

    int    userId     = rdr.GetInt32(0);
    string expiresStr = rdr.IsDBNull(1) ? "" : rdr.GetString(1);
    rdr.Close();

    // Check expiry
    if (!DateTime.TryParse(expiresStr, null, System.Globalization.DateTimeStyles.RoundtripKind,
                           out var expiresAt) || DateTime.UtcNow > expiresAt)
    {
        // Expired — delete it and reject
        var dcmd = conn.CreateCommand();
        // An expired or unparseable token is deleted so it cannot be presented again.
        dcmd.CommandText = "DELETE FROM RememberTokens WHERE Token = @tok";
        dcmd.Parameters.AddWithValue("@tok", tokenHash);
        dcmd.ExecuteNonQuery();
        RecordAttempt("devrenew:" + ip, false);
        SLog($"[AUTH] device-renew: token expired — userId={userId}");
        return Results.Unauthorized();
    }

    // Load user's current details
    cmd = conn.CreateCommand();
    cmd.CommandText = @"SELECT CompanyId, UsernameEncrypted, IsOwner FROM Users WHERE Id = @id";
    cmd.Parameters.AddWithValue("@id", userId);
    using var rdr2 = cmd.ExecuteReader();

    // A token whose user no longer exists is refused here before any token is issued.
    if (!rdr2.Read())
        return Results.Unauthorized();

    int    companyId     = rdr2.GetInt32(0);
    string userEnc       = rdr2.IsDBNull(1) ? "" : rdr2.GetString(1);
    bool   isOwner       = rdr2.GetInt32(2) == 1;
    rdr2.Close();

    // Company disabled check
    if (disabledCompanies.ContainsKey(companyId))
    {
        SLog($"[AUTH] device-renew rejected — company disabled (userId={userId})");
        return Results.Unauthorized();
    }

    // The display name is decrypted fresh from the database on each renewal.
    string displayName = encSvc.Decrypt(userEnc, "UserData");

    // Update last-login timestamp
    cmd = conn.CreateCommand();
    // Unlike a password login, renewal does not update MachineFingerprint or write a LoginAttempts
    // row.
    cmd.CommandText = "UPDATE Users SET LastLoginAt = datetime('now') WHERE Id = @id";
    cmd.Parameters.AddWithValue("@id", userId);
    cmd.ExecuteNonQuery();

    // The presented token is spent; a fresh one replaces it below.
    cmd = conn.CreateCommand();
    // The presented token is deleted before a new one is issued, so each remember token is single
    // use.
    cmd.CommandText = "DELETE FROM RememberTokens WHERE Token = @tok";
    cmd.Parameters.AddWithValue("@tok", tokenHash);
    cmd.ExecuteNonQuery();

    // Issue a fresh full JWT — 8h expiry like a normal login — and a fresh
    // remember-device token alongside it.
    var newJwt  = GenerateJwt(userId, companyId, displayName, step: "full",
                               expiry: TimeSpan.FromHours(8), isOwner: isOwner);
    // Renewal skips TOTP entirely: a valid remember token alone gives a full eight-hour session.
    var newTok  = IssueRememberToken(userId, conn);

    IsRateLimited("devrenew:" + ip, true);
    SLog($"[AUTH] device-renew success — userId={userId}");

    // The client must store the new deviceToken, because the one it sent no longer exists.
    return Results.Ok(new { token = newJwt, deviceToken = newTok, username = displayName });
});

// POST /api/auth/switch-license
// Clears this machine's device registration so the next login asks for a new login code.
app.MapPost("/api/auth/switch-license", (HttpContext ctx) =>
{
    // Needs an already signed-in user; GetUserId returning null means no usable session.
    var userId = GetUserId(ctx);
    if (userId is null)
        return Results.Unauthorized();

    try
    {
        using var conn = OpenDb(dbPath);
        using var cmd  = conn.CreateCommand();
        // With the Id 1 row gone, the next login takes the registration branch and registers under
        // whatever code is entered then.
        cmd.CommandText = "DELETE FROM LocalDeviceToken WHERE Id = 1";
        cmd.ExecuteNonQuery();
        SLog($"[AUTH] switch-license: device registration cleared (userId={userId}) — ready for a new login code.");
    }
    catch (Exception ex) { SLog($"[AUTH] switch-license cleanup error: ({ex.GetType().Name}) {ex.Message}"); }

    // The reply says cleared even if the delete threw; the error only appears in the log.
    return Results.Ok(new { cleared = true });
});

// POST /api/login/totp/verify
app.MapPost("/api/login/totp/verify", async (HttpContext ctx) =>
{
    var body = await ParseBodyAsync(ctx);
    var partialToken = body.TryGetProperty("partialToken", out var ptv) ? ptv.GetString() ?? "" : "";
    var code         = body.TryGetProperty("code", out var cv)          ? cv.GetString() ?? "" : "";

    ClaimsPrincipal principal;
    // Any validation failure, expired after five minutes or bad signature, becomes a 401.
    try   { principal = jwtHandler.ValidateToken(partialToken, partialTvp, out _); }
    catch (Exception) { return Results.Unauthorized(); }

    // Requiring step "partial" keeps a full session token from being passed through this endpoint.
    if (PrincipalExtensions.FindFirstValue(principal, "step") != "partial")
        return Results.Unauthorized();

    // User, company and display name come from the validated partial token, not from the request
    // body.
    int userId = int.Parse(PrincipalExtensions.FindFirstValue(principal, "sub")!);
    int companyId = int.Parse(PrincipalExtensions.FindFirstValue(principal, "company_id")!);
    string displayName = PrincipalExtensions.FindFirstValue(principal, "username") ?? "";

    // Checked again because the company may have been disabled during the five minutes since the
    // password step.
    if (disabledCompanies.ContainsKey(companyId))
        return Results.Unauthorized();

    // TOTP failures are throttled per user rather than per IP, so changing address does not reset
    // the count.
    var twoFaKey = $"2fa:{userId}";
    if (IsRateLimited(twoFaKey)) return Results.StatusCode(429);

    using var conn = new SqliteConnection($"Data Source={dbPath}");
    conn.Open();

    var cmd = conn.CreateCommand();
    cmd.CommandText = "SELECT TotpSecret FROM Users WHERE Id = @id";
    cmd.Parameters.AddWithValue("@id", userId);
    // A missing TotpSecret becomes an empty cipher, decrypted as is, so Verify decides the
    // outcome.
    var cipher = (cmd.ExecuteScalar() as string) ?? "";
    var secret = encSvc.Decrypt(cipher, "TotpSecret");

    if (!totpSvc.Verify(secret, code))
    {
        // The pause happens before the failure is recorded, which slows repeated guesses.
        await Task.Delay(300);
        RecordAttempt(twoFaKey, false);
        SLog($"[AUTH] TOTP verification failed — userId={userId}");
        return Results.BadRequest(new { error = "Invalid authenticator code. Please try again." });
    }

    RecordAttempt(twoFaKey, true);
    SLog($"[AUTH] TOTP verified — userId={userId}");

    // The owner flag is taken from the partial token's claim, not re-read from the database.
    var jwt = GenerateJwt(userId, companyId, displayName, step: "full",
                          expiry: TimeSpan.FromHours(8),
                          isOwner: PrincipalExtensions.FindFirstValue(principal, "is_owner") == "1");

    // The holder chose to remember this machine at password time.
    // Act on the partial token's claim — so the remember decision is made once, at
    // login, and TOTP only ever finalises it rather than re-asking.
    string? rememberToken = null;
    // The remember decision was made at password time and travels in the partial token, so TOTP
    // only carries it out.
    if (PrincipalExtensions.FindFirstValue(principal, "remember_device") == "1")
    {
        // This handler has no other open connection because it does not reach the database until
        // after the token checks.
        using var rc = new SqliteConnection($"Data Source={dbPath}");
        rc.Open();
        rememberToken = IssueRememberToken(userId, rc);
    }

    return Results.Ok(new { token = jwt, username = displayName, deviceToken = rememberToken });
});

// POST /api/2fa/setup-authenticator/begin
app.MapPost("/api/2fa/setup-authenticator/begin", (HttpContext ctx) =>
{
    // Setup needs a signed-in user; the secret is bound to that user's row.
    var userId = GetUserId(ctx);
    if (userId is null) return Results.Unauthorized();

    using var conn = new SqliteConnection($"Data Source={dbPath}");
    conn.Open();
    var cmd = conn.CreateCommand();
    cmd.CommandText = "SELECT UsernameEncrypted FROM Users WHERE Id = @id";
    cmd.Parameters.AddWithValue("@id", userId);
    var cipher   = (cmd.ExecuteScalar() as string) ?? "";
    var username = encSvc.Decrypt(cipher, "UserData");

    // A linked authenticator keeps its secret: it is removed first (with the password), then set up anew.
    cmd.CommandText = "SELECT TotpEnabled FROM Users WHERE Id = @id";
    // The command keeps its @id parameter from the query above. SQLite integers come back as long,
    // so only a stored 1 blocks setup.
    if (cmd.ExecuteScalar() is long enabled && enabled == 1)
        return Results.Conflict(new { error = "An authenticator app is already linked. Remove it first to link a new one." });

    // Each call makes a new secret and overwrites the pending one, so only the QR code from the
    // latest begin will confirm.
    var secret = totpSvc.GenerateSecret();
    var uri    = totpSvc.GetQrUri(secret, username);

    cmd = conn.CreateCommand();
    cmd.CommandText = "UPDATE Users SET TotpSecret = @s WHERE Id = @id";
    cmd.Parameters.AddWithValue("@s",  encSvc.Encrypt(secret, "TotpSecret"));
    cmd.Parameters.AddWithValue("@id", userId);
    // TotpEnabled stays unchanged, so login does not ask for codes until confirm succeeds.
    cmd.ExecuteNonQuery();

    // The plain secret goes back for manual entry alongside the QR URI; only the encrypted form is
    // stored.
    return Results.Ok(new { secret, qrUri = uri });
});

// POST /api/2fa/setup-authenticator/confirm
app.MapPost("/api/2fa/setup-authenticator/confirm", async (HttpContext ctx) =>
{
    var userId = GetUserId(ctx);
    if (userId is null) return Results.Unauthorized();

    var body = await ParseBodyAsync(ctx);
    var code = body.TryGetProperty("code", out var cv) ? cv.GetString() ?? "" : "";

    using var conn = new SqliteConnection($"Data Source={dbPath}");
    conn.Open();

    var cmd = conn.CreateCommand();
    cmd.CommandText = "SELECT TotpSecret FROM Users WHERE Id = @id";
    cmd.Parameters.AddWithValue("@id", userId);
    var cipher = (cmd.ExecuteScalar() as string) ?? "";
    // This reads the pending secret written by begin. If begin was never called the stored value
    // may be empty and Verify decides.
    var secret = encSvc.Decrypt(cipher, "TotpSecret");

    // A failed confirm is not rate limited or delayed, and the pending secret stays for another
    // try.
    if (!totpSvc.Verify(secret, code))
        return Results.BadRequest(new { error = "Code does not match. Make sure your phone's time is correct." });

    cmd = conn.CreateCommand();
    // From here on, password logins for this user return a partial token and need a TOTP code
    // unless a remember token is accepted.
    cmd.CommandText = "UPDATE Users SET TotpEnabled = 1 WHERE Id = @id";
    cmd.Parameters.AddWithValue("@id", userId);
    cmd.ExecuteNonQuery();

    return Results.Ok(new { message = "Authenticator app linked successfully." });
});
}
}
