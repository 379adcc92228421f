using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.StaticWebAssets;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Velopack;
using Velopack.Sources;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using Microsoft.Extensions.Primitives;
using NuGet.Versioning;
using IxriRa.Core;
using IxriRa.Core.Auth;

namespace IxriRa.Sandbox;

internal partial class Program
{
    private sealed partial class AppState
    {
        // ── Deadline alert window (days) ─────────────────────────────────────────
        internal async Task<IResult> SaveDeadlineAlertDays(HttpContext ctx)
        {
            JsonElement body = await ParseBodyAsync(ctx);
            // A missing, non-integer or out-of-int-range "days" becomes 0 and fails the 1–30
            // inclusive range check.
            int days = body.TryGetProperty("days", out var d) && d.TryGetInt32(out var n) ? n : 0;

            if (days < 1 || days > 30)
                return Results.BadRequest(new { error = "days must be 1–30." });

            using var conn = OpenDb(dbPath);
            using var cmd  = conn.CreateCommand();
            // INSERT OR REPLACE replaces an existing row only if Key has a unique or primary-key
            // constraint.
            cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES ('deadline_alert_days', @v)";
            cmd.Parameters.AddWithValue("@v", days.ToString());
            cmd.ExecuteNonQuery();

            return Results.Ok(new { saved = true });
        }

