/*
 * Serves the owner, team and licence endpoints of the running server, plus two startup helpers. A
 * manual licence refresh runs at most once per 30-second window across concurrent callers, then
 * always reports the current read-only state. Role changes and the emergency owner claim both
 * write inside a SQLite transaction, re-count the firm's rows before committing, and roll back if
 * the firm would lose its last advocate or owner. The owner claim takes two calls: the request
 * call asks the licensing service for a one-time code, and the verify call sends that code back
 * before promoting the caller. The verify call then records an audit row, a snapshot and per-user
 * notices, and issues a fresh session token.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using IxriRa.Core;
using Velopack;

namespace IxriRa.Sandbox
{
    internal partial class Program
    {
        private sealed partial class ServerScope
        {
            internal async Task<IResult> RefreshLicenceNowAsync()
            {
                // Ticks are 100 ns units, so the 30-second window is 300,000,000 ticks. For
                // example, a call 10 s after the last claimed refresh skips the refresh, while a
                // call 31 s after it may claim a new one.
                long nowTicks = DateTime.UtcNow.Ticks;
                long lastTicks = Interlocked.Read(ref lastLicenceRefreshTicks);
                bool ran = false;
                // Interlocked.Read + the CompareExchange below claim the slot
                // atomically: two simultaneous opens of "Manage licence"
                // cannot both run a refresh or double-log it.
                if (TimeSpan.FromTicks(nowTicks - lastTicks).TotalSeconds >= 30d
                    && Interlocked.CompareExchange(ref lastLicenceRefreshTicks, nowTicks, lastTicks) == lastTicks)
                {
                    // The slot is claimed before the refresh runs and is not reset on failure, so
                    // a failed refresh still blocks retries for the rest of the 30 s window.
                    try
                    {
                        await MaybeRefreshLicenceAsync();
                        ran = true;
                    }
                    catch (Exception ex)
                    {
                        Program.SLog($"[LICENCE] Manual refresh failed ({ex.GetType().Name}): {ex.Message}");
                    }
                }
                // The state is read whether or not a refresh ran, so a throttled or failed call
                // still returns current data with refreshed = false.
                LicenceEndingState ending = ReadOnlyMode.Current();
                // PaidUntil and ReadOnlyFrom are sent as JSON null when unset instead of as
                // formatted dates.
                return Results.Ok(new
                {
                    refreshed = ran,
                    mode = LicenceEnding.WireName(ending.Mode),
                    paidUntil = ending.PaidUntil.HasValue ? LicenceEnding.Format(ending.PaidUntil.Value) : null,
                    readOnlyFrom = ending.ReadOnlyFrom.HasValue ? LicenceEnding.Format(ending.ReadOnlyFrom.Value) : null
                });
            }

            /// <summary>
            /// The null-forgiving operators assume dbPath, appFolder and encSvc were set before
            /// this is called. The loop receives the shared _backupCopyCts token, so cancelling
            /// that source is how it is signalled to stop.
            /// </summary>
            internal Task RunBackupCopyLoop() => Program.RunBackupCopyLoopAsync(dbPath!, appFolder!, encSvc!, Program._backupCopyCts.Token);

            /// <summary>
            /// Used as the continuation of Kestrel's start task, so it runs once that task
            /// completes, whether it succeeded or faulted.
            /// </summary>
            internal void OnKestrelStarted(Task t)
            {
                // On a faulted start only the inner exception is logged, with ?. guarding a
                // missing one, and the "online" line is skipped.
                if (t.IsFaulted)
                {
                    Program.SLog($"[FATAL] Kestrel failed to start: {t.Exception?.InnerException?.GetType().Name} {t.Exception?.InnerException?.Message}");
                    return;
                }
                Program.SLog($"[STARTUP] Kestrel online at {string.Join(", ", bindAddresses)}");
            }

            // /api/team/change-role — Owner demotes another
            // member of the same Company to 'trainee'. Promoting back to
            // 'advocate' is the reverse. We refuse the demotion if it would
            // leave the firm with zero non-Trainee accounts (someone has to
            // attribute cases). Demotion is also blocked when the caller is
            // changing THEIR OWN row — an Owner cannot strip themselves of
            // the only path to change roles.
            //
            // Body: { role: "advocate" | "trainee" }
            // Path: /api/team/change-role/{userId}
            internal async Task<IResult> ChangeRoleAsync(HttpContext ctx, int id)
            {
                using SqliteConnection db = Program.OpenDb(dbPath);
                (int OwnerId, int CompanyId)? owner = Program.RequireOwner(ctx, db);
                if (!owner.HasValue)
                {
                    // RequireOwner gives no value when the caller is not an owner, and that maps
                    // to 403 before the body is read.
                    return Results.Json(new { error = "Owner access required." }, statusCode: 403);
                }

                JsonElement body = await Program.ParseBodyAsync(ctx);
                // A missing or non-string role becomes "" and fails the check below. Other input
                // is trimmed and lower-cased, so " Trainee " is accepted as "trainee".
                string role = (body.TryGetProperty("role", out JsonElement roleProp) && roleProp.ValueKind == JsonValueKind.String
                    ? roleProp.GetString()
                    : null)?.Trim().ToLowerInvariant() ?? "";
                if (role != "advocate" && role != "trainee")
                {
                    return Results.BadRequest(new { error = "Role must be 'advocate' or 'trainee'." });
                }

                // Only self-demotion is refused. An owner setting their own role to "advocate"
                // falls through to the normal path.
                if (id == owner.Value.OwnerId && role == "trainee")
                {
                    Program.SLog($"[TEAM] Owner {owner.Value.OwnerId} was refused self-demotion to trainee.");
                    return Results.BadRequest(new
                    {
                        error = "An owner cannot mark their own profile as a trainee. Ask a fellow owner to do it, or transfer ownership first.",
                        errorKey = "team_err_role_self"
                    });
                }

                string currentRole;
                using (SqliteCommand cmd = db.CreateCommand())
                {
                    // Filtering on CompanyId makes users of other companies look missing, so they
                    // return 404. A NULL Role is read as 'advocate', the same rule the count query
                    // below uses.
                    cmd.CommandText = "SELECT LOWER(COALESCE(Role,'advocate')) FROM Users WHERE Id = @id AND CompanyId = @cid";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@cid", owner.Value.CompanyId);
                    // ExecuteScalar returns null when no row matches, which fails the string
                    // pattern.
                    if (cmd.ExecuteScalar() is not string found)
                    {
                        return Results.NotFound(new { error = "User not found." });
                    }
                    currentRole = found;
                }

                // Asking for the role a user already has returns changed = false without opening a
                // transaction or writing a log line.
                if (currentRole == role)
                {
                    return Results.Ok(new { id, role, changed = false });
                }

                // The update runs first and the firm is counted afterwards inside the same
                // transaction, so the count already sees the new role.
                using (SqliteTransaction tx = db.BeginTransaction())
                {
                    using (SqliteCommand update = db.CreateCommand())
                    {
                        update.Transaction = tx;
                        update.CommandText = "UPDATE Users SET Role = @r WHERE Id = @id AND CompanyId = @cid";
                        update.Parameters.AddWithValue("@r", role);
                        update.Parameters.AddWithValue("@id", id);
                        update.Parameters.AddWithValue("@cid", owner.Value.CompanyId);
                        update.ExecuteNonQuery();
                    }

                    using (SqliteCommand count = db.CreateCommand())
                    {
                        count.Transaction = tx;
                        count.CommandText = @"SELECT COUNT(*) FROM Users WHERE CompanyId = @cid
                                              AND LOWER(COALESCE(Role,'advocate')) <> 'trainee'";
                        count.Parameters.AddWithValue("@cid", owner.Value.CompanyId);
                        // Example: with two non-trainee users, demoting one leaves a count of 1
                        // and the change commits. If the target is the only non-trainee, the count
                        // is 0, the update is rolled back and the request gets 400.
                        if (Convert.ToInt32(count.ExecuteScalar()) < 1)
                        {
                            tx.Rollback();
                            Program.SLog($"[TEAM] Owner {owner.Value.OwnerId} was REFUSED marking user {id} as a trainee: "
                                + "it would leave the firm with no advocate. Nothing was changed.");
                            return Results.BadRequest(new
                            {
                                error = "A firm must always have at least one advocate.",
                                errorKey = "team_err_role_last_advocate"
                            });
                        }
                    }

                    tx.Commit();
                }

                Program.SLog($"[TEAM] Owner {owner.Value.OwnerId} set user {id}'s role to '{role}'.");
                return Results.Ok(new { id, role, changed = true });
            }

            internal async Task<IResult> RequestOwnerClaimAsync(HttpContext ctx)
            {
                int? userId = Program.GetUserId(ctx);
                if (!userId.HasValue)
                {
                    return Results.Unauthorized();
                }

                string activationCode;
                string lang;
                // JsonElement.GetString throws when the property is not a JSON string, so a wrong
                // type ends up in the catch as a 400. An absent or JSON-null lang falls back to
                // "sk".
                try
                {
                    JsonElement body = await Program.ParseBodyAsync(ctx);
                    activationCode = (body.TryGetProperty("activationCode", out JsonElement codeProp) ? codeProp.GetString() : null)?.Trim() ?? "";
                    lang = (body.TryGetProperty("lang", out JsonElement langProp) ? langProp.GetString() : null)?.Trim() ?? "sk";
                }
                catch
                {
                    return Results.BadRequest(new { error = "Invalid request body." });
                }

                if (activationCode.Length == 0)
                {
                    return Results.BadRequest(new { error = "The licence activation code is required." });
                }

                using SqliteConnection db = Program.OpenDb(dbPath);
                using (SqliteCommand cmd = db.CreateCommand())
                {
                    cmd.CommandText = "SELECT IsOwner FROM Users WHERE Id = @id";
                    cmd.Parameters.AddWithValue("@id", userId.Value);
                    // SQLite integers come back as long. When no row exists the scalar is null,
                    // fails the pattern, and the request proceeds.
                    if (cmd.ExecuteScalar() is long isOwner && isOwner == 1L)
                    {
                        return Results.BadRequest(new { error = "You are already an owner of this firm." });
                    }
                }

                // An empty firm login code means there is nothing to send to the licensing
                // service, so this is reported as 503 rather than as a client error.
                string firmCode = apiContext.GetFirmLoginCode(userId.Value);
                if (firmCode.Length == 0)
                {
                    Program.SLog($"[OWNCLAIM] User {userId} asked for a claim code but this installation has no firm login code.");
                    return Results.Json(new { error = "This installation is not linked to a licence." }, statusCode: 503);
                }

                Program.SLog($"[OWNCLAIM] User {userId} requested an emergency owner-claim code.");
                (int status, string json) = await PostToAdminAsync("/api/owner-claim/request", new
                {
                    loginCode = firmCode,
                    activationCode,
                    name = UserFullName(db, userId.Value),
                    lang
                });

                // Only 503 is replaced with a local message. Every other status, success included,
                // relays the service's JSON body and status code unchanged, and an empty body
                // becomes "{}".
                if (status == 503)
                {
                    return Results.Json(new { error = "Could not reach the licensing service." }, statusCode: 503);
                }
                return Results.Content(string.IsNullOrWhiteSpace(json) ? "{}" : json, "application/json", Encoding.UTF8, status);
            }

            internal async Task<IResult> VerifyOwnerClaimAsync(HttpContext ctx)
            {
                int? userId = Program.GetUserId(ctx);
                if (!userId.HasValue)
                {
                    return Results.Unauthorized();
                }

                string activationCode;
                string code;
                string lang;
                try
                {
                    JsonElement body = await Program.ParseBodyAsync(ctx);
                    activationCode = (body.TryGetProperty("activationCode", out JsonElement activationProp) ? activationProp.GetString() : null)?.Trim() ?? "";
                    code = (body.TryGetProperty("code", out JsonElement codeProp) ? codeProp.GetString() : null)?.Trim() ?? "";
                    lang = (body.TryGetProperty("lang", out JsonElement langProp) ? langProp.GetString() : null)?.Trim() ?? "sk";
                }
                catch
                {
                    return Results.BadRequest(new { error = "Invalid request body." });
                }

                // Both the licence activation code and the one-time code must be non-empty after
                // trimming before the service is contacted.
                if (activationCode.Length == 0 || code.Length == 0)
                {
                    return Results.BadRequest(new { error = "The licence code and the e-mailed code are both required." });
                }

                using SqliteConnection db = Program.OpenDb(dbPath);
                int companyId;
                using (SqliteCommand cmd = db.CreateCommand())
                {
                    cmd.CommandText = "SELECT CompanyId, IsOwner FROM Users WHERE Id = @id";
                    cmd.Parameters.AddWithValue("@id", userId.Value);
                    using SqliteDataReader reader = cmd.ExecuteReader();
                    // A token whose user row no longer exists is treated as unauthorised.
                    if (!reader.Read())
                    {
                        return Results.Unauthorized();
                    }
                    companyId = reader.GetInt32(0);
                    // The owner check runs here, before the service call, so an existing owner
                    // never spends a one-time code.
                    if (reader.GetInt32(1) == 1)
                    {
                        return Results.BadRequest(new { error = "You are already an owner of this firm." });
                    }
                }

                string firmCode = apiContext.GetFirmLoginCode(userId.Value);
                if (firmCode.Length == 0)
                {
                    return Results.Json(new { error = "This installation is not linked to a licence." }, statusCode: 503);
                }

                string name = UserFullName(db, userId.Value);
                (int status, string json) = await PostToAdminAsync("/api/owner-claim/verify", new
                {
                    loginCode = firmCode,
                    activationCode,
                    code,
                    name,
                    lang
                });

                if (status == 503)
                {
                    return Results.Json(new { error = "Could not reach the licensing service." }, statusCode: 503);
                }
                // Any non-200 reply from the service means the code was not accepted. It is logged
                // and passed back as-is, and no local change is made.
                if (status != 200)
                {
                    Program.SLog($"[OWNCLAIM] User {userId} was refused an emergency claim (HTTP {status}).");
                    return Results.Content(string.IsNullOrWhiteSpace(json) ? "{}" : json, "application/json", Encoding.UTF8, status);
                }

                // Round-trip ISO 8601 UTC text, stored as the transfer time.
                string now = DateTime.UtcNow.ToString("o");
                long transferId;
                // The promotion, owner count, audit row, snapshot and notices commit together. Any
                // early return rolls everything back, so no partial claim is left behind.
                using (SqliteTransaction tx = db.BeginTransaction())
                {
                    using (SqliteCommand promote = db.CreateCommand())
                    {
                        promote.Transaction = tx;
                        promote.CommandText = "UPDATE Users SET IsOwner = 1 WHERE Id = @id AND CompanyId = @cid";
                        promote.Parameters.AddWithValue("@id", userId.Value);
                        promote.Parameters.AddWithValue("@cid", companyId);
                        promote.ExecuteNonQuery();
                    }

                    using (SqliteCommand count = db.CreateCommand())
                    {
                        count.Transaction = tx;
                        count.CommandText = "SELECT COUNT(*) FROM Users WHERE CompanyId = @cid AND IsOwner = 1";
                        count.Parameters.AddWithValue("@cid", companyId);
                        // The count runs after the promotion in the same transaction, so in the
                        // normal case it includes the caller. A count of 0 rolls back and returns
                        // 400.
                        if (Convert.ToInt32(count.ExecuteScalar()) < 1)
                        {
                            tx.Rollback();
                            Program.SLog($"[OWNCLAIM] Emergency claim by user {userId} REFUSED: would leave the firm with no owner.");
                            return Results.BadRequest(new { error = "A firm must always have at least one owner." });
                        }
                    }

                    using (SqliteCommand insert = db.CreateCommand())
                    {
                        insert.Transaction = tx;
                        // FromUserId 0 with a NULL FromNameEncrypted records that no previous
                        // owner handed over, and Kind 'emergency' separates these rows from other
                        // transfers. last_insert_rowid() in the same command returns the new row
                        // id.
                        insert.CommandText = @"INSERT INTO OwnerTransfers
                                                (CompanyId, FromUserId, FromNameEncrypted,
                                                 ToUserId, ToNameEncrypted, SteppedDown, TransferredAt, Kind)
                                            VALUES (@cid, 0, NULL, @to, @toN, 0, @at, 'emergency');
                                            SELECT last_insert_rowid();";
                        insert.Parameters.AddWithValue("@cid", companyId);
                        insert.Parameters.AddWithValue("@to", userId.Value);
                        // The claimant's name is stored only in encrypted form, produced by
                        // encSvc.
                        insert.Parameters.AddWithValue("@toN", encSvc.Encrypt(name, "UserData"));
                        insert.Parameters.AddWithValue("@at", now);
                        transferId = Convert.ToInt64(insert.ExecuteScalar());
                    }

                    // The snapshot receives tx, so it can write inside the same transaction as the
                    // claim and be rolled back with it.
                    OwnerClaimProtection.Snapshot(db, tx, transferId, companyId, userId.Value);

                    using (SqliteCommand notices = db.CreateCommand())
                    {
                        notices.Transaction = tx;
                        // Adds one notice row per user of the company, the claimant included. OR
                        // IGNORE skips any row that would break a uniqueness constraint.
                        notices.CommandText = @"INSERT OR IGNORE INTO OwnerTransferNotices (TransferId, UserId)
                                            SELECT @t, Id FROM Users WHERE CompanyId = @cid";
                        notices.Parameters.AddWithValue("@t", transferId);
                        notices.Parameters.AddWithValue("@cid", companyId);
                        notices.ExecuteNonQuery();
                    }

                    tx.Commit();
                }

                // The token is generated only after the commit, so the caller gets a session
                // issued after the promotion, valid for 8 hours. The username claim is carried
                // over from the current token, or left empty if it has none.
                string session = GenerateJwt(userId.Value, companyId, ctx.User.FindFirstValue("username") ?? "", "full", TimeSpan.FromHours(8), false, true);
                Program.SLog($"[OWNCLAIM] ⚠ EMERGENCY OWNER CLAIM #{transferId}: user {userId.Value} claimed ownership of company {companyId} "
                    + "after the licensing service verified the activation code and an e-mailed one-time code. The licence e-mail address was notified and every profile in the firm has a pending notice.");
                return Results.Ok(new { ok = true, transferId, name, session });
            }
        }
    }
}
