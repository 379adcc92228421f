/*
 * Runs the server as a separate dotnet process for integration tests, next to a Python
 * admin-server script on its own free port, with each fixture in its own random temp root.
 * InitializeAsync first seeds the SQLite database directly: it builds the schema through the
 * program's DatabaseManager and DatabaseGuardian, writes a fresh 32-byte key file, and adds one
 * company with two users. It then starts the admin script and calls StartAsync, which polls a
 * public health route until the server answers. The key is kept in Enc so that seeded user fields
 * are encrypted with the key the server loads, and CompanyId, OwnerId and SecondId record the rows
 * tests sign in with. Helpers sign in over HTTP, read and write AppSettings rows, and open
 * non-pooled connections to the same database file.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using IxriRa.Core;
using IxriRa.Core.Auth;
using Microsoft.Data.Sqlite;
using Xunit;

namespace IxriRa.Tests;

/// <summary>
/// The program as the README starts it: the server exe on its own data folder and port, with the vendor's
/// admin server stand-in (which refuses everything). Companies and users come from that server in real life,
/// so the fixture seeds one company with an owner and a second profile before the first start.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// This is both the stored and the sent form of the login code. Seed passes it through
    /// LoginCodeService.CanonicaliseForLocalDb before writing it to Companies.
    /// </summary>
    public const string LoginCode = "FIRMA-TEST-01";
    /// <summary>
    /// SignInAsync picks OwnerPassword when no user or the owner is given, and SecondPassword for
    /// any other user id.
    /// </summary>
    public const string OwnerPassword = "Heslo-Majitela-1";
    public const string SecondPassword = "Heslo-Kolegu-2";

    public string AppFolder { get; }
    public string DbPath => Path.Combine(AppFolder, "ixrira.db");
    public int Port { get; private set; }
    public int AdminPort { get; private set; }
    public int CompanyId { get; private set; }
    public int OwnerId { get; private set; }
    public int SecondId { get; private set; }
    /// <summary>
    /// Set only by Seed. With SeedCompany false it stays null, so AddUser and tests that encrypt
    /// user fields need a seeded fixture.
    /// </summary>
    public EncryptionService Enc { get; private set; } = null!;
    /// <summary>
    /// Replaced on every StartAsync with a client bound to the new port. Clients from
    /// SignedInClientAsync copy its base address at the moment they are made.
    /// </summary>
    public HttpClient Client { get; private set; } = null!;
    public Process? Server { get; private set; }
    /// <summary>
    /// Copied into the server's environment after the standard variables, so an entry here
    /// overrides them. It must be filled before InitializeAsync or StartAsync to take effect.
    /// </summary>
    public Dictionary<string, string> ExtraEnvironment { get; } = new();
    /// <summary>The server's own temp folder (its TMPDIR), e.g. for the installation-reset manifest.</summary>
    public string TempFolder => Path.Combine(_root, "tmp");

    private Process? _admin;
    private readonly string _root;

    /// <summary>False: start on an empty data folder, as on a new installation.</summary>
    public bool SeedCompany { get; init; } = true;

    public ServerFixture()
    {
        // An eight-character random suffix keeps parallel fixtures apart. The data folder sits one
        // level below, so tests can make sibling folders inside the same root, and DisposeAsync
        // deletes those too.
        _root = Path.Combine(Path.GetTempPath(), "ixrira-tests-" + Guid.NewGuid().ToString("N")[..8]);
        AppFolder = Path.Combine(_root, "DynamicAdvocate");
    }

    public async Task InitializeAsync()
    {
        // Creating the temp folder also creates the root. It must exist before Seed runs and
        // before the server gets it as TMPDIR.
        Directory.CreateDirectory(TempFolder);
        if (SeedCompany) Seed();
        AdminPort = FreePort();
        // The admin script's port is its only argument. Both of its outputs are redirected and
        // read asynchronously below, so the pipes keep draining while it runs.
        _admin = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(RepoRoot, "stubs", "admin", "admin_stub.py")}\" {AdminPort}")
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true
        })!;
        _admin.BeginErrorReadLine();
        _admin.BeginOutputReadLine();
        await StartAsync();
    }

    public async Task DisposeAsync()
    {
        // Stops the server first, then kills the admin script's process tree, then removes the
        // whole root. Each step swallows its own failure, so cleanup does not throw over a test's
        // result.
        Stop();
        try { _admin?.Kill(true); } catch { }
        try { Directory.Delete(_root, true); } catch { }
        await Task.CompletedTask;
    }

    /// <summary>Starts the server exe and waits until it answers.</summary>
    public async Task StartAsync(params string[] args)
    {
        // Every start takes a new free port while the data folder and key file stay in place,
        // which is what the restart tests rely on.
        Port = FreePort();
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(ServerDll);
        // Extra arguments follow the DLL path, e.g. "--tray" from the startup test.
        foreach (string a in args) psi.ArgumentList.Add(a);
        psi.Environment["IXRIRA_APP_FOLDER"] = AppFolder;
        psi.Environment["IXRIRA_PORT"] = Port.ToString();
        psi.Environment["IXRIRA_ADMIN_SERVER"] = "127.0.0.1";
        psi.Environment["IXRIRA_ADMIN_PORT"] = AdminPort.ToString();
        psi.Environment["TESSDATA_PREFIX"] = TessdataPath;
        psi.Environment["TMPDIR"] = TempFolder;
        foreach (var kv in ExtraEnvironment) psi.Environment[kv.Key] = kv.Value;
        // One log file per port keeps each run's output after restarts, and ServerLog joins them.
        // AutoFlush plus the lock lets both output handlers write from their own threads.
        var log = new StreamWriter(Path.Combine(_root, $"server-{Port}.log")) { AutoFlush = true };
        Server = Process.Start(psi)!;
        Server.OutputDataReceived += (_, e) => { lock (log) log.WriteLine(e.Data); };
        Server.ErrorDataReceived += (_, e) => { lock (log) log.WriteLine(e.Data); };
        Server.BeginOutputReadLine();
        Server.BeginErrorReadLine();

        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}"), Timeout = TimeSpan.FromSeconds(100) };
        // Polls every 250 ms for up to 90 s. Connection errors while the server is still binding
        // are ignored. A process that has exited fails at once, and a timeout fails too; both
        // include the collected log.
        var until = DateTime.UtcNow.AddSeconds(90);
        while (DateTime.UtcNow < until)
        {
            if (Server.HasExited) throw new InvalidOperationException("The server exited at start: " + ServerLog());
            try
            {
                // The recovery-notice route needs no token, so it can answer before anyone signs
                // in, and serves as the readiness probe.
                using var r = await Client.GetAsync("/health/recovery-notice");
                if (r.IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) { }
            await Task.Delay(250);
        }
        throw new TimeoutException("The server did not answer: " + ServerLog());
    }

    public void Stop()
    {
        // Kills the whole process tree and waits up to 10 s, so the port and database file are
        // released before a restart or folder deletion. On a server that has already exited it
        // does nothing.
        try { if (Server is { HasExited: false }) { Server.Kill(true); Server.WaitForExit(10000); } } catch { }
    }

    public string ServerLog()
    {
        var sb = new System.Text.StringBuilder();
        // Opened with FileShare.ReadWrite because the server's log writer may still hold the file
        // open. Files that cannot be read are skipped.
        foreach (string f in Directory.GetFiles(_root, "server-*.log"))
            try { using var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); sb.Append(new StreamReader(s).ReadToEnd()); } catch { }
        return sb.ToString();
    }

    /// <summary>Signs in with a login code, profile and password; returns the session token.</summary>
    public async Task<string> SignInAsync(int? userId = null, string? password = null)
    {
        // The response must be a success and carry a "token" property. A profile whose login stops
        // at a TOTP step therefore fails here instead of returning a token.
        using var r = await Client.PostAsJsonAsync("/api/login", new
        {
            code = LoginCode,
            userId = userId ?? OwnerId,
            password = password ?? (userId is null || userId == OwnerId ? OwnerPassword : SecondPassword)
        });
        string body = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, "login failed: " + (int)r.StatusCode + " " + body);
        return JsonDocument.Parse(body).RootElement.GetProperty("token").GetString()!;
    }

    /// <summary>A client of this server with the bearer token of <paramref name="userId"/> (the owner by default).</summary>
    public async Task<HttpClient> SignedInClientAsync(int? userId = null)
    {
        // A separate client, so its Authorization header never lands on the shared Client. The
        // caller disposes it.
        var c = new HttpClient { BaseAddress = Client.BaseAddress, Timeout = TimeSpan.FromSeconds(100) };
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await SignInAsync(userId));
        return c;
    }

    /// <summary>Writes an AppSettings value the way the program stores it; null deletes it.</summary>
    public void SetSetting(string key, string? value)
    {
        using var conn = OpenDb();
        using var cmd = conn.CreateCommand();
        // With a value, INSERT OR REPLACE overwrites the row on a key conflict; with null the row
        // is deleted.
        cmd.CommandText = value is null
            ? "DELETE FROM AppSettings WHERE Key = @k"
            : "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES (@k, @v)";
        cmd.Parameters.AddWithValue("@k", key);
        // @v is added only for the insert, because the delete statement has no such placeholder.
        if (value is not null) cmd.Parameters.AddWithValue("@v", value);
        cmd.ExecuteNonQuery();
    }

    public string? Setting(string key)
    {
        using var conn = OpenDb();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM AppSettings WHERE Key = @k";
        cmd.Parameters.AddWithValue("@k", key);
        // Gives null both for a missing key and for a NULL or non-string value, through the as
        // cast.
        return cmd.ExecuteScalar() as string;
    }

    public SqliteConnection OpenDb()
    {
        // Pooling is off so that disposing really closes the file. A pooled handle could keep the
        // database open while the server restarts or the folder is deleted.
        var conn = new SqliteConnection("Data Source=" + DbPath + ";Pooling=False");
        conn.Open();
        return conn;
    }

    // Schema from the program's own code, then the company and its two profiles.
    private void Seed()
    {
        Directory.CreateDirectory(AppFolder);
        // Builds and migrates the schema with the program's own code, so the rows below fit the
        // tables the server reads.
        new DatabaseManager(DbPath).InitializeDatabase();
        DatabaseGuardian.EnsureMigrated(DbPath);
        // A new random key per fixture is written to server.key in the data folder, and the same
        // key goes into Enc so that seeded encrypted fields match it.
        byte[] key = RandomNumberGenerator.GetBytes(32);
        EncryptionService.WriteKeyFile(Path.Combine(AppFolder, "server.key"), key);
        Enc = new EncryptionService(key);

        using var conn = OpenDb();
        using var cmd = conn.CreateCommand();
        // Both statements run in one ExecuteScalar, which returns last_insert_rowid. That id
        // becomes CompanyId, the company every AddUser row belongs to.
        cmd.CommandText = @"INSERT INTO Companies (LoginCode, CompanyId, CompanyName, MaxUsers, CreatedAt)
                            VALUES (@lc, 'TEST-FIRM', 'Advokátska kancelária Test', 5, datetime('now'));
                            SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@lc", LoginCodeService.CanonicaliseForLocalDb(LoginCode));
        CompanyId = Convert.ToInt32(cmd.ExecuteScalar());
        // Both profiles are added on this connection. AddUser needs CompanyId and Enc to be set
        // first.
        OwnerId = AddUser(conn, "Ján Majiteľ", "jan", OwnerPassword, owner: true);
        SecondId = AddUser(conn, "Eva Kolegová", "eva", SecondPassword, owner: false);
    }

    public int AddUser(SqliteConnection conn, string fullName, string username, string password, bool owner)
    {
        using var cmd = conn.CreateCommand();
        // Full name, username and an email derived from the username are each encrypted with Enc
        // and the "UserData" argument. IsOwner is stored as 1 or 0.
        cmd.CommandText = @"INSERT INTO Users (CompanyId, PasswordHash, FullNameEncrypted, UsernameEncrypted, EmailEncrypted, CreatedAt, IsOwner)
                            VALUES (@c, @p, @f, @u, @e, datetime('now'), @o);
                            SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@c", CompanyId);
        // Only PasswordHasher's hash is stored. The sign-in tests make a passwordless profile by
        // writing an empty PasswordHash instead.
        cmd.Parameters.AddWithValue("@p", PasswordHasher.Hash(password));
        cmd.Parameters.AddWithValue("@f", Enc.Encrypt(fullName, "UserData"));
        cmd.Parameters.AddWithValue("@u", Enc.Encrypt(username, "UserData"));
        cmd.Parameters.AddWithValue("@e", Enc.Encrypt(username + "@example.sk", "UserData"));
        cmd.Parameters.AddWithValue("@o", owner ? 1 : 0);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Debian's language data (tesseract-ocr-slk, -ces, -eng), which the program reads through TESSDATA_PREFIX.</summary>
    public static string TessdataPath =>
        Environment.GetEnvironmentVariable("TESSDATA_PREFIX")
        ?? Directory.GetDirectories("/usr/share/tesseract-ocr").Select(d => Path.Combine(d, "tessdata")).FirstOrDefault(Directory.Exists)
        ?? "/usr/share/tesseract-ocr/5/tessdata";

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port, which is read back from the endpoint. The
        // listener is stopped at once so the server or admin script can bind it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Two levels above the folder of this source file, found through the compile-time caller path.
    /// It is used to locate stubs/admin/admin_stub.py.
    /// </summary>
    public static string RepoRoot => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourcePath())!, "..", ".."));

    /// <summary>
    /// CallerFilePath is filled at compile time, so this gives the source file's path on the build
    /// machine, not the output folder.
    /// </summary>
    private static string SourcePath([System.Runtime.CompilerServices.CallerFilePath] string path = "") => path;

    // The server exe built beside the tests (copied into the test output by the project reference).
    private static string ServerDll
    {
        get
        {
            // dotnet can run the DLL as an app only with its runtimeconfig beside it. Failing here
            // with a named file is clearer than a server that exits at start.
            string here = Path.Combine(AppContext.BaseDirectory, "IxriRa.Sandbox.dll");
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, "IxriRa.Sandbox.runtimeconfig.json"))) return here;
            throw new FileNotFoundException("IxriRa.Sandbox.runtimeconfig.json is not beside the tests", here);
        }
    }
}

/// <summary>
/// Tests marked with this collection share one ServerFixture instance and xUnit does not run them
/// in parallel with each other, so they see each other's data changes.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }
