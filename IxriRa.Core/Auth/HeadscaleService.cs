using System.Diagnostics;
using System.Text.Json;

namespace IxriRa.Core.Auth;

/// <summary>
/// Drives the Tailscale client (the <c>tailscale</c> command) against the firm's Headscale
/// control server: join the tailnet with an auth key, leave it, and read its state.
/// </summary>
public static class HeadscaleService
{
    /// <summary>
    /// Joining waits on the control server, so it gets six times the limit of the other calls.
    /// </summary>
    private static readonly TimeSpan UpTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Full path of the tailscale command, or null when Tailscale is not installed.</summary>
    private static string? FindCli()
    {
        string exe = OperatingSystem.IsWindows() ? "tailscale.exe" : "tailscale";
        // The standard install folder is tried before PATH.
        if (OperatingSystem.IsWindows())
        {
            string installed = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tailscale", exe);
            if (File.Exists(installed)) return installed;
        }
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            // Empty PATH entries (from ";;") are skipped; Path.Combine would otherwise give a bare
            // name resolved against the current directory.
            if (string.IsNullOrWhiteSpace(dir)) continue;
            // A malformed PATH entry is skipped rather than ending the search.
            try
            {
                string candidate = Path.Combine(dir.Trim(), exe);
                if (File.Exists(candidate)) return candidate;
            }
            catch { }
        }
        return null;
    }

    public static bool IsInstalled() => FindCli() != null;

    /// <summary>
    /// <c>tailscale up</c> against <paramref name="loginServer"/> with a pre-auth key.
    /// Returns (true, "") once the client is up, else (false, what went wrong).
    /// </summary>
    public static async Task<(bool ok, string err)> EnrollAsync(string loginServer, string authKey, string hostname, CancellationToken ct = default)
    {
        // --reset returns flags not given here to their defaults. ArgumentList passes each value
        // as one argument, so a hostname with spaces is not split.
        var (exit, stdout, stderr) = await RunAsync(UpTimeout, ct,
            "up", "--reset", "--login-server=" + loginServer, "--authkey=" + authKey, "--hostname=" + hostname);
        if (exit == 0) return (true, "");
        // -1 comes from RunAsync itself, and its message is already in stderr.
        if (exit == -1) return (false, stderr);
        // The error is taken from stderr, else stdout, else the exit code.
        string err = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
        return (false, string.IsNullOrWhiteSpace(err) ? $"tailscale up exited with code {exit}" : err.Trim());
    }

    /// <summary><c>tailscale logout</c>: leaves the tailnet and forgets this machine's key.</summary>
    public static async Task<bool> UnenrollAsync()
    {
        // Callers cannot cancel this; only the query timeout stops it.
        var (exit, _, _) = await RunAsync(QueryTimeout, CancellationToken.None, "logout");
        return exit == 0;
    }

    public static async Task<bool> IsConnectedAsync(CancellationToken ct)
    {
        var status = await GetStatusAsync(ct);
        // A null status (client missing or silent) counts as not connected.
        return status?.BackendState == "Running";
    }

    /// <summary>The control server this client is logged in to (from <c>tailscale debug prefs</c>), or null.</summary>
    public static async Task<string?> GetControlUrlAsync(CancellationToken ct)
    {
        var (exit, stdout, _) = await RunAsync(QueryTimeout, ct, "debug", "prefs");
        if (exit != 0) return null;
        try
        {
            using var doc = JsonDocument.Parse(stdout);
            // A missing ControlURL gives null. A non-string value throws inside GetString and is
            // caught below.
            return doc.RootElement.TryGetProperty("ControlURL", out var url) ? url.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary><c>tailscale status --json</c>, or null when the client is missing or not answering.</summary>
    public static async Task<TailscaleStatus?> GetStatusAsync(CancellationToken ct)
    {
        var (exit, stdout, _) = await RunAsync(QueryTimeout, ct, "status", "--json");
        // status exits non-zero while logged out but still prints its JSON
        if (exit == -1 || string.IsNullOrWhiteSpace(stdout)) return null;
        try
        {
            // Case-insensitive, so the command's field names map onto these properties. Fields not
            // declared here are ignored.
            return JsonSerializer.Deserialize<TailscaleStatus>(stdout, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch { return null; }
    }

    /// <summary>Runs the tailscale command; exit code -1 means it could not run (message in stderr).</summary>
    private static async Task<(int exit, string stdout, string stderr)> RunAsync(TimeSpan timeout, CancellationToken ct, params string[] args)
    {
        string? cli = FindCli();
        if (cli == null) return (-1, "", "Tailscale is not installed.");
        var psi = new ProcessStartInfo(cli)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        foreach (string a in args) psi.ArgumentList.Add(a);
        // Either the caller's token or the timeout, whichever comes first, cancels the reads and
        // the wait.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            using var p = Process.Start(psi);
            if (p == null) return (-1, "", "Could not start tailscale.");
            // Both pipes are drained while waiting, so a child that fills one pipe cannot stall
            // before it exits.
            var outTask = p.StandardOutput.ReadToEndAsync(cts.Token);
            var errTask = p.StandardError.ReadToEndAsync(cts.Token);
            try
            {
                await p.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                // This kills the whole process tree. Cancellation by the caller is also reported
                // as "did not finish in time".
                try { p.Kill(true); } catch { }
                return (-1, "", $"tailscale {args[0]} did not finish in time.");
            }
            return (p.ExitCode, await outTask, await errTask);
        }
        catch (Exception ex)
        {
            return (-1, "", $"Could not run tailscale ({ex.GetType().Name}): {ex.Message}");
        }
    }
}
