/*
 * Registers the HTTP endpoints for a company's team of users, plus two helpers that read the Users
 * table. Self-service routes identify the caller with GetUserId and act only on that caller's own
 * row: reading the profile and seat usage, updating profile fields and password, and removing the
 * authenticator. Owner routes first resolve the caller through RequireOwner and then confine every
 * read or write to the owner's CompanyId. The password-reset and removal routes both write to the
 * shared userTokenVersions dictionary, and they do so only after their database transaction
 * commits. Personal fields are stored encrypted and pass through encSvc with the "UserData"
 * context in both directions.
 */
using System;
using System.Web;
using System.Windows.Forms;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Win32;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Cors;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Data.Sqlite;
using Microsoft.IdentityModel.Tokens;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.AspNetCore.Http.Features;
using System.Net.Mail;
using IxriRa.Core.Auth;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Web.WebView2.Core;
using Microsoft.AspNetCore.StaticFiles;
using Velopack;
using Velopack.Sources;
using System.Management;
using System.Linq.Expressions;
using IxriRa.Core;
using System.Net.Http;
using System.Linq;
using Microsoft.Toolkit.Uwp.Notifications;

namespace IxriRa.Sandbox
{
    internal partial class Program
    {
        // =========================================================
        // TEAM / MULTI-SEAT MANAGEMENT
        // =========================================================
        private static void MapTeamEndpoints(WebApplication app, string dbPath, EncryptionService encSvc,
                                             ConcurrentDictionary<int, long> userTokenVersions)
        {
            // Returns the caller's own profile joined to their company row. An id with no matching
            // user, or a user whose CompanyId has no company row, yields 404 because the inner
            // JOIN drops the row.
            app.MapGet("/api/team/info", (HttpContext ctx) => {
                int? userId = GetUserId(ctx);
                if (!userId.HasValue) return Results.Unauthorized();
                // Each handler opens its own connection and disposes it when the handler returns,
                // so no connection is shared between requests.
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                var cmd = conn.CreateCommand();
                // UsedSeats counts company users whose role, lower-cased, is not 'trainee', and a
                // NULL role counts as 'advocate'. For roles 'Advocate', NULL and 'TRAINEE' the
                // count is 2. The column order here must match the ordinals read below, where
                // index 12 is PasswordHint.
                cmd.CommandText = @"
                    SELECT u.FullNameEncrypted, u.UsernameEncrypted, u.EmailEncrypted,
                           u.PhoneEncrypted, u.PasswordHash,
                           u.TotpEnabled, u.EmailTwoFaEnabled, u.CreatedAt, u.LastLoginAt,
                           c.CompanyName, c.MaxUsers,
                           (SELECT COUNT(*) FROM Users u2 WHERE u2.CompanyId = u.CompanyId
                                AND LOWER(COALESCE(u2.Role,'advocate')) <> 'trainee') as UsedSeats,
                           u.PasswordHint
                    FROM Users u
                    JOIN Companies c ON c.Id = u.CompanyId
                    WHERE u.Id = @id";
                cmd.Parameters.AddWithValue("@id", userId);
                using var reader = cmd.ExecuteReader();
                // No row here means the user or the company is missing, so 404 rather than 401.
                if (!reader.Read()) return Results.NotFound();
                // The hint is read and returned as stored, without decryption, matching the plain
                // trimmed text the profile update writes.
                var hint = reader.IsDBNull(12) ? "" : reader.GetString(12);
                // Only the password hash's presence is exposed, never the hash itself. NULL text
                // columns become "" before Decrypt, while integer columns 5, 6, 10 and 11 are read
                // without a NULL check.
                return Results.Ok(new {
                    id = userId,
                    fullName          = encSvc.Decrypt(reader.IsDBNull(0) ? "" : reader.GetString(0), "UserData"),
                    username          = encSvc.Decrypt(reader.IsDBNull(1) ? "" : reader.GetString(1), "UserData"),
                    email             = encSvc.Decrypt(reader.IsDBNull(2) ? "" : reader.GetString(2), "UserData"),
                    phone             = encSvc.Decrypt(reader.IsDBNull(3) ? "" : reader.GetString(3), "UserData"),
                    hasPassword       = !string.IsNullOrEmpty(reader.IsDBNull(4) ? "" : reader.GetString(4)),
                    totpEnabled       = reader.GetInt32(5) == 1,
                    emailTwoFaEnabled = reader.GetInt32(6) == 1,
                    createdAt         = reader.IsDBNull(7) ? "" : reader.GetString(7),
                    lastLoginAt       = reader.IsDBNull(8) ? "" : reader.GetString(8),
                    companyName       = reader.IsDBNull(9) ? "" : reader.GetString(9),
                    maxUsers          = reader.GetInt32(10),
                    usedSeats         = reader.GetInt32(11),
                    hint              = hint
                });
            });

            // Disables TOTP for the caller and clears its secret. Other 2FA settings and the token
            // version are left unchanged.
            app.MapPost("/api/auth/totp/remove", async (HttpContext ctx) => {
                int? userId = GetUserId(ctx);
                if (!userId.HasValue) return Results.Unauthorized();
                var body = await ParseBodyAsync(ctx);
                // A missing or JSON-null currentPassword becomes null and fails the whitespace
                // check below whenever a password is set.
                string? currentPassword = body.TryGetProperty("currentPassword", out var cpw) ? cpw.GetString() : null;
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                // Removing the authenticator requires the current password, so a
                // session token alone cannot drop the second factor.
                using (var checkCmd = conn.CreateCommand()) {
                    checkCmd.CommandText = "SELECT PasswordHash FROM Users WHERE Id = @id";
                    checkCmd.Parameters.AddWithValue("@id", userId);
                    string storedHash;
                    using (var rr = checkCmd.ExecuteReader()) {
                        // A token whose user row no longer exists is treated as unauthenticated.
                        if (!rr.Read()) return Results.Unauthorized();
                        storedHash = rr.IsDBNull(0) ? "" : rr.GetString(0);
                    }
                    // Accounts with no password at all skip verification (nothing to verify).
                    if (!string.IsNullOrEmpty(storedHash)) {
                        if (string.IsNullOrWhiteSpace(currentPassword))
                            return Results.BadRequest(new { error = "Current password is required to remove the authenticator app." });
                        if (!PasswordHasher.Verify(currentPassword, storedHash))
                            return Results.BadRequest(new { error = "Current password is incorrect." });
                    }
                }
                // This line is reached only when the account has no password or the supplied one
                // verified.
                var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE Users SET TotpEnabled = 0, TotpSecret = NULL WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", userId);
                cmd.ExecuteNonQuery();
                return Results.Ok(new { message = "Authenticator app removed." });
            });


            // Partially updates the caller's profile. Any field absent from the body, or sent as
            // JSON null, is left untouched, while an empty string is written as an encrypted empty
            // value.
            app.MapPut("/api/team/profile", async (HttpContext ctx) => {
                int? userId = GetUserId(ctx);
                if (!userId.HasValue) return Results.Unauthorized();
                var body = await ParseBodyAsync(ctx);
                string? fullName        = body.TryGetProperty("fullName",        out var fn) ? fn.GetString() : null;
                string? username        = body.TryGetProperty("username",        out var un) ? un.GetString() : null;
                string? email           = body.TryGetProperty("email",           out var em) ? em.GetString() : null;
                string? phone           = body.TryGetProperty("phone",           out var ph) ? ph.GetString() : null;
                string? newPassword     = body.TryGetProperty("newPassword",     out var np) ? np.GetString() : null;
                string? currentPassword = body.TryGetProperty("currentPassword", out var cp) ? cp.GetString() : null;
                string? hint            = body.TryGetProperty("hint",            out var ht) ? ht.GetString() : null;

                // The password step and the field update below run as separate statements without
                // a shared transaction, so a password change can commit even if the field update
                // fails.
                using var conn = OpenDb(dbPath);

                // Password change requires current password verification.
                // "Remove password" goes through the same gate (clearPassword +
                // currentPassword) so a stolen token can't silently wipe the
                // primary login factor.
                bool clearPw = body.TryGetProperty("clearPassword", out var cp2) && cp2.ValueKind == JsonValueKind.True;
                // A whitespace-only newPassword without clearPassword skips this whole block, so
                // the password is not changed and no current password is asked for.
                if (!string.IsNullOrWhiteSpace(newPassword) || clearPw) {
                    using var checkCmd = conn.CreateCommand();
                    checkCmd.CommandText = "SELECT PasswordHash FROM Users WHERE Id = @id";
                    checkCmd.Parameters.AddWithValue("@id", userId);
                    string storedHash;
                    using (var rr = checkCmd.ExecuteReader()) {
                        if (!rr.Read()) return Results.Unauthorized();
                        storedHash = rr.IsDBNull(0) ? "" : rr.GetString(0);
                    }
                    // Accounts with no password at all skip verification (nothing to verify).
                    if (!string.IsNullOrEmpty(storedHash)) {
                        if (string.IsNullOrWhiteSpace(currentPassword))
                            return Results.BadRequest(new { error = "Current password is required to change it." });
                        if (!PasswordHasher.Verify(currentPassword, storedHash))
                            return Results.BadRequest(new { error = "Current password is incorrect." });
                    }
                    // When clearPassword is true and a newPassword is also sent, clearing wins and
                    // the empty string is stored. An empty hash is what the other handlers read as
                    // "no password".
                    using var pwCmd = conn.CreateCommand();
                    pwCmd.CommandText = "UPDATE Users SET PasswordHash = @ph WHERE Id = @id";
                    // The null-forgiving operator holds because this branch is only taken with a
                    // non-blank newPassword or with clearPw, and the Hash call only runs when
                    // clearPw is false.
                    pwCmd.Parameters.AddWithValue("@ph", clearPw ? "" : PasswordHasher.Hash(newPassword!));
                    pwCmd.Parameters.AddWithValue("@id", userId);
                    pwCmd.ExecuteNonQuery();
                }

                // Build update fields
                var fields = new List<string>();
                // Each present field adds a SET fragment and its parameter to this one command.
                // The "@ph" name here is independent of pwCmd's "@ph" because they are different
                // commands.
                var cmd = conn.CreateCommand();
                if (fullName != null) {
                    fields.Add("FullNameEncrypted = @fn");
                    cmd.Parameters.AddWithValue("@fn", encSvc.Encrypt(fullName, "UserData"));
                }
                if (username != null) {
                    fields.Add("UsernameEncrypted = @un");
                    cmd.Parameters.AddWithValue("@un", encSvc.Encrypt(username, "UserData"));
                }
                if (email != null) {
                    fields.Add("EmailEncrypted = @em");
                    cmd.Parameters.AddWithValue("@em", encSvc.Encrypt(email, "UserData"));
                }
                if (phone != null) {
                    fields.Add("PhoneEncrypted = @ph");
                    cmd.Parameters.AddWithValue("@ph", encSvc.Encrypt(phone, "UserData"));
                }
                // Unlike the other fields, the hint is trimmed and stored unencrypted.
                if (hint != null) {                                             // Password hint — optional
                    fields.Add("PasswordHint = @hint");
                    cmd.Parameters.AddWithValue("@hint", hint.Trim());
                }
                if (fields.Count > 0) {
                    // Only fixed column fragments are concatenated, and all values are bound as
                    // parameters. With only email and hint present this becomes "UPDATE Users SET
                    // EmailEncrypted = @em, PasswordHint = @hint WHERE Id = @id".
                    cmd.CommandText = $"UPDATE Users SET {string.Join(", ", fields)} WHERE Id = @id";
                    cmd.Parameters.AddWithValue("@id", userId);
                    cmd.ExecuteNonQuery();
                }
                // The response is the same whether or not any field or the password actually
                // changed.
                return Results.Ok(new { message = "Profile updated." });
            });
            
            // Lists every user in the owner's company in ascending Id order, with names, handles,
            // role and login state.
            app.MapGet("/api/team/users", (HttpContext ctx) => {
                using var conn = OpenDb(dbPath);
                // RequireOwner yields the caller's userId and companyId, or null, in which case
                // the response is 403 rather than 401.
                var owner = RequireOwner(ctx, conn);
                if (owner == null) return Results.Json(new { error = "Owner access required." }, statusCode: 403);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"SELECT Id, FullNameEncrypted, PasswordHash, IsOwner, LastLoginAt,
                                               LOWER(COALESCE(Role,'advocate'))
                                        FROM Users WHERE CompanyId = @cid ORDER BY Id";
                cmd.Parameters.AddWithValue("@cid", owner.Value.companyId);
                // Any stored role other than 'trainee' is reported as "advocate". For example,
                // 'ADMIN' lower-cases to 'admin' and is shown as "advocate".
                var rawUsers = new List<(int id, string name, bool hasPassword, bool isOwner, string lastLogin, string role)>();
                using (var reader = cmd.ExecuteReader()) {
                    while (reader.Read()) {
                        int uid = reader.GetInt32(0);
                        rawUsers.Add((
                            uid,
                            encSvc.Decrypt(reader.IsDBNull(1) ? "" : reader.GetString(1), "UserData"),
                            !string.IsNullOrEmpty(reader.IsDBNull(2) ? "" : reader.GetString(2)),
                            reader.GetInt32(3) == 1,
                            reader.IsDBNull(4) ? "" : reader.GetString(4),
                            reader.GetString(5) == "trainee" ? "trainee" : "advocate"));
                    }
                }
                // Keyed by UserId (never FullName — two advocates can share a name).
                var handles = UsernamesByUserId(
                    rawUsers.Select(x => (x.id, x.name)));
                // Every id in rawUsers was added to handles, so the indexer cannot miss. The
                // projection is lazy and runs during serialisation, after the connection is
                // disposed, but it reads only in-memory data.
                var users = rawUsers.Select(x => new {
                    id         = x.id,
                    fullName   = handles[x.id].fullName,
                    username   = handles[x.id].username,
                    email      = handles[x.id].email,
                    hasPassword = x.hasPassword,
                    isOwner    = x.isOwner,
                    role       = x.role,
                    lastLogin  = x.lastLogin,
                    isCurrentUser = x.id == owner.Value.userId
                });
                return Results.Ok(new { users });
            });
            
            // Reports seat usage for the owner's company, where trainees do not consume a seat.
            app.MapGet("/api/team/seat-count", (HttpContext ctx) => {
                using var conn = OpenDb(dbPath);
                var owner = RequireOwner(ctx, conn);
                if (owner == null) return Results.Json(new { error = "Owner access required." }, statusCode: 403);
                using var cmd = conn.CreateCommand();
                // All three figures come from one row of scalar subqueries, so reader.Read()
                // always yields a row. COUNT(*) is never NULL, while MaxUsers is NULL when no
                // company row exists.
                cmd.CommandText = @"SELECT (SELECT COUNT(*)  FROM Users     WHERE CompanyId = @cid),
                                           (SELECT COUNT(*)  FROM Users     WHERE CompanyId = @cid
                                              AND LOWER(COALESCE(Role,'advocate')) <> 'trainee'),
                                           (SELECT MaxUsers   FROM Companies WHERE Id        = @cid)";
                cmd.Parameters.AddWithValue("@cid", owner.Value.companyId);
                using var reader = cmd.ExecuteReader();
                reader.Read();
                int total = reader.GetInt32(0);
                int used  = reader.GetInt32(1);   // seats = advocates only (trainees don't consume one)
                int max   = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
                // trainees is derived as total minus used. For example, 5 users of whom 2 are
                // trainees gives usedSeats 3 and trainees 2.
                return Results.Ok(new { totalUsers = total, usedSeats = used, trainees = total - used, maxUsers = max });
            });
            
            // Lets an owner set a temporary password for, or clear the password of, a user in the
            // same company, revoking that user's sessions and second factors.
            app.MapPost("/api/team/reset-password/{id:int}", async (int id, HttpContext ctx) => {
                using var conn = OpenDb(dbPath);
                var owner = RequireOwner(ctx, conn);
                if (owner == null) return Results.Json(new { error = "Owner access required." }, statusCode: 403);

                var body = await ParseBodyAsync(ctx);
                // A missing, null or blank tempPassword means "clear the password" further down.
                string tempPassword = body.TryGetProperty("tempPassword", out var tp) ? tp.GetString() ?? "" : "";

                using var cmd = conn.CreateCommand();
                // Scopes the target to the owner's company. A user id from another company gets
                // the same 404 as a nonexistent one.
                cmd.CommandText = "SELECT 1 FROM Users WHERE Id = @id AND CompanyId = @cid";
                cmd.Parameters.AddWithValue("@id",  id);
                cmd.Parameters.AddWithValue("@cid", owner.Value.companyId);
                if (cmd.ExecuteScalar() == null) return Results.NotFound(new { error = "User not found." });

                // Refuse a password reset while the emergency owner-claim
                // protection window is active. 409 with a structured error so the
                // UI can name the reason.
                string? lockoutRefusal = OwnerClaimProtection.Refuse(
                    conn, null, owner.Value.companyId, owner.Value.userId, id, DateTimeOffset.UtcNow,
                    "have its password reset");
                // Refuse returns null when the action is allowed, or a message otherwise. The
                // check runs before any write, so a refusal changes nothing.
                if (lockoutRefusal != null) {
                    SLog($"[TEAM] Owner {owner.Value.userId} was refused a password reset for user {id}: " +
                         "within the emergency owner-claim protection window.");
                    // The 409 body carries a stable code and whether the target is an owner, so
                    // the client can word the refusal.
                    return Results.Json(
                        new { error = lockoutRefusal, code = "team_err_claim_window_reset",
                              isOwner = IsCompanyOwner(conn, owner.Value.companyId, id) },
                        statusCode: 409);
                }

                // Set the new password (or clear it), drop 2FA factors and bump the
                // token version, all in one transaction.
                bool clear = string.IsNullOrWhiteSpace(tempPassword);
                // The row update and both deletes commit together or not at all, so the user never
                // ends up with a new password while keeping old remember tokens or backup codes.
                using var t = conn.BeginTransaction();
                using (var set = conn.CreateCommand()) {
                    set.Transaction = t;
                    set.CommandText = @"UPDATE Users
                                            SET PasswordHash = @ph, TotpSecret = NULL,
                                                TotpEnabled = 0, EmailTwoFaEnabled = 0,
                                                TokenVersion = TokenVersion + 1
                                            WHERE Id = @id";
                    // The increment happens in SQL, so the new version is only known by reading it
                    // back after commit.
                    set.Parameters.AddWithValue("@ph", clear ? "" : PasswordHasher.Hash(tempPassword));
                    set.Parameters.AddWithValue("@id", id);
                    set.ExecuteNonQuery();
                }
                foreach (var sql in new[] {
                        "DELETE FROM RememberTokens WHERE UserId = @id",
                        "DELETE FROM BackupCodes    WHERE UserId = @id" }) {
                    using var del = conn.CreateCommand();
                    del.Transaction = t;
                    del.CommandText = sql;
                    del.Parameters.AddWithValue("@id", id);
                    del.ExecuteNonQuery();
                }
                // The cache is updated only after this commit, so it never holds a version the
                // database does not.
                t.Commit();
                // Refresh the cached token version after COMMIT.
                using (var readVersion = conn.CreateCommand()) {
                    // The read back after commit gives the value the database now holds. For
                    // example, a stored version of 4 becomes 5 and the cache is set to 5. A NULL
                    // TokenVersion stays NULL after the increment and leaves the cache untouched.
                    readVersion.CommandText = "SELECT TokenVersion FROM Users WHERE Id = @id";
                    readVersion.Parameters.AddWithValue("@id", id);
                    object? committedVersion = readVersion.ExecuteScalar();
                    if (committedVersion != null && committedVersion != DBNull.Value)
                        userTokenVersions[id] = Convert.ToInt64(committedVersion);
                }
                SLog($"[TEAM] Owner {owner.Value.userId} reset password for user {id} (cleared={clear}; sessions + 2FA revoked)");
                return Results.Ok(new { userId = id, cleared = clear });
            });
            
            // Lets an owner permanently delete another user in the same company, together with
            // that user's remember tokens and backup codes.
            app.MapDelete("/api/team/user/{id:int}", (int id, HttpContext ctx) => {
                using var conn = OpenDb(dbPath);
                var owner = RequireOwner(ctx, conn);
                if (owner == null) return Results.Json(new { error = "Owner access required." }, statusCode: 403);
                // Removing oneself is refused before any lookup, whatever the caller's other
                // rights.
                if (id == owner.Value.userId)
                    return Results.BadRequest(new { error = "You cannot remove your own account. Ask another owner to do it." });
                // scope check — target must be in the same firm
                using (var chk = conn.CreateCommand()) {
                    // This is the same company scope check as the reset route, and it also turns
                    // an unknown id into a 404.
                    chk.CommandText = "SELECT 1 FROM Users WHERE Id = @id AND CompanyId = @cid";
                    chk.Parameters.AddWithValue("@id",  id);
                    chk.Parameters.AddWithValue("@cid", owner.Value.companyId);
                    if (chk.ExecuteScalar() == null) return Results.NotFound(new { error = "User not found." });
                }

                // Refuse removal inside the emergency owner-claim protection window.
                // Before the transaction: nothing is touched.
                string? lockoutRefusal = OwnerClaimProtection.Refuse(
                    conn, null, owner.Value.companyId, owner.Value.userId, id, DateTimeOffset.UtcNow, "be removed");
                if (lockoutRefusal != null) {
                    SLog($"[TEAM] Owner {owner.Value.userId} was refused removal of user {id}: " +
                         "within the emergency owner-claim protection window.");
                    return Results.Json(
                        new { error = lockoutRefusal, code = "team_err_claim_window_remove",
                              isOwner = IsCompanyOwner(conn, owner.Value.companyId, id) },
                        statusCode: 409);
                }

                // The deletes run first and the owner count is checked afterwards inside the same
                // transaction, so the count already excludes the user being removed.
                using var t = conn.BeginTransaction();
                // Dependent rows are deleted before the user row, and all three statements share
                // the transaction so a rollback restores them together.
                foreach (var sql in new[] {
                        "DELETE FROM RememberTokens WHERE UserId = @id",
                        "DELETE FROM BackupCodes    WHERE UserId = @id",
                        "DELETE FROM Users          WHERE Id     = @id" }) {
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = t;
                    cmd.CommandText = sql;
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
                // The last owner must not be removable; refuse rather than strand the firm.
                using (var chk = conn.CreateCommand()) {
                    chk.Transaction = t;
                    // Counted through the transaction, this sees the pending delete. If the target
                    // was the company's only IsOwner = 1 row, the count is 0.
                    chk.CommandText = "SELECT COUNT(*) FROM Users WHERE CompanyId = @cid AND IsOwner = 1";
                    chk.Parameters.AddWithValue("@cid", owner.Value.companyId);
                    if (Convert.ToInt32(chk.ExecuteScalar()) < 1) {
                        t.Rollback();                             // nothing was changed
                        SLog($"[TEAM] Owner {owner.Value.userId} was REFUSED removal of user {id}: " +
                             "it would leave the firm with no owner. Nothing was changed.");
                        return Results.BadRequest(new { error = "A firm must always have at least one owner." });
                    }
                }
                // Reached only when at least one owner remains after the delete.
                t.Commit();
                // Instead of dropping the removed id from the cache, this stores long.MaxValue for
                // it, a value its real counter, now deleted with the row, will not hold.
                userTokenVersions[id] = long.MaxValue;
                SLog($"[TEAM] Owner {owner.Value.userId} deactivated user {id}.");
                return Results.Ok(new { userId = id, removed = true });
            });
        }

        // Login handle and e-mail of each listed user, keyed by UserId (never FullName — two advocates can share a name).
        private static Dictionary<int, (string fullName, string username, string email)> UsernamesByUserId(
            IEnumerable<(int id, string name)> users)
        {
            // Builds the display name, login handle and e-mail for each listed user. It runs one
            // query per user on a single connection that it opens and disposes itself.
            var handles = new Dictionary<int, (string fullName, string username, string email)>();
            using var conn = OpenDb(dbPath);
            // A repeated id overwrites its earlier entry, so the dictionary holds one entry per
            // distinct id.
            foreach (var (id, name) in users) {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT UsernameEncrypted, EmailEncrypted FROM Users WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", id);
                using var reader = cmd.ExecuteReader();
                // A user deleted between the listing and this lookup still gets an entry, with the
                // passed name and empty username and e-mail.
                bool found = reader.Read();
                handles[id] = (name,
                    found && !reader.IsDBNull(0) ? encSvc.Decrypt(reader.GetString(0), "UserData") : "",
                    found && !reader.IsDBNull(1) ? encSvc.Decrypt(reader.GetString(1), "UserData") : "");
            }
            return handles;
        }

        // Whether the profile a refused team action names is an owner (the UI words the refusal by it).
        private static bool IsCompanyOwner(SqliteConnection conn, int companyId, int userId)
        {
            // Tells whether a user is an owner of the given company. A user outside that company,
            // or a missing user, reads as not an owner.
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT IsOwner FROM Users WHERE Id = @id AND CompanyId = @cid";
            cmd.Parameters.AddWithValue("@id",  userId);
            cmd.Parameters.AddWithValue("@cid", companyId);
            // Microsoft.Data.Sqlite returns SQLite integers as long. A missing row gives null and
            // a NULL column gives DBNull, and both fail the pattern and return false.
            return cmd.ExecuteScalar() is long isOwner && isOwner == 1L;
        }
    }
}