        // ── Update helpers ───────────────────────────────────────────────────────
        internal string? LoadSetting(string key)
        {
            // Any failure, such as a missing table or a locked file, reads as null, the same as an
            // absent key. A non-text Value also gives null through the as cast.
            try
            {
                using var conn = OpenDb(dbPath);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT Value FROM AppSettings WHERE Key = @k";
                cmd.Parameters.AddWithValue("@k", key);
                return cmd.ExecuteScalar() as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// Write failures are logged and swallowed, so callers cannot tell that a save did not
        /// persist.
        /// </summary>
        internal void SaveSetting(string key, string value)
        {
            try
            {
                using var conn = OpenDb(dbPath);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES (@k, @v)";
                cmd.Parameters.AddWithValue("@k", key);
                cmd.Parameters.AddWithValue("@v", value);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { SLog($"[UPDATE] Could not persist {key}: {ex.Message}"); }
        }

        internal Task<string?> FetchReleaseNotes(string? version) => versionState.FetchReleaseNotesAsync(version);

        // Deferrals of the pending version so far, as DeferUpdate counts them (db: the same database LoadSetting reads).
        int DeferralCount(string db) => int.TryParse(LoadSetting("update_deferral_count"), out var n) ? n : 0;

        /// <summary>At least 1 GB free on the install drive; a drive that cannot be read skips the check.</summary>
        internal bool HasDiskSpaceForUpdate(out long freeMb)
        {
            // freeMb stays -1 when the drive cannot be read. The threshold is 1024³ = 1 073 741
            // 824 bytes, and freeMb rounds down: 1 073 741 823 bytes free gives 1023 MB and false.
            freeMb = -1;
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(AppContext.BaseDirectory));
                freeMb = drive.AvailableFreeSpace / (1024L * 1024);
                return drive.AvailableFreeSpace >= 1024L * 1024 * 1024;
            }
            catch (Exception ex)
            {
                SLog($"[UPDATE] Disk-space preflight skipped ({ex.GetType().Name}): {ex.Message}");
                return true;
            }
        }

        /// <summary>Last line before Velopack tears the process down for the restart.</summary>
        internal void MarkRestartingForUpdate()
        {
            // This only logs; it does not start the restart itself.
            SLog($"[UPDATE] Restarting for v{pendingVersion} — the process ends now.");
        }

        /// <summary>The signed-in user's id when the request comes from this machine, else null.</summary>
        internal int? AuthorizeLocalCaller(HttpContext ctx) => IsLocalCaller(ctx) ? GetUserId(ctx) : null;

        /// <summary>Timestamp for the update schedule, written and read back through the
        /// same UTC convention.</summary>
        internal DateTime? LoadInstant(string key) => UpdateScheduling.ParseInstant(LoadSetting(key));

        internal void SaveInstant(string key, DateTime instantUtc) =>
            SaveSetting(key, UpdateScheduling.FormatInstant(instantUtc));

        internal UpdateTiming LoadTiming() => UpdateScheduling.ParseTiming(LoadSetting("update_timing"));

        /// <summary>Record that <paramref name="version"/> is the pending version. Starts the
        /// deadline clock only when the pending version CHANGES — re-checking the same pending
        /// version could otherwise keep pushing its own ceiling.</summary>
        internal void EnsurePendingVersion(string version)
        {
            // The comparison ignores case. Re-reporting the same version returns here without
            // touching the first-offered time, the deferral state or the count. A new version
            // resets all three, starting a fresh 14-day ceiling.
            var current = LoadSetting("update_pending_version");
            if (string.Equals(current, version, StringComparison.OrdinalIgnoreCase))
                return;
            SaveSetting("update_pending_version", version);
            SaveInstant("update_first_offered_at", DateTime.UtcNow);
            SaveSetting("update_deferred_until", "");
            SaveSetting("update_deferral_count", "0");
            SLog($"[UPDATE] v{version} is now the pending version — deferral ceiling starts now " +
                 "(14 days).");
        }

        /// <summary>
        /// An empty GithubToken means anonymous access, with a null token passed.
        /// </summary>
        internal UpdateManager MakeUpdateManager() => new(new GithubSource(
            $"https://github.com/{ReleasesRepo}",
            string.IsNullOrEmpty(GithubToken) ? null : GithubToken,
            false));

        internal async Task DoUpdateCheck()
        {
            // Bound to ONE check at a time: overlapping triggers must not stack GitHub
            // requests on top of each other.
            if (!await updateCheckSem.WaitAsync(0)) return;
            try
            {
                try
                {
                    var mgr = MakeUpdateManager();
                    // Hard wall-clock bound on top of HttpClient.Timeout: a connection that
                    // stops responding must not hang the updater.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    UpdateInfo info;
                    try
                    {
                        // WaitAsync only stops waiting after 15 s; the underlying check is not
                        // cancelled and runs on until it ends by itself.
                        info = await mgr.CheckForUpdatesAsync().WaitAsync(cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        updateCheckStatus = "check_failed";
                        updateFailCount++;
                        SLog("[UPDATE] Check timed out after 15 s");
                        return;
                    }
                    if (info != null)
                    {
                        pendingVersion = info.TargetFullRelease.Version.ToString();
                        updateCheckStatus = "available";
                        updateFailCount = 0;
                        SLog($"[UPDATE] New version available: {pendingVersion}");
                        // Called after pendingVersion is set. Only a change of version restarts
                        // the deferral clock.
                        EnsurePendingVersion(pendingVersion);

                        // Mandatory flag — prefer the release notes already in hand, fall back
                        // to one extra fetch only when the listing did not carry them.
                        var notes = info.TargetFullRelease.NotesMarkdown;
                        // Whitespace-only notes also trigger the extra fetch.
                        if (string.IsNullOrWhiteSpace(notes))
                            notes = await FetchReleaseNotes(pendingVersion);
                        // The flag is persisted so the launch trigger, which has no fresh check
                        // result, can read it before any check of this session has run.
                        pendingMandatory = UpdateScheduling.IsMandatory(notes);
                        SaveSetting("update_pending_mandatory", pendingMandatory ? "1" : "0");
                        if (pendingMandatory)
                            SLog($"[UPDATE] v{pendingVersion} is marked MANDATORY — deferral and the " +
                                 $"\"only when I ask\" preference do not apply to it.");

                        // Stage the download in the background now, so a later apply is a fast
                        // local swap instead of a download the user sits through.
                        _ = Task.Run(() => StageUpdateInBackground("check"));
                        return; // finally releases
                    }
                    pendingVersion = null;
                    pendingMandatory = false;
                    updateCheckStatus = "up_to_date";
                    updateFailCount = 0;
                    SLog($"[UPDATE] Already on latest ({AppVersion})");

                    // Nothing pending any more — the deadline clock stops with the update.
                    if (!string.IsNullOrEmpty(LoadSetting("update_pending_version")))
                    {
                        // Clearing only when something was pending avoids six setting writes on
                        // every up-to-date check.
                        SaveSetting("update_pending_version", "");
                        SaveSetting("update_first_offered_at", "");
                        SaveSetting("update_deferred_until", "");
                        SaveSetting("update_deferral_count", "0");
                        SaveSetting("update_pending_mandatory", "0");
                        SaveSetting("update_launch_attempt", "");
                    }
                }
                catch (Exception ex)
                {
                    // Rate limiting is detected from the message text. A 403 counts as
                    // rate-limited only for anonymous calls, since GitHub answers an exhausted
                    // unauthenticated quota with 403; with a token, a 403 is a plain failure.
                    var msg = ex.Message ?? "";
                    var rateLimited = msg.Contains("rate limit", StringComparison.OrdinalIgnoreCase)
                                   || msg.Contains("429")
                                   || (string.IsNullOrEmpty(GithubToken) && msg.Contains("403"));
                    updateCheckStatus = rateLimited ? "rate_limited" : "check_failed";
                    updateFailCount++;
                    SLog($"[UPDATE] Check failed (attempt {updateFailCount}, {(rateLimited ? "rate-limited" : "error")}): " +
                         $"{ex.GetType().Name}: {ex.Message}");
                }
            }
            finally { updateCheckSem.Release(); }
        }

        // ── Fleet heartbeat ───────────────────────────────────────────────────────
        // POSTs the device token together with aggregate update health — no business data.
        internal async Task SendHeartbeat()
        {
            // With no admin URL, no heartbeat is sent. A database failure while reading the token
            // ends the call silently.
            if (string.IsNullOrEmpty(adminUrl)) return;
            try
            {
                string? token = null;
                try
                {
                    using var conn = OpenDb(dbPath);
                    using var cmd = conn.CreateCommand();
                    // Only row Id 1 is used, the same row TryReregister replaces.
                    cmd.CommandText = "SELECT DeviceToken FROM LocalDeviceToken WHERE Id = 1";
                    token = cmd.ExecuteScalar() as string;
                }
                catch { return; }
                if (string.IsNullOrEmpty(token)) return;

                var json = JsonSerializer.Serialize(new
                {
                    deviceToken = token,
                    appVersion = AppVersion,
                    os = Environment.OSVersion.Platform + " " + Environment.OSVersion.Version,
                    updateCheck = updateCheckStatus,
                    pendingVersion,
                    updateFailCount,
                    updateDeferralCount = DeferralCount(dbPath),
                });
                using var http = adminHttp.CreateClient("admin-api");
                using var req = new HttpRequestMessage(HttpMethod.Post, adminUrl.TrimEnd('/') + "/api/device/heartbeat");
                req.Headers.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                using var hbCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                // Bounded to 8 s. The response status is not inspected, and any exception is
                // swallowed by the outer catch.
                await http.SendAsync(req, hbCts.Token);
            }
            catch { /* silent — never block the UI */ }
        }

        // ── Device re-registration ────────────────────────────────────────────────
        // Non-throwing: /register is an upsert. A refused registration only logs and the
        // existing token stays in place.
        internal async Task TryReregister(string loginCode, string reason = "Self-heal")
        {
            // The empty check runs on the canonical form of the code.
            loginCode = LoginCodeService.Canonicalise(loginCode);
            if (string.IsNullOrEmpty(adminUrl) || string.IsNullOrEmpty(loginCode)) return;
            try
            {
                var fp = MachineService.GetFingerprint();
                var json = JsonSerializer.Serialize(new
                {
                    loginCode,
                    machineFingerprint = fp,
                    machineName = Environment.MachineName + " / " + Environment.UserName,
                    appVersion = AppVersion,
                    os = Environment.OSVersion.Platform + " " + Environment.OSVersion.Version,
                });
                using var http = adminHttp.CreateClient("admin-api");
                using var req = new HttpRequestMessage(HttpMethod.Post, adminUrl.TrimEnd('/') + "/api/device/register");
                req.Headers.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                var resp = await http.SendAsync(req, cts.Token);
                // A refused registration leaves LocalDeviceToken untouched.
                if (!resp.IsSuccessStatusCode)
                {
                    SLog($"[DEVICE] {reason} re-registration not applied (HTTP {(int)resp.StatusCode}) — " +
                         $"staying active with existing token.");
                    return;
                }
                var body = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                var deviceToken = doc.RootElement.TryGetProperty("deviceToken", out var dt)
                    ? dt.GetString() ?? "" : "";
                if (string.IsNullOrEmpty(deviceToken))
                {
                    SLog($"[DEVICE] {reason}: registration response had no deviceToken."); return;
                }
                using var conn = OpenDb(dbPath);
                using var cmd = conn.CreateCommand();
                // Row Id 1 is replaced whole, so RegisteredAt and LastHeartbeat both restart at
                // now, in round-trip "o" format.
                cmd.CommandText = @"INSERT OR REPLACE INTO LocalDeviceToken
                        (Id, DeviceToken, LoginCode, RegisteredAt, LastHeartbeat)
                        VALUES (1, @dt, @lc, @now, @now)";
                cmd.Parameters.AddWithValue("@dt", deviceToken);
                cmd.Parameters.AddWithValue("@lc", loginCode);
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                cmd.ExecuteNonQuery();
                SLog($"[DEVICE] {reason} re-registration succeeded — new device token stored.");
            }
            catch (Exception ex) { SLog($"[DEVICE] {reason} re-registration error ({ex.GetType().Name}): {ex.Message}"); }
        }

        // ════════════════════════════════════════════════════════════════════
        // SCHEDULED UPDATE APPLICATION
        //
        // Three triggers — background | wake | launch — all funnelled through one
        // decision. The schedule state is persisted in AppSettings.
        // ════════════════════════════════════════════════════════════════════

        /// <summary>Stage the full release in the background as soon as a check finds one.
        /// Velopack downloads straight to the package cache, so "Restartovať a aktualizovať"
        /// then has a "Pending restart" on disk and is a fast local apply.</summary>
        internal async Task StageUpdateInBackground(string why)
        {
            // Nothing is staged until a check, or a package found on disk at apply time, sets
            // pendingVersion.
            if (pendingVersion is null) return;
            // applySem serialises staging and every apply path.
            if (!await applySem.WaitAsync(0)) return;
            try
            {
                var mgr = MakeUpdateManager();
                if (mgr.UpdatePendingRestart is not null)
                {
                    // Already staged by an earlier check — nothing to download again.
                    updateDownloaded = true;
                }
                else
                {
                    // Disk-space preflight: below 1 GB free staging stays out of the way.
                    if (!HasDiskSpaceForUpdate(out var freeMb))
                    {
                        SLog($"[UPDATE] Background staging skipped ({why}) — only {freeMb} MB free, need ≥ 1024 MB.");
                        return;
                    }
                    var info = await mgr.CheckForUpdatesAsync();
                    // A null result means the release is gone. This returns without marking
                    // anything downloaded, and finally still releases the semaphore.
                    if (info is null) return;
                    await mgr.DownloadUpdatesAsync(info, cancelToken: default);
                    updateDownloaded = true;
                    updateCheckStatus = "downloaded";
                    SLog($"[UPDATE] v{pendingVersion} staged in the background ({why}) — ready for an instant swap.");
                }
            }
            catch (Exception ex)
            {
                SLog($"[UPDATE] Background staging failed ({why}): {ex.GetType().Name}: {ex.Message}");
                return; // background leg — never reaches the UI
            }
            finally
            {
                // Released before the recheck below, which takes applySem itself; if it were still
                // held, that Wait(0) would fail. The recheck is reached after a fresh stage or an
                // existing one, but not after a skip or failure, since those return.
                try { applySem.Release(); } catch { }
            }

            // Recheck once staging completes so the staged package is picked up without
            // waiting for another trigger.
            TryApplyScheduledUpdate(UpdateTrigger.Staged, Array.Empty<string>());
        }

        /// <summary>True when the update restart should come back in the tray.</summary>
        internal bool IsWindowHiddenForUpdate(UpdateTrigger trigger)
        {
            if (trigger == UpdateTrigger.TrayMinimise) return true;
            if (DesktopWindow.WindowExists) return DesktopWindow.IsHiddenToTray;
            // Before the window exists, the launch flag decides whether the restart returns to the
            // tray.
            return launchedHidden; // hidden at launch, window not created yet — still "hidden to tray"
        }

        /// <summary>Evaluate the update decision for one trigger and, if it says apply, perform
        /// the apply-and-restart. Returns true when it applied.
        ///
        /// <paramref name="uiBlockers"/> carries UI-specific busy reasons on top of
        /// AppBusyTracker.Blockers().
        ///
        /// MUST be called from a background thread: ApplyUpdatesAndRestart normally never
        /// returns.</summary>
        internal bool TryApplyScheduledUpdate(UpdateTrigger trigger, IReadOnlyList<string> uiBlockers)
        {
            DateTime priorAttempt = default;
            // applySem serialises staging and every apply path: a manual apply or a staging under way wins.
            if (!applySem.Wait(0)) return false;
            try
            {
                var mgr = MakeUpdateManager();
                var pending = mgr.UpdatePendingRestart;
                var now = DateTime.UtcNow;

                // A package can already be staged on disk before any check of THIS session
                // set pendingVersion — offer it instead of waiting for a check.
                if (pending is not null)
                {
                    updateDownloaded = true;
                    // A pendingVersion already set by a check is kept; only an empty one is filled
                    // from the staged package.
                    if (pendingVersion is null)
                    {
                        pendingVersion = pending.Version.ToString();
                        pendingMandatory = LoadSetting("update_pending_mandatory") == "1";
                        SLog($"[UPDATE] v{pendingVersion} is staged on disk and no check has run yet this " +
                             $"session — offering it in the banner (mandatory={pendingMandatory}).");
                    }
                }

                var mandatory = trigger == UpdateTrigger.Launch
                    ? LoadSetting("update_pending_mandatory") == "1"  // a launch has no fresh check result
                    : pendingMandatory;
                var timing = LoadTiming();
                var ceilingReached = UpdateScheduling.CeilingReached(LoadInstant("update_first_offered_at"), now);
                var deferredUntil = LoadInstant("update_deferred_until");
                // Tracker reasons plus non-blank UI reasons, de-duplicated ignoring case, so
                // "Printing" and "printing" count once.
                var blockers = AppBusyTracker.Blockers()
                    .Concat(uiBlockers.Where(b => !string.IsNullOrWhiteSpace(b)))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var decision = UpdateScheduling.Decide(trigger, timing, pending is not null,
                                                      mandatory, ceilingReached, deferredUntil,
                                                      now, blockers);
                SLog($"[UPDATE] Timing check ({trigger}): {(decision.Apply ? "APPLY" : "hold")} — {decision.Reason} " +
                     $"[timing={UpdateScheduling.TimingToString(timing)}, mandatory={mandatory}, ceiling={ceilingReached}]");
                // Even when Decide says apply, nothing runs without a staged package.
                if (!decision.Apply || pending is null) return false;

                // One launch-apply attempt per offered release: a failing apply must not turn
                // every start into a restart loop.
                if (trigger == UpdateTrigger.Launch)
                {
                    var pendingVersionStr = pending.Version.ToString();
                    var priorStamp = LoadSetting("update_launch_attempt");
                    if (UpdateScheduling.LaunchAttemptBlocks(priorStamp, pendingVersionStr, now, out priorAttempt))
                    {
                        SLog($"[UPDATE] Launch-apply for v{pendingVersionStr} was already attempted at " +
                             $"{UpdateScheduling.FormatInstant(priorAttempt)} and we are still on the old version " +
                             $"— not retrying, to avoid a restart loop. Use the banner button.");
                        return false;
                    }
                    // The attempt stamp is written before ApplyUpdatesAndRestart because that call
                    // normally ends the process; a stamp written afterwards would never be saved.
                    SaveSetting("update_launch_attempt",
                        UpdateScheduling.FormatLaunchAttempt(pendingVersionStr, now));
                }

                var restoreToTray = IsWindowHiddenForUpdate(trigger);
                SLog($"[UPDATE] Applying v{pending.Version} now — restarting " +
                     $"{(restoreToTray ? "into the tray" : "to the foreground")}.");

                updateCheckStatus = "applying";
                // Fire-and-forget; the process may end before the heartbeat is sent.
                _ = Task.Run(SendHeartbeat);
                MarkRestartingForUpdate();

                // ApplyUpdatesAndRestart normally never returns. restoreToTray == true puts
                // "--tray" among the restart args.
                mgr.ApplyUpdatesAndRestart(pending, restoreToTray ? new[] { "--tray" } : Array.Empty<string>());
                // Reached only if ApplyUpdatesAndRestart returns.
                return true;
            }
            catch (Exception ex)
            {
                SLog($"[UPDATE] Scheduled apply failed ({trigger}): {ex.GetType().Name}: {ex.Message}");
                return false;
            }
            finally { try { applySem.Release(); } catch { } }
        }

        /// <summary>Guard-checked wrapper: the apply runs entirely off the UI thread and is a
        /// no-op while any guard says no.</summary>
        internal Task<bool> TryApplyScheduledUpdateGuarded(IReadOnlyList<string> uiBlockers) =>
            Task.Run(() => TryApplyScheduledUpdate(UpdateTrigger.TrayMinimise, uiBlockers));

        /// <summary>UI view of the persisted update state — what the banner renders from.</summary>
        internal object UpdateScheduleStateForUi()
        {
            var firstOffered = LoadInstant("update_first_offered_at");
            var ceiling      = UpdateScheduling.CeilingReached(firstOffered, DateTime.UtcNow);
            // canDefer is false when nothing is pending. The deferred-until and deadline values
            // are null when their settings are unset.
            return new
            {
                currentVersion    = AppVersion,
                pendingVersion,
                updateDownloaded,
                releasesUrl       = releasesUrl,
                mandatory         = pendingMandatory,
                ceilingReached    = ceiling,
                canDefer          = pendingVersion is not null && UpdateScheduling.CanDefer(pendingMandatory, ceiling),
                deferredUntilUtc  = LoadInstant("update_deferred_until") is { } du
                                        ? UpdateScheduling.FormatInstant(du) : (string?)null,
                deadlineUtc       = firstOffered is { } fo
                                        ? UpdateScheduling.FormatInstant(UpdateScheduling.DeadlineUtc(fo)) : (string?)null,
                timing            = UpdateScheduling.TimingToString(LoadTiming()),
            };
        }

        // ── Update deferral ──────────────────────────────────────────────────────
        // The banner's "later" button. Refused once the 14-day ceiling is reached or the
        // release is mandatory.
        internal IResult DeferUpdate(HttpContext ctx)
        {
            if (pendingVersion is null)
                return Results.BadRequest(new { error = "No update available." });

            var firstOffered = LoadInstant("update_first_offered_at");
            var ceiling = UpdateScheduling.CeilingReached(firstOffered, DateTime.UtcNow);
            if (!UpdateScheduling.CanDefer(pendingMandatory, ceiling))
            {
                SLog($"[UPDATE] Deferral refused for v{pendingVersion} " +
                     $"(mandatory={pendingMandatory}, ceilingReached={ceiling}).");
                return Results.Conflict(new
                {
                    error = "This update cannot be postponed.",
                    mandatory = pendingMandatory,
                    ceilingReached = ceiling,
                });
            }

            // Takes the local-offset current time, unlike the UTC instants used elsewhere here.
            var until = UpdateScheduling.DeferUntilUtc(DateTimeOffset.Now);
            SaveInstant("update_deferred_until", until);
            // A missing or unparsable count restarts at 1.
            var count = int.TryParse(LoadSetting("update_deferral_count"), out var c) ? c + 1 : 1;
            SaveSetting("update_deferral_count", count.ToString(CultureInfo.InvariantCulture));
            SLog($"[UPDATE] v{pendingVersion} deferred until {until:o} (deferral #{count}; " +
                 $"ceiling {(firstOffered is { } fo ? UpdateScheduling.DeadlineUtc(fo).ToString("o") : "unknown")}).");

            // Refresh the staged package while the user is busy elsewhere.
            _ = Task.Run(() => StageUpdateInBackground("defer"));

            return Results.Ok(UpdateScheduleStateForUi());
        }

        // ── Update timing preference ─────────────────────────────────────────────
        // The banner's "when to update" selector: wake | later-today | only-ask.
        internal async Task<IResult> SetUpdateTiming(HttpContext ctx)
        {
            JsonElement body = await ParseBodyAsync(ctx);
            var raw = body.TryGetProperty("timing", out var t) ? t.GetString() : null;
            var timing = UpdateScheduling.ParseTiming(raw);
            // The stored value goes through TimingToString, so it is the canonical form of the
            // parsed timing, not the raw input.
            SaveSetting("update_timing", UpdateScheduling.TimingToString(timing));
            SLog($"[UPDATE] Timing preference set to \"{UpdateScheduling.TimingToString(timing)}\".");

            // Switching to "later-today" while a staged update is pending applies it on the
            // spot (guards permitting).
            if (timing == UpdateTiming.Immediate)
                _ = Task.Run(() => TryApplyScheduledUpdate(UpdateTrigger.Staged, Array.Empty<string>()));

            return Results.Ok(UpdateScheduleStateForUi());
        }

        // ── Update status ────────────────────────────────────────────────────────
        internal IResult GetUpdateStatus() => Results.Ok(UpdateScheduleStateForUi());

        // ── Manual update check ──────────────────────────────────────────────────
        internal async Task<IResult> CheckForUpdateNow()
        {
            // A manual check within 30 s of the previous manual one is refused.
            var now = DateTime.UtcNow.Ticks;
            var last = Interlocked.Read(ref _lastManualCheckTicks);
            if (TimeSpan.FromTicks(now - last).TotalSeconds < 30)
                return Results.StatusCode(429);
            // The stamp is set before the check, so a failed or skipped check still starts the 30
            // s window. Starting from 0, the first call always passes; a call 29 s after the last
            // gets 429, and one at 30 s proceeds.
            Interlocked.Exchange(ref _lastManualCheckTicks, now);
            await DoUpdateCheck();
            return Results.Ok(UpdateScheduleStateForUi());
        }

        // ── Update apply ─────────────────────────────────────────────────────────
        internal async Task<IResult> ApplyUpdate(HttpContext ctx)
        {
            // This POST tears the whole process down, so an unauthorised caller must not reach it.
            if (!AuthorizeLocalCaller(ctx).HasValue) return Results.Unauthorized();

            if (pendingVersion is null)
                return Results.BadRequest(new { error = "No update available." });
            // This is refused before any SSE header is written, so a busy apply still returns an
            // ordinary JSON 409.
            if (!await applySem.WaitAsync(0)) return Results.Conflict(new { error = "Update already in progress." });

            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers["Cache-Control"] = "no-cache";
            ctx.Response.Headers["X-Accel-Buffering"] = "no";

            // Serialize SSE writes — keepalive interval competes with event frames
            var sseSem = new SemaphoreSlim(1, 1);
            // Each event is written as one "data: {json}\n\n" frame and flushed at once. sseSem
            // keeps concurrent callers from interleaving frames.
            async Task Evt(object e)
            {
                await sseSem.WaitAsync();
                try
                {
                    var json = JsonSerializer.Serialize(e);
                    var bytes = Encoding.UTF8.GetBytes($"data: {json}\n\n");
                    await ctx.Response.Body.WriteAsync(bytes, 0, bytes.Length);
                    await ctx.Response.Body.FlushAsync();
                }
                finally { sseSem.Release(); }
            }

            updateCheckStatus = "applying";
            _ = Task.Run(SendHeartbeat); // fire-and-forget, non-blocking

            try
            {
                var mgr = MakeUpdateManager();
                // With nothing staged, this path checks, tests disk space, downloads with progress
                // and applies. With a staged package it runs a fresh check and applies that.
                if (!updateDownloaded)
                {
                    var info = await mgr.CheckForUpdatesAsync();
                    if (info is null) { await Evt(new { type = "error", message = "Aktualizácia zmizla — skúste znova." }); return Results.Empty; }

                    // Disk-space check on the install drive: refuse to start on a nearly-full
                    // target; if the drive cannot be read the check is skipped.
                    try
                    {
                        // Same 1 GB threshold as HasDiskSpaceForUpdate, repeated inline so the SSE
                        // error can report the free megabytes.
                        var drive = new DriveInfo(Path.GetPathRoot(AppContext.BaseDirectory));
                        if (drive.AvailableFreeSpace < 1024L * 1024 * 1024)
                        {
                            var freeMb = drive.AvailableFreeSpace / (1024L * 1024);
                            SLog($"[UPDATE] Insufficient disk space on {drive.Name}: {freeMb} MB free, need ≥ 1024 MB — aborting apply.");
                            updateCheckStatus = "check_failed";
                            await Evt(new { type = "error", message = $"Nedostatok miesta na disku ({freeMb} MB voľných, treba aspoň 1024 MB). Uvoľnite miesto a skúste znova." });
                            return Results.Empty;
                        }
                    }
                    catch (Exception dex)
                    {
                        SLog($"[UPDATE] Disk-space preflight skipped ({dex.GetType().Name}): {dex.Message}");
                    }

                    await Evt(new { type = "phase", label = "Sťahujem aktualizáciu…", pct = 0 });

                    // Use a channel to safely forward download progress to the client
                    var progCh = Channel.CreateUnbounded<int>(new UnboundedChannelOptions { SingleReader = true });
                    Action<int> onProgress = pct => { progCh.Writer.TryWrite(pct); };
                    var downloadTask = mgr.DownloadUpdatesAsync(info, progress: onProgress);

                    // Relay progress while download runs
                    while (!downloadTask.IsCompleted)
                    {
                        while (progCh.Reader.TryRead(out var p))
                            await Evt(new { type = "progress", pct = p });
                        // Progress is relayed every 120 ms while the download runs.
                        await Task.Delay(120);
                    }
                    // The writer is completed before awaiting downloadTask so the drain below can
                    // finish. If the download throws, the drain is skipped and the catch reports
                    // the error.
                    progCh.Writer.Complete();
                    await downloadTask;
                    // Drain any remaining buffered progress values
                    await foreach (var p in progCh.Reader.ReadAllAsync())
                        await Evt(new { type = "progress", pct = p });
                    updateDownloaded = true;
                    updateCheckStatus = "downloaded";
                    await Evt(new { type = "phase", label = "Inštalujem a reštartujem…", pct = 100 });
                    // ApplyUpdatesAndRestart here normally never returns.
                    MarkRestartingForUpdate();
                    // Normally does not return.
                    mgr.ApplyUpdatesAndRestart(info);
                }
                else
                {
                    await Evt(new { type = "phase", label = "Reštartujem…", pct = 100 });
                    // The staged package is applied through a fresh check result.
                    var fresh = await mgr.CheckForUpdatesAsync();
                    // When the fresh check returns null, nothing is applied and the stream ends
                    // with the "done" event.
                    if (fresh is not null)
                    {
                        MarkRestartingForUpdate();
                        mgr.ApplyUpdatesAndRestart(fresh);
                    }
                }

                await Evt(new { type = "done" });
            }
            catch (Exception ex)
            {
                SLog("[UPDATE] Apply failed: " + ex.Message);
                // updateDownloaded is reset so the next attempt downloads again rather than
                // relying on the staged package.
                updateCheckStatus = "check_failed"; updateDownloaded = false;
                // Writing the error may itself fail if the client has already gone, so that
                // failure is ignored.
                try { await Evt(new { type = "error", message = "Aktualizácia zlyhala: " + ex.Message }); } catch { }
            }
            finally { try { applySem.Release(); } catch { } }

            return Results.Empty;
        }
    }
}
