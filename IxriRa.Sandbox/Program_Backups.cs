using System.IO;
using System.IO.Compression;
using System.Text.Json;
using IxriRa.Core;
using IxriRa.Core.Auth;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

namespace IxriRa.Sandbox;

partial class Program
{
    // ════════════════════════════════════════════════════════════════════════
    // BACKUPS
    // ════════════════════════════════════════════════════════════════════════

    // ── manual export ─────────────────────────────────────────────────────
    // { destFolder? } → encrypted .dsbackup in the manual backup folder (default)
    // or the chosen path. Restorable on any install given the export passphrase.
    private static async Task<IResult> HandleBackupSave(HttpContext ctx)
    {
        try
        {
            string destFolder = AppPaths.BackupsManualFolder;
            try
            {
                // A missing or non-JSON body, or a destFolder that is not a string, throws and is
                // caught below, leaving the default folder.
                var body = await ParseBodyAsync(ctx);
                if (body.TryGetProperty("destFolder", out var df)
                    && !string.IsNullOrWhiteSpace(df.GetString()))
                {
                    // A chosen folder is a place on this machine: host only, and a full path.
                    if (!LocalRequestGuard.IsLoopback(ctx.Connection.RemoteIpAddress))
                        return Results.Json(new { error = "This action is only available on the host machine." }, statusCode: 403);
                    if (!Path.IsPathFullyQualified(df.GetString()!))
                        return Results.BadRequest(new { error = "The folder must be a full path.", needsFolder = true });
                    destFolder = df.GetString()!;
                }
            }
            catch { /* keep default folder */ }

            // Requires the one-time backup export password.
            var exportKey = ReadBackupExportKey(dbPath, encSvc);
            if (exportKey == null)
                return Results.Conflict(new { error = "Backup passphrase not set.", needsPassphrase = true });
            var (key, salt, iters) = exportKey.Value;

            // The gate is held for the whole export, including zipping and encryption, and blocks
            // a restore running at the same time.
            using var gate = await BackupGate.TryAcquireAsync(TimeSpan.FromMinutes(2));
            if (gate == null)
                return Results.Conflict(new
                    { error = "Another backup is in progress.", busy = true });

            // The destination is created if missing, a chosen one included.
            Directory.CreateDirectory(destFolder);
            var staging = Path.Combine(Path.GetTempPath(), "ds_export_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                // The plain zip exists only in the staging folder, which is deleted in the
                // finally, so only the encrypted copy remains.
                var zip = await Task.Run(() => CreateBackupZip(dbPath, appFolder, staging));

                // The name keeps the archive's base name, e.g. "x.zip" → "x.dsbackup".
                var fileName = Path.GetFileNameWithoutExtension(zip) + ".dsbackup";
                var dest = Path.Combine(destFolder, fileName);
                // Encrypt the produced archive (salt + iterations travel in its header).
                BackupCrypto.EncryptFile(zip, dest, key, salt, iters);
                SLog($"[backup] Saved encrypted '{fileName}' to '{destFolder}'");
                return Results.Ok(new { path = dest, fileName, encrypted = true });
            }
            finally
            {
                try { Directory.Delete(staging, true); } catch { }
            }
        }
        catch (Exception ex)
        {
            SLog($"[backup-save] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            return Results.Problem("An internal error occurred.");
        }
    }

    // ── export passphrase ─────────────────────────────────────────────────
    // { passphrase } → set/change the backup export password. The derived key is
    // stored wrapped by the encryption service, together with salt + iterations.
    private static async Task<IResult> HandleSetBackupPassphrase(HttpContext ctx)
    {
        JsonElement body;
        try { body = await ParseBodyAsync(ctx); }
        catch { return Results.BadRequest(new { error = "Invalid request body." }); }

        var pp = body.TryGetProperty("passphrase", out var p) ? (p.GetString() ?? "") : "";
        // The length is checked after trimming, e.g. "  abc12  " is 5 characters and is rejected;
        // the trimmed text is also what gets derived, and restore trims the same way.
        if (pp.Trim().Length < 8)
            return Results.BadRequest(new { error = "Passphrase must be at least 8 characters.", needsPassphrase = true });

        try
        {
            var salt = BackupCrypto.NewSalt();
            var key = BackupCrypto.DeriveKey(pp.Trim(), salt, BackupCrypto.DefaultIterations);
            var wrapped = encSvc.Encrypt(Convert.ToBase64String(key), "BackupExport");
            using var conn = OpenDb(dbPath);
            using var tx = conn.BeginTransaction();
            // All four rows go in one transaction so the wrapped key, salt and iteration count are
            // always replaced together.
            foreach (var (k, v) in new[]
            {
                ("backup_pp_key_wrapped", wrapped),
                ("backup_pp_salt", Convert.ToBase64String(salt)),
                ("backup_pp_iters", BackupCrypto.DefaultIterations.ToString()),
                ("backup_pp_set_at", DateTime.UtcNow.ToString("o")),
            })
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES (@k, @v)";
                cmd.Parameters.AddWithValue("@k", k);
                cmd.Parameters.AddWithValue("@v", v);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            SLog("[backup] Export passphrase set/changed.");
            return Results.Ok(new { ok = true });
        }
        catch (Exception ex) { SLog($"[backup-passphrase] {ex.GetType().Name}: {ex.Message}"); return Results.Problem("An internal error occurred."); }
    }

    // ── settings + status + restore ───────────────────────────────────────
    // The auto-backup toggle + interval (on by default), plus the number of
    // automatic backups and the time of the newest one.
    private static IResult HandleGetBackupSettings(HttpContext ctx)
    {
        int interval = 15;
        bool enabled = true; // default when the row is unset
        try
        {
            using var conn = new SqliteConnection($"Data Source={dbPath}");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Key, Value FROM AppSettings " +
                              "WHERE Key IN ('auto_backup_interval_minutes','auto_backup_enabled')";
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                var k = rdr.GetString(0);
                var v = rdr.GetString(1);
                // Unparseable values and values below 1 keep 15; the rest are clamped, e.g. "3" →
                // 5, "500" → 120, "0" → 15.
                if (k == "auto_backup_interval_minutes" && int.TryParse(v, out var m) && m >= 1)
                    interval = Math.Clamp(m, 5, 120);
                else if (k == "auto_backup_enabled")
                    enabled = !string.Equals(v.Trim(), "false", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch { }

        int count = 0; string? last = null;
        try
        {
            if (Directory.Exists(AppPaths.BackupsAutoFolder))
            {
                // Only .zip files in the auto folder are counted, newest creation time first; with
                // none, count is 0 and lastAt is null.
                var files = Directory.GetFiles(AppPaths.BackupsAutoFolder, "*.zip")
                    .Select(f => new FileInfo(f)).OrderByDescending(f => f.CreationTimeUtc).ToList();
                count = files.Count;
                last = files.FirstOrDefault()?.CreationTimeUtc.ToString("o");
            }
        }
        catch { }

        return Results.Ok(new { enabled, intervalMinutes = interval, count, lastAt = last });
    }

    // Persist the toggle + interval, then restart the timer so a change applies
    // on the spot (e.g. turn it off without restarting).
    private static async Task<IResult> HandlePutBackupSettings(HttpContext ctx)
    {
        JsonElement body = await ParseBodyAsync(ctx);
        bool enabled = true;
        int interval = 15;
        try
        {
            if (body.TryGetProperty("enabled", out var e))
                enabled = e.ValueKind != JsonValueKind.False;
            // A missing or non-integer intervalMinutes stores 15, not the previously saved
            // interval.
            if (body.TryGetProperty("intervalMinutes", out var iv) && iv.TryGetInt32(out var m))
                interval = Math.Clamp(m, 5, 120);
        }
        catch { }

        try
        {
            using var conn = OpenDb(dbPath);
            using var tx = conn.BeginTransaction();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES (@k, @v)";
                cmd.Parameters.AddWithValue("@k", "auto_backup_enabled");
                cmd.Parameters.AddWithValue("@v", enabled ? "true" : "false");
                cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES (@k, @v)";
                cmd.Parameters.AddWithValue("@k", "auto_backup_interval_minutes");
                cmd.Parameters.AddWithValue("@v", interval.ToString());
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch (Exception ex)
        {
            SLog("[auto-backup] PUT settings failed: " + ex.Message);
            return Results.Problem("Failed to save auto-backup settings.");
        }

        RestartAutoBackupTimer(dbPath, appFolder);
        return Results.Ok(new { ok = true });
    }

    // The backup copy (file destination) configuration and the result of the last run.
    private static IResult HandleGetBackupCopyStatus(HttpContext ctx)
        => Results.Ok(BackupCopyStatus(dbPath, appFolder, encSvc,
            LocalRequestGuard.IsLoopback(ctx.Connection.RemoteIpAddress)));

    // { enabled, folder } → save (host only). The folder must be a full path outside
    //   the app folder; enabling also needs a reachable folder and the backup key.
    private static async Task<IResult> HandlePostBackupCopy(HttpContext ctx)
    {
        if (!LocalRequestGuard.IsLoopback(ctx.Connection.RemoteIpAddress))
            return Results.Json(new { error = "This action is only available on the host machine." }, statusCode: 403);

        JsonElement body;
        try { body = await ParseBodyAsync(ctx); }
        catch { return Results.BadRequest(new { error = "Invalid request body." }); }

        var cfg = ReadBackupCopyState(dbPath);
        bool enabled = body.TryGetProperty("enabled", out var e)
            ? e.ValueKind == JsonValueKind.True : cfg.Enabled;
        string folder = body.TryGetProperty("folder", out var fv)
            ? (fv.GetString() ?? "").Trim() : cfg.Folder;

        // An empty folder skips the path checks; it is accepted only when the copy is off, because
        // enabling rejects it below.
        if (folder.Length > 0)
        {
            if (!Path.IsPathFullyQualified(folder))
                return Results.BadRequest(new { error = "The folder must be a full path.", needsFolder = true });
            if (BackupCopyState.IsInsideAppFolder(folder, appFolder))
                return Results.BadRequest(new { error = "Choose a folder outside the app's own folder.", needsFolder = true });
        }
        // Enabling requires both the key and a reachable folder.
        if (enabled)
        {
            if (ReadBackupExportKey(dbPath, encSvc) == null)
                return Results.Conflict(new { error = "Backup passphrase not set.", needsPassphrase = true });
            if (folder.Length == 0 || !Directory.Exists(folder))
                return Results.BadRequest(new { error = "The folder is not reachable.", needsFolder = true });
        }

        // A changed destination clears the marks of the last run.
        bool folderChanged = !string.Equals(folder, cfg.Folder,
            StringComparison.OrdinalIgnoreCase);

        var writes = new List<(string, string?)>
        {
            ("backup_copy_enabled", enabled ? "true" : "false"),
            ("backup_copy_folder", folder),
        };
        // Newly enabled, or enabled with a new destination: record when.
        if (enabled && (!cfg.Enabled || folderChanged))
        {
            // The timestamp moves only on off→on or on a new destination, not on every save while
            // enabled.
            writes.Add(("backup_copy_enabled_at", DateTime.UtcNow.ToString("o")));
        }
        // These marks are written as null so the status no longer reports a run against the old
        // folder.
        if (folderChanged)
            writes.AddRange(new (string, string?)[]
            {
                ("backup_copy_last_ok_at", null),
                ("backup_copy_last_ok_file", null),
                ("backup_copy_last_attempt_at", null),
                ("backup_copy_last_outcome", null),
                ("backup_copy_last_error", null),
            });

        try { WriteBackupCopySettings(dbPath, writes); }
        catch (Exception ex)
        {
            SLog($"[BACKUP-COPY] Saving settings failed: {ex.GetType().Name}: {ex.Message}");
            return Results.Problem("Could not save the backup-copy settings.");
        }
        SLog($"[BACKUP-COPY] {(enabled ? "Enabled" : "Disabled")}; folder '{folder}'.");
        // Only loopback requests reach this point, so the host view is passed directly.
        return Results.Ok(BackupCopyStatus(dbPath, appFolder, encSvc, true));
    }

    // Run the copy once now and report the outcome.
    private static async Task<IResult> HandleBackupCopyRunNow(HttpContext ctx)
    {
        var cfg = ReadBackupCopyState(dbPath);
        if (!cfg.Enabled || cfg.Folder.Length == 0)
            return Results.BadRequest(new { error = "The backup copy is not switched on." });

        // The copy runs on a worker thread so the blocking file work stays off the request thread.
        var result = await Task.Run(() => RunBackupCopyOnce(
            dbPath, appFolder, encSvc, "on demand", TimeSpan.FromMinutes(2)));

        return Results.Ok(new
        {
            outcome = BackupCopyOutcomes.ToKey(result.Outcome),
            fileName = result.FileName,
            status = BackupCopyStatus(dbPath, appFolder, encSvc,
                LocalRequestGuard.IsLoopback(ctx.Connection.RemoteIpAddress))
        });
    }

    // Core restore: validate, replace the database (and key), then schedule a clean
    // exit. A copy of the replaced file is kept in the corrupt-backups folder.
    // Shared by the restore from the app's backup folders (file name) and the
    // restore from an explicit file path.
    private static async Task<IResult> DoRestoreFromBackupZip(string zipPath, string displayName, string? passphrase)
    {
        // The gate is not in a using; the outer finally releases it, so every early return below,
        // including the bad-passphrase ones, frees it. A null gate returns before that try is
        // entered.
        var gate = await BackupGate.TryAcquireAsync(TimeSpan.FromMinutes(2));
        if (gate == null)
            return Results.Conflict(new
                { error = "Práve prebieha zálohovanie — skúste obnovu o chvíľu znova.", busy = true });
        try
        {
        string? tmp = null;
        try
        {
            tmp = Path.Combine(Path.GetTempPath(), "ds_restore_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);

            // Encrypted archive → decrypt to a plain zip first. `passphrase` is the
            // export password; when omitted, fall back to the installed
            // server.key-wrapped key (restoring your OWN backup).
            var sourceZip = zipPath;
            if (BackupCrypto.IsEncryptedBackup(zipPath))
            {
                // An empty passphrase counts as none and falls back to the installed export key. A
                // whitespace-only one counts as explicit and is trimmed to empty before
                // derivation.
                bool explicitPassphrase = !string.IsNullOrEmpty(passphrase);
                byte[] key;
                if (explicitPassphrase)
                {
                    // Salt and iterations come from the archive header, not from this install's
                    // settings, so an archive exported elsewhere derives its key with its own
                    // parameters.
                    var (salt, iters) = BackupCrypto.ReadHeader(zipPath);
                    key = BackupCrypto.DeriveKey(passphrase!.Trim(), salt, iters);
                }
                else
                {
                    var exportKey = ReadBackupExportKey(dbPath, encSvc);
                    // Item1 is the key part of the (key, salt, iters) tuple; the install's own
                    // salt is not needed because decryption uses the key directly.
                    key = exportKey?.Item1!;
                    if (key == null)
                        return Results.BadRequest(new { error = "Záloha je šifrovaná — zadajte heslo záloh.", needsPassphrase = true });
                }
                var decrypted = Path.Combine(tmp, "backup_decrypted.zip");
                try { BackupCrypto.DecryptToFile(zipPath, decrypted, key); }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // A CryptographicException is reported as a wrong passphrase. `bad` is set
                    // only when the passphrase was typed in; otherwise the caller is asked to
                    // supply one.
                    return Results.BadRequest(new
                        { error = explicitPassphrase
                            ? "Nesprávne heslo záloh."
                            : "Záloha bola vytvorená s iným heslom — zadajte ho.",
                          needsPassphrase = true, bad = explicitPassphrase });
                }
                catch (InvalidDataException ide) { return Results.BadRequest(new { error = ide.Message }); }
                sourceZip = decrypted;
            }

            // Extraction goes into the same temp folder as the decrypted zip; the whole folder is
            // removed in the finally below.
            ZipFile.ExtractToDirectory(sourceZip, tmp, overwriteFiles: true);

            var newDb = Path.Combine(tmp, "ixrira.db");
            if (!File.Exists(newDb))
                return Results.BadRequest(new { error = "ZIP neobsahuje súbor databázy." });

            // Integrity-check the incoming DB before swapping. `;Pooling=False` so the
            // file handle is released (no held SQLite pool handles on Windows).
            using (var test = new SqliteConnection("Data Source=" + newDb + ";Pooling=False"))
            {
                test.Open();
                if (DatabaseManager.QuickCheck(test) != "ok")
                    return Results.BadRequest(new { error = "Záloha je poškodená (zlyhala kontrola integrity)." });
            }

            // Release pooled handles so Windows lets us delete the live file.
            SqliteConnection.ClearAllPools();

            // Keep a byte-identical snapshot of the file being replaced (a file copy,
            // not a read through SQLite).
            try
            {
                var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                Directory.CreateDirectory(AppPaths.BackupsCorruptFolder);
                // The copy never overwrites. A second restore within the same second finds the
                // name taken, throws, and only logs; the restore continues without a new snapshot.
                if (File.Exists(dbPath))
                    File.Copy(dbPath, Path.Combine(AppPaths.BackupsCorruptFolder, $"ixrira.pre-restore-{ts}.db"), false);
            }
            catch (Exception ex) { SLog($"[RESTORE] Pre-restore snapshot failed (non-fatal): {ex.Message}"); }

            // Remove the live DB files, then replace with the backup copy.
            foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
                try { if (File.Exists(dbPath + suffix)) File.Delete(dbPath + suffix); } catch { }
            File.Copy(newDb, dbPath, true);

            // Restore the key too, when the backup includes one. Same key = the
            // restored sensitive values keep decrypting. The replaced key is kept.
            var bundledKey = Path.Combine(tmp, "server.key");
            // Only a key file of exactly 32 bytes is taken from the archive; a missing key or one
            // of any other size leaves the installed key untouched.
            if (File.Exists(bundledKey) && new FileInfo(bundledKey).Length == 32)
            {
                // The bundled key is written only after the replaced key has been copied aside;
                // both steps share one try, so if that copy fails the installed key stays in place
                // and only a log line records it.
                try
                {
                    var tsk = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
                    if (File.Exists(AppPaths.ServerKeyPath))
                        File.Copy(AppPaths.ServerKeyPath, Path.Combine(AppPaths.BackupsCorruptFolder, $"server.replaced-{tsk}.key"), false);
                    EncryptionService.WriteKeyFile(AppPaths.ServerKeyPath, File.ReadAllBytes(bundledKey));
                    SLog("[RESTORE] server.key restored from backup.");
                }
                catch (Exception ex) { SLog($"[RESTORE] Key restore failed (non-fatal): {ex.Message}"); }
            }

            SqliteConnection.ClearAllPools();

            SLog($"[RESTORE] Restored from backup: {displayName}");

            // Schedule a clean process exit so the app starts again with the
            // restored DB.
            _ = Task.Run(async () => { await Task.Delay(600); Environment.Exit(0); });

            return Results.Ok(new { ok = true, restarting = true });
        }
        catch (Exception ex)
        {
            SLog($"[RESTORE] Failed: {ex.Message}");
            return Results.Problem("Obnova zlyhala: " + ex.Message);
        }
        finally
        {
            try { if (tmp != null && Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }
        }
        }
        finally { gate.Dispose(); }
    }

    // { name, type, passphrase? } — restore from a backup in the app's own
    // folders. `passphrase` is needed only for an encrypted (.dsbackup) archive.
    private static async Task<IResult> HandleBackupRestore(HttpContext ctx)
    {
        JsonElement body;
        try { body = await ParseBodyAsync(ctx); }
        catch { return Results.BadRequest(new { error = "Neplatné telo požiadavky." }); }

        if (!body.TryGetProperty("name", out var np) || !body.TryGetProperty("type", out var tp))
            return Results.BadRequest(new { error = "Chýba name alebo type." });
        var name = np.GetString() ?? "";
        var type = tp.GetString() ?? "";

        // .zip (legacy) and .dsbackup are both accepted; traversal still blocked.
        if (string.IsNullOrWhiteSpace(name) || name.Contains("..") || name.Contains('/') || name.Contains('\\')
            || (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                && !name.EndsWith(".dsbackup", StringComparison.OrdinalIgnoreCase)))
            return Results.BadRequest(new { error = "Neplatný názov súboru." });
        if (type != "auto" && type != "manual")
            return Results.BadRequest(new { error = "Neplatný typ zálohy." });

        var folder = type == "auto" ? AppPaths.BackupsAutoFolder : AppPaths.BackupsManualFolder;
        var zip = Path.Combine(folder, name);
        if (!File.Exists(zip))
            return Results.NotFound(new { error = "Súbor zálohy nebol nájdený." });

        var passphrase = body.TryGetProperty("passphrase", out var pp) ? pp.GetString() : null;
        return await DoRestoreFromBackupZip(zip, name, passphrase);
    }

    // { path, passphrase? } — restore from a .zip or .dsbackup anywhere on the
    // host, given by its full path. Host only.
    private static async Task<IResult> HandleBackupRestoreFile(HttpContext ctx)
    {
        if (!LocalRequestGuard.IsLoopback(ctx.Connection.RemoteIpAddress))
            return Results.Json(new { error = "This action is only available on the host machine." }, statusCode: 403);

        JsonElement body;
        try { body = await ParseBodyAsync(ctx); }
        catch { return Results.BadRequest(new { error = "Neplatné telo požiadavky." }); }

        var path = body.TryGetProperty("path", out var pvp)
            ? (pvp.GetString() ?? "").Trim() : "";
        if (path.Length == 0 || !Path.IsPathFullyQualified(path)
            || (!path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                && !path.EndsWith(".dsbackup", StringComparison.OrdinalIgnoreCase)))
            return Results.BadRequest(new { error = "Neplatný súbor zálohy.", invalidFile = true });
        if (!File.Exists(path))
            return Results.NotFound(new { error = "Súbor zálohy nebol nájdený.", missing = true });
        // A .dsbackup must be an encrypted backup archive.
        if (path.EndsWith(".dsbackup", StringComparison.OrdinalIgnoreCase)
            && !BackupCrypto.IsEncryptedBackup(path))
            return Results.BadRequest(new { error = "Súbor nie je záloha DynamicAdvocate.", invalidFile = true });

        var passphrase = body.TryGetProperty("passphrase", out var pp) ? pp.GetString() : null;
        return await DoRestoreFromBackupZip(path, Path.GetFileName(path), passphrase);
    }
}
