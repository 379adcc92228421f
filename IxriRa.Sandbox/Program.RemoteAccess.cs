/*
 * HTTP handlers for remote access over a Headscale/Tailscale tailnet: a diagnostics run, a
 * seat-request relay, licence-code activation, and server enrollment. Diagnostics probes the
 * activation service, the local Tailscale client, and, depending on the stored role, either the
 * host's own tailnet setup or a device's reach to its host. The handlers share appState settings
 * such as headscale_activation_code, headscale_login_code, headscale_role, headscale_login_server,
 * headscale_server_ip and tailscale_host_mode, plus adminUrl and adminSubmitKey. ActivateCode has
 * to succeed before EnrollServer, because enrollment reads the saved activation code. Enrollment
 * in turn writes the role and host-mode settings that diagnostics later reads.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using IxriRa.Core.Auth;

namespace IxriRa.Sandbox
{
internal partial class Program
{
	private sealed partial class ApiContext
	{
		/// <summary>
		/// Builds an ordered list of steps, each with an id, a status (ok, fail, warn or skip) and
		/// a detail. A check is recorded as skip when the check it depends on did not pass. A local
		/// caller always gets HTTP 200, and each result is reported inside the steps.
		/// </summary>
		internal async Task<IResult> RunRemoteAccessDiagnostics(HttpContext ctx)
		{
			// The check runs before any outbound probe, so a non-local caller gets 403 and no
			// network traffic is made.
			if (!Program.IsLocalCaller(ctx))
			{
				return Results.StatusCode(403);
			}
			List<object> steps = new List<object>();
			// This local function appends to the captured list, and the anonymous object
			// serializes as {id, status, detail}. The order of calls is the order the steps appear
			// in the response.
			void Step(string id, string status, string detail) => steps.Add(new { id, status, detail });
			string role = appState.LoadSetting("headscale_role") ?? "";
			// A host is either the "server" role or host mode set to "true" after trimming and
			// lowercasing, so " TRUE " also counts.
			bool isHost = role == "server" || (appState.LoadSetting("tailscale_host_mode") ?? "").Trim().ToLowerInvariant() == "true";
			// A fallback key marks this step as fail, but the later checks still run.
			Step("key_present", Program.InternalKeyIsFallback ? "fail" : "ok", Program.InternalKeyIsFallback ? "This build has no licensing key (InternalKey) — enrollment cannot succeed. Update the app. [DA-KEY-MISSING]" : "");
			bool adminConfigured = !string.IsNullOrWhiteSpace(adminUrl);
			Step("admin_configured", adminConfigured ? "ok" : "fail", adminConfigured ? "" : "No activation-service URL is configured in this build.");
			bool keyAccepted = false;
			// With no URL, both dependent steps are skipped and keyAccepted stays false, so
			// control_server is skipped too.
			if (!adminConfigured)
			{
				Step("admin_reachable", "skip", "");
				Step("key_accepted", "skip", "");
			}
			else
			{
				try
				{
					using HttpClient http = adminHttp.CreateClient("admin-api");
					// A timeout throws, which lands in the catch below and is reported as
					// unreachable, not as a rejected key.
					http.Timeout = TimeSpan.FromSeconds(8.0);
					using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, adminUrl.TrimEnd('/') + "/api/headscale/key-check");
					req.Headers.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
					HttpResponseMessage resp = await http.SendAsync(req);
					// Any HTTP response at all, whatever its status, proves the service is
					// reachable.
					Step("admin_reachable", "ok", "");
					// Only 204 sets keyAccepted. A 404 or 429 is only a warning, yet keyAccepted
					// stays false, so the control-server check is skipped.
					switch ((int)resp.StatusCode)
					{
					case 204:
						Step("key_accepted", "ok", "");
						keyAccepted = true;
						break;
					case 401:
					case 403:
						// The status goes into the tag, so a 401 shows as DA-KEY-401.
						Step("key_accepted", "fail", Program.InternalKeyIsFallback ? "Rejected because this build has no licensing key — update the app. [DA-KEY-MISSING]" : $"The activation service rejected this app's key — update the app or contact support. [DA-KEY-{(int)resp.StatusCode}]");
						break;
					case 404:
						Step("key_accepted", "warn", "The activation service is older than this app and cannot verify the key here — enrollment may still work.");
						break;
					case 429:
						Step("key_accepted", "warn", "Too many checks — wait 15 minutes and run the test again. [DA-RATE-429]");
						break;
					default:
						Step("key_accepted", "warn", $"Unexpected response from the activation service (HTTP {(int)resp.StatusCode}).");
						break;
					}
				}
				catch (Exception ex)
				{
					// The exception type and message go only to the log, and the user sees generic
					// text.
					Program.SLog("[DIAG] admin probe failed: (" + ex.GetType().Name + ") " + ex.Message);
					Step("admin_reachable", "fail", "Could not reach the activation service — check this computer's internet connection.");
					Step("key_accepted", "skip", "");
				}
			}
			if (!keyAccepted)
			{
				Step("control_server", "skip", "");
			}
			else
			{
				try
				{
					using HttpClient http = adminHttp.CreateClient("admin-api");
					// The timeout is longer than the key check's 8 seconds because this request
					// goes through the activation service on to the control server.
					http.Timeout = TimeSpan.FromSeconds(20.0);
					using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, adminUrl.TrimEnd('/') + "/api/headscale/control-check");
					req.Headers.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
					HttpResponseMessage resp = await http.SendAsync(req);
					int code = (int)resp.StatusCode;
					if (code == 204)
					{
						Step("control_server", "ok", "");
					}
					else if (code == 404)
					{
						Step("control_server", "warn", "The activation service is older than this app and cannot check the VPN control server here — enrollment may still work.");
					}
					else if (code == 429)
					{
						Step("control_server", "warn", "Too many checks — wait 15 minutes and run the test again. [DA-RATE-429]");
					}
					else
					{
						// For other statuses, a string "error" property of a JSON body becomes the
						// detail. If the body fails to parse, or "error" is not a string, the
						// empty catch leaves detail empty and the generic message with the HTTP
						// code is used.
						string detail = "";
						try
						{
							using (JsonDocument jsonDocument = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(), default(JsonDocumentOptions)))
							{
								if (jsonDocument.RootElement.TryGetProperty("error", out JsonElement value))
								{
									detail = value.GetString() ?? "";
								}
							}
						}
						catch
						{
						}
						Step("control_server", "fail", string.IsNullOrWhiteSpace(detail) ? $"The activation service cannot reach the VPN control server (HTTP {code}) — enrollment will fail until that is fixed. [DA-HS-CTRL]" : detail);
					}
				}
				catch (Exception ex2)
				{
					Program.SLog("[DIAG] control-check failed: (" + ex2.GetType().Name + ") " + ex2.Message);
					// Unlike admin_reachable, a failure here is only a warning.
					Step("control_server", "warn", "Could not check the VPN control server — the activation service did not answer in time.");
				}
			}
			bool present = HeadscaleService.IsInstalled();
			Step("tailscale_installed", present ? "ok" : "fail", present ? "" : "Install Tailscale from tailscale.com/download, then run the test again.");
			if (!present)
			{
				Step("tailscale_running", "skip", "");
			}
			else
			{
				bool connected = await HeadscaleService.IsConnectedAsync(default(CancellationToken));
				if (!connected)
				{
					// When no role is stored (never enrolled), being disconnected is a warning.
					// Once any role is set, it is a failure.
					Step("tailscale_running", string.IsNullOrEmpty(role) ? "warn" : "fail", string.IsNullOrEmpty(role) ? "Tailscale is installed but not connected — normal before the first enrollment." : "Tailscale is not connected — open Tailscale, or re-enroll in Settings → Remote access.");
				}
				else
				{
					string controlUrl = await HeadscaleService.GetControlUrlAsync(default(CancellationToken));
					string expectedLoginServer = appState.LoadSetting("headscale_login_server") ?? "";
					// Only the hosts of the two URLs are compared, ignoring case. If either value
					// is empty or not an absolute URI its host is "", and no mismatch is reported.
					string actual = Uri.TryCreate(controlUrl ?? "", UriKind.Absolute, out Uri? actualUri) ? actualUri.Host : "";
					string expected = Uri.TryCreate(expectedLoginServer, UriKind.Absolute, out Uri? expectedUri) ? expectedUri.Host : "";
					bool otherTailnet = actual.Length > 0 && expected.Length > 0 && !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
					// With matching or unknown hosts the step is ok, and the detail names the
					// control URL if one was returned.
					Step("tailscale_running", otherTailnet ? "warn" : "ok", otherTailnet ? $"Connected to {actual}, but this licence enrolls against {expected} — this computer is on a different tailnet and cannot reach the office computer. Re-enroll in Settings → Remote access." : (string.IsNullOrWhiteSpace(controlUrl) ? "" : ("Connected to " + controlUrl + ".")));
				}
			}
			// A role that is neither host nor "device" gets no further checks.
			if (isHost)
			{
				string tailnetIp = Program.FindTailnetIPv4();
				// On success the detail holds the tailnet address itself.
				Step("host_tailnet_ip", (tailnetIp != null) ? "ok" : "fail", tailnetIp ?? "No tailnet address (100.64.0.0/10) — Tailscale is not connected, so devices cannot reach this host.");
				bool firewallOk = Program.HostFirewallRuleExists();
				Step("host_firewall", firewallOk ? "ok" : "fail", firewallOk ? "" : $"The inbound firewall rule is missing — devices cannot reach port {backendPort}. Re-enroll this computer as the Server.");
			}
			else if (role == "device")
			{
				string hostIp = appState.LoadSetting("headscale_server_ip") ?? "";
				// The port falls back to 7474 when the setting is missing, not numeric, or not
				// positive. For example, "0" gives 7474.
				int hostPort = ((!int.TryParse(appState.LoadSetting("headscale_server_port"), out int storedPort) || storedPort <= 0) ? 7474 : storedPort);
				if (string.IsNullOrWhiteSpace(hostIp))
				{
					Step("host_reachable", "warn", "No host address stored yet — connect this device first.");
				}
				else
				{
					try
					{
						using HttpClient http = new HttpClient
						{
							Timeout = TimeSpan.FromSeconds(3.0)
						};
						// This is a plain client with a 3-second timeout aimed at the host's
						// tailnet address. Any exception, including the timeout, is reported as
						// fail by the catch below.
						HttpResponseMessage health = await http.GetAsync($"http://{hostIp}:{hostPort}/api/health");
						Step("host_reachable", health.IsSuccessStatusCode ? "ok" : "fail", health.IsSuccessStatusCode ? $"{hostIp}:{hostPort}" : $"Host {hostIp}:{hostPort} answered HTTP {(int)health.StatusCode}.");
					}
					catch
					{
						Step("host_reachable", "fail", $"Host {hostIp}:{hostPort} is not answering — make sure DynamicAdvocate is running on the host and its firewall allows inbound port {hostPort}.");
					}
				}
			}
			// The role is reported as "server" whenever host mode makes isHost true, even if the
			// stored role differs.
			return Results.Ok(new { role = isHost ? "server" : role, steps });
		}

		/// <summary>
		/// Posts the payload as JSON to adminUrl plus path, then relays the service's status code
		/// and body unchanged, with an empty body replaced by "{}". Returns 503 when no URL is
		/// configured or on any exception.
		/// </summary>
		internal async Task<IResult> ForwardSeatRequest(string path, object payload)
		{
			if (string.IsNullOrWhiteSpace(adminUrl))
			{
				return Results.Json(new { error = "Licensing service is not configured." }, statusCode: 503);
			}
			try
			{
				using HttpClient http = adminHttp.CreateClient("admin-api");
				using HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, adminUrl.TrimEnd('/') + path);
				req.Headers.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
				req.Content = new StringContent(JsonSerializer.Serialize<object>(payload), Encoding.UTF8, "application/json");
				using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(15.0));
				HttpResponseMessage resp = await http.SendAsync(req, cts.Token);
				string body = await resp.Content.ReadAsStringAsync(cts.Token);
				// Only the path and status are logged, not the body.
				Program.SLog($"[SEAT] {path} → HTTP {(int)resp.StatusCode}");
				return Results.Content(string.IsNullOrWhiteSpace(body) ? "{}" : body, "application/json", Encoding.UTF8, (int)resp.StatusCode);
			}
			catch (Exception ex)
			{
				Program.SLog($"[SEAT] {path} failed ({ex.GetType().Name}): {ex.Message}");
				return Results.Json(new { error = "Could not reach the licensing service." }, statusCode: 503);
			}
		}

		/// <summary>
		/// The stored setting wins. Otherwise the user's company login code is read from the
		/// database. Returns "" for a null user, a missing row or any error, so callers never see
		/// an exception.
		/// </summary>
		internal string GetFirmLoginCode(int? userId)
		{
			string stored = appState.LoadSetting("headscale_login_code") ?? "";
			if (!string.IsNullOrWhiteSpace(stored))
			{
				return stored;
			}
			if (!userId.HasValue)
			{
				return "";
			}
			try
			{
				using SqliteConnection conn = Program.OpenDb(dbPath);
				using SqliteCommand cmd = conn.CreateCommand();
				// The nested select gives no row when the user or company is missing. The as-cast
				// then turns a null or non-string result into "".
				cmd.CommandText = "SELECT LoginCode FROM Companies WHERE Id = (SELECT CompanyId FROM Users WHERE Id = @uid) LIMIT 1";
				cmd.Parameters.AddWithValue("@uid", userId.Value);
				return cmd.ExecuteScalar() as string ?? "";
			}
			catch (Exception ex)
			{
				Program.SLog("[HEADSCALE] login-code lookup failed (" + ex.GetType().Name + "): " + ex.Message);
				return "";
			}
		}

		/// <summary>
		/// Needs a signed-in user. Sends the entered code and the firm's login code to the
		/// activation service, and saves them only when the service answers valid=true.
		/// </summary>
		internal async Task<IResult> ActivateCode(HttpContext ctx)
		{
			int? userId = Program.GetUserId(ctx);
			if (!userId.HasValue)
			{
				return Results.Unauthorized();
			}
			if (string.IsNullOrWhiteSpace(adminUrl))
			{
				// Not being configured is returned as 200 with an adminNotConfigured flag, not as
				// an error status.
				return Results.Ok(new { success = false, adminNotConfigured = true, message = "Activation is not yet available." });
			}
			string code;
			try
			{
				// A body that fails to parse, a missing "code" property or a non-string value all
				// lead to the 400 below.
				code = (await Program.ParseBodyAsync(ctx)).GetProperty("code").GetString() ?? "";
			}
			catch
			{
				return Results.BadRequest(new { error = "Invalid request body." });
			}
			if (string.IsNullOrWhiteSpace(code))
			{
				return Results.BadRequest(new { error = "Activation code is required." });
			}
			// This always queries the database and never uses the stored setting. A failed lookup
			// is only logged, and activation goes on with an empty loginCode.
			string firmLoginCode = "";
			try
			{
				using (SqliteConnection conn = Program.OpenDb(dbPath))
				{
					using SqliteCommand cmd = conn.CreateCommand();
					cmd.CommandText = "SELECT LoginCode FROM Companies WHERE Id = (SELECT CompanyId FROM Users WHERE Id = @uid) LIMIT 1";
					cmd.Parameters.AddWithValue("@uid", userId.Value);
					firmLoginCode = cmd.ExecuteScalar() as string ?? "";
				}
			}
			catch (Exception ex)
			{
				Program.SLog("[HEADSCALE] activate: login-code lookup failed (" + ex.GetType().Name + "): " + ex.Message);
			}
			try
			{
				using HttpClient http = adminHttp.CreateClient("admin-api");
				http.DefaultRequestHeaders.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
				var payload = new
				{
					code = code,
					loginCode = firmLoginCode
				};
				using StringContent content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
				HttpResponseMessage resp = await http.PostAsync(adminUrl.TrimEnd('/') + "/api/headscale/validate-code", content);
				string body = await resp.Content.ReadAsStringAsync();
				// A non-success status is turned into a message by AdminErrorMessage and returned
				// as 200 with success=false, so the UI can show it.
				if (!resp.IsSuccessStatusCode)
				{
					string msg = Program.AdminErrorMessage((int)resp.StatusCode, body, "Invalid activation code.");
					Program.SLog($"[HEADSCALE] activate failed (HTTP {(int)resp.StatusCode}): {msg}");
					return Results.Ok(new { success = false, message = msg });
				}
				using (JsonDocument jsonDocument = JsonDocument.Parse(body, default(JsonDocumentOptions)))
				{
					JsonElement rootElement = jsonDocument.RootElement;
					// Even a 2xx answer needs "valid" to be JSON true. Otherwise the non-empty
					// "error" text, or the default, becomes the reason.
					if (!rootElement.TryGetProperty("valid", out JsonElement valid) || valid.ValueKind != JsonValueKind.True)
					{
						string reason = rootElement.TryGetProperty("error", out JsonElement error) && !string.IsNullOrWhiteSpace(error.GetString()) ? error.GetString() : "Invalid activation code.";
						Program.SLog("[HEADSCALE] activate rejected: " + reason);
						return Results.Ok(new { success = false, message = reason });
					}
					// Settings are saved only after validity is confirmed. An empty login code is
					// not saved, so an existing stored one is kept.
					appState.SaveSetting("headscale_activation_code", code);
					if (!string.IsNullOrWhiteSpace(firmLoginCode))
					{
						appState.SaveSetting("headscale_login_code", firmLoginCode);
					}
					string plan = rootElement.TryGetProperty("plan", out JsonElement planElement) ? planElement.GetString() : "";
					// maxDevices defaults to 1 when absent. A non-numeric value throws into the
					// outer catch.
					int maxDevices = (rootElement.TryGetProperty("maxDevices", out JsonElement maxDevicesElement) ? maxDevicesElement.GetInt32() : 1);
					string firmName = rootElement.TryGetProperty("firmName", out JsonElement firmNameElement) ? firmNameElement.GetString() : "";
					Program.SLog($"[HEADSCALE] Code activated — plan={plan} maxDevices={maxDevices} firm={firmName}");
					return Results.Ok(new { success = true, plan, maxDevices, firmName });
				}
			}
			catch (Exception ex2)
			{
				Program.SLog("[HEADSCALE] activate error: (" + ex2.GetType().Name + ") " + ex2.Message);
				// Network errors and malformed JSON both end here as a problem response, not as
				// success=false.
				return Results.Problem("Could not reach activation service. Check your internet connection.");
			}
		}

		/// <summary>
		/// Preconditions are checked in order: signed-in user, local caller, configured URL, saved
		/// activation code, Tailscale installed. Then it gets an auth key from the activation
		/// service, runs Tailscale enrollment, opens the firewall, saves the host settings, and
		/// registers the host's tailnet address.
		/// </summary>
		internal async Task<IResult> EnrollServer(HttpContext ctx)
		{
			int? userId = Program.GetUserId(ctx);
			if (!userId.HasValue)
			{
				return Results.Unauthorized();
			}
			if (!Program.IsLocalCaller(ctx))
			{
				return Results.StatusCode(403);
			}
			if (string.IsNullOrWhiteSpace(adminUrl))
			{
				return Results.Ok(new { success = false, adminNotConfigured = true, message = "Enrollment is not yet available." });
			}
			string code = appState.LoadSetting("headscale_activation_code") ?? "";
			if (string.IsNullOrWhiteSpace(code))
			{
				return Results.BadRequest(new { error = "Activate a license code first." });
			}
			if (!HeadscaleService.IsInstalled())
			{
				return Results.Ok(new { success = false, message = "Tailscale is not installed on this machine." });
			}
			// Prefers the stored login code and falls back to the user's company row.
			string firmLoginCode = GetFirmLoginCode(userId);
			string loginServer;
			string authKey;
			try
			{
				using HttpClient http = adminHttp.CreateClient("admin-api");
				http.DefaultRequestHeaders.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
				var payload = new
				{
					code = code,
					loginCode = firmLoginCode,
					machineName = Environment.MachineName
				};
				using StringContent content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
				HttpResponseMessage resp = await http.PostAsync(adminUrl.TrimEnd('/') + "/api/headscale/enroll-server", content);
				string body = await resp.Content.ReadAsStringAsync();
				if (!resp.IsSuccessStatusCode)
				{
					string msg = Program.AdminErrorMessage((int)resp.StatusCode, body, "Server enrollment failed.");
					Program.SLog($"[HEADSCALE] enroll-server admin error (HTTP {(int)resp.StatusCode}): {msg}");
					return Results.Ok(new { success = false, message = msg });
				}
				using (JsonDocument jsonDocument = JsonDocument.Parse(body, default(JsonDocumentOptions)))
				{
					JsonElement root = jsonDocument.RootElement;
					authKey = ((!root.TryGetProperty("authKey", out JsonElement authKeyElement)) ? "" : (authKeyElement.GetString() ?? ""));
					loginServer = ((!root.TryGetProperty("loginServer", out JsonElement loginServerElement)) ? "" : (loginServerElement.GetString() ?? ""));
					// Both values are needed for tailscale enrollment, so a response missing
					// either one stops here without changing anything.
					if (string.IsNullOrWhiteSpace(authKey) || string.IsNullOrWhiteSpace(loginServer))
					{
						return Results.Ok(new { success = false, message = "Admin service returned incomplete enrollment data." });
					}
				}
			}
			catch (Exception ex)
			{
				Program.SLog("[HEADSCALE] enroll-server step1 error: (" + ex.GetType().Name + ") " + ex.Message);
				return Results.Problem("Could not reach admin service.");
			}
			// A machine named OFFICE-PC becomes "da-server-office-pc".
			string hostName = ("da-server-" + Environment.MachineName).ToLowerInvariant();
			var (enrolled, enrollError) = await HeadscaleService.EnrollAsync(loginServer, authKey, hostName, default(CancellationToken));
			if (!enrolled)
			{
				Program.SLog("[HEADSCALE] enroll-server tailscale up failed: " + enrollError);
				return Results.Ok(new { success = false, message = "Tailscale enrollment failed: " + enrollError });
			}
			// A firewall failure is not fatal. It is logged and returned as firewallOk=false, and
			// diagnostics later reports it through host_firewall.
			bool firewallOk = Program.EnsureHostFirewallRule(backendPort);
			if (!firewallOk)
			{
				Program.SLog($"[HEADSCALE] enroll-server: firewall rule NOT configured (UAC declined?) — devices cannot reach port {backendPort} until it is allowed manually.");
			}
			// Waits two seconds after enrollment before reading status. If no address is listed
			// yet, selfIp is left empty.
			await Task.Delay(2000);
			TailscaleStatus? tailscaleStatus = await HeadscaleService.GetStatusAsync(default(CancellationToken));
			// The first listed Tailscale address is taken as the host's address.
			string selfIp = (tailscaleStatus?.Self?.TailscaleIPs?.Length > 0) ? tailscaleStatus.Self.TailscaleIPs[0] : "";
			// These settings are written only after enrollment succeeded. They switch diagnostics
			// to its host checks.
			appState.SaveSetting("headscale_role", "server");
			appState.SaveSetting("headscale_login_server", loginServer);
			if (!string.IsNullOrWhiteSpace(firmLoginCode))
			{
				appState.SaveSetting("headscale_login_code", firmLoginCode);
			}
			if (!string.IsNullOrWhiteSpace(selfIp))
			{
				appState.SaveSetting("headscale_server_ip", selfIp);
			}
			appState.SaveSetting("tailscale_host_mode", "true");
			// Registration happens only when an address is known. Its response status is not
			// checked and an exception is only logged, so enrollment still reports success.
			if (!string.IsNullOrWhiteSpace(selfIp))
			{
				try
				{
					using HttpClient http = adminHttp.CreateClient("admin-api");
					http.DefaultRequestHeaders.TryAddWithoutValidation("X-Submission-Key", adminSubmitKey);
					var registration = new
					{
						code = code,
						loginCode = firmLoginCode,
						tailnetIp = selfIp,
						port = backendPort
					};
					using StringContent content = new StringContent(JsonSerializer.Serialize(registration), Encoding.UTF8, "application/json");
					await http.PostAsync(adminUrl.TrimEnd('/') + "/api/headscale/register-server-ip", content);
				}
				catch (Exception ex2)
				{
					Program.SLog("[HEADSCALE] register-server-ip warning: (" + ex2.GetType().Name + ") " + ex2.Message);
				}
			}
			Program.SLog($"[HEADSCALE] Server enrolled — selfIp={selfIp} hostMode=true firewallOk={firewallOk}");
			return Results.Ok(new { success = true, selfIp, loginServer, hostMode = true, firewallOk });
		}
	}

	// The caller comes over the tailnet (Headscale hands out 100.64.0.0/10).
	internal static bool IsFromHeadscaleNetwork(HttpContext ctx)
	{
		// A connection with no remote address is treated as outside the tailnet.
		System.Net.IPAddress? ip = ctx.Connection.RemoteIpAddress;
		if (ip == null)
		{
			return false;
		}
		byte[] b = (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).GetAddressBytes();
		return b.Length == 4 && b[0] == 100 && b[1] >= 64 && b[1] <= 127;
	}
}
}
