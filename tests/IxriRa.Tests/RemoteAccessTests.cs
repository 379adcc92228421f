/*
 * Integration tests for a server's remote-access endpoints, which cover host activation and
 * enrolment, device connection, seat calls, diagnostics and status. RemoteAccessServer puts the
 * tailscale script that Cli points to first on the server's PATH and gives it a private state
 * file. The test class shares that one server and its settings across all tests, so most tests
 * call ClearRemoteAccess first. Tests set up a case by writing settings directly and by running
 * the script's "up" command against the same state file. They then read the outcome back through
 * HTTP responses and the stored settings.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace IxriRa.Tests;

/// <summary>
/// The server of the remote-access tests: its own ServerFixture, started with the Tailscale stand-in
/// (stubs/tailscale) first on PATH and its state in a file of its own.
/// </summary>
public sealed class RemoteAccessServer : IAsyncLifetime
{
    public ServerFixture F { get; } = new();
    /// <summary>
    /// The first 8 hex digits of a new GUID give each fixture instance its own state file, so
    /// separate runs do not read each other's tailnet state.
    /// </summary>
    public string StatePath { get; } = Path.Combine(Path.GetTempPath(), "ixrira-ts-" + Guid.NewGuid().ToString("N")[..8] + ".json");
    public static string Cli => Path.Combine(ServerFixture.RepoRoot, "stubs", "tailscale", "tailscale");

    public async Task InitializeAsync()
    {
        // Prepending the script's directory makes a plain "tailscale" lookup on the server's PATH
        // resolve to this script before any installed binary. The existing PATH is kept after it.
        F.ExtraEnvironment["PATH"] = Path.GetDirectoryName(Cli) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        // Both entries are set before F.InitializeAsync so they are already in place when the
        // fixture starts the server.
        F.ExtraEnvironment["TAILSCALE_STUB_STATE"] = StatePath;
        await F.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        await F.DisposeAsync();
        // Delete errors are swallowed so that a state file that cannot be removed does not fail
        // the teardown of the whole class.
        try { File.Delete(StatePath); } catch { }
    }
}

// Remote access (issue 9): the firm's host and the devices joining it over Tailscale/Headscale. The vendor's
// server refuses everything, so activation and enrolment end in the code's own refusal path; the status and
// diagnostics read the Tailscale stand-in, which the tests put into the state they need.
public class RemoteAccessTests : IClassFixture<RemoteAccessServer>
{
    /// <summary>
    /// Every test in the class gets the same fixture instance, so settings and the state file carry
    /// over from one test to the next unless they are cleared.
    /// </summary>
    private readonly RemoteAccessServer _s;
    private ServerFixture F => _s.F;

    public RemoteAccessTests(RemoteAccessServer s) => _s = s;

    private static async Task<(HttpStatusCode Status, JsonElement Body)> Send(HttpResponseMessage r)
    {
        string text = await r.Content.ReadAsStringAsync();
        // An empty body yields a default JsonElement, whose ValueKind is Undefined. Clone detaches
        // the root element from its JsonDocument, so the element stays valid after the method
        // returns.
        return (r.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    private static async Task<(HttpStatusCode Status, JsonElement Body)> Post(HttpClient c, string path, object? body = null) =>
        await Send(await c.PostAsync(path, JsonContent.Create(body ?? new { })));

    private static async Task<(HttpStatusCode Status, JsonElement Body)> Get(HttpClient c, string path) =>
        await Send(await c.GetAsync(path));

    private void SetSettings(params (string Key, string? Value)[] settings)
    {
        foreach (var (key, value) in settings) F.SetSetting(key, value);
    }

    private string? Setting(string key) => F.Setting(key);

    /// <summary>
    /// This lists the seven keys the remote-access feature stores. Six of them start with
    /// "headscale_", which the unenroll test relies on to check which keys end up removed.
    /// </summary>
    private static readonly string[] HeadscaleKeys =
    {
        "headscale_role", "headscale_login_server", "headscale_activation_code", "headscale_login_code",
        "headscale_server_ip", "headscale_server_port", "tailscale_host_mode"
    };

    private void ClearRemoteAccess()
    {
        // Each key is paired with a null value. The cast to string? gives the tuples the element
        // type that SetSettings expects.
        SetSettings(HeadscaleKeys.Select(k => (k, (string?)null)).ToArray());
        // Removing the state file leaves the script with no tailnet, so after this the server sees
        // tailscale as not connected. The info tests check exactly that.
        try { File.Delete(_s.StatePath); } catch { }
    }

    /// <summary>Joins the stand-in's tailnet as another program would (tailscale up).</summary>
    private void TailscaleUp(string loginServer, string hostname)
    {
        // The script is run through python3 with its path as the first argument. Standard error is
        // redirected so a failure can be reported.
        var psi = new ProcessStartInfo("python3") { RedirectStandardError = true };
        psi.ArgumentList.Add(RemoteAccessServer.Cli);
        foreach (string a in new[] { "up", "--login-server=" + loginServer, "--authkey=test-key", "--hostname=" + hostname })
            psi.ArgumentList.Add(a);
        // This is the same state file the server's copy of the script uses, so a join made here
        // shows up in the server's next status read.
        psi.Environment["TAILSCALE_STUB_STATE"] = _s.StatePath;
        using var p = Process.Start(psi)!;
        // Standard error is read to the end before WaitForExit. Waiting first could block forever
        // if the child fills the pipe buffer.
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // On a nonzero exit code the assertion message carries the script's stderr text.
        Assert.True(p.ExitCode == 0, err);
    }

    private static Dictionary<string, JsonElement> Steps(JsonElement diag) =>
        diag.GetProperty("steps").EnumerateArray().ToDictionary(s => s.GetProperty("id").GetString()!, s => s);

    // ── Job 1: firm side ──

    [Fact]
    public async Task Activating_a_code_ends_in_the_refusal_of_the_activation_service_and_stores_nothing()
    {
        ClearRemoteAccess();
        var c = await F.SignedInClientAsync();
        var (status, body) = await Post(c, "/api/auth/headscale/activate", new { code = "AKT-1234" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(body.GetProperty("success").GetBoolean());
        // A successful HTTP 200 can still carry success=false. The refusal from the service shows
        // up in the message text.
        Assert.Contains("odmietnut", body.GetProperty("message").GetString());
        Assert.Null(Setting("headscale_activation_code"));
        Assert.Null(Setting("headscale_login_code"));
    }

    [Fact]
    public async Task Activation_needs_a_signed_in_user_and_a_code()
    {
        // F.Client has not signed in, so the endpoint answers 401 before it looks at the body.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(F.Client, "/api/auth/headscale/activate", new { code = "AKT-1234" })).Status);
        var c = await F.SignedInClientAsync();
        // A code made only of whitespace is treated as missing.
        var (status, body) = await Post(c, "/api/auth/headscale/activate", new { code = "  " });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("Activation code is required.", body.GetProperty("error").GetString());
        (status, body) = await Send(await c.PostAsync("/api/auth/headscale/activate", new StringContent("{not json")));
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("Invalid request body.", body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Enrolling_the_host_is_refused_by_the_service_and_leaves_tailscale_and_the_role_alone()
    {
        ClearRemoteAccess();
        var c = await F.SignedInClientAsync();

        // Without a stored activation code nothing is asked of the service.
        var (status, body) = await Post(c, "/api/auth/headscale/enroll-server");
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("Activate a license code first.", body.GetProperty("error").GetString());

        // With one (only a successful activation stores it), the service's refusal is passed on.
        SetSettings(("headscale_activation_code", "AKT-1234"));
        (status, body) = await Post(c, "/api/auth/headscale/enroll-server");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(body.GetProperty("success").GetBoolean());
        Assert.Contains("odmietnut", body.GetProperty("message").GetString());
        Assert.Null(Setting("headscale_role"));
        Assert.Null(Setting("tailscale_host_mode"));
        var info = (await Get(c, "/api/auth/headscale/info")).Body;
        // After a refused enrolment, info still reports tailscale as disconnected.
        Assert.False(info.GetProperty("tailscaleConnected").GetBoolean());
    }

    [Fact]
    public async Task Host_mode_is_stored_and_turns_this_machine_into_the_host()
    {
        ClearRemoteAccess();
        var c = await F.SignedInClientAsync();
        var (status, body) = await Post(c, "/api/auth/tailscale/host-mode", new { enable = true });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("hostMode").GetBoolean());
        Assert.Equal("true", Setting("tailscale_host_mode"));

        // The host runs the host checks, and refuses to connect to another host as a device.
        var diag = (await Get(c, "/api/auth/headscale/diagnostics")).Body;
        Assert.Equal("server", diag.GetProperty("role").GetString());
        var steps = Steps(diag);
        // The state file was just cleared, so this machine has no tailnet address and the address
        // check fails.
        Assert.Equal("fail", steps["host_tailnet_ip"].GetProperty("status").GetString());
        Assert.Equal("ok", steps["host_firewall"].GetProperty("status").GetString()); // netsh only on Windows
        // This is sent from the unauthenticated client and still gets refused because host mode is
        // on. That shows that device connect is public but is checked against host mode.
        body = (await Post(F.Client, "/api/device/connect", new { activationCode = "AKT-1", loginCode = "FIRMA-X" })).Body;
        Assert.False(body.GetProperty("success").GetBoolean());
        Assert.Contains("firm's host", body.GetProperty("error").GetString());

        (_, body) = await Post(c, "/api/auth/tailscale/host-mode", new { enable = false });
        Assert.False(body.GetProperty("hostMode").GetBoolean());
        Assert.Equal("false", Setting("tailscale_host_mode"));
        // With host mode off and no stored role, diagnostics report the role as an empty string.
        Assert.Equal("", (await Get(c, "/api/auth/headscale/diagnostics")).Body.GetProperty("role").GetString());
    }

    [Fact]
    public async Task Diagnostics_report_the_key_the_service_and_the_tailscale_connection()
    {
        ClearRemoteAccess();
        var c = await F.SignedInClientAsync();
        var steps = Steps((await Get(c, "/api/auth/headscale/diagnostics")).Body);
        Assert.Equal("ok", steps["admin_reachable"].GetProperty("status").GetString());
        Assert.Equal("fail", steps["key_accepted"].GetProperty("status").GetString());     // the stand-in refuses: 403
        Assert.Equal("skip", steps["control_server"].GetProperty("status").GetString());
        Assert.Equal("ok", steps["tailscale_installed"].GetProperty("status").GetString());
        Assert.Equal("warn", steps["tailscale_running"].GetProperty("status").GetString()); // not enrolled yet: normal
        // The host-only step is absent because no role and no host mode is set.
        Assert.False(steps.ContainsKey("host_tailnet_ip"));

        // An enrolled device whose tailscale is down: a failure, and the host check has no address.
        SetSettings(("headscale_role", "device"));
        steps = Steps((await Get(c, "/api/auth/headscale/diagnostics")).Body);
        // Once the role is "device", tailscale being down turns from a warning into a failure.
        Assert.Equal("fail", steps["tailscale_running"].GetProperty("status").GetString());
        Assert.Equal("warn", steps["host_reachable"].GetProperty("status").GetString());

        // Connected to the control server this licence enrolls against.
        TailscaleUp("https://hs.firma.sk", "da-device-test");
        // The login server is set only after joining. The "ok" result depends on the stored server
        // matching the one tailscale is joined to.
        SetSettings(("headscale_login_server", "https://hs.firma.sk"));
        steps = Steps((await Get(c, "/api/auth/headscale/diagnostics")).Body);
        Assert.Equal("ok", steps["tailscale_running"].GetProperty("status").GetString());
        Assert.Equal("Connected to https://hs.firma.sk.", steps["tailscale_running"].GetProperty("detail").GetString());

        // Connected, but to another tailnet.
        SetSettings(("headscale_login_server", "https://hs.ina-firma.sk"));
        steps = Steps((await Get(c, "/api/auth/headscale/diagnostics")).Body);
        Assert.Equal("warn", steps["tailscale_running"].GetProperty("status").GetString());
        Assert.Contains("different tailnet", steps["tailscale_running"].GetProperty("detail").GetString());
        // This resets the state so the join and role do not leak into later tests.
        ClearRemoteAccess();
    }

    [Fact]
    public async Task Info_shows_the_stored_role_and_this_machine_on_the_tailnet()
    {
        ClearRemoteAccess();
        var c = await F.SignedInClientAsync();
        Assert.Equal(HttpStatusCode.Unauthorized, (await Get(F.Client, "/api/auth/headscale/info")).Status);
        var info = (await Get(c, "/api/auth/headscale/info")).Body;
        Assert.True(info.GetProperty("tailscaleInstalled").GetBoolean());
        Assert.False(info.GetProperty("tailscaleConnected").GetBoolean());
        // When tailscale is not connected, selfIp is an empty string rather than absent.
        Assert.Equal("", info.GetProperty("selfIp").GetString());

        TailscaleUp("https://hs.firma.sk", "da-server-test");
        // The port is stored as the string "7891" and is returned by info as the number 7891.
        SetSettings(("headscale_role", "server"), ("headscale_server_port", "7891"));
        info = (await Get(c, "/api/auth/headscale/info")).Body;
        Assert.True(info.GetProperty("tailscaleConnected").GetBoolean());
        Assert.Equal("server", info.GetProperty("role").GetString());
        Assert.Equal(7891, info.GetProperty("serverPort").GetInt32());
        var ip = System.Net.IPAddress.Parse(info.GetProperty("selfIp").GetString()!).GetAddressBytes();
        Assert.True(ip[0] == 100 && ip[1] >= 64 && ip[1] <= 127, "not a tailnet address");
        ClearRemoteAccess();
    }

    [Fact]
    public async Task Status_answers_tailnet_callers_only()
    {
        // Public (no token asked), but this test calls over loopback, not over the tailnet.
        Assert.Equal(HttpStatusCode.Forbidden, (await Get(F.Client, "/api/sandbox/headscale/status")).Status);
        var c = await F.SignedInClientAsync();
        // A signed-in client is also refused, so the check rests on where the caller comes from
        // and not on a session.
        Assert.Equal(HttpStatusCode.Forbidden, (await Get(c, "/api/sandbox/headscale/status")).Status);
    }

    // ── Job 2: device side ──

    [Fact]
    public async Task Connecting_a_device_before_sign_in_ends_in_the_services_refusal()
    {
        ClearRemoteAccess();
        var (status, body) = await Post(F.Client, "/api/device/connect", new { activationCode = "AKT-1", loginCode = "FIRMA-X" });
        // The service's refusal comes back as HTTP 200 with success=false and the text in "error".
        // Neither the role nor the code is stored.
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(body.GetProperty("success").GetBoolean());
        Assert.Contains("odmietnut", body.GetProperty("error").GetString());
        Assert.Null(Setting("headscale_role"));
        Assert.Null(Setting("headscale_activation_code"));

        (status, body) = await Post(F.Client, "/api/device/connect", new { activationCode = "AKT-1" });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("required", body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task The_seat_precheck_before_sign_in_reports_unknown_when_the_service_refuses()
    {
        var (status, body) = await Post(F.Client, "/api/device/precheck", new { loginCode = ServerFixture.LoginCode });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(body.GetProperty("known").GetBoolean());
        // The service's HTTP status is embedded in the reason, so the refused call reports 403
        // here.
        Assert.Equal("admin returned HTTP 403", body.GetProperty("reason").GetString());
        // An empty login code yields its own reason, which is different from the service failure.
        body = (await Post(F.Client, "/api/device/precheck", new { loginCode = "" })).Body;
        Assert.Equal("no login code supplied", body.GetProperty("reason").GetString());
    }

    [Fact]
    public async Task Seat_list_and_release_pass_the_services_answer_through()
    {
        // Unlike connect and precheck, both of these endpoints pass the service's refusal through
        // as a 403 status.
        foreach (string path in new[] { "/api/device/seats", "/api/device/release" })
        {
            var (status, body) = await Post(F.Client, path, new { loginCode = ServerFixture.LoginCode });
            Assert.Equal(HttpStatusCode.Forbidden, status);
            Assert.Contains("odmietnut", body.GetProperty("error").GetString());
            (status, _) = await Send(await F.Client.PostAsync(path, new StringContent("{not json")));
            Assert.Equal(HttpStatusCode.BadRequest, status);
        }
    }

    [Fact]
    public async Task Enrolling_a_device_needs_an_activated_code_and_ends_in_the_services_refusal()
    {
        ClearRemoteAccess();
        // Device enrolment requires sign-in, just as the host endpoints do.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Post(F.Client, "/api/auth/headscale/enroll-device")).Status);
        var c = await F.SignedInClientAsync();
        var (status, body) = await Post(c, "/api/auth/headscale/enroll-device");
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("Activate a license code first.", body.GetProperty("error").GetString());

        SetSettings(("headscale_activation_code", "AKT-1234"));
        (status, body) = await Post(c, "/api/auth/headscale/enroll-device");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(body.GetProperty("success").GetBoolean());
        Assert.Contains("odmietnut", body.GetProperty("message").GetString());
        // A refused enrolment leaves no role behind.
        Assert.Null(Setting("headscale_role"));
        ClearRemoteAccess();
    }

    [Fact]
    public async Task Unenrolling_the_host_logs_tailscale_out_and_forgets_the_enrolment()
    {
        ClearRemoteAccess();
        TailscaleUp("https://hs.firma.sk", "da-server-test");
        // These settings fill every remote-access key as a fully enrolled host would have them,
        // including host mode.
        SetSettings(("headscale_role", "server"), ("headscale_login_server", "https://hs.firma.sk"),
            ("headscale_activation_code", "AKT-1234"), ("headscale_login_code", "FIRMATEST01"),
            ("headscale_server_ip", "100.64.0.1"), ("headscale_server_port", "7891"), ("tailscale_host_mode", "true"));
        var c = await F.SignedInClientAsync();
        Assert.True((await Get(c, "/api/auth/headscale/info")).Body.GetProperty("tailscaleConnected").GetBoolean());

        var (status, body) = await Post(c, "/api/auth/headscale/unenroll");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.GetProperty("success").GetBoolean());
        // wasServer is true because the stored role was "server".
        Assert.True(body.GetProperty("wasServer").GetBoolean());
        // Every headscale_ key is removed outright.
        foreach (string key in HeadscaleKeys.Where(k => k.StartsWith("headscale_")))
            Assert.Null(Setting(key));
        // tailscale_host_mode is set to "false" rather than removed.
        Assert.Equal("false", Setting("tailscale_host_mode"));
        var info = (await Get(c, "/api/auth/headscale/info")).Body;
        // Unenrolling also logs the script out, so info loses both the connection and the address.
        Assert.False(info.GetProperty("tailscaleConnected").GetBoolean());
        Assert.Equal("", info.GetProperty("selfIp").GetString());
        ClearRemoteAccess();
    }
}
