/*
 * Drives the backup API of a running server over HTTP and checks the pure retention, copy-schedule
 * and copy-naming helpers directly. Tests seed or delete Clients rows straight through the
 * fixture's database connection, call the API with a signed-in client, then verify results by
 * decrypting the produced .dsbackup with BackupCrypto and counting rows in the extracted database.
 * A passphrase is set before each backup, since the server refuses backups without one. All tests
 * share one server and database, so each uses its own client name and counts rows by that name;
 * restore tests wait for the server to exit and start it again before checking.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using IxriRa.Core;
using Xunit;

namespace IxriRa.Tests;

// Backups (issue 7): manual encrypted backup and its passphrase, automatic backups, the backup copy
// to an outside folder, and restore. A restore ends the server process, so this class has its own server.
public class BackupTests : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Both the default for SetPassphraseAsync and the passphrase Open derives its key from, so
    /// only backups made while this passphrase is stored can be opened by the helpers here.
    /// </summary>
    private const string Passphrase = "Heslo-Zaloh-2026";
    private readonly ServerFixture _f;

    public BackupTests(ServerFixture f) => _f = f;

    /// <summary>
    /// BackupNowAsync returns only a file name; manual backups are looked up by combining it with
    /// this folder.
    /// </summary>
    private string ManualFolder => Path.Combine(_f.AppFolder, "backups", "manual");

    /// <summary>
    /// Parses the whole body as JSON, so a non-JSON error body makes the test throw rather than
    /// assert.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage r) =>
        JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;

    private async Task SetPassphraseAsync(HttpClient c, string pp = Passphrase)
    {
        using var r = await c.PostAsJsonAsync("/api/backup/passphrase", new { passphrase = pp });
        // Asserting here means a refused passphrase fails the calling test at once instead of
        // surfacing later as a refused backup.
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
    }

    private async Task<string> BackupNowAsync(HttpClient c)
    {
        // An empty object sends no destFolder, so the backup goes to the default manual folder.
        using var r = await c.PostAsJsonAsync("/api/backup", new { });
        string body = await r.Content.ReadAsStringAsync();
        // The body is the assertion message, so a failure shows the server's own error text.
        Assert.True(r.StatusCode == HttpStatusCode.OK, body);
        return JsonDocument.Parse(body).RootElement.GetProperty("fileName").GetString()!;
    }

    private long AddClient(string name)
    {
        using var conn = _f.OpenDb();
        using var cmd = conn.CreateCommand();
        // last_insert_rowid runs in the same command and connection, so ExecuteScalar returns the
        // id of the row just inserted.
        cmd.CommandText = "INSERT INTO Clients (Name, CreatedAt) VALUES (@n, datetime('now')); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@n", name);
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    private int CountClients(string name)
    {
        using var conn = _f.OpenDb();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT count(*) FROM Clients WHERE Name = @n";
        cmd.Parameters.AddWithValue("@n", name);
        // Counting by name is exact only because each test inserts a name no other test uses.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private void DeleteClient(string name)
    {
        using var conn = _f.OpenDb();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM Clients WHERE Name = @n";
        cmd.Parameters.AddWithValue("@n", name);
        cmd.ExecuteNonQuery();
    }

    // Decrypts a .dsbackup with the passphrase and extracts it; returns the folder.
    private static string Open(string dsbackup)
    {
        string dir = Directory.CreateTempSubdirectory("ixrira-bk").FullName;
        // The header carries the salt and iteration count; with Passphrase they give the key, so a
        // file made under another passphrase cannot be decrypted here.
        var (salt, iters) = BackupCrypto.ReadHeader(dsbackup);
        string zip = Path.Combine(dir, "plain.zip");
        BackupCrypto.DecryptToFile(dsbackup, zip, BackupCrypto.DeriveKey(Passphrase, salt, iters));
        // The archive is extracted into an "x" subfolder next to plain.zip, and that subfolder is
        // returned; the temporary folder is left in place.
        ZipFile.ExtractToDirectory(zip, Path.Combine(dir, "x"));
        return Path.Combine(dir, "x");
    }

    private static int CountClientsIn(string db, string name)
    {
        // Pooling=False makes disposal close the file handle, so the extracted database is not
        // held open after the count.
        using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + db + ";Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT count(*) FROM Clients WHERE Name = @n";
        cmd.Parameters.AddWithValue("@n", name);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    // The restore answers, then ends the process; the program is started again on the same folder.
    private async Task WaitForExitAndStartAgainAsync()
    {
        // If the server has not exited within 30 seconds the token cancels the wait, the test
        // fails, and StartAsync is never reached.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await _f.Server!.WaitForExitAsync(cts.Token);
        await _f.StartAsync();
    }

    // ── Job 1: manual backup ──

    [Fact]
    public async Task Manual_backup_is_an_encrypted_file_holding_the_database_and_key()
    {
        using var c = await _f.SignedInClientAsync();
        // The row is written while the server runs, so the backup must capture live data, not a
        // copy taken at start-up.
        AddClient("Klient pred zálohou");
        await SetPassphraseAsync(c);

        string fileName = await BackupNowAsync(c);

        string file = Path.Combine(ManualFolder, fileName);
        Assert.EndsWith(".dsbackup", fileName);
        // Checks the encrypted format before Open, so a plain zip fails with a clear assertion
        // instead of a decryption error.
        Assert.True(BackupCrypto.IsEncryptedBackup(file));
        string x = Open(file);
        Assert.Equal(1, CountClientsIn(Path.Combine(x, "ixrira.db"), "Klient pred zálohou"));
        // The key file in the backup must be byte-for-byte the one in the app folder.
        Assert.Equal(File.ReadAllBytes(Path.Combine(_f.AppFolder, "server.key")), File.ReadAllBytes(Path.Combine(x, "server.key")));

        // A chosen folder is a full path on this machine; a relative one is refused.
        using (var r = await c.PostAsJsonAsync("/api/backup", new { destFolder = "zalohy" }))
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
    }

    [Fact]
    public async Task Backup_is_refused_without_a_passphrase_and_a_short_passphrase_is_refused()
    {
        using var c = await _f.SignedInClientAsync();
        using (var conn = _f.OpenDb())
        using (var cmd = conn.CreateCommand())
        {
            // Removes the stored passphrase settings so the server behaves as if none was ever
            // set.
            cmd.CommandText = "DELETE FROM AppSettings WHERE Key LIKE 'backup_pp_%'";
            cmd.ExecuteNonQuery();
        }

        using (var r = await c.PostAsJsonAsync("/api/backup", new { }))
        {
            // Conflict plus needsPassphrase is how the server asks for a passphrase before any
            // backup.
            Assert.Equal(HttpStatusCode.Conflict, r.StatusCode);
            Assert.True((await Json(r)).GetProperty("needsPassphrase").GetBoolean());
        }
        // A seven-digit value padded with spaces is refused.
        using (var r = await c.PostAsJsonAsync("/api/backup/passphrase", new { passphrase = " 1234567 " }))
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        // The backup is still refused, which shows the refused passphrase was not stored.
        using (var r = await c.PostAsJsonAsync("/api/backup", new { }))
            Assert.Equal(HttpStatusCode.Conflict, r.StatusCode);
    }

    // ── Job 2: automatic backups ──

    [Fact]
    public async Task Auto_backup_settings_are_saved_and_read_back_and_the_timer_runs_from_start()
    {
        using var c = await _f.SignedInClientAsync();

        // First round trip: a disabled setting with a 30-minute interval must read back unchanged.
        using (var r = await c.PutAsJsonAsync("/api/backup/auto-settings", new { enabled = false, intervalMinutes = 30 }))
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        var s = await c.GetFromJsonAsync<JsonElement>("/api/backup/auto-settings");
        Assert.False(s.GetProperty("enabled").GetBoolean());
        Assert.Equal(30, s.GetProperty("intervalMinutes").GetInt32());

        // Out-of-range intervals are clamped to 5..120; a body without "enabled" switches it on.
        using (var r = await c.PutAsJsonAsync("/api/backup/auto-settings", new { intervalMinutes = 500 }))
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        s = await c.GetFromJsonAsync<JsonElement>("/api/backup/auto-settings");
        Assert.True(s.GetProperty("enabled").GetBoolean());
        Assert.Equal(120, s.GetProperty("intervalMinutes").GetInt32());
        using (var r = await c.PutAsJsonAsync("/api/backup/auto-settings", new { enabled = true, intervalMinutes = 1 }))
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        // An interval of 1 is clamped up to the minimum of 5.
        Assert.Equal(5, (await c.GetFromJsonAsync<JsonElement>("/api/backup/auto-settings")).GetProperty("intervalMinutes").GetInt32());

        // The loop started at start-up (before any settings were saved) and restarted on each of the 3 saves.
        string log = "";
        // Polls up to 50 times, 100 ms apart (about five seconds), until the log shows at least 4
        // loop starts: one at start-up plus one for each of the three saves.
        for (int i = 0; i < 50 && System.Text.RegularExpressions.Regex.Matches(log, @"\[AUTO-BACKUP\] Loop started\.").Count < 4; i++)
        {
            await Task.Delay(100);
            // Max on the full paths picks the last session log by name; FileShare.ReadWrite is
            // needed because the server still holds the file open for writing.
            string current = Directory.GetFiles(Path.Combine(_f.AppFolder, "logs"), "session_*.log").Max()!;   // this run's log
            using var fs = new FileStream(current, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            log = new StreamReader(fs).ReadToEnd();
        }
        Assert.True(System.Text.RegularExpressions.Regex.Matches(log, @"\[AUTO-BACKUP\] Loop started\.").Count >= 4, log);
    }

    [Fact]
    public void Auto_backup_thinning_keeps_the_newest_and_one_per_hour_day_week_month()
    {
        // A year of backups every 15 minutes, the way the timer names them.
        var now = new DateTime(2026, 12, 10, 12, 0, 0);
        // 365 × 96 = 35,040 snapshots, newest first, 15 minutes apart, covering one year.
        var all = Enumerable.Range(0, 365 * 96)
            .Select(i => now.AddMinutes(-15 * i))
            .Select(t => new BackupRetention.Snapshot("ixrira_backup_" + t.ToString("yyyyMMdd_HHmmss") + ".zip", t))
            .ToList();

        var kept = BackupRetention.SelectRetained(all);
        var pruned = BackupRetention.SelectForPruning(all);

        Assert.True(kept.Count <= BackupRetention.MaxRetained);
        // Kept and pruned together account for every snapshot.
        Assert.Equal(all.Count, kept.Count + pruned.Count);
        // The eight newest snapshots are all kept, in the same newest-first order.
        Assert.Equal(all.Take(8).Select(s => s.Name), kept.Take(8).Select(s => s.Name));
        // Counts distinct hours among kept snapshots younger than 24 hours; 24 means one survives
        // for each hour of the last day.
        Assert.Equal(24, kept.Select(s => s.TakenAt.ToString("yyyyMMddHH")).Distinct().Count(k => now - DateTime.ParseExact(k, "yyyyMMddHH", null) < TimeSpan.FromHours(24)));
        Assert.Contains(kept, s => now - s.TakenAt > TimeSpan.FromDays(300));   // a monthly one reaches far back
        Assert.True(pruned.First().TakenAt <= pruned.Last().TakenAt);             // oldest first
        // The stamp in the name is read back as a local date and time.
        Assert.Equal(new DateTime(2026, 12, 10, 9, 30, 0), BackupRetention.ParseStampedName("ixrira_backup_20261210_093000.zip"));
    }

    // ── Job 3: backup copy to another folder ──

    [Fact]
    public async Task Backup_copy_is_written_to_the_chosen_folder_and_its_run_is_reported()
    {
        using var c = await _f.SignedInClientAsync();
        await SetPassphraseAsync(c);
        AddClient("Klient v kópii");
        // A freshly created temporary folder is an existing absolute path, which the copy settings
        // accept.
        string target = Directory.CreateTempSubdirectory("ixrira-copy").FullName;

        using (var r = await c.PutAsJsonAsync("/api/backup/copy", new { enabled = true, folder = target }))
        {
            string body = await r.Content.ReadAsStringAsync();
            Assert.True(r.StatusCode == HttpStatusCode.OK, body);
            var st = JsonDocument.Parse(body).RootElement;
            Assert.True(st.GetProperty("enabled").GetBoolean());
            Assert.Equal(target, st.GetProperty("folder").GetString());
        }

        using var run = await c.PostAsJsonAsync("/api/backup/copy/run", new { });
        var res = await Json(run);
        Assert.Equal("ok", res.GetProperty("outcome").GetString());
        string fileName = res.GetProperty("fileName").GetString()!;
        Assert.True(BackupCopyNaming.IsOurs(fileName), fileName);
        // The target holds exactly the one file the run reported, and no others.
        Assert.Equal(new[] { fileName }, Directory.GetFiles(target).Select(Path.GetFileName));
        Assert.Equal(1, CountClientsIn(Path.Combine(Open(Path.Combine(target, fileName)), "ixrira.db"), "Klient v kópii"));

        var status = await c.GetFromJsonAsync<JsonElement>("/api/backup/copy");
        Assert.Equal("ok", status.GetProperty("lastOutcome").GetString());
        Assert.Equal(fileName, status.GetProperty("lastFile").GetString());
        // After a successful run no stale-day count is reported.
        Assert.Equal(JsonValueKind.Null, status.GetProperty("staleDays").ValueKind);
    }

    [Fact]
    public async Task Backup_copy_refuses_bad_folders_and_records_a_missing_target()
    {
        using var c = await _f.SignedInClientAsync();
        await SetPassphraseAsync(c);

        // Refused folders: one inside the app's own backups folder, a relative path, and an
        // absolute path that does not exist.
        foreach (var folder in new[] { Path.Combine(_f.AppFolder, "backups"), "relativna/cesta", "/tmp/ixrira-neexistuje-" + Guid.NewGuid().ToString("N") })
        {
            using var r = await c.PutAsJsonAsync("/api/backup/copy", new { enabled = true, folder });
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            Assert.True((await Json(r)).GetProperty("needsFolder").GetBoolean());
        }

        // Switching the copy off with an empty folder is accepted, after which a manual run is
        // refused.
        using (var r = await c.PutAsJsonAsync("/api/backup/copy", new { enabled = false, folder = "" }))
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        using (var r = await c.PostAsJsonAsync("/api/backup/copy/run", new { }))
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);

        // The drive goes away after the copy was switched on: the run says so and the status keeps it.
        string target = Directory.CreateTempSubdirectory("ixrira-copy-gone").FullName;
        using (var r = await c.PutAsJsonAsync("/api/backup/copy", new { enabled = true, folder = target }))
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        // Deleting the folder after it was accepted makes the next run report "missing".
        Directory.Delete(target);
        using (var r = await c.PostAsJsonAsync("/api/backup/copy/run", new { }))
            Assert.Equal("missing", (await Json(r)).GetProperty("outcome").GetString());
        var status = await c.GetFromJsonAsync<JsonElement>("/api/backup/copy");
        Assert.Equal("missing", status.GetProperty("lastOutcome").GetString());
        Assert.Equal(JsonValueKind.Null, status.GetProperty("lastOkAt").ValueKind);
    }

    [Fact]
    public void Backup_copy_schedule_waits_a_day_after_success_and_retries_by_outcome()
    {
        var now = new DateTime(2026, 12, 10, 12, 0, 0, DateTimeKind.Utc);
        // Argument order here is now, last success, last attempt, last outcome; with nothing
        // recorded the copy is due.
        Assert.True(BackupCopySchedule.IsDue(now, null, null, null));
        // A success 23 hours ago is not due yet; 25 hours ago is, and a success in the future also
        // counts as due.
        Assert.False(BackupCopySchedule.IsDue(now, now.AddHours(-23), null, null));
        Assert.True(BackupCopySchedule.IsDue(now, now.AddHours(-25), null, null));
        Assert.True(BackupCopySchedule.IsDue(now, now.AddDays(3), null, null));            // clock went back: not stuck
        // After a missing target the retry waits: 10 minutes is too soon, 16 minutes is due.
        Assert.False(BackupCopySchedule.IsDue(now, null, now.AddMinutes(-10), BackupCopyOutcome.TargetMissing));
        Assert.True(BackupCopySchedule.IsDue(now, null, now.AddMinutes(-16), BackupCopyOutcome.TargetMissing));
        // After a failure, 1 hour is too soon and 3 hours is due; after Busy even one second later
        // is due.
        Assert.False(BackupCopySchedule.IsDue(now, null, now.AddHours(-1), BackupCopyOutcome.Failed));
        Assert.True(BackupCopySchedule.IsDue(now, null, now.AddHours(-3), BackupCopyOutcome.Failed));
        Assert.True(BackupCopySchedule.IsDue(now, null, now.AddSeconds(-1), BackupCopyOutcome.Busy));

        // No stale count while the copy is off, nor while a success lies within the last 6 days.
        Assert.Null(BackupCopySchedule.StaleDays(false, null, now.AddDays(-30), now));
        Assert.Null(BackupCopySchedule.StaleDays(true, now.AddDays(-6), now.AddDays(-30), now));
        // Enabled with no success and the reference time 9.5 days back gives 9, so part days are
        // dropped.
        Assert.Equal(9, BackupCopySchedule.StaleDays(true, null, now.AddDays(-9.5), now));
    }

    // ── Job 4: restore ──

    [Fact]
    public async Task Restore_from_a_listed_backup_brings_back_the_earlier_rows()
    {
        // The client is disposed inside this block, before the server exits and is started again.
        using (var c = await _f.SignedInClientAsync())
        {
            await SetPassphraseAsync(c);
            AddClient("Klient na obnovu");
            string fileName = await BackupNowAsync(c);
            // Deleting the row after the backup means only the restore can bring it back.
            DeleteClient("Klient na obnovu");
            Assert.Equal(0, CountClients("Klient na obnovu"));

            var list = await c.GetFromJsonAsync<JsonElement>("/api/backup/list");
            // List entries are matched on their JSON text, so the name only has to appear
            // somewhere in an entry.
            Assert.Contains(list.GetProperty("backups").EnumerateArray(), b => b.ToString().Contains(fileName));

            using var r = await c.PostAsJsonAsync("/api/backup/restore", new { name = fileName, type = "manual" });
            var res = await Json(r);
            Assert.True(res.GetProperty("ok").GetBoolean());
            Assert.True(res.GetProperty("restarting").GetBoolean());
        }
        await WaitForExitAndStartAgainAsync();

        Assert.Equal(1, CountClients("Klient na obnovu"));
        // The database that was replaced is kept under backups/corrupt with a pre-restore name.
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(_f.AppFolder, "backups", "corrupt"), "ixrira.pre-restore-*.db"));
        using var again = await _f.SignedInClientAsync();   // the restored database signs in
        Assert.Equal(HttpStatusCode.OK, (await again.GetAsync("/api/backup/auto-settings")).StatusCode);
    }

    [Fact]
    public async Task Restore_from_a_chosen_file_needs_its_passphrase_and_brings_back_the_earlier_rows()
    {
        string outside = Directory.CreateTempSubdirectory("ixrira-restore").FullName;
        // A name with a space, in a folder outside the app folder, shows that any absolute path is
        // accepted.
        string copy = Path.Combine(outside, "moja zaloha.dsbackup");
        using (var c = await _f.SignedInClientAsync())
        {
            await SetPassphraseAsync(c);
            AddClient("Klient zo súboru");
            File.Copy(Path.Combine(ManualFolder, await BackupNowAsync(c)), copy);
            DeleteClient("Klient zo súboru");

            // A wrong passphrase gives 400 with bad set, and the following count shows the
            // database was left untouched.
            using (var r = await c.PostAsJsonAsync("/api/backup/restore-file", new { path = copy, passphrase = "zle-heslo-123" }))
            {
                Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
                Assert.True((await Json(r)).GetProperty("bad").GetBoolean());
            }
            Assert.Equal(0, CountClients("Klient zo súboru"));

            using var ok = await c.PostAsJsonAsync("/api/backup/restore-file", new { path = copy, passphrase = Passphrase });
            Assert.True((await Json(ok)).GetProperty("restarting").GetBoolean());
        }
        await WaitForExitAndStartAgainAsync();

        Assert.Equal(1, CountClients("Klient zo súboru"));
    }

    [Fact]
    public async Task Restore_refuses_bad_names_other_files_and_a_backup_made_under_an_older_passphrase()
    {
        using var c = await _f.SignedInClientAsync();
        await SetPassphraseAsync(c);
        string fileName = await BackupNowAsync(c);

        // A name with a parent-directory part, an unknown backup type, and a file that is not
        // named as a backup are each refused with 400.
        foreach (var body in new object[]
                 {
                     new { name = "../ixrira.db.zip", type = "manual" },
                     new { name = fileName, type = "ine" },
                     new { name = "ixrira.db", type = "manual" },
                 })
        {
            using var r = await c.PostAsJsonAsync("/api/backup/restore", body);
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        }
        // A well-formed backup name that does not exist gives 404 rather than 400.
        using (var r = await c.PostAsJsonAsync("/api/backup/restore", new { name = "ixrira_backup_19990101_000000.dsbackup", type = "manual" }))
            Assert.Equal(HttpStatusCode.NotFound, r.StatusCode);

        string fake = Path.Combine(Directory.CreateTempSubdirectory("ixrira-fake").FullName, "x.dsbackup");
        File.WriteAllText(fake, "not a backup");
        // A file whose content is not a backup is reported as invalidFile.
        using (var r = await c.PostAsJsonAsync("/api/backup/restore-file", new { path = fake }))
            Assert.True((await Json(r)).GetProperty("invalidFile").GetBoolean());
        // A relative path to a chosen file is refused.
        using (var r = await c.PostAsJsonAsync("/api/backup/restore-file", new { path = "zaloha.dsbackup" }))
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);

        // The passphrase changed after the backup: without the old one the stored key does not open it.
        await SetPassphraseAsync(c, "Nove-Heslo-Zaloh");
        using (var r = await c.PostAsJsonAsync("/api/backup/restore", new { name = fileName, type = "manual" }))
        {
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            var e = await Json(r);
            // needsPassphrase true with bad false marks a backup made under an earlier passphrase,
            // not a wrong passphrase typed in.
            Assert.True(e.GetProperty("needsPassphrase").GetBoolean());
            Assert.False(e.GetProperty("bad").GetBoolean());
        }
        // No restore succeeded, so the server must still be running for later tests sharing this
        // fixture.
        Assert.False(_f.Server!.HasExited);
    }
}
