/*
 * Turns this machine into a thin-client device of a firm's host and checks seat use before login.
 * ConnectDeviceAsync goes step by step: it validates the codes with the admin service, enrolls the
 * device to get an auth key and the host address, joins the tailnet through HeadscaleService, then
 * probes the host's health endpoint, stopping at the first failure. Settings are written only
 * after the tailnet join succeeds. PrecheckDeviceAsync asks the admin service about seats for a
 * login code and answers known=false on any failure. Both rely on the shared adminUrl,
 * adminSubmitKey, adminHttp and appState members.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IxriRa.Core.Auth;
using Microsoft.AspNetCore.Http;

namespace IxriRa.Sandbox;

internal partial class Program
{
    private sealed partial class ApiEndpoints
    {
        /// <summary>
        /// Most failures come back as HTTP 200 with success=false and a message for the user. An
        /// exception while reaching the admin service instead yields Results.Problem, and a bad
        /// body or missing codes yields 400.
        /// </summary>
        public async Task<IResult> ConnectDeviceAsync(HttpContext ctx)
        {
            // Only local callers may start enrollment. Anyone else gets 403 before any setting or
            // remote service is touched.
            if (!IsLocalCaller(ctx))
                return Results.StatusCode(403);

            // A machine already set up as the host is refused. The host-mode flag is trimmed and
            // lower-cased first, so " TRUE " also counts as host mode.
            if ((appState.LoadSetting("headscale_role") ?? "") == "server"
                || (appState.LoadSetting("tailscale_host_mode") ?? "").Trim().ToLowerInvariant() == "true")
            {
                return Results.Ok(new
                {
                    success = false,
                    error = "This computer is the firm's host (server) — devices connect to it, so there is nothing to connect here. To use this machine as a thin client instead, first unenroll it in Settings → Remote access."
                });
            }

            // Without an admin URL none of the remote steps can run, so the call stops here.
            if (string.IsNullOrWhiteSpace(adminUrl))
                return Results.Ok(new { success = false, error = "Remote access is not configured. Contact your administrator." });

            // These are declared outside the try so that steps 1 and 2 can send the parsed codes.
            string activationCode;
            string loginCode;
            try
            {
                var body = await ParseBodyAsync(ctx);
                // A missing property or a JSON null becomes "". A non-string value makes GetString
                // throw, which the catch below turns into a 400.
                activationCode = (body.TryGetProperty("activationCode", out var activationProp) ? activationProp.GetString() : null)?.Trim() ?? "";
                loginCode = (body.TryGetProperty("loginCode", out var loginProp) ? loginProp.GetString() : null)?.Trim() ?? "";
            }
            catch
            {
                return Results.BadRequest(new { error = "Invalid request body." });
            }

            // Whitespace-only codes were already trimmed to "" above, so this rejects them too.
            if (string.IsNullOrWhiteSpace(activationCode) || string.IsNullOrWhiteSpace(loginCode))
                return Results.BadRequest(new { error = "Both the multi-device licence and the firm login code are required." });

            // This is filled by step 1 when it reports a login server. Otherwise step 2 supplies
            // it.
            var loginServer = "";

            // Step 1: validate the codes with the admin service.
            try
            {
                using var client = adminHttp.CreateClient("admin-api");
                client.DefaultRequestHeaders.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
                var payload = JsonSerializer.Serialize(new { activationCode, loginCode, machineName = Environment.MachineName });
                using var content = new StringContent(payload, Encoding.UTF8, "application/json");

                // TrimEnd avoids a double slash when adminUrl ends in "/".
                var response = await client.PostAsync(adminUrl.TrimEnd('/') + "/api/headscale/validate-code", content);
                var text = await response.Content.ReadAsStringAsync();

                string? error = null;
                if (!response.IsSuccessStatusCode)
                {
                    // A non-success status is turned into a message by AdminErrorMessage, with the
                    // generic text as its fallback.
                    error = AdminErrorMessage((int)response.StatusCode, text, "Invalid licence or login code.");
                }
                else
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(text);
                        var root = doc.RootElement;
                        // Only the JSON literal true counts as valid. A string "true" or the
                        // number 1 is treated as a rejection.
                        if (!root.TryGetProperty("valid", out var valid) || valid.ValueKind != JsonValueKind.True)
                        {
                            error = root.TryGetProperty("error", out var err) && !string.IsNullOrWhiteSpace(err.GetString())
                                ? err.GetString()
                                : "Invalid licence or login code.";
                        }
                        else
                        {
                            loginServer = root.TryGetProperty("loginServer", out var ls) ? ls.GetString() ?? "" : "";
                        }
                    }
                    catch
                    {
                        // A success status whose body is not JSON is reported rather than treated
                        // as valid.
                        error = "The activation service returned an unexpected response.";
                    }
                }

                if (error != null)
                {
                    SLog($"[DEVICE] connect validate failed (HTTP {(int)response.StatusCode}): {error}");
                    return Results.Ok(new { success = false, error });
                }
            }
            catch (Exception ex)
            {
                // This catches failures in client creation, the network call or reading the body.
                // Rejections from inside the try were already returned above.
                SLog("[DEVICE] connect validate error: (" + ex.GetType().Name + ") " + ex.Message);
                return Results.Problem("Could not reach the activation service. Check your internet connection.");
            }

            // Step 2: enroll this device and learn where the host lives.
            var authKey = "";
            var serverIp = "";
            // 7474 is the port used when enrollment gives none, or gives zero or less.
            var serverPort = 7474;
            try
            {
                using var client = adminHttp.CreateClient("admin-api");
                client.DefaultRequestHeaders.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
                var payload = JsonSerializer.Serialize(new { activationCode, loginCode, deviceName = Environment.MachineName });
                using var content = new StringContent(payload, Encoding.UTF8, "application/json");

                var response = await client.PostAsync(adminUrl.TrimEnd('/') + "/api/headscale/enroll-device", content);
                var text = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    var error = AdminErrorMessage((int)response.StatusCode, text, "Device enrollment failed.");
                    SLog($"[DEVICE] connect enroll failed (HTTP {(int)response.StatusCode}): {error}");
                    return Results.Ok(new { success = false, error });
                }

                try
                {
                    using var doc = JsonDocument.Parse(text);
                    var root = doc.RootElement;
                    // Missing or null values become "", which the completeness check below then
                    // rejects.
                    authKey = root.TryGetProperty("authKey", out var ak) ? ak.GetString() ?? "" : "";
                    // A login server from step 1 takes precedence, so this one is used only as a
                    // fallback.
                    if (string.IsNullOrWhiteSpace(loginServer))
                        loginServer = root.TryGetProperty("loginServer", out var ls) ? ls.GetString() ?? "" : "";
                    serverIp = root.TryGetProperty("serverIp", out var ip) ? ip.GetString() ?? "" : "";
                    // GetInt32 throws on a non-number such as "7474". The empty catch then keeps
                    // the fields read so far, and serverPort stays at its starting value of 7474.
                    serverPort = root.TryGetProperty("serverPort", out var port) ? port.GetInt32() : 0;
                    if (serverPort <= 0)
                        serverPort = 7474;
                }
                catch
                {
                }

                // Both the auth key and the login server are needed for the tailnet join in step
                // 3.
                if (string.IsNullOrWhiteSpace(authKey) || string.IsNullOrWhiteSpace(loginServer))
                {
                    SLog($"[DEVICE] connect enroll returned incomplete data (HTTP {(int)response.StatusCode}).");
                    return Results.Ok(new { success = false, error = "Admin service returned incomplete enrollment data." });
                }
            }
            catch (Exception ex)
            {
                SLog("[DEVICE] connect enroll error: (" + ex.GetType().Name + ") " + ex.Message);
                return Results.Problem("Could not reach the enrollment service.");
            }

            // The codes were accepted and the device enrolled, but no host address exists yet.
            // hostMissing lets the caller show the host-setup hint.
            if (string.IsNullOrWhiteSpace(serverIp))
            {
                SLog("[DEVICE] connect aborted — licence has no registered host (server) yet.");
                return Results.Ok(new
                {
                    success = false,
                    hostMissing = true,
                    error = "Your codes are valid, but the firm's host computer isn't connected yet. On the host computer, open Settings → Remote access and enroll it as the Server, then try again here."
                });
            }

            // Step 3: join the tailnet.
            var hostname = ("da-device-" + Environment.MachineName).ToLowerInvariant();
            // The hostname is lower-cased. For example, machine OFFICE-PC becomes
            // "da-device-office-pc".
            var (enrolled, enrollError) = await HeadscaleService.EnrollAsync(loginServer, authKey, hostname, CancellationToken.None);
            if (!enrolled)
            {
                SLog("[DEVICE] connect tailscale up failed: " + enrollError);
                // needsTailscale tells the caller that the failure may be because Tailscale is not
                // installed.
                var needsTailscale = !HeadscaleService.IsInstalled();
                return Results.Ok(new { success = false, needsTailscale, error = "Tailscale enrollment failed: " + enrollError });
            }

            // Saving happens after the join but before the health probe. A device whose host does
            // not answer is still recorded with role "device", and since that is not "server" the
            // connect can be retried.
            appState.SaveSetting("headscale_activation_code", activationCode);
            appState.SaveSetting("headscale_login_code", loginCode);
            appState.SaveSetting("headscale_role", "device");
            appState.SaveSetting("headscale_login_server", loginServer);
            appState.SaveSetting("headscale_server_ip", serverIp);
            appState.SaveSetting("headscale_server_port", serverPort.ToString());

            // Step 4: make sure the host app actually answers over the VPN.
            var hostUrl = $"http://{serverIp}:{serverPort}";
            var reachable = false;
            using (var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(3) })
            {
                // There are at most five tries with a 2 s pause between them and a 3 s timeout
                // each, so the worst case is about 5×3 + 4×2 = 23 s.
                for (var attempt = 0; attempt < 5 && !reachable; attempt++)
                {
                    if (attempt > 0)
                        await Task.Delay(2000);
                    try
                    {
                        // Any exception, such as a timeout or a refused connection, counts as a
                        // failed attempt and the loop goes on.
                        using var health = await probe.GetAsync(hostUrl + "/api/health");
                        reachable = health.IsSuccessStatusCode;
                    }
                    catch
                    {
                    }
                }
            }

            // hostUnreachable lets the caller tell this case apart from an enrollment failure,
            // since the VPN join did succeed.
            if (!reachable)
            {
                SLog($"[DEVICE] Enrolled on the tailnet but host {hostUrl} did not answer — host app not running, or its firewall blocks inbound port {serverPort}.");
                return Results.Ok(new
                {
                    success = false,
                    hostUnreachable = true,
                    error = $"Connected to the VPN, but the host computer isn't answering. On the host, make sure DynamicAdvocate is running and Windows Firewall allows inbound port {serverPort}, then try again."
                });
            }

            SLog("[DEVICE] Connected as device — host=" + hostUrl);
            // serverIp and serverPort are returned as well as hostUrl, matching what was just
            // saved.
            return Results.Ok(new { success = true, serverIp, serverPort, hostUrl });
        }

        /// <summary>
        /// This never returns an error status. Every problem becomes known=false with a reason, so
        /// the login screen can go on without a seat notice.
        /// </summary>
        public async Task<IResult> PrecheckDeviceAsync(HttpContext ctx)
        {
            string loginCode;
            try
            {
                var body = await ParseBodyAsync(ctx);
                loginCode = (body.TryGetProperty("loginCode", out var loginProp) ? loginProp.GetString() : null)?.Trim() ?? "";
            }
            catch
            {
                // Like ConnectDeviceAsync, this reads the body with ParseBodyAsync. Here a failure
                // gives a soft answer rather than a 400.
                return Results.Ok(PrecheckUnknown("unreadable request body"));
            }

            if (loginCode.Length == 0)
                return Results.Ok(PrecheckUnknown("no login code supplied"));

            if (string.IsNullOrWhiteSpace(adminUrl))
                return Results.Ok(PrecheckUnknown("no admin URL configured"));

            try
            {
                // The machine fingerprint is sent with the login code, which lets the admin
                // service report thisDeviceRegistered.
                using var client = adminHttp.CreateClient("admin-api");
                using var request = new HttpRequestMessage(HttpMethod.Post, adminUrl.TrimEnd('/') + "/api/device/precheck");
                request.Headers.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
                request.Content = new StringContent(
                    JsonSerializer.Serialize(new { loginCode, fingerprint = MachineService.GetFingerprint() }),
                    Encoding.UTF8,
                    "application/json");
                // One 4-second budget covers both sending the request and reading the body.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));

                // If the budget runs out, the cancellation exception goes to the catch below and
                // becomes known=false.
                var response = await client.SendAsync(request, cts.Token);
                if (!response.IsSuccessStatusCode)
                    return Results.Ok(PrecheckUnknown($"admin returned HTTP {(int)response.StatusCode}"));

                var text = await response.Content.ReadAsStringAsync(cts.Token);
                if (string.IsNullOrWhiteSpace(text))
                    return Results.Ok(PrecheckUnknown("admin returned an empty body"));

                using var doc = JsonDocument.Parse(text);
                // The root element is wrapped once and passed by reference to each reader below.
                var scope = new PrecheckScope { Root = doc.RootElement };
                var inUse = ReadBool("inUse", ref scope);
                // The log line reads the same fields the response uses, so the log and the reply
                // agree.
                SLog($"[PRECHECK] inUse={inUse}, seats={ReadInt("seatsUsed", ref scope)}/{ReadInt("seatsTotal", ref scope)}, "
                     + $"thisDevice={ReadBool("thisDeviceRegistered", ref scope)}.");
                return Results.Ok(new
                {
                    known = true,
                    inUse,
                    seatsUsed = ReadInt("seatsUsed", ref scope),
                    seatsTotal = ReadInt("seatsTotal", ref scope),
                    seatsFree = ReadInt("seatsFree", ref scope),
                    thisDeviceRegistered = ReadBool("thisDeviceRegistered", ref scope)
                });
            }
            catch (Exception ex)
            {
                // Malformed JSON ends up here too, since JsonDocument.Parse throws.
                return Results.Ok(PrecheckUnknown(ex.GetType().Name + ": " + ex.Message));
            }
        }

        // The precheck could not learn anything: the login screen goes on without a seat notice.
        private static object PrecheckUnknown(string reason)
            => new { known = false, reason };

        /// <summary>
        /// This is true only for the JSON literal true. A missing field, false, "true" or 1 all
        /// give false.
        /// </summary>
        private static bool ReadBool(string name, ref PrecheckScope scope) =>
            scope.Root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

        /// <summary>
        /// This gives 0 for a missing field, a non-number, or a number outside Int32 such as 3.5 or
        /// 5000000000.
        /// </summary>
        private static int ReadInt(string name, ref PrecheckScope scope) =>
            scope.Root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
    }

    /// <summary>
    /// Holds the parsed precheck reply so ReadBool and ReadInt can share one root element.
    /// </summary>
    private struct PrecheckScope
    {
        /// <summary>
        /// The element belongs to the JsonDocument in PrecheckDeviceAsync, so it is valid only
        /// until that document is disposed.
        /// </summary>
        public JsonElement Root;
    }
}
