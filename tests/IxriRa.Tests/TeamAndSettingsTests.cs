/*
 * Drives the server's own-account, team, ownership and settings HTTP routes end to end and checks
 * each result against both the JSON reply and the rows in the database. Small helpers send JSON
 * requests, build bearer-token clients, insert profiles directly into the Users table and read
 * single values back, so a test can act through the API and then inspect storage. A local TOTP
 * generator lets tests link an authenticator through the real setup routes, and a minimal SMTP
 * listener answers the mail connection test. Most tests share one server through the class
 * fixture, so their assertions tolerate rows left by other tests.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxriRa.Core.Auth;
using Xunit;

namespace IxriRa.Tests;

// Own account (profile, authenticator removal, backup codes), the team panel (owner only), ownership transfer,
// notices and the emergency owner claim (the vendor's licensing stand-in refuses it), and the settings routes.
// Tests that change a profile's password, role or ownership add their own profiles, so the seeded owner and
// second profile stay as the fixture made them. The claim window and the installation reset get their own server.
public class TeamAndSettingsTests : IClassFixture<ServerFixture>
{
    /// <summary>
    /// The shared server. xUnit creates one ServerFixture for every test in this class, so profiles
    /// and settings written by one test stay visible to the others.
    /// </summary>
    private readonly ServerFixture _server;

    /// <summary>
    /// xUnit injects the class fixture here; the constructor only keeps the reference.
    /// </summary>
    public TeamAndSettingsTests(ServerFixture server) => _server = server;

    /// <summary>
    /// Returns the status together with the parsed body. An empty reply yields a default
    /// JsonElement, so callers only call GetProperty where the route is expected to answer with
    /// JSON.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(HttpClient c, HttpMethod method, string path, object? body = null)
    {
        using var req = new HttpRequestMessage(method, path);
        // A null body sends no content at all. PostAsync swaps null for an empty object, so only
        // GET, PUT without a body and DELETE go out without content.
        if (body != null) req.Content = JsonContent.Create(body);
        using var r = await c.SendAsync(req);
        string text = await r.Content.ReadAsStringAsync();
        // Clone detaches the element from the parsed document, so the returned element stays
        // usable after this method has finished with it.
        return (r.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    /// <summary>
    /// GET never carries a body; it is passed straight through SendAsync with body null.
    /// </summary>
    private static Task<(HttpStatusCode Status, JsonElement Body)> GetAsync(HttpClient c, string path) => SendAsync(c, HttpMethod.Get, path);
    /// <summary>
    /// POST always sends a JSON body, "{}" when the caller gives none, so routes that bind a
    /// request body still receive one.
    /// </summary>
    private static Task<(HttpStatusCode Status, JsonElement Body)> PostAsync(HttpClient c, string path, object? body = null) => SendAsync(c, HttpMethod.Post, path, body ?? new { });

    /// <summary>
    /// Creates a separate client for each token that shares only the base address with the
    /// fixture's client. The Authorization header is therefore never set on the fixture's anonymous
    /// client, which other tests use for pre-login calls.
    /// </summary>
    private static HttpClient Bearer(ServerFixture server, string token)
    {
        var c = new HttpClient { BaseAddress = server.Client.BaseAddress };
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return c;
    }

    // A profile of the seeded firm added the way the vendor's server provisions them (straight into the database).
    private static int AddProfile(ServerFixture server, string fullName, string username, string password, bool owner = false)
    {
        // Each call opens its own connection and inserts one row of the seeded company.
        // last_insert_rowid in the same command returns the new Id on that connection.
        using var conn = server.OpenDb();
        using var cmd = conn.CreateCommand();
        // No role column is written, so the profile gets whatever the table or server treats as
        // the default; the team test expects such a profile to be listed as "advocate".
        cmd.CommandText = @"INSERT INTO Users (CompanyId, PasswordHash, FullNameEncrypted, UsernameEncrypted, EmailEncrypted, CreatedAt, IsOwner)
                            VALUES (@c, @p, @f, @u, @e, @at, @o); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@c", server.CompanyId);
        // The password is stored through PasswordHasher.Hash, the same format the server checks
        // when the fixture signs the profile in.
        cmd.Parameters.AddWithValue("@p", PasswordHasher.Hash(password));
        // Name, username and email are encrypted with the "UserData" context. The team routes must
        // decrypt them with that same context to return the plain values the tests compare.
        cmd.Parameters.AddWithValue("@f", server.Enc.Encrypt(fullName, "UserData"));
        cmd.Parameters.AddWithValue("@u", server.Enc.Encrypt(username, "UserData"));
        // The email is derived from the username, so a username of "peter" gives an address that
        // starts with "peter@". The own-account and team tests read this value back.
        cmd.Parameters.AddWithValue("@e", server.Enc.Encrypt(username + "@example.sk", "UserData"));
        // CreatedAt is stored as an ISO 8601 round-trip ("o") text timestamp, set five minutes in
        // the past.
        cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.AddMinutes(-5).ToString("o"));
        cmd.Parameters.AddWithValue("@o", owner ? 1 : 0);
        // ExecuteScalar returns the row id as a 64-bit integer, which is narrowed to int for the
        // route paths and JSON comparisons.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Inserts the profile, then signs it in through the fixture. The returned client is already
    /// authenticated as the new profile, so a test can act both as owner and as the new profile.
    /// </summary>
    private async Task<(int Id, HttpClient Client)> NewProfileAsync(string fullName, string username, string password, bool owner = false)
    {
        int id = AddProfile(_server, fullName, username, password, owner);
        return (id, Bearer(_server, await _server.SignInAsync(id, password)));
    }

    /// <summary>
    /// Returns the first column of the first row. A missing row comes back as null from
    /// ExecuteScalar and is mapped to DBNull.Value, the same value a SQL NULL gives, so tests
    /// compare both cases against DBNull. SQLite integers arrive as long, which is why assertions
    /// use 1L and 0L.
    /// </summary>
    private static object Scalar(ServerFixture server, string sql, params (string, object)[] args)
    {
        using var conn = server.OpenDb();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v);
        return cmd.ExecuteScalar() ?? DBNull.Value;
    }

    // RFC 6238 (SHA-1, 6 digits, 30 s), as a phone's authenticator app computes it.
    private static string Totp(string base32Secret)
    {
        // Standard base32 alphabet: a character's index is its 5-bit value.
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        // Trailing '=' padding is dropped, and each character becomes a 5-bit binary string, so a
        // 16-character secret gives 80 bits.
        var bits = string.Concat(base32Secret.TrimEnd('=').Select(ch => Convert.ToString(alphabet.IndexOf(ch), 2).PadLeft(5, '0')));
        // Bits are packed 8 at a time and any remainder shorter than a byte is discarded. For
        // example, 80 bits give 10 key bytes.
        byte[] key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        // The moving factor is the number of whole 30-second steps since the Unix epoch; at 95
        // seconds the step is 3. It is an 8-byte long.
        byte[] counter = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        // The counter must be hashed in big-endian order, so the bytes are reversed on
        // little-endian machines.
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        byte[] h = HMACSHA1.HashData(key, counter);
        // Dynamic truncation takes the offset from the low 4 bits of the last HMAC byte (0 to 15).
        // SHA-1 gives 20 bytes, so o + 3 is at most 18 and stays in range.
        int o = h[^1] & 15;
        // Masking the top bit gives a non-negative 31-bit number. Taking it modulo 10^6 and
        // formatting with D6 keeps leading zeros, so 42 becomes "000042".
        return ((((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3]) % 1_000_000).ToString("D6");
    }

    /// <summary>
    /// The begin call returns the new secret, and confirm receives a code computed from it at this
    /// moment. The OK assertion lets later steps assume the authenticator is enabled for that
    /// profile.
    /// </summary>
    private static async Task LinkAuthenticatorAsync(HttpClient c)
    {
        var (_, begin) = await PostAsync(c, "/api/2fa/setup-authenticator/begin");
        var (status, _) = await PostAsync(c, "/api/2fa/setup-authenticator/confirm", new { code = Totp(begin.GetProperty("secret").GetString()!) });
        Assert.Equal(HttpStatusCode.OK, status);
    }

    // ── Job 1: own account ──

    [Fact]
    public async Task Own_account_shows_the_profile_saves_changes_and_removes_the_authenticator()
    {
        var (id, c) = await NewProfileAsync("Mária Účtová", "maria", "Heslo-Marie-1");

        // The info route answers for the signed-in profile with decrypted fields. The company name
        // and seat limit come from the firm the fixture seeded.
        var (status, info) = await GetAsync(c, "/api/team/info");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(id, info.GetProperty("id").GetInt32());
        Assert.Equal("Mária Účtová", info.GetProperty("fullName").GetString());
        Assert.Equal("maria@example.sk", info.GetProperty("email").GetString());
        Assert.Equal("Advokátska kancelária Test", info.GetProperty("companyName").GetString());
        Assert.Equal(5, info.GetProperty("maxUsers").GetInt32());

        (status, _) = await SendAsync(c, HttpMethod.Put, "/api/team/profile",
            new { phone = "+421 900 123 456", hint = "  mačka  ", newPassword = "Nove-Heslo-2", currentPassword = "Heslo-Marie-1" });
        // The profile update carries phone, hint and a new password in one request, with the
        // current password as proof.
        Assert.Equal(HttpStatusCode.OK, status);
        (_, info) = await GetAsync(c, "/api/team/info");
        Assert.Equal("+421 900 123 456", info.GetProperty("phone").GetString());
        // The stored hint is trimmed: the surrounding spaces sent in the request are gone when it
        // is read back.
        Assert.Equal("mačka", info.GetProperty("hint").GetString());
        // Signing in with the new password is the check that the change was stored; the old
        // password is not used again.
        await _server.SignInAsync(id, "Nove-Heslo-2");

        // The same client c keeps working after its own password change, unlike the owner-driven
        // reset later in this file, which revokes the session.
        await LinkAuthenticatorAsync(c);
        (_, info) = await GetAsync(c, "/api/team/info");
        Assert.True(info.GetProperty("totpEnabled").GetBoolean());
        (status, _) = await PostAsync(c, "/api/auth/totp/remove", new { currentPassword = "Nove-Heslo-2" });
        Assert.Equal(HttpStatusCode.OK, status);
        (_, info) = await GetAsync(c, "/api/team/info");
        Assert.False(info.GetProperty("totpEnabled").GetBoolean());
        // Removal clears the stored secret to NULL, not only the enabled flag, so a later link
        // starts from a fresh secret.
        Assert.Equal(DBNull.Value, Scalar(_server, "SELECT TotpSecret FROM Users WHERE Id = @id", ("@id", id)));
    }

    [Fact]
    public async Task Password_change_and_authenticator_removal_need_the_current_password()
    {
        var (id, c) = await NewProfileAsync("Tomáš Opatrný", "tomas", "Heslo-Tomasa-1");
        // Without currentPassword the password change is refused with 400.
        var (status, body) = await SendAsync(c, HttpMethod.Put, "/api/team/profile", new { newPassword = "Ine-Heslo-2" });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        (status, _) = await SendAsync(c, HttpMethod.Put, "/api/team/profile", new { newPassword = "Ine-Heslo-2", currentPassword = "zle" });
        // A wrong current password is also a 400, not a 401, because the session itself is valid.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        (status, _) = await SendAsync(c, HttpMethod.Put, "/api/team/profile", new { clearPassword = true, currentPassword = "zle" });
        // clearPassword goes through the same current-password check as setting a new password.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        await _server.SignInAsync(id, "Heslo-Tomasa-1");   // unchanged

        // The authenticator is linked first so that the removal attempts below have something to
        // remove.
        await LinkAuthenticatorAsync(c);
        (status, body) = await PostAsync(c, "/api/auth/totp/remove", new { });
        // An empty body, with no current password, is refused.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        (status, _) = await PostAsync(c, "/api/auth/totp/remove", new { currentPassword = "zle" });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        // After both refused removals the flag is still 1, so neither attempt had a partial
        // effect.
        Assert.Equal(1L, Scalar(_server, "SELECT TotpEnabled FROM Users WHERE Id = @id", ("@id", id)));
    }

    [Fact]
    public async Task Backup_codes_are_generated_counted_and_one_signs_in_once_instead_of_the_authenticator()
    {
        var (id, c) = await NewProfileAsync("Lucia Záložná", "lucia", "Heslo-Lucie-1");

        // Generating codes needs the account password in the body field "password", not
        // "currentPassword".
        var (status, body) = await PostAsync(c, "/api/auth/backup-codes/generate", new { password = "zle" });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        // The wrong-password case is told apart by the machine-readable "code" field.
        Assert.Equal("WRONG_PASSWORD", body.GetProperty("code").GetString());
        (status, body) = await PostAsync(c, "/api/auth/backup-codes/generate", new { password = "Heslo-Lucie-1" });
        Assert.Equal(HttpStatusCode.OK, status);
        string[] first = body.GetProperty("codes").EnumerateArray().Select(e => e.GetString()!).ToArray();
        // Each generated set has ten codes.
        Assert.Equal(10, first.Length);
        // A new set replaces the old one.
        (_, body) = await PostAsync(c, "/api/auth/backup-codes/generate", new { password = "Heslo-Lucie-1" });
        string[] codes = body.GetProperty("codes").EnumerateArray().Select(e => e.GetString()!).ToArray();
        (status, body) = await GetAsync(c, "/api/auth/backup-codes/status");
        Assert.Equal(HttpStatusCode.OK, status);
        // Remaining counts only the newest set: ten, even though twenty codes were issued in
        // total.
        Assert.Equal(10, body.GetProperty("remaining").GetInt32());

        await LinkAuthenticatorAsync(c);
        // Login on the anonymous client uses the firm's login code, the profile id and the
        // password. With an authenticator linked it stops at the "totp" step and returns a partial
        // token instead of a session token.
        var (_, login) = await PostAsync(_server.Client, "/api/login",
            new { code = ServerFixture.LoginCode, userId = id, password = "Heslo-Lucie-1" });
        Assert.Equal("totp", login.GetProperty("step").GetString());
        string partial = login.GetProperty("partialToken").GetString()!;

        // Pre-login: no bearer token.
        (status, _) = await PostAsync(_server.Client, "/api/auth/verify-backup-code", new { partialToken = partial, code = first[0] });
        // A code from the replaced first set is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        (status, body) = await PostAsync(_server.Client, "/api/auth/verify-backup-code", new { partialToken = partial, code = codes[0] });
        // A valid backup code finishes the login in place of the authenticator and returns a full
        // session token plus the username.
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("lucia", body.GetProperty("username").GetString());
        using var signedIn = Bearer(_server, body.GetProperty("token").GetString()!);
        (status, body) = await GetAsync(signedIn, "/api/auth/backup-codes/status");
        Assert.Equal(HttpStatusCode.OK, status);
        // Using one code leaves nine of ten.
        Assert.Equal(9, body.GetProperty("remaining").GetInt32());

        // Used once; and only a partial (password-step) token is accepted.
        (status, _) = await PostAsync(_server.Client, "/api/auth/verify-backup-code", new { partialToken = partial, code = codes[0] });
        // The same code cannot be used twice.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        (status, _) = await PostAsync(_server.Client, "/api/auth/verify-backup-code",
            new { partialToken = signedIn.DefaultRequestHeaders.Authorization!.Parameter, code = codes[1] });
        Assert.Equal(HttpStatusCode.Unauthorized, status);

        // Wrong codes count as failed attempts: after ten, even a valid code waits.
        for (int i = 0; i < 10; i++)
            await PostAsync(_server.Client, "/api/auth/verify-backup-code", new { partialToken = partial, code = $"ZLY-{i:D4}" });
        (status, _) = await PostAsync(_server.Client, "/api/auth/verify-backup-code", new { partialToken = partial, code = codes[1] });
        // 429 is returned even for codes[1], which has never been used, so the limit is checked
        // before the code is.
        Assert.Equal((HttpStatusCode)429, status);
    }

    // ── Job 2: team (owner only) ──

    [Fact]
    public async Task Owner_lists_the_team_counts_seats_changes_a_role_resets_a_password_and_removes_a_profile()
    {
        // A client signed in as the fixture's seeded owner.
        using var owner = await _server.SignedInClientAsync();
        var (peterId, peter) = await NewProfileAsync("Peter Tímový", "peter", "Heslo-Petra-1");

        var (status, body) = await GetAsync(owner, "/api/team/users");
        Assert.Equal(HttpStatusCode.OK, status);
        // The list describes every profile of the firm and marks isOwner and isCurrentUser from
        // the caller's point of view.
        var users = body.GetProperty("users").EnumerateArray().ToList();
        var me = users.Single(u => u.GetProperty("id").GetInt32() == _server.OwnerId);
        Assert.True(me.GetProperty("isOwner").GetBoolean());
        Assert.True(me.GetProperty("isCurrentUser").GetBoolean());
        var p = users.Single(u => u.GetProperty("id").GetInt32() == peterId);
        Assert.Equal("Peter Tímový", p.GetProperty("fullName").GetString());
        Assert.Equal("peter", p.GetProperty("username").GetString());
        Assert.Equal("peter@example.sk", p.GetProperty("email").GetString());
        // The role defaults to "advocate" for a profile inserted without one.
        Assert.Equal("advocate", p.GetProperty("role").GetString());

        (_, body) = await GetAsync(owner, "/api/team/seat-count");
        // The seat baseline is read at run time, not assumed, because other tests in the shared
        // fixture add profiles.
        int used = body.GetProperty("usedSeats").GetInt32();
        (status, body) = await PostAsync(owner, $"/api/team/users/{peterId}/role", new { role = "trainee" });
        Assert.Equal(HttpStatusCode.OK, status);
        // "changed" reports that the role actually differed before the update.
        Assert.True(body.GetProperty("changed").GetBoolean());
        (_, body) = await GetAsync(owner, "/api/team/seat-count");
        Assert.Equal(used - 1, body.GetProperty("usedSeats").GetInt32());   // a trainee takes no seat
        // At least one trainee, not exactly one, since other tests may leave trainees behind.
        Assert.True(body.GetProperty("trainees").GetInt32() >= 1);

        (status, body) = await PostAsync(owner, $"/api/team/reset-password/{peterId}", new { tempPassword = "Docasne-Heslo-7" });
        // "cleared" is false because a temporary password was supplied rather than the password
        // being emptied.
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(body.GetProperty("cleared").GetBoolean());
        (status, _) = await GetAsync(peter, "/api/team/info");              // the old session is revoked
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        // The temporary password works at once for a fresh sign-in.
        using var peterAgain = Bearer(_server, await _server.SignInAsync(peterId, "Docasne-Heslo-7"));

        (status, body) = await SendAsync(owner, HttpMethod.Delete, $"/api/team/user/{peterId}");
        // Removal answers OK with removed set to true.
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("removed").GetBoolean());
        (_, body) = await GetAsync(owner, "/api/team/users");
        Assert.DoesNotContain(body.GetProperty("users").EnumerateArray(), u => u.GetProperty("id").GetInt32() == peterId);
        (status, _) = await GetAsync(peterAgain, "/api/team/info");
        // Removing the profile also revokes the session opened after the reset.
        Assert.Equal(HttpStatusCode.Unauthorized, status);
    }

    [Fact]
    public async Task Team_routes_refuse_a_profile_that_is_not_an_owner_and_the_owner_cannot_demote_or_remove_itself()
    {
        // The fixture's second profile is not an owner, so every owner-only route below must
        // answer 403.
        using var second = await _server.SignedInClientAsync(_server.SecondId);
        Assert.Equal(HttpStatusCode.Forbidden, (await GetAsync(second, "/api/team/users")).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await GetAsync(second, "/api/team/seat-count")).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await PostAsync(second, $"/api/team/users/{_server.OwnerId}/role", new { role = "trainee" })).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await PostAsync(second, $"/api/team/reset-password/{_server.OwnerId}", new { tempPassword = "x" })).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(second, HttpMethod.Delete, $"/api/team/user/{_server.OwnerId}")).Status);
        // The ownership routes sit under /team without the /api prefix but apply the same owner
        // check.
        Assert.Equal(HttpStatusCode.Forbidden, (await PostAsync(second, $"/team/transfer-owner/{_server.SecondId}", new { })).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await GetAsync(second, "/team/owner-transfers")).Status);

        using var owner = await _server.SignedInClientAsync();
        var (status, body) = await PostAsync(owner, $"/api/team/users/{_server.OwnerId}/role", new { role = "trainee" });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        // Self-demotion is refused with the error carried in "errorKey", not in "code".
        Assert.Equal("team_err_role_self", body.GetProperty("errorKey").GetString());
        // A role name outside the accepted set is a 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync(owner, $"/api/team/users/{_server.SecondId}/role", new { role = "boss" })).Status);
        // An unknown profile id gives 404; the test relies on id 9999 not existing.
        Assert.Equal(HttpStatusCode.NotFound, (await PostAsync(owner, "/api/team/users/9999/role", new { role = "advocate" })).Status);
        // The owner cannot remove its own profile.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(owner, HttpMethod.Delete, $"/api/team/user/{_server.OwnerId}")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(owner, HttpMethod.Delete, "/api/team/user/9999")).Status);
        // After all the refused calls the seeded owner is still an owner.
        Assert.Equal(1L, Scalar(_server, "SELECT IsOwner FROM Users WHERE Id = @id", ("@id", _server.OwnerId)));
    }

    // ── Job 3: ownership ──

    [Fact]
    public async Task Ownership_is_shared_then_handed_over_with_notices_history_and_acknowledgement()
    {
        using var owner = await _server.SignedInClientAsync();
        var (zuzanaId, zuzana) = await NewProfileAsync("Zuzana Nová", "zuzana", "Heslo-Zuzany-1");
        // Only Karol's id is needed; his signed-in client is discarded.
        var (karolId, _) = await NewProfileAsync("Karol Ďalší", "karol", "Heslo-Karola-1");

        // Without stepDown the giver keeps ownership and the recipient becomes a co-owner. The
        // reply names the recipient.
        var (status, body) = await PostAsync(owner, $"/team/transfer-owner/{zuzanaId}", new { });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(body.GetProperty("steppedDown").GetBoolean());
        Assert.Equal("Zuzana Nová", body.GetProperty("name").GetString());

        (status, body) = await GetAsync(zuzana, "/team/owner-notices");
        Assert.Equal(HttpStatusCode.OK, status);
        // isOwner here reflects the database, even though her session token was issued before the
        // transfer.
        Assert.True(body.GetProperty("isOwner").GetBoolean());
        var notice = body.GetProperty("notices").EnumerateArray().Single();
        // A "shared" notice names the profile that gave ownership.
        Assert.Equal("shared", notice.GetProperty("kind").GetString());
        Assert.Equal("Ján Majiteľ", notice.GetProperty("fromName").GetString());
        // Her session still says "not an owner": a fresh token comes with the notices.
        using var zuzanaOwner = Bearer(_server, body.GetProperty("token").GetString()!);
        (status, body) = await PostAsync(zuzanaOwner, "/team/owner-notices/acknowledge");
        // Acknowledging answers with the number of notices marked as seen.
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(1, body.GetProperty("acknowledged").GetInt32());
        (_, body) = await GetAsync(zuzanaOwner, "/team/owner-notices");
        // Acknowledged notices are no longer listed.
        Assert.Empty(body.GetProperty("notices").EnumerateArray());

        // Handover: she steps down in favour of Karol.
        (status, body) = await PostAsync(zuzanaOwner, $"/team/transfer-owner/{karolId}", new { stepDown = true });
        // With stepDown the caller loses ownership, and the reply carries a replacement token that
        // reflects the new role.
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("steppedDown").GetBoolean());
        Assert.NotNull(body.GetProperty("token").GetString());
        // The database confirms she is no longer an owner.
        Assert.Equal(0L, Scalar(_server, "SELECT IsOwner FROM Users WHERE Id = @id", ("@id", zuzanaId)));
        (_, body) = await GetAsync(zuzanaOwner, "/team/owner-notices");
        // After stepping down she gets a single "lost" notice, still readable through her earlier
        // token.
        Assert.Equal("lost", body.GetProperty("notices").EnumerateArray().Single().GetProperty("kind").GetString());

        (status, body) = await GetAsync(owner, "/team/owner-transfers");
        // The original owner still sees the full transfer history of the firm.
        Assert.Equal(HttpStatusCode.OK, status);
        var transfers = body.GetProperty("transfers").EnumerateArray().ToList();
        // The step-down transfer records steppedDown and the name of the profile that gave up
        // ownership.
        Assert.Contains(transfers, t => t.GetProperty("toUserId").GetInt32() == karolId && t.GetProperty("steppedDown").GetBoolean()
                                        && t.GetProperty("fromName").GetString() == "Zuzana Nová");
        // The earlier sharing transfer is recorded with kind "handover".
        Assert.Contains(transfers, t => t.GetProperty("toUserId").GetInt32() == zuzanaId && t.GetProperty("kind").GetString() == "handover");
    }

    [Fact]
    public async Task Emergency_owner_claim_goes_to_the_licensing_service_and_its_refusal_changes_nothing()
    {
        using var second = await _server.SignedInClientAsync(_server.SecondId);
        using var owner = await _server.SignedInClientAsync();
        // The transfer count is taken first so the end of the test can show that no row was added.
        long transfersBefore = (long)Scalar(_server, "SELECT COUNT(*) FROM OwnerTransfers");

        // An existing owner cannot start a claim.
        Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync(owner, "/api/team/claim-ownership/request", new { activationCode = "LIC-1" })).Status);
        // A claim without an activation code is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync(second, "/api/team/claim-ownership/request", new { })).Status);
        // Confirming a claim without the emailed or sent code is refused before the licensing
        // service is asked.
        Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync(second, "/api/team/claim-ownership", new { activationCode = "LIC-1" })).Status);

        // The stand-in refuses (403); the refusal is passed through.
        var (status, body) = await PostAsync(second, "/api/team/claim-ownership/request", new { activationCode = "LIC-1", lang = "sk" });
        // The licensing service's 403 is passed on as the route's own status.
        Assert.Equal(HttpStatusCode.Forbidden, status);
        // The error text comes from the service's reply in the requested language and is checked
        // only by a fragment.
        Assert.Contains("odmietnut", body.GetProperty("error").GetString());
        (status, _) = await PostAsync(second, "/api/team/claim-ownership", new { activationCode = "LIC-1", code = "123456" });
        // The confirm step is refused the same way, even with a code supplied.
        Assert.Equal(HttpStatusCode.Forbidden, status);

        // The claimant is not made an owner.
        Assert.Equal(0L, Scalar(_server, "SELECT IsOwner FROM Users WHERE Id = @id", ("@id", _server.SecondId)));
        // No ownership transfer row is written.
        Assert.Equal(transfersBefore, (long)Scalar(_server, "SELECT COUNT(*) FROM OwnerTransfers"));
    }

    [Fact]
    public async Task Within_seven_days_of_an_emergency_claim_the_claimant_cannot_reset_or_remove_an_earlier_owner()
    {
        // Its own server: the claim window covers the whole firm.
        var server = new ServerFixture();
        // A private server whose process and data are released in the finally block even when an
        // assertion fails.
        await server.InitializeAsync();
        try
        {
            // The state a verified claim leaves (VerifyOwnerClaimAsync on HTTP 200 from the licensing service):
            // the claimant is an owner, an 'emergency' transfer, and the owners present at the claim recorded.
            using (var conn = server.OpenDb())
            using (var cmd = conn.CreateCommand())
            {
                // The second profile becomes an owner through an 'emergency' transfer with giver
                // 0, dated one day ago, inside the seven-day window. last_insert_rowid in the
                // third statement is the new OwnerTransfers id, which links the protection row for
                // the pre-existing owner to that transfer.
                cmd.CommandText = @"UPDATE Users SET IsOwner = 1 WHERE Id = @claimant;
                    INSERT INTO OwnerTransfers (CompanyId, FromUserId, ToUserId, SteppedDown, TransferredAt, Kind)
                    VALUES (@cid, 0, @claimant, 0, @at, 'emergency');
                    INSERT INTO OwnerClaimProtections (TransferId, UserId) VALUES (last_insert_rowid(), @owner);";
                cmd.Parameters.AddWithValue("@claimant", server.SecondId);
                cmd.Parameters.AddWithValue("@owner", server.OwnerId);
                cmd.Parameters.AddWithValue("@cid", server.CompanyId);
                // One day back keeps the transfer inside the seven-day window.
                cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.AddDays(-1).ToString("o"));
                cmd.ExecuteNonQuery();
            }
            // The claimant signs in after the update, so its session belongs to an owner.
            using var claimant = await server.SignedInClientAsync(server.SecondId);
            var (status, body) = await PostAsync(claimant, $"/api/team/reset-password/{server.OwnerId}", new { tempPassword = "ukradnute" });
            // The reset is refused with 409 and a window-specific code.
            Assert.Equal(HttpStatusCode.Conflict, status);
            Assert.Equal("team_err_claim_window_reset", body.GetProperty("code").GetString());
            // The reply states that the caller is an owner, which shows the refusal comes from the
            // claim window and not from a missing role.
            Assert.True(body.GetProperty("isOwner").GetBoolean());
            (status, body) = await SendAsync(claimant, HttpMethod.Delete, $"/api/team/user/{server.OwnerId}");
            Assert.Equal(HttpStatusCode.Conflict, status);
            Assert.Equal("team_err_claim_window_remove", body.GetProperty("code").GetString());
            // The protected owner's password still works.
            await server.SignInAsync(server.OwnerId, ServerFixture.OwnerPassword);   // untouched

            // The owner who was there before the claim may act on the claimant.
            using var earlier = await server.SignedInClientAsync();
            (status, _) = await PostAsync(earlier, $"/api/team/reset-password/{server.SecondId}", new { tempPassword = "Nove-Heslo-5" });
            // The protection runs one way: the earlier owner may reset the claimant's password.
            Assert.Equal(HttpStatusCode.OK, status);

            // Eight days on, the window is over.
            using (var conn = server.OpenDb())
            using (var cmd = conn.CreateCommand())
            {
                // Every emergency transfer is moved eight days back; this server has only the one
                // inserted above.
                cmd.CommandText = "UPDATE OwnerTransfers SET TransferredAt = @at WHERE Kind = 'emergency'";
                cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.AddDays(-8).ToString("o"));
                cmd.ExecuteNonQuery();
            }
            // The claimant signs in with the password the earlier owner just set.
            using var claimantLater = Bearer(server, await server.SignInAsync(server.SecondId, "Nove-Heslo-5"));
            (status, _) = await PostAsync(claimantLater, $"/api/team/reset-password/{server.OwnerId}", new { tempPassword = "Po-Okne-Heslo-6" });
            // Outside the window the claimant, still an owner, may reset the earlier owner's
            // password.
            Assert.Equal(HttpStatusCode.OK, status);
        }
        finally
        {
            await server.DisposeAsync();
        }
    }

    // ── Job 4: settings ──

    [Fact]
    public async Task Settings_paths_signature_calendar_and_deadline_days_are_saved_and_read_back()
    {
        using var owner = await _server.SignedInClientAsync();
        // The documents folder is set with an absolute path.
        var (status, body) = await PostAsync(owner, "/settings/path", new { path = "/data/spisy" });
        Assert.Equal(HttpStatusCode.OK, status);
        (_, body) = await GetAsync(owner, "/settings/path");
        Assert.Equal("/data/spisy", body.GetProperty("path").GetString());

        (status, _) = await PostAsync(owner, "/settings/extra-paths", new { paths = new[] { "/data/archiv", "/mnt/nas spisy" } });
        Assert.Equal(HttpStatusCode.OK, status);
        (_, body) = await GetAsync(owner, "/settings/extra-paths");
        // The extra paths come back in the order sent, including a path that contains a space.
        Assert.Equal(new[] { "/data/archiv", "/mnt/nas spisy" }, body.GetProperty("paths").EnumerateArray().Select(e => e.GetString()).ToArray());

        // A complete image data URL; the read-back must match it character for character.
        const string png = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";
        (status, _) = await PostAsync(owner, "/api/settings/signature-image", new { dataUrl = png });
        Assert.Equal(HttpStatusCode.OK, status);
        (_, body) = await GetAsync(owner, "/settings/signature");
        // The signature is returned as the same data URL that was stored.
        Assert.Equal(png, body.GetProperty("dataUrl").GetString());
        (status, _) = await SendAsync(owner, HttpMethod.Delete, "/api/settings/signature-image");
        Assert.Equal(HttpStatusCode.OK, status);
        (_, body) = await GetAsync(owner, "/settings/signature");
        // After deletion the route still answers, with an empty dataUrl rather than a missing
        // field.
        Assert.Equal("", body.GetProperty("dataUrl").GetString());

        (status, _) = await PostAsync(owner, "/api/settings/gcal-credentials", new { clientId = "123.apps.googleusercontent.com", clientSecret = "tajomstvo" });
        // The calendar credentials are saved.
        Assert.Equal(HttpStatusCode.OK, status);
        (_, body) = await GetAsync(owner, "/api/settings/gcal-credentials");
        Assert.Equal("123.apps.googleusercontent.com", body.GetProperty("clientId").GetString());
        // The client secret is returned in readable form to the owner.
        Assert.Equal("tajomstvo", body.GetProperty("clientSecret").GetString());
        (status, _) = await PostAsync(owner, "/api/settings/gcal-token", new { refreshToken = "1//obnovovaci" });
        Assert.Equal(HttpStatusCode.OK, status);
        (_, body) = await GetAsync(owner, "/api/settings/gcal-token");
        // The refresh token is returned exactly as stored.
        Assert.Equal("1//obnovovaci", body.GetProperty("refreshToken").GetString());

        (status, _) = await PostAsync(owner, "/api/settings/deadline-alert-days", new { days = 7 });
        Assert.Equal(HttpStatusCode.OK, status);
        // The value is stored as text in AppSettings under the key deadline_alert_days.
        Assert.Equal("7", Scalar(_server, "SELECT Value FROM AppSettings WHERE Key = 'deadline_alert_days'"));
        // 31 days is outside the accepted range.
        Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync(owner, "/api/settings/deadline-alert-days", new { days = 31 })).Status);
        // A refused value leaves the previous setting in place.
        Assert.Equal("7", Scalar(_server, "SELECT Value FROM AppSettings WHERE Key = 'deadline_alert_days'"));
    }

    [Fact]
    public async Task Folder_settings_are_for_the_owner_and_need_an_absolute_path()
    {
        using var second = await _server.SignedInClientAsync(_server.SecondId);
        // Changing the documents folder is owner-only.
        Assert.Equal(HttpStatusCode.Forbidden, (await PostAsync(second, "/settings/path", new { path = "/tmp/cudzie" })).Status);
        // The extra paths use the same owner-only check.
        Assert.Equal(HttpStatusCode.Forbidden, (await PostAsync(second, "/settings/extra-paths", new { paths = new[] { "/tmp/cudzie" } })).Status);
        Assert.Equal(HttpStatusCode.OK, (await GetAsync(second, "/settings/path")).Status);   // reading is for every profile
        // Without a token even reading the folder is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(_server.Client, "/settings/path", new { path = "/tmp/cudzie" })).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await GetAsync(_server.Client, "/settings/path")).Status);

        using var owner = await _server.SignedInClientAsync();
        // A relative path is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync(owner, "/settings/path", new { path = "relativna/cesta" })).Status);
        // An empty path is refused too.
        Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync(owner, "/settings/path", new { path = "" })).Status);
        // The "as string" cast turns a missing row (DBNull) into null, so the check also holds
        // when no folder was ever stored.
        Assert.NotEqual("/tmp/cudzie", Scalar(_server, "SELECT Value FROM AppSettings WHERE Key = 'documents_folder'") as string);
        Assert.NotEqual("relativna/cesta", Scalar(_server, "SELECT Value FROM AppSettings WHERE Key = 'documents_folder'") as string);
    }

    [Fact]
    public async Task Smtp_settings_keep_the_password_encrypted_and_the_test_signs_in_to_the_server()
    {
        // Starts a listener on a free local port that accepts only this username and password.
        using var smtp = new SmtpResponder("kancelaria", "tajne-heslo");
        using var owner = await _server.SignedInClientAsync();

        // The first save deliberately uses a wrong password and turns off SSL for the plain local
        // listener.
        var (status, body) = await SendAsync(owner, HttpMethod.Put, "/api/settings/smtp", new
        {
            enabled = true, host = "127.0.0.1", port = smtp.Port, username = "kancelaria", password = "zle-heslo",
            useSsl = false, fromAddress = "kancelaria@example.sk", fromName = "AK Test"
        });
        Assert.Equal(HttpStatusCode.OK, status);
        (_, body) = await GetAsync(owner, "/api/settings/smtp");
        // The saved port and username are read back.
        Assert.Equal(smtp.Port, body.GetProperty("port").GetInt32());
        Assert.Equal("kancelaria", body.GetProperty("username").GetString());
        // The password is never returned by the settings route.
        Assert.False(body.TryGetProperty("password", out _));

        (status, body) = await PostAsync(owner, "/api/settings/smtp/test");
        // The test reports failure as 400, with the server's 535 rejection quoted in the error
        // text.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("535", body.GetProperty("error").GetString());

        // Only the password changes; the cached settings are dropped so the test uses it.
        (status, _) = await SendAsync(owner, HttpMethod.Put, "/api/settings/smtp", new { password = "tajne-heslo" });
        Assert.Equal(HttpStatusCode.OK, status);
        // The password is stored encrypted under the "SmtpPassword" context, as the next two
        // assertions show.
        string stored = (string)Scalar(_server, "SELECT Value FROM AppSettings WHERE Key = 'smtp_password_enc'");
        Assert.DoesNotContain("tajne-heslo", stored);
        Assert.Equal("tajne-heslo", _server.Enc.Decrypt(stored, "SmtpPassword"));
        (status, body) = await PostAsync(owner, "/api/settings/smtp/test");
        Assert.Equal(HttpStatusCode.OK, status);
        // SignedIn lists the usernames the listener accepted, so the test proves the new password
        // actually reached the server.
        Assert.Contains("kancelaria", smtp.SignedIn);

        // Nothing listens on the port any more.
        smtp.Dispose();
        (status, _) = await PostAsync(owner, "/api/settings/smtp/test");
        // With the listener stopped the connection fails, which also comes back as 400.
        Assert.Equal(HttpStatusCode.BadRequest, status);
    }

    [Fact]
    public async Task Installation_reset_from_the_owner_ends_the_program_and_the_next_start_wipes_the_database()
    {
        // Its own server: the reset ends the process.
        var server = new ServerFixture();
        // A private server, because the reset stops its process.
        await server.InitializeAsync();
        try
        {
            using var second = await server.SignedInClientAsync(server.SecondId);
            // Installation reset is owner-only.
            Assert.Equal(HttpStatusCode.Forbidden, (await PostAsync(second, "/settings/reset-installation", new { scopes = new[] { "database" } })).Status);
            using var owner = await server.SignedInClientAsync();
            // An unknown scope name is refused.
            Assert.Equal(HttpStatusCode.BadRequest, (await PostAsync(owner, "/settings/reset-installation", new { scopes = new[] { "nieco" } })).Status);

            var (status, body) = await PostAsync(owner, "/settings/reset-installation", new { scopes = new[] { "database" } });
            Assert.Equal(HttpStatusCode.OK, status);
            // The reset is only queued: the reply comes first and the process ends afterwards.
            Assert.True(body.GetProperty("queued").GetBoolean());
            // The queued reset is written as a manifest file in the fixture's temporary folder.
            string manifest = Path.Combine(server.TempFolder, "dynamicadvocate_reset.json");
            Assert.True(File.Exists(manifest));
            // Waits up to 15 seconds for the server process to exit by itself.
            Assert.True(server.Server!.WaitForExit(15000));

            // The next start carries out the manifest: the file is removed and the database scope
            // is emptied, so no profiles remain.
            await server.StartAsync();
            Assert.False(File.Exists(manifest));
            Assert.Equal(0L, (long)Scalar(server, "SELECT COUNT(*) FROM Users"));
        }
        finally
        {
            // Disposing stops the restarted server and releases its data.
            await server.DisposeAsync();
        }
    }

    // A small SMTP server for the connection test: greets, offers AUTH PLAIN/LOGIN, accepts one user.
    private sealed class SmtpResponder : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port, which is read back after Start.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly string _user, _password;
        public int Port { get; }
        /// <summary>
        /// Shared by every connection task; entries are added under a lock and read by the test
        /// afterwards.
        /// </summary>
        public List<string> SignedIn { get; } = new();

        public SmtpResponder(string user, string password)
        {
            _user = user;
            _password = password;
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // The accept loop runs in the background for the listener's lifetime.
            _ = Task.Run(AcceptAsync);
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                // Stopping the listener makes the pending accept throw, which ends the loop
                // quietly.
                try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
                // Each connection is served on its own task, so several connection tests can
                // overlap.
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            // The discard variable disposes the client when the session ends.
            using var _ = client;
            using var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII);
            // SMTP lines end in CRLF, and AutoFlush sends each reply at once, because the client
            // waits for it before sending the next command.
            using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            // Decodes a base64 argument as UTF-8 text after trimming whitespace.
            static string B64(string s) => Encoding.UTF8.GetString(Convert.FromBase64String(s.Trim()));
            async Task CheckAsync(string user, string password)
            {
                // Plain ordinal comparison of both values; only a match is recorded in SignedIn.
                bool ok = user == _user && password == _password;
                if (ok) lock (SignedIn) SignedIn.Add(user);
                await writer.WriteLineAsync(ok ? "235 2.7.0 Authentication successful" : "535 5.7.8 Authentication credentials invalid");
            }
            // 220 is the greeting a client waits for before sending EHLO.
            await writer.WriteLineAsync("220 localhost ESMTP");
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                // Commands are matched case-insensitively, while arguments are taken from the
                // original line so their base64 case is kept.
                string upper = line.ToUpperInvariant();
                // A 250 reply with a hyphen continues onto the next line; the last line advertises
                // the PLAIN and LOGIN mechanisms.
                if (upper.StartsWith("EHLO")) { await writer.WriteLineAsync("250-localhost"); await writer.WriteLineAsync("250 AUTH PLAIN LOGIN"); }
                else if (upper.StartsWith("AUTH PLAIN"))
                {
                    string[] parts = line.Split(' ');
                    // The PLAIN response may come on the AUTH line itself or, after an empty 334
                    // challenge, on the next line. Either way it ends up at index 2.
                    if (parts.Length < 3) { await writer.WriteLineAsync("334 "); parts = new[] { "", "", await reader.ReadLineAsync() ?? "" }; }
                    // The PLAIN payload is authorization id, username and password separated by
                    // NUL characters. For example, "\0kancelaria\0pw" splits into "", "kancelaria"
                    // and "pw", so f[1] is the user and f[2] the password.
                    string[] f = B64(parts[2]).Split('\0');
                    await CheckAsync(f[1], f[2]);
                }
                else if (upper.StartsWith("AUTH LOGIN"))
                {
                    // LOGIN sends two fixed base64 challenges; the client answers the first with
                    // the base64 username and the second with the base64 password.
                    await writer.WriteLineAsync("334 VXNlcm5hbWU6");
                    string user = B64(await reader.ReadLineAsync() ?? "");
                    await writer.WriteLineAsync("334 UGFzc3dvcmQ6");
                    await CheckAsync(user, B64(await reader.ReadLineAsync() ?? ""));
                }
                else if (upper.StartsWith("QUIT")) { await writer.WriteLineAsync("221 Bye"); return; }
                else await writer.WriteLineAsync("250 OK");
            }
        }

        /// <summary>
        /// Stopping the listener ends the accept loop. Connections that are already open end when
        /// their client quits or disconnects.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }
}
