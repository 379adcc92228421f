/*
 * Startup tests each build their own fixture, because they need a new or specially prepared data
 * folder and restart the server. They cover a first start on an empty folder, an installation
 * reset from a manifest in the server's temp folder, and adding files picked through an
 * environment variable that sets the dialog's choice. MainRoutesTests instead share the "server"
 * collection fixture. They check routes that Main maps: the bearer gate's error messages, the
 * public recovery notice and its acknowledgement, OCR data and backlog, notifications,
 * disk-encryption status and the backup list.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using IxriRa.Core;
using Xunit;

namespace IxriRa.Tests;

// The start (Main) on a new installation: database created and migrated, key kept across restarts.
public class StartupTests
{
    [Fact]
    public async Task Start_on_an_empty_folder_creates_the_database_key_and_log_and_keeps_the_key()
    {
        // SeedCompany false skips Seed, so the server itself must create the folder, database, key
        // file and log.
        var server = new ServerFixture { SeedCompany = false };
        await server.InitializeAsync();
        try
        {
            using (var conn = server.OpenDb())
            {
                // The database is at the program's current schema version and contains Documents,
                // so the start both created and migrated it.
                Assert.Equal(DatabaseManager.CurrentSchemaVersion, DatabaseManager.ReadUserVersion(conn));
                Assert.True(DatabaseManager.TableExists(conn, "Documents"));
            }
            string keyPath = Path.Combine(server.AppFolder, "server.key");
            byte[] key = File.ReadAllBytes(keyPath);
            Assert.Equal(32, key.Length);
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(server.AppFolder, "logs"), "session_*.log"));

            // After a stop and a restart with "--tray" on a new port, the key file is
            // byte-for-byte the same. The start reads the existing key rather than writing a new
            // one.
            server.Stop();
            await server.StartAsync("--tray");
            Assert.Equal(key, File.ReadAllBytes(keyPath));
        }
        finally
        {
            await server.DisposeAsync();
        }
    }

    [Fact]
    public async Task Installation_reset_manifest_wipes_the_data_folder_at_the_next_start_which_keeps_its_session_log()
    {
        var server = new ServerFixture();
        await server.InitializeAsync();
        try
        {
            server.Stop();
            // The server is stopped first so that the manifest is read at the next start. It lies
            // in the server's TMPDIR with scope "all" and the data folder and database path to
            // wipe.
            string manifest = Path.Combine(server.TempFolder, "dynamicadvocate_reset.json");
            File.WriteAllText(manifest, JsonSerializer.Serialize(new { scopes = new[] { "all" }, appFolder = server.AppFolder, dbPath = server.DbPath }));

            await server.StartAsync();

            // The manifest is gone after use and one session log remains. Companies is empty even
            // though the fixture seeded a company before the reset.
            Assert.False(File.Exists(manifest));
            Assert.Single(Directory.GetFiles(Path.Combine(server.AppFolder, "logs"), "session_*.log"));
            using var conn = server.OpenDb();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM Companies";
            Assert.Equal(0L, (long)cmd.ExecuteScalar()!);
        }
        finally
        {
            await server.DisposeAsync();
        }
    }

    [Fact]
    public async Task Add_files_copies_the_files_chosen_in_the_dialog_into_the_documents_folder_where_ingest_finds_them()
    {
        var server = new ServerFixture();
        // The chosen file sits in a sibling of the temp folder inside the fixture's root, outside
        // the data folder, so DisposeAsync removes it too. The variable must be set before
        // InitializeAsync starts the server.
        string chosen = Path.Combine(server.TempFolder, "..", "vyber", "navrh_na_vykon_rozhodnutia.txt");
        server.ExtraEnvironment["WINDOWSDESKTOP_STUB_CHOICE"] = chosen;
        await server.InitializeAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(chosen)!);
            File.WriteAllText(chosen, "Návrh na výkon rozhodnutia o výživnom pre maloletého Samuela.");
            // The documents folder is also a sibling of the data folder inside the root, and it is
            // written to AppSettings directly before any request.
            string docs = Path.GetFullPath(Path.Combine(server.AppFolder, "..", "Spisy"));
            Directory.CreateDirectory(docs);
            server.SetSetting("documents_folder", docs);
            using var api = await server.SignedInClientAsync();

            // The reply reports not cancelled, one file copied and its name, and the copy exists
            // in the documents folder.
            using var add = JsonDocument.Parse(await (await api.PostAsJsonAsync("/api/documents/add-files", new { folder = docs })).Content.ReadAsStringAsync());
            Assert.False(add.RootElement.GetProperty("cancelled").GetBoolean());
            Assert.Equal(1, add.RootElement.GetProperty("copied").GetInt32());
            Assert.Contains("navrh_na_vykon_rozhodnutia.txt", add.RootElement.GetProperty("names").EnumerateArray().Select(e => e.GetString()));
            Assert.True(File.Exists(Path.Combine(docs, "navrh_na_vykon_rozhodnutia.txt")));

            // Ingesting the folder and then searching for a word from the file's text finds the
            // file by name, so the copy landed where ingest looks.
            using var ingest = await api.PostAsJsonAsync("/api/ingest", new { path = docs });
            Assert.Equal(HttpStatusCode.OK, ingest.StatusCode);
            string found = await api.GetStringAsync("/api/search?q=" + Uri.EscapeDataString("výživnom"));
            Assert.Contains("navrh_na_vykon_rozhodnutia.txt", found);
        }
        finally
        {
            await server.DisposeAsync();
        }
    }
}

// The routes Main maps itself, and the bearer-token gate in front of /api/.
[Collection("server")]
public class MainRoutesTests
{
    private readonly ServerFixture _server;

    public MainRoutesTests(ServerFixture server) => _server = server;

    [Fact]
    public async Task Api_routes_refuse_a_missing_or_forged_token()
    {
        // Without a header the gate answers 401 "Authentication required". A well-formed token
        // with a bad signature gets 401 "Invalid or expired token", so the two cases can be told
        // apart.
        using var none = await _server.Client.GetAsync("/api/backup/list");
        Assert.Equal(HttpStatusCode.Unauthorized, none.StatusCode);
        Assert.Contains("Authentication required", await none.Content.ReadAsStringAsync());

        var forged = new HttpRequestMessage(HttpMethod.Get, "/api/backup/list");
        forged.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiIxIiwic3RlcCI6ImZ1bGwifQ.AAAA");
        using var bad = await _server.Client.SendAsync(forged);
        Assert.Equal(HttpStatusCode.Unauthorized, bad.StatusCode);
        Assert.Contains("Invalid or expired token", await bad.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Recovery_notice_is_shown_publicly_until_acknowledged()
    {
        // Writing the notice file into the data folder is enough for the public route to show it,
        // without any sign-in.
        string path = Path.Combine(_server.AppFolder, "recovery_notice.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new RecoveryNotice { Kind = "restored", Severity = "warning", Detail = "skúška" }));

        string shown = await _server.Client.GetStringAsync("/health/recovery-notice");
        Assert.Contains("restored", shown);

        using var api = await _server.SignedInClientAsync();
        // Acknowledging needs a session and deletes the file. The public route then reports a null
        // notice.
        using var ack = await api.PostAsync("/api/health/recovery-notice/ack", null);
        Assert.True(ack.IsSuccessStatusCode);
        Assert.False(File.Exists(path));
        Assert.Contains("\"notice\":null", await _server.Client.GetStringAsync("/health/recovery-notice"));
    }

    [Fact]
    public async Task Ocr_language_data_and_backlog_status_are_reported()
    {
        using var api = await _server.SignedInClientAsync();

        using var tess = JsonDocument.Parse(await api.GetStringAsync("/api/ocr/tessdata"));
        // Language data is found through the TESSDATA_PREFIX the fixture passes, and the list must
        // include slk.
        Assert.True(tess.RootElement.GetProperty("installed").GetBoolean());
        Assert.Contains("slk", tess.RootElement.GetProperty("languages").EnumerateArray().Select(e => e.GetString()));

        using var status = JsonDocument.Parse(await api.GetStringAsync("/api/ocr/status"));
        // No OCR work is pending on this server.
        Assert.Equal(0, status.RootElement.GetProperty("pending").GetInt32());
    }

    [Fact]
    public async Task Notifications_and_disk_encryption_answer_through_the_main_window()
    {
        using var api = await _server.SignedInClientAsync();

        using var notify = await api.PostAsJsonAsync("/api/notify/test", new { title = "Termín", body = "Pojednávanie zajtra" });
        using var sent = JsonDocument.Parse(await notify.Content.ReadAsStringAsync());
        // The test notification reports that it went out as a balloon.
        Assert.Equal("balloon", sent.RootElement.GetProperty("sentVia").GetString());

        using var disk = JsonDocument.Parse(await api.GetStringAsync("/api/health/disk-encryption"));
        // Disk-encryption status comes back as JSON null on this machine, rather than true or
        // false.
        Assert.Equal(JsonValueKind.Null, disk.RootElement.GetProperty("encrypted").ValueKind);
    }

    [Fact]
    public async Task Backup_list_names_each_auto_and_manual_backup_with_its_type_size_and_encryption()
    {
        string auto = Path.Combine(_server.AppFolder, "backups", "auto");
        string manual = Path.Combine(_server.AppFolder, "backups", "manual");
        Directory.CreateDirectory(auto);
        Directory.CreateDirectory(manual);
        // An auto .zip and a manual .dsbackup with known sizes, plus a .txt in the manual folder
        // that must not be listed. The type follows the subfolder, and only the .dsbackup is
        // reported as encrypted.
        File.WriteAllBytes(Path.Combine(auto, "ixrira_backup_20261201_101500.zip"), new byte[1234]);
        File.WriteAllBytes(Path.Combine(manual, "ixrira_backup_20261202_090000.dsbackup"), new byte[77]);
        File.WriteAllText(Path.Combine(manual, "poznamka.txt"), "nie je záloha");

        using var c = await _server.SignedInClientAsync();
        var list = (await c.GetFromJsonAsync<JsonElement>("/api/backup/list")).GetProperty("backups").EnumerateArray().ToList();

        // Assert.Single with a name predicate matches only these files, so backups that other
        // tests leave in the shared folder do not disturb it.
        var a = Assert.Single(list, b => b.GetProperty("name").GetString() == "ixrira_backup_20261201_101500.zip");
        Assert.Equal("auto", a.GetProperty("type").GetString());
        Assert.Equal(1234, a.GetProperty("sizeBytes").GetInt64());
        Assert.False(a.GetProperty("encrypted").GetBoolean());
        var m = Assert.Single(list, b => b.GetProperty("name").GetString() == "ixrira_backup_20261202_090000.dsbackup");
        Assert.Equal("manual", m.GetProperty("type").GetString());
        Assert.True(m.GetProperty("encrypted").GetBoolean());
        Assert.DoesNotContain(list, b => b.GetProperty("name").GetString() == "poznamka.txt");
    }
}
