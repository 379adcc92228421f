/*
 * HTTP handlers for settings and sign-in helpers, almost all backed by key/value rows in the
 * SQLite AppSettings table. Most handlers open a fresh connection to dbPath for each request.
 * Several writes use INSERT OR REPLACE so a save overwrites the earlier value for its key. The
 * SMTP handlers share _smtpCache with Program.LoadSmtpSettings: reads may be served from it, and a
 * successful save sets it to null so the next load reads the new rows. Backup codes are stored
 * only as hashes; VerifyBackupCodeAsync trades a partial token from an earlier login step plus one
 * unused code for a full token. The Headscale handlers combine stored settings with the live
 * Tailscale state reported by HeadscaleService.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Velopack;
using Velopack.Sources;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.StaticFiles;
using IxriRa.Core.Auth;
using IxriRa.Sandbox;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.DependencyInjection;

namespace IxriRa.Sandbox
{
    partial class Program
    {
        // SMTP settings as last read from AppSettings (LoadSmtpSettings); a save clears it.
        internal static SmtpSettings? _smtpCache;

        private sealed partial class EndpointHandlers
        {
            // ── Signature image ───────────────────────────────────────────────────

            internal async Task<IResult> SaveSignatureImageAsync(HttpContext ctx)
            {
                // Body parsing sits inside the try as well, so a malformed JSON body and a
                // database failure both end as the same problem response instead of escaping the
                // handler.
                try
                {
                    JsonElement body = await Program.ParseBodyAsync(ctx);
                    // A missing or null dataUrl becomes an empty string and is still written, so
                    // such a request overwrites the stored image with "" rather than removing the
                    // row.
                    string dataUrl = body.TryGetProperty("dataUrl", out JsonElement dataUrlProp)
                        ? dataUrlProp.GetString() ?? ""
                        : "";
                    using (var conn = new SqliteConnection("Data Source=" + dbPath))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            // INSERT OR REPLACE overwrites any existing row that clashes on a
                            // unique column, which is what keeps a single signature_image value
                            // when Key is the table's key.
                            cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES ('signature_image', @v)";
                            cmd.Parameters.AddWithValue("@v", dataUrl);
                            cmd.ExecuteNonQuery();
                            // Only the length of the data URL is logged, not its content, which
                            // keeps large image payloads out of the log.
                            Program.SLog($"[SETTINGS/SIG] Signature image saved ({dataUrl.Length} chars)");
                            return Results.Ok(new { message = "Signature image saved." });
                        }
                    }
                }
                catch (Exception ex)
                {
                    Program.SLog("[SETTINGS/SIG] POST error: " + ex.Message);
                    return Results.Problem("Could not save signature image.");
                }
            }

            /// <summary>
            /// Deleting a key that was never saved affects zero rows and is not an error, so
            /// clearing always reports success unless the connection or command throws.
            /// </summary>
            internal IResult ClearSignatureImage()
            {
                try
                {
                    using (var conn = new SqliteConnection("Data Source=" + dbPath))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "DELETE FROM AppSettings WHERE Key = 'signature_image'";
                            cmd.ExecuteNonQuery();
                            Program.SLog("[SETTINGS/SIG] Signature image cleared");
                            return Results.Ok(new { message = "Signature image cleared." });
                        }
                    }
                }
                catch (Exception ex)
                {
                    Program.SLog("[SETTINGS/SIG] DELETE error: " + ex.Message);
                    return Results.Problem("Could not clear signature image.");
                }
            }

            // ── Google Calendar credentials / token ───────────────────────────────

            internal IResult GetGoogleCalendarCredentials()
            {
                using (var conn = new SqliteConnection("Data Source=" + dbPath))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // Both credential keys are fetched in one query; a key that was never
                        // saved simply yields no row.
                        cmd.CommandText = "SELECT Key, Value FROM AppSettings WHERE Key IN ('gcal_client_id','gcal_client_secret')";
                        var values = new Dictionary<string, string>();
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                                values[reader.GetString(0)] = reader.GetString(1);
                            // GetValueOrDefault fills in "" for any key the query did not return,
                            // so the client always receives both properties.
                            return Results.Ok(new
                            {
                                clientId = values.GetValueOrDefault("gcal_client_id", ""),
                                clientSecret = values.GetValueOrDefault("gcal_client_secret", "")
                            });
                        }
                    }
                }
            }

            /// <summary>
            /// Neither the parse nor the database work is wrapped in a try here, so exceptions are
            /// left to the hosting pipeline.
            /// </summary>
            internal async Task<IResult> SaveGoogleCalendarCredentialsAsync(HttpContext ctx)
            {
                JsonElement body = await Program.ParseBodyAsync(ctx);
                string clientId = body.TryGetProperty("clientId", out JsonElement clientIdProp)
                    ? clientIdProp.GetString() ?? ""
                    : "";
                string clientSecret = body.TryGetProperty("clientSecret", out JsonElement clientSecretProp)
                    ? clientSecretProp.GetString() ?? ""
                    : "";
                using (var conn = new SqliteConnection("Data Source=" + dbPath))
                {
                    conn.Open();
                    using (var tx = conn.BeginTransaction())
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES (@k, @v)";
                        // The two parameters are created once and rebound on each loop pass, so
                        // the same command writes both rows.
                        var keyParam = cmd.Parameters.Add("@k", SqliteType.Text);
                        var valueParam = cmd.Parameters.Add("@v", SqliteType.Text);
                        foreach (var (key, value) in new[] { ("gcal_client_id", clientId), ("gcal_client_secret", clientSecret) })
                        {
                            keyParam.Value = key;
                            valueParam.Value = value;
                            cmd.ExecuteNonQuery();
                        }
                        // Both rows are committed together; if anything throws before this line,
                        // disposing the uncommitted transaction rolls it back and neither value
                        // changes.
                        tx.Commit();
                        return Results.Ok(new { message = "Google Calendar credentials saved." });
                    }
                }
            }

            internal IResult GetGoogleCalendarToken()
            {
                using (var conn = new SqliteConnection("Data Source=" + dbPath))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT Value FROM AppSettings WHERE Key = 'gcal_refresh_token'";
                        // ExecuteScalar gives null when no token row exists, and Convert.ToString
                        // turns that into an empty string, so the response carries "" rather than
                        // null.
                        string refreshToken = Convert.ToString(cmd.ExecuteScalar()) ?? "";
                        return Results.Ok(new { refreshToken });
                    }
                }
            }

            internal async Task<IResult> SaveGoogleCalendarTokenAsync(HttpContext ctx)
            {
                // A body without refreshToken stores an empty string, overwriting any token saved
                // before.
                JsonElement body = await Program.ParseBodyAsync(ctx);
                string refreshToken = body.TryGetProperty("refreshToken", out JsonElement tokenProp)
                    ? tokenProp.GetString() ?? ""
                    : "";
                using (var conn = new SqliteConnection("Data Source=" + dbPath))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES ('gcal_refresh_token', @v)";
                        cmd.Parameters.AddWithValue("@v", refreshToken);
                        cmd.ExecuteNonQuery();
                        return Results.Ok(new { message = "Google Calendar token saved." });
                    }
                }
            }

            // ── Email / SMTP ──────────────────────────────────────────────────────

            // Returns SMTP settings without the password.
            internal IResult GetSmtpSettings()
            {
                // The loaded settings may include the decrypted password; only the fields listed
                // below are copied into the response.
                SmtpSettings settings = Program.LoadSmtpSettings(dbPath, encSvc);
                return Results.Ok(new
                {
                    enabled = settings.Enabled,
                    host = settings.Host,
                    port = settings.Port,
                    username = settings.Username,
                    useSsl = settings.UseSsl,
                    fromAddress = settings.FromAddress,
                    fromName = settings.FromName
                });
            }

            // Saves the provided SMTP settings (encrypts password).
            internal async Task<IResult> SaveSmtpSettingsAsync(HttpContext ctx)
            {
                // The caller must resolve to a user id before anything is read or written;
                // otherwise the request ends with 401.
                int? userId = Program.GetUserId(ctx);
                if (!userId.HasValue)
                    return Results.Unauthorized();

                JsonElement body = await Program.ParseBodyAsync(ctx);
                // Only properties present in the body are collected, so a partial update such as
                // {"port":587} writes just one row (smtp_port = "587") and leaves every other
                // stored SMTP value as it was.
                var updates = new List<(string Key, string Value)>();
                if (body.TryGetProperty("enabled", out JsonElement enabled))
                    updates.Add(("smtp_enabled", enabled.GetBoolean().ToString().ToLower()));
                if (body.TryGetProperty("host", out JsonElement host))
                    updates.Add(("smtp_host", host.GetString() ?? ""));
                if (body.TryGetProperty("port", out JsonElement port))
                    updates.Add(("smtp_port", port.GetInt32().ToString()));
                if (body.TryGetProperty("username", out JsonElement username))
                    updates.Add(("smtp_username", username.GetString() ?? ""));
                if (body.TryGetProperty("password", out JsonElement password))
                    updates.Add(("smtp_password_enc", encSvc.Encrypt(password.GetString() ?? "", "SmtpPassword")));
                if (body.TryGetProperty("useSsl", out JsonElement useSsl))
                    updates.Add(("smtp_usessl", useSsl.GetBoolean().ToString().ToLower()));
                if (body.TryGetProperty("fromAddress", out JsonElement fromAddress))
                    updates.Add(("smtp_from_address", fromAddress.GetString() ?? ""));
                if (body.TryGetProperty("fromName", out JsonElement fromName))
                    updates.Add(("smtp_from_name", fromName.GetString() ?? ""));

                // When the body names no known field, the database is not touched and the cache is
                // kept, yet the response still reports success.
                if (updates.Count > 0)
                {
                    using (var conn = new SqliteConnection("Data Source=" + dbPath))
                    {
                        conn.Open();
                        using (var tx = conn.BeginTransaction())
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES (@k, @v)";
                            var keyParam = cmd.Parameters.Add("@k", SqliteType.Text);
                            var valueParam = cmd.Parameters.Add("@v", SqliteType.Text);
                            foreach (var (key, value) in updates)
                            {
                                keyParam.Value = key;
                                valueParam.Value = value;
                                cmd.ExecuteNonQuery();
                            }
                            tx.Commit();
                            // The cache is dropped only after the commit, so the next
                            // LoadSmtpSettings call reads the rows just written instead of the
                            // earlier snapshot.
                            Program._smtpCache = null;
                        }
                    }
                }
                return Results.Ok(new { message = "SMTP settings saved." });
            }

            // Tests the connection with the stored SMTP settings.
            internal async Task<IResult> TestSmtpConnectionAsync(HttpContext ctx)
            {
                int? userId = Program.GetUserId(ctx);
                if (!userId.HasValue)
                    return Results.Unauthorized();

                // The test always uses what is stored, not the request body, so changes must be
                // saved before they can be tested.
                SmtpSettings settings = Program.LoadSmtpSettings(dbPath, encSvc);
                var smtp = new SmtpService(settings);
                var (ok, error) = await smtp.TestConnectionAsync();
                // A failed test returns 400 carrying the error text from
                // SmtpService.TestConnectionAsync.
                return ok
                    ? Results.Ok(new { message = "SMTP connection successful." })
                    : Results.BadRequest(new { error });
            }

            // ── POST /api/auth/backup-codes/generate ──────
            // Requires valid Bearer token and the current password.
            // Generating new codes clears all previous codes.
            internal async Task<IResult> GenerateBackupCodesAsync(HttpContext ctx)
            {
                try
                {
                    // Unlike the SMTP handlers, this one returns the 401 as a JSON body with an
                    // error message.
                    int? userId = Program.GetUserId(ctx);
                    if (!userId.HasValue)
                        return Results.Json(new { error = "Authentication required." }, statusCode: 401);

                    JsonElement body = await Program.ParseBodyAsync(ctx);
                    string password = body.TryGetProperty("password", out JsonElement passwordProp)
                        ? passwordProp.GetString() ?? ""
                        : "";
                    using (var conn = Program.OpenDb(dbPath))
                    {
                        var hashCmd = conn.CreateCommand();
                        hashCmd.CommandText = "SELECT PasswordHash FROM Users WHERE Id = @id";
                        hashCmd.Parameters.AddWithValue("@id", userId);
                        // An unknown user id yields no row and therefore an empty stored hash,
                        // which is passed to PasswordHasher.Verify unchanged.
                        string storedHash = hashCmd.ExecuteScalar() as string ?? "";
                        if (!PasswordHasher.Verify(password, storedHash))
                            return Results.Json(new { error = "Nesprávne heslo.", code = "WRONG_PASSWORD" }, statusCode: 400);

                        // The plaintext codes exist only in memory and in this response; the table
                        // receives only their hashes, so the codes cannot be shown again later.
                        string[] codes = BackupCodeService.GenerateCodes();
                        string[] hashes = BackupCodeService.GenerateHashes(codes);
                        // One round-trip ISO 8601 UTC timestamp is shared by every code in the
                        // batch.
                        string createdAt = DateTime.UtcNow.ToString("o");
                        // Delete and inserts run in one transaction, so the old codes are removed
                        // only if the whole new set is written; a failure part-way leaves the
                        // previous codes in place.
                        using (var tx = conn.BeginTransaction())
                        {
                            using (var deleteCmd = conn.CreateCommand())
                            {
                                // Each command is explicitly bound to the open transaction before
                                // it executes.
                                deleteCmd.Transaction = tx;
                                deleteCmd.CommandText = "DELETE FROM BackupCodes WHERE UserId = @uid";
                                deleteCmd.Parameters.AddWithValue("@uid", userId);
                                deleteCmd.ExecuteNonQuery();
                            }
                            foreach (string hash in hashes)
                            {
                                using (var insertCmd = conn.CreateCommand())
                                {
                                    insertCmd.Transaction = tx;
                                    insertCmd.CommandText = "INSERT INTO BackupCodes (UserId, CodeHash, CreatedAt) VALUES (@uid, @hash, @ts)";
                                    insertCmd.Parameters.AddWithValue("@uid", userId);
                                    insertCmd.Parameters.AddWithValue("@hash", hash);
                                    insertCmd.Parameters.AddWithValue("@ts", createdAt);
                                    insertCmd.ExecuteNonQuery();
                                }
                            }
                            tx.Commit();
                            // The codes are returned only after the commit succeeds.
                            return Results.Ok(new { codes });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The full exception type, message and stack trace go to the log, while the
                    // client gets only a generic 500 message.
                    Program.SLog($"[ENDPOINT ERROR] backup-codes/generate: ({ex.GetType().Name}) {ex.Message}\n{ex.StackTrace}");
                    return Results.Json(new { error = "Interná chyba servera. Skúste znova.", code = "SERVER_ERROR" }, statusCode: 500);
                }
            }

            // ── GET /api/auth/backup-codes/status ──────
            // Returns count of unused backup codes for the authenticated user.
            internal IResult GetBackupCodesStatus(HttpContext ctx)
            {
                // The authentication check runs outside the try, so a missing user id gives 401
                // rather than being logged as an error.
                int? userId = Program.GetUserId(ctx);
                if (!userId.HasValue)
                    return Results.Json(new { error = "Authentication required." }, statusCode: 401);
                try
                {
                    using (var conn = new SqliteConnection("Data Source=" + dbPath))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            // Only rows with UsedAt still NULL are counted; for example, after a
                            // batch of ten codes where two have been used, remaining is 8.
                            cmd.CommandText = "SELECT COUNT(*) FROM BackupCodes WHERE UserId = @uid AND UsedAt IS NULL";
                            cmd.Parameters.AddWithValue("@uid", userId);
                            int remaining = Convert.ToInt32(cmd.ExecuteScalar());
                            return Results.Ok(new { remaining });
                        }
                    }
                }
                catch (Exception ex)
                {
                    Program.SLog($"[ENDPOINT ERROR] backup-codes/status: ({ex.GetType().Name}) {ex.Message}\n{ex.StackTrace}");
                    return Results.Json(new { error = "Interná chyba servera." }, statusCode: 500);
                }
            }

            // ── POST /api/auth/verify-backup-code ──────
            // Validates a backup code during 2FA login. On success marks the code used
            // and issues a full (non-partial) Bearer token.
            internal async Task<IResult> VerifyBackupCodeAsync(HttpContext ctx)
            {
                // This endpoint takes no Bearer header; the caller proves the first login step
                // with the partial token sent in the body.
                JsonElement body = await Program.ParseBodyAsync(ctx);
                string partialToken = body.TryGetProperty("partialToken", out JsonElement tokenProp)
                    ? tokenProp.GetString() ?? ""
                    : "";
                string code = body.TryGetProperty("code", out JsonElement codeProp)
                    ? codeProp.GetString() ?? ""
                    : "";

                ClaimsPrincipal principal;
                try
                {
                    // ValidateToken throws on any validation failure under partialTvp, such as a
                    // bad signature or an expired token, and every such exception is turned into
                    // 401.
                    principal = jwtHandler.ValidateToken(partialToken, partialTvp, out SecurityToken _);
                }
                catch
                {
                    return Results.Unauthorized();
                }
                // Only tokens whose step claim is exactly "partial" are accepted here, so a token
                // from any other step is refused.
                if (principal.FindFirstValue("step") != "partial")
                    return Results.Unauthorized();

                // The sub and company_id claims are parsed with int.Parse, so the partial token is
                // expected to carry them as numeric strings.
                int userId = int.Parse(principal.FindFirstValue("sub"));
                int companyId = int.Parse(principal.FindFirstValue("company_id"));
                string username = principal.FindFirstValue("username") ?? "";
                // A company present in disabledCompanies cannot finish login even with a valid
                // code.
                if (disabledCompanies.ContainsKey(companyId))
                    return Results.Unauthorized();

                // The rate-limit key is per user, for example user 42 gives "2fa:42", so repeated
                // failures lock out that user regardless of which partial token is used.
                string lockoutKey = $"2fa:{userId}";
                if (IsRateLimited(lockoutKey, false))
                    return Results.StatusCode(429);

                // The submitted code is hashed first and matched against stored hashes, since
                // plaintext codes are never stored.
                string codeHash = BackupCodeService.HashCode(code);
                try
                {
                    using (var conn = Program.OpenDb(dbPath))
                    {
                        object codeId;
                        using (var findCmd = conn.CreateCommand())
                        {
                            findCmd.CommandText = "SELECT Id FROM BackupCodes WHERE UserId = @uid AND CodeHash = @hash AND UsedAt IS NULL LIMIT 1";
                            findCmd.Parameters.AddWithValue("@uid", userId);
                            findCmd.Parameters.AddWithValue("@hash", codeHash);
                            codeId = findCmd.ExecuteScalar();
                        }
                        // A null result means no unused code with that hash exists for this user,
                        // whether the code is wrong or was already used.
                        if (codeId == null)
                        {
                            // The 300 ms wait runs before the failure is recorded, so every wrong
                            // guess costs the caller extra time on top of the rate limit.
                            await Task.Delay(300);
                            RecordAttempt(lockoutKey, false);
                            return Results.BadRequest(new { error = "Invalid or already-used backup code." });
                        }
                        // Setting UsedAt removes the code from the lookup above, which makes each
                        // code usable only once.
                        using (var updateCmd = conn.CreateCommand())
                        {
                            updateCmd.CommandText = "UPDATE BackupCodes SET UsedAt = @ts WHERE Id = @id";
                            updateCmd.Parameters.AddWithValue("@ts", DateTime.UtcNow.ToString("o"));
                            updateCmd.Parameters.AddWithValue("@id", codeId);
                            updateCmd.ExecuteNonQuery();
                        }
                        // A success is recorded under the same key that counted the failures, so
                        // IsRateLimited sees the outcome of this attempt.
                        RecordAttempt(lockoutKey, true);
                        // The full token lasts 8 hours and keeps the owner flag from the partial
                        // token: it is set only when is_owner was exactly "1".
                        string token = GenerateJwt(userId, companyId, username, "full", TimeSpan.FromHours(8), false,
                            principal.FindFirstValue("is_owner") == "1");
                        return Results.Ok(new { token, username });
                    }
                }
                catch (Exception ex)
                {
                    Program.SLog($"[ENDPOINT ERROR] verify-backup-code: ({ex.GetType().Name}) {ex.Message}\n{ex.StackTrace}");
                    return Results.Json(new { error = "Interná chyba servera." }, statusCode: 500);
                }
            }

            // ── POST /api/tailscale/host-mode ──────
            // Persists the host-mode preference in AppSettings.
            internal async Task<IResult> SetTailscaleHostModeAsync(HttpContext ctx)
            {
                int? userId = Program.GetUserId(ctx);
                if (!userId.HasValue)
                    return Results.Unauthorized();

                bool enable;
                try
                {
                    JsonElement body = await Program.ParseBodyAsync(ctx);
                    // A missing enable property means false; a value that is not a JSON boolean
                    // makes GetBoolean throw, and the catch turns that into 400.
                    enable = body.TryGetProperty("enable", out JsonElement enableProp) && enableProp.GetBoolean();
                }
                catch
                {
                    return Results.BadRequest(new { error = "Invalid request body." });
                }
                try
                {
                    using (var conn = new SqliteConnection("Data Source=" + dbPath))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES ('tailscale_host_mode', @v)";
                            // The preference is stored as the text "true" or "false", matching the
                            // other boolean settings in this table.
                            cmd.Parameters.AddWithValue("@v", enable ? "true" : "false");
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Program.SLog("[tailscale/host-mode] " + ex.GetType().Name + ": " + ex.Message);
                    // A database failure here is reported as 400 with a generic message, not as
                    // 500.
                    return Results.BadRequest(new { error = "An internal error occurred." });
                }
                return Results.Ok(new { hostMode = enable, ok = true });
            }

            /// <summary>
            /// Returns null when the key is absent, when the stored value is not text, or when
            /// opening or querying the database throws, so callers cannot tell these cases apart.
            /// </summary>
            internal string ReadAppSetting(string key)
            {
                try
                {
                    using (var conn = new SqliteConnection("Data Source=" + dbPath))
                    {
                        conn.Open();
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "SELECT Value FROM AppSettings WHERE Key = @k";
                            cmd.Parameters.AddWithValue("@k", key);
                            // The as cast gives null instead of throwing when no row exists or the
                            // value is not a string.
                            return cmd.ExecuteScalar() as string;
                        }
                    }
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Unlike ReadAppSetting, this has no catch, so database errors reach the caller.
            /// </summary>
            internal void WriteAppSetting(string key, string value)
            {
                using (var conn = new SqliteConnection("Data Source=" + dbPath))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES (@k, @v)";
                        cmd.Parameters.AddWithValue("@k", key);
                        cmd.Parameters.AddWithValue("@v", value);
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            // Returns current Headscale role, login server, install status, connection state and peers.
            internal async Task<IResult> GetHeadscaleInfoAsync(HttpContext ctx)
            {
                int? userId = Program.GetUserId(ctx);
                if (!userId.HasValue)
                    return Results.Unauthorized();

                // Each setting falls back to "" when ReadAppSetting returns null, whether the key
                // was never saved or the read failed.
                string role = ReadAppSetting("headscale_role") ?? "";
                string loginServer = ReadAppSetting("headscale_login_server") ?? "";
                string activationCode = ReadAppSetting("headscale_activation_code") ?? "";
                string serverIp = ReadAppSetting("headscale_server_ip") ?? "";
                string serverPortText = ReadAppSetting("headscale_server_port") ?? "";
                // The TryParse result is ignored, so a missing or non-numeric port is reported as
                // 0.
                int.TryParse(serverPortText, out int serverPort);

                bool tailscaleInstalled = HeadscaleService.IsInstalled();
                bool tailscaleConnected = false;
                string selfIp = "";
                var peers = new List<object>();
                if (tailscaleInstalled)
                {
                    // Status is queried only when Tailscale is installed, and a null status leaves
                    // connected false, selfIp empty and peers empty.
                    TailscaleStatus status = await HeadscaleService.GetStatusAsync(default);
                    if (status != null)
                    {
                        // Only the backend state "Running" counts as connected.
                        tailscaleConnected = status.BackendState == "Running";
                        // The null-conditional chain also covers a missing Self or IP array; the
                        // first address is taken as this machine's IP.
                        if (status.Self?.TailscaleIPs?.Length > 0)
                            selfIp = status.Self.TailscaleIPs[0];
                        if (status.Peer != null)
                        {
                            // Peers are keyed entries; the key is discarded and only fields from
                            // each peer value are returned.
                            foreach (var (_, peer) in status.Peer)
                            {
                                peers.Add(new
                                {
                                    hostName = peer.HostName,
                                    ip = peer.TailscaleIPs.Length != 0 ? peer.TailscaleIPs[0] : "",
                                    online = peer.Online,
                                    os = peer.OS
                                });
                            }
                        }
                    }
                }
                return Results.Ok(new
                {
                    adminConfigured = !string.IsNullOrWhiteSpace(adminUrl),
                    tailscaleInstalled,
                    tailscaleConnected,
                    role,
                    loginServer,
                    activationCode,
                    selfIp,
                    serverIp,
                    serverPort,
                    peers
                });
            }

            // ── GET /api/sandbox/headscale/status ─────────────────
            // Lightweight check: is Tailscale installed/connected on this machine NOW?
            internal async Task<IResult> GetHeadscaleStatusAsync(HttpContext ctx)
            {
                // This status check has no user check; access depends only on the request coming
                // from the Headscale network, and any other origin receives 403.
                if (!Program.IsFromHeadscaleNetwork(ctx))
                    return Results.StatusCode(403);

                bool installed = HeadscaleService.IsInstalled();
                // The && short-circuits, so the connection query runs only when Tailscale is
                // installed.
                bool connected = installed && await HeadscaleService.IsConnectedAsync(default);
                return Results.Ok(new
                {
                    installed,
                    connected,
                    adminConfigured = !string.IsNullOrWhiteSpace(adminUrl),
                    internalKeyConfigured = !Program.InternalKeyIsFallback
                });
            }
        }
    }
}
