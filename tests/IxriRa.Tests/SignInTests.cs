/*
 * Integration tests for sign-in against a running server. They cover login with code, profile and
 * password, the bearer gate on /api/ routes, the lockout after repeated failures, passwordless
 * profiles, and authenticator codes with remembered devices and device renewal. Most tests share
 * one class fixture, so each leaves the data as it found it: a successful sign-in clears failure
 * counts, and a finally block resets the TOTP fields. The lockout test runs its own server
 * instead. PostAsync returns the status with a cloned JSON body, and Totp computes the code a
 * phone would show at a given time.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace IxriRa.Tests;

// Sign-in (login code + profile + password, authenticator app, remember-this-device), the bearer check
// in front of /api/, and the vendor's admin server refusing the device registration.
// TOTP is switched on for the second profile only, so the owner keeps signing in with a password.
public class SignInTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture _server;

    public SignInTests(ServerFixture server) => _server = server;

    private static async Task<(HttpStatusCode Status, JsonElement Body)> PostAsync(HttpClient c, string path, object body)
    {
        using var r = await c.PostAsJsonAsync(path, body);
        string text = await r.Content.ReadAsStringAsync();
        // An empty body gives a default JsonElement. Clone lets the element outlive the parsed
        // document.
        return (r.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    private HttpClient Bearer(string token)
    {
        // Carries any token as given, including partial or tampered ones, so tests can see how the
        // gate answers each.
        var c = new HttpClient { BaseAddress = _server.Client.BaseAddress };
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return c;
    }

    // RFC 6238 (SHA-1, 6 digits, 30 s), as a phone's authenticator app computes it.
    private static string Totp(string base32Secret, DateTime? at = null)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        // Padding is trimmed, then each base32 character becomes its 5-bit index in the alphabet.
        // A 16-character secret gives 80 bits, cut into 10 whole bytes; a remainder under 8 bits
        // is dropped.
        var bits = string.Concat(base32Secret.TrimEnd('=').Select(ch => Convert.ToString(alphabet.IndexOf(ch), 2).PadLeft(5, '0')));
        byte[] key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        // The counter is the number of whole 30-second steps since the Unix epoch, e.g. 95 s gives
        // step 3. A time ten minutes back gives a code 20 steps old.
        long step = new DateTimeOffset(at ?? DateTime.UtcNow).ToUnixTimeSeconds() / 30;
        // The 64-bit step goes into the HMAC as 8 big-endian bytes, so the bytes are reversed on
        // little-endian machines.
        byte[] counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        byte[] h = HMACSHA1.HashData(key, counter);
        // The low 4 bits of the last hash byte pick an offset from 0 to 15, e.g. a last byte 0x5A
        // gives offset 10. The four bytes from there form a number whose top bit is masked off.
        int o = h[^1] & 15;
        int value = ((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3];
        // Keeps the last six decimal digits, zero-padded: 1234567 becomes "234567" and 42 becomes
        // "000042".
        return (value % 1_000_000).ToString("D6");
    }

    [Fact]
    public async Task Login_code_profile_and_password_give_a_session_that_opens_the_protected_routes()
    {
        // The code as a person types it: lower case, spaces around, an en dash.
        var (status, body) = await PostAsync(_server.Client, "/api/login",
            new { code = " firma–test-01 ", userId = _server.OwnerId, password = ServerFixture.OwnerPassword });
        // OK with step "done" and the decrypted username shows that the untidy code still matched
        // the stored one, and that the owner needs no TOTP step.
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("done", body.GetProperty("step").GetString());
        Assert.Equal("jan", body.GetProperty("username").GetString());
        string token = body.GetProperty("token").GetString()!;

        // The same route is tried without a token, with the real token, and with its last four
        // characters replaced. This way the signature is checked, not only whether a header is
        // present.
        using (var anonymous = await _server.Client.GetAsync("/api/backup/list"))
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        using var c = Bearer(token);
        using (var list = await c.GetAsync("/api/backup/list"))
            Assert.Equal(HttpStatusCode.OK, list.StatusCode);
        using (var forged = Bearer(token[..^4] + "AAAA"))
        using (var r = await forged.GetAsync("/api/backup/list"))
            Assert.Equal(HttpStatusCode.Unauthorized, r.StatusCode);

        // Success shows in LoginAttempts and LastLoginAt. The check is ">= 1" because other tests
        // on this shared server also sign the owner in.
        using (var conn = _server.OpenDb())
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT (SELECT COUNT(*) FROM LoginAttempts WHERE UserId = @id AND Success = 1), " +
                              "(SELECT LastLoginAt FROM Users WHERE Id = @id), (SELECT COUNT(*) FROM LocalDeviceToken)";
            cmd.Parameters.AddWithValue("@id", _server.OwnerId);
            using var rd = cmd.ExecuteReader();
            Assert.True(rd.Read());
            Assert.True(rd.GetInt64(0) >= 1);
            Assert.False(rd.IsDBNull(1));
            // The admin server's stand-in refused the device registration: the login went on, no device token kept.
            Assert.Equal(0L, rd.GetInt64(2));
        }

        // The route reads the caller from the token's "sub" claim; it clears a kept device registration.
        using (var conn = _server.OpenDb())
        using (var cmd = conn.CreateCommand())
        {
            // A device registration row is written directly so that switch-license has something
            // to clear. Fixing Id at 1 with INSERT OR REPLACE overwrites any row left with that
            // id.
            cmd.CommandText = "INSERT OR REPLACE INTO LocalDeviceToken (Id, DeviceToken, LoginCode, RegisteredAt) VALUES (1, 'dt', 'INA-FIRMA', datetime('now'))";
            cmd.ExecuteNonQuery();
        }
        var (switchStatus, switched) = await PostAsync(c, "/api/auth/switch-license", new { });
        Assert.Equal(HttpStatusCode.OK, switchStatus);
        // The route reports cleared, and the count afterwards confirms the row is really gone.
        Assert.True(switched.GetProperty("cleared").GetBoolean());
        using (var conn = _server.OpenDb())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM LocalDeviceToken";
            Assert.Equal(0L, (long)cmd.ExecuteScalar()!);
        }
    }

    [Fact]
    public async Task Wrong_credentials_are_refused_and_the_eleventh_failure_locks_the_address()
    {
        // Its own server: the lock holds this address for 15 minutes.
        var server = new ServerFixture();
        // A fresh fixture with its own database and ports, so the lock does not reach the shared
        // server used by the other tests.
        await server.InitializeAsync();
        try
        {
            var c = server.Client;
            // An unknown login code, the unknown profile id 999, and the other profile given the
            // owner's password each get 401. A request without userId gets 400, as a malformed
            // request rather than a failed login.
            Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(c, "/api/login",
                new { code = "INA-FIRMA", userId = server.OwnerId, password = ServerFixture.OwnerPassword })).Status);
            Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(c, "/api/login",
                new { code = ServerFixture.LoginCode, userId = 999, password = ServerFixture.OwnerPassword })).Status);
            Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(c, "/api/login",
                new { code = ServerFixture.LoginCode, userId = server.SecondId, password = ServerFixture.OwnerPassword })).Status);
            Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync(c, "/api/login",
                new { code = ServerFixture.LoginCode, password = ServerFixture.OwnerPassword })).Status);

            // A success clears the count; then ten failures in a row, and the eleventh try is locked out
            // even with the right password.
            Assert.Equal(HttpStatusCode.OK, (await PostAsync(c, "/api/login",
                new { code = ServerFixture.LoginCode, userId = server.OwnerId, password = ServerFixture.OwnerPassword })).Status);
            // Each of the ten wrong passwords still answers 401. The success just before reset the
            // count, so the three earlier failures do not shorten this run.
            for (int i = 0; i < 10; i++)
                Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(c, "/api/login",
                    new { code = ServerFixture.LoginCode, userId = server.OwnerId, password = "zle-heslo" })).Status);
            var (status, body) = await PostAsync(c, "/api/login",
                new { code = ServerFixture.LoginCode, userId = server.OwnerId, password = ServerFixture.OwnerPassword });
            // 429 with a "Too many" error for a correct password shows the lock overrides valid
            // credentials.
            Assert.Equal((HttpStatusCode)429, status);
            Assert.Contains("Too many", body.GetProperty("error").GetString());
        }
        finally
        {
            // Disposed in finally so that a failed assertion still kills both processes and
            // deletes the root.
            await server.DisposeAsync();
        }
    }

    [Fact]
    public async Task Passwordless_profile_signs_in_from_this_machine_and_a_password_profile_needs_its_password()
    {
        int userId;
        // A profile with an empty PasswordHash and no email or owner flag. Its fields are
        // encrypted with the fixture's key, so the server can return the username.
        using (var conn = _server.OpenDb())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"INSERT INTO Users (CompanyId, PasswordHash, FullNameEncrypted, UsernameEncrypted, CreatedAt)
                                VALUES (@c, '', @f, @u, datetime('now')); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("@c", _server.CompanyId);
            cmd.Parameters.AddWithValue("@f", _server.Enc.Encrypt("Peter Bezhesla", "UserData"));
            cmd.Parameters.AddWithValue("@u", _server.Enc.Encrypt("peter", "UserData"));
            userId = Convert.ToInt32(cmd.ExecuteScalar());
        }
        // The request has no password at all. OK with the username shows that an empty stored hash
        // asks for none.
        var (status, body) = await PostAsync(_server.Client, "/api/login", new { code = ServerFixture.LoginCode, userId });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("peter", body.GetProperty("username").GetString());

        // The owner's stored hash is not empty, so an empty password is refused. Only an empty
        // hash opens a profile without one.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(_server.Client, "/api/login",
            new { code = ServerFixture.LoginCode, userId = _server.OwnerId, password = "" })).Status);
        await _server.SignInAsync(); // a success clears the address's failure count
    }

    [Fact]
    public async Task Authenticator_setup_then_login_needs_the_code_and_a_remembered_device_skips_it_once()
    {
        // The finally block turns TOTP off and clears the secret, because this profile belongs to
        // the fixture shared by the class.
        int uid = _server.SecondId;
        try
        {
            using var session = Bearer(await _server.SignInAsync(uid));
            // Setup needs a full session. begin returns the base32 secret and an otpauth URI, and
            // confirm links the secret only when a current code is given.
            var (_, begun) = await PostAsync(session, "/api/2fa/setup-authenticator/begin", new { });
            string secret = begun.GetProperty("secret").GetString()!;
            Assert.StartsWith("otpauth://totp/", begun.GetProperty("qrUri").GetString());
            // A code from ten minutes back, 20 steps old, is refused with 400 before the current
            // code is accepted, so confirm checks the time window as well.
            Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync(session, "/api/2fa/setup-authenticator/confirm",
                new { code = Totp(secret, DateTime.UtcNow.AddMinutes(-10)) })).Status);
            Assert.Equal(HttpStatusCode.OK, (await PostAsync(session, "/api/2fa/setup-authenticator/confirm",
                new { code = Totp(secret) })).Status);
            // Once linked, a new setup does not replace the secret the phone holds.
            Assert.Equal(HttpStatusCode.Conflict, (await PostAsync(session, "/api/2fa/setup-authenticator/begin", new { })).Status);

            // Password step: only a 5-minute partial token, which no protected route accepts.
            var (_, first) = await PostAsync(_server.Client, "/api/login",
                new { code = ServerFixture.LoginCode, userId = uid, password = ServerFixture.SecondPassword, rememberDevice = true });
            // With TOTP on, the password alone gives step "totp" and a partialToken in place of a
            // session token.
            Assert.Equal("totp", first.GetProperty("step").GetString());
            string partial = first.GetProperty("partialToken").GetString()!;
            using (var p = Bearer(partial))
            using (var r = await p.GetAsync("/api/backup/list"))
                Assert.Equal(HttpStatusCode.Unauthorized, r.StatusCode);

            // An old code is refused with 400, and a full session token used as the partial one
            // with 401. Only the real partial token with a current code yields a full token plus a
            // deviceToken, because rememberDevice was sent with the password.
            Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync(_server.Client, "/api/login/totp/verify",
                new { partialToken = partial, code = Totp(secret, DateTime.UtcNow.AddMinutes(-10)) })).Status);
            Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(_server.Client, "/api/login/totp/verify",
                new { partialToken = await _server.SignInAsync(), code = Totp(secret) })).Status); // a full token is no partial one
            var (verifyStatus, verified) = await PostAsync(_server.Client, "/api/login/totp/verify",
                new { partialToken = partial, code = Totp(secret) });
            Assert.Equal(HttpStatusCode.OK, verifyStatus);
            using (var full = Bearer(verified.GetProperty("token").GetString()!))
            using (var r = await full.GetAsync("/api/backup/list"))
                Assert.Equal(HttpStatusCode.OK, r.StatusCode);

            // The remembered device skips the code once; the token it used is spent and a fresh one comes back.
            string device = verified.GetProperty("deviceToken").GetString()!;
            // The deviceToken sent with the password skips the TOTP step and a new one comes back.
            // Sending the old token again brings the TOTP step back, so each remember token works
            // once.
            var (_, skipped) = await PostAsync(_server.Client, "/api/login",
                new { code = ServerFixture.LoginCode, userId = uid, password = ServerFixture.SecondPassword, deviceToken = device });
            Assert.Equal("done", skipped.GetProperty("step").GetString());
            string fresh = skipped.GetProperty("deviceToken").GetString()!;
            Assert.NotEqual(device, fresh);
            var (_, again) = await PostAsync(_server.Client, "/api/login",
                new { code = ServerFixture.LoginCode, userId = uid, password = ServerFixture.SecondPassword, deviceToken = device });
            Assert.Equal("totp", again.GetProperty("step").GetString());

            // Device renewal trades a valid remember token for a session; an unknown or expired one gets nothing.
            var (renewStatus, renewed) = await PostAsync(_server.Client, "/api/auth/device-renew", new { deviceToken = fresh });
            Assert.Equal(HttpStatusCode.OK, renewStatus);
            using (var r2 = Bearer(renewed.GetProperty("token").GetString()!))
            using (var r = await r2.GetAsync("/api/backup/list"))
                Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(_server.Client, "/api/auth/device-renew", new { deviceToken = fresh })).Status); // spent
            Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(_server.Client, "/api/auth/device-renew", new { deviceToken = "neznamy" })).Status);
            // Every remember token of this user gets an expiry one minute in the past, in
            // round-trip "o" format. The newest, unused token is then refused as expired.
            string stale = renewed.GetProperty("deviceToken").GetString()!;
            using (var conn = _server.OpenDb())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE RememberTokens SET ExpiresAt = @e WHERE UserId = @id";
                cmd.Parameters.AddWithValue("@e", DateTime.UtcNow.AddMinutes(-1).ToString("o"));
                cmd.Parameters.AddWithValue("@id", uid);
                cmd.ExecuteNonQuery();
            }
            Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(_server.Client, "/api/auth/device-renew", new { deviceToken = stale })).Status);
        }
        finally
        {
            using var conn = _server.OpenDb();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE Users SET TotpEnabled = 0, TotpSecret = NULL WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", uid);
            cmd.ExecuteNonQuery();
        }
    }
}
