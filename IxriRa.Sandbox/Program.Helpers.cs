using System.Net;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using IxriRa.Core;
using IxriRa.Core.Auth;
using Velopack;
using Velopack.Sources;
using NuGet.Versioning;
using System.Management;

namespace IxriRa.Sandbox;

internal partial class Program
{
    static void PruneAutoBackups(string autoFolder)
    {
        // Everything over the count ceiling, unless that would leave fewer
        // than two genuinely independent days. Policy in BackupRetention.
        var fileInfos = Directory.GetFiles(autoFolder, "*.zip")
            .Select(f => new FileInfo(f)).ToList();
        if (fileInfos.Count == 0) return;

        // Names compare case-insensitively, the same way Windows file names do. A candidate then
        // maps back to its file even if the retention policy changes the case.
        var byName = fileInfos.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
        var candidates = BackupRetention.SelectForPruning(fileInfos
            .Select(f => new BackupRetention.Snapshot(f.Name, BackupRetention.TimestampOf(f))));

        foreach (var c in candidates)
        {
            // A name with no matching file is skipped rather than treated as an error.
            if (!byName.TryGetValue(c.Name, out var zip)) continue;
            // Each delete has its own try, so one locked or vanished zip does not stop the rest
            // from being pruned.
            try { zip.Delete(); SLog($"[AUTO-BACKUP] Pruned: {zip.Name}"); }
            catch (Exception ex) { SLog($"[AUTO-BACKUP] Prune error on {zip.Name}: {ex.Message}"); }
        }

        // Visibility only — nothing is deleted on size.
        try
        {
            // This is measured after pruning, so the warning reflects what is still on disk.
            long totalBytes = new DirectoryInfo(autoFolder).GetFiles("*.zip").Sum(f => f.Length);
            // The 4L keeps this in long arithmetic. 4 * 1024 * 1024 * 1024 is 2^32, which
            // overflows int. The threshold is 4 GiB, and the MB figure below truncates, so
            // 4,500,000,000 bytes reads as 4291 MB.
            if (totalBytes > 4L * 1024 * 1024 * 1024)
                SLog($"[AUTO-BACKUP] Auto-backup folder is {totalBytes / (1024 * 1024)} MB across {Directory.GetFiles(autoFolder, "*.zip").Length} snapshots — consider a longer " +
                    "backup interval in Settings if disk space is tight. Nothing was deleted for size.");
        }
        catch { }
    }

    /// Starts (or restarts) the automatic backup loop. Cancels any prior loop
    /// first, so saving settings that change the interval or toggle backups off
    /// takes effect without waiting out the previously-scheduled delay.
    /// Fire-and-forget (Task.Run with a Func<Task>), never blocking the caller.
    static void RestartAutoBackupTimer(string dbPath, string appFolder)
    {
        var newCts = new CancellationTokenSource();
        // The new source is swapped in before the old one is cancelled. Whichever caller replaces
        // a source is the one that cancels it, so each prior loop is cancelled exactly once.
        Interlocked.Exchange(ref _autoBackupCts, newCts).Cancel();
        Task.Run(() => RunAutoBackupLoopAsync(dbPath, appFolder, newCts.Token));
    }

    /// <summary>
    /// Settings are re-read at the top of every cycle, so a changed interval or toggle applies from
    /// the next cycle even without a restart.
    /// </summary>
    static async Task RunAutoBackupLoopAsync(string dbPath, string appFolder, CancellationToken ct)
    {
        SLog("[AUTO-BACKUP] Loop started.");
        while (!ct.IsCancellationRequested)
        {
            int intervalMinutes = 15;
            // Only a stored value of "false" disables backups, compared after trimming and
            // ignoring case. Any other value, or no row at all, leaves them enabled.
            bool enabled = true;
            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT Key, Value FROM AppSettings WHERE Key IN ('auto_backup_interval_minutes','auto_backup_enabled')";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    string key = r.GetString(0);
                    string value = r.GetString(1);
                    // Values below 1 or non-numeric values keep the 15-minute default. Valid
                    // values are clamped to 5..120, so 3 becomes 5 and 240 becomes 120.
                    if (key == "auto_backup_interval_minutes" && int.TryParse(value, out int minutes) && minutes >= 1)
                        intervalMinutes = Math.Clamp(minutes, 5, 120);
                    else if (key == "auto_backup_enabled")
                        enabled = value.Trim().ToLowerInvariant() != "false";
                }
            }
            catch { /* defaults: enabled, every 15 minutes */ }

            if (!enabled)
            {
                // While backups are disabled, the setting is polled every 30 seconds so that
                // re-enabling is noticed quickly.
                try { await Task.Delay(TimeSpan.FromSeconds(30), ct); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            // The wait comes before the backup, so the first automatic backup lands one full
            // interval after the loop starts, not at start.
            try { await Task.Delay(TimeSpan.FromMinutes(intervalMinutes), ct); }
            catch (OperationCanceledException) { break; }
            if (ct.IsCancellationRequested) break;

            // The token only stops the task from starting. A backup that has begun runs to
            // completion even if cancellation arrives meanwhile.
            try { await Task.Run(() => { CreateAutoBackup(dbPath, appFolder); }, ct); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { SLog($"[AUTO-BACKUP] Error: {ex.GetType().Name}: {ex.Message}"); }
        }
        SLog("[AUTO-BACKUP] Loop stopped.");
    }

        /// <summary>
        /// This never throws. On any read failure it hands an empty map to FromSettings, which then
        /// applies its own defaults for absent keys.
        /// </summary>
        static IxriRa.Core.BackupCopyState ReadBackupCopyState(string dbPath)
    {
        var settings = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            using var conn = OpenDb(dbPath);
            using var cmd = conn.CreateCommand();
            // Fixed key list, so nothing interpolated here is user data.
            var names = new List<string>();
            // Keys bind as @k0, @k1, … so the IN list grows with AllKeys without touching the SQL
            // shape.
            for (int i = 0; i < BackupCopyState.AllKeys.Length; i++)
            {
                names.Add($"@k{i}");
                cmd.Parameters.AddWithValue($"@k{i}", BackupCopyState.AllKeys[i]);
            }
            cmd.CommandText = "SELECT Key, Value FROM AppSettings WHERE Key IN (" +
                              string.Join(",", names) + ")";
            // A NULL Value is stored as an empty string, so FromSettings never sees null.
            using var r = cmd.ExecuteReader();
            while (r.Read()) settings[r.GetString(0)] = r.IsDBNull(1) ? "" : r.GetString(1);
        }
        catch { /* no AppSettings table; safe defaults */ }

        return BackupCopyState.FromSettings(settings);
    }

    /// <summary>
    /// All updates apply in one transaction. If any statement throws, the transaction is disposed
    /// uncommitted and none of them take effect. The exception reaches the caller.
    /// </summary>
    static void WriteBackupCopySettings(string dbPath,
        IEnumerable<(string Key, string? Value)> updates)
    {
        using var conn = OpenDb(dbPath);
        using var tx = conn.BeginTransaction();
        foreach (var (key, value) in updates)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // A null value removes the key instead of storing an empty string.
            if (value is null)
            {
                cmd.CommandText = "DELETE FROM AppSettings WHERE Key = @k";
                cmd.Parameters.AddWithValue("@k", key);
            }
            else
            {
                cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES (@k, @v)";
                cmd.Parameters.AddWithValue("@k", key);
                cmd.Parameters.AddWithValue("@v", value);
            }
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // 1 while a copy-out attempt runs (RunBackupCopyOnce).
    static int _backupCopyRunning;

    // The backup-copy panel: settings, the last run, and the two warnings
    // (no completed copy for a week; the copy sits on the data's own disk).
    static object BackupCopyStatus(string dbPath, string appFolder, EncryptionService enc, bool isHost)
    {
        var s = ReadBackupCopyState(dbPath);
        return new
        {
            enabled = s.Enabled,
            folder = s.Folder,
            isHost,
            hasPassphrase = ReadBackupExportKey(dbPath, enc) != null,
            running = Volatile.Read(ref _backupCopyRunning) == 1,
            lastOkAt = s.LastSuccessUtc?.ToString("o"),
            lastFile = s.LastFile,
            lastAttemptAt = s.LastAttemptUtc?.ToString("o"),
            lastOutcome = s.LastOutcome is { } o ? BackupCopyOutcomes.ToKey(o) : null,
            lastError = s.LastError,
            staleDays = BackupCopySchedule.StaleDays(s.Enabled, s.LastSuccessUtc, s.EnabledAtUtc, DateTime.UtcNow),
            sameVolume = s.Folder.Length > 0 && BackupCopyState.IsSameVolume(s.Folder, appFolder),
        };
    }

    /// <summary>
    /// ONE copy-out attempt, start to finish, with the outcome logged and
    /// recorded. Blocking (the backup zip is built here); call from Task.Run,
    /// never the UI thread.
    /// <paramref name="gateWait"/> is how long to wait on the shared
    /// backup gate before skipping as busy.
    /// </summary>
    static BackupCopyResult RunBackupCopyOnce(string dbPath, string appFolder,
        EncryptionService enc, string trigger, TimeSpan gateWait)
    {
        // Overlapping attempts are refused: the timer, the manual button and
        // the settings save can all fire close together. "Skipped" is honest:
        // the running attempt is already doing this.
        if (Interlocked.Exchange(ref _backupCopyRunning, 1) == 1)
            return new BackupCopyResult(BackupCopyOutcome.Busy, null, null, 0);

        // The busy return above sits outside this try, so a refused attempt never reaches the
        // finally. It therefore cannot clear the flag held by the attempt that is running.
        try
        {
            var s = ReadBackupCopyState(dbPath);
            // This early return is neither logged nor recorded, so the stored last outcome is left
            // as it was.
            if (!s.Enabled || s.Folder.Length == 0)
                return new BackupCopyResult(BackupCopyOutcome.Failed, null, "not enabled", 0);

            var key = ReadBackupExportKey(dbPath, enc);
            BackupCopyResult result;
            // Checks run in order: passphrase, then folder reachability, then the shared gate. The
            // gate is only waited on when a copy could actually be written.
            if (key is null)
                result = new BackupCopyResult(BackupCopyOutcome.NoPassphrase, null, null, 0);
            else if (!Directory.Exists(s.Folder))
                result = new BackupCopyResult(BackupCopyOutcome.TargetMissing, null, null, 0);
            else
                using (var gate = BackupGate.TryAcquire(gateWait))
                if (gate is null)
                    result = new BackupCopyResult(BackupCopyOutcome.Busy, null, null, 0);
                else
            {
                // The busy marker and the gate are both held until the zip has been written and
                // pruned.
                using var busy = AppBusyTracker.Begin("backup-copy");
                var (keyBytes, salt, iterations) = key.Value;
                result = BackupCopyWriter.Write(
                    s.Folder,
                    staging => CreateBackupZip(dbPath, appFolder, staging),
                    keyBytes, salt, iterations, DateTime.Now, SLog);
            }

            // A second consecutive Unreachable on the daily trigger is not logged again.
            bool escalate = result.Outcome == BackupCopyOutcome.TargetMissing &&
                            s.LastOutcome == BackupCopyOutcome.TargetMissing &&
                            trigger == "daily";
            if (!escalate)
            {
                string msg = result.Outcome switch
                {
                    BackupCopyOutcome.Ok          => $"[BACKUP-COPY] ({trigger}) Wrote '{result.FileName}' to '{s.Folder}'; pruned {result.Pruned}.",
                    BackupCopyOutcome.TargetMissing => $"[BACKUP-COPY] ({trigger}) '{s.Folder}' is not reachable — skipped, will retry.",
                    BackupCopyOutcome.NoPassphrase => $"[BACKUP-COPY] ({trigger}) No backup passphrase set — skipped.",
                    BackupCopyOutcome.Busy        => $"[BACKUP-COPY] ({trigger}) Another backup or restore is running — skipped.",
                    _                             => $"[BACKUP-COPY] ({trigger}) Failed: {result.Error}",
                };
                SLog(msg);
            }

            RecordBackupCopyResult(dbPath, s.Folder, result);  // NOT escalation-gated — always durable
            return result;
        }
        catch (Exception ex)
        {
            SLog($"[BACKUP-COPY] ({trigger}) Unexpected error: {ex.GetType().Name}: {ex.Message}");
            return new BackupCopyResult(BackupCopyOutcome.Failed, null, ex.Message, 0);
        }
        finally
        {
            // This clears the flag on every path past the busy check, including unexpected
            // exceptions.
            Volatile.Write(ref _backupCopyRunning, 0);
        }
    }

    /// <summary>
    /// Failures here are logged and swallowed, so recording can never change the result returned to
    /// the caller.
    /// </summary>
    static void RecordBackupCopyResult(string dbPath, string folder, BackupCopyResult result)
    {
        try
        {
            // The panel can have been saved with a new folder mid-attempt;
            // this result then belongs to the old folder and is not recorded.
            if (!string.Equals(ReadBackupCopyState(dbPath).Folder, folder,
                               StringComparison.OrdinalIgnoreCase))
                return;

            string now = DateTime.UtcNow.ToString("o");
            // Only a Failed outcome keeps an error text. Every other outcome stores null, which
            // deletes any earlier error.
            string? error = result.Outcome == BackupCopyOutcome.Failed ? (result.Error ?? "unknown error") : null;
            if (error is not null && error.Length > 300) error = error[..300];  // keep the log row short

            var updates = new List<(string, string?)>
            {
                ("backup_copy_last_attempt_at", now),
                ("backup_copy_last_outcome", BackupCopyOutcomes.ToKey(result.Outcome)),
                ("backup_copy_last_error", error),
            };
            // The last-ok time and file change only on success. Later failures therefore leave the
            // last good copy visible, and staleness is measured from it.
            if (result.Outcome == BackupCopyOutcome.Ok)
            {
                updates.Add(("backup_copy_last_ok_at", now));
                updates.Add(("backup_copy_last_ok_file", result.FileName));
            }
            WriteBackupCopySettings(dbPath, updates);
        }
        catch (Exception exOut) { SLog("[BACKUP-COPY] Could not record the outcome: " + exOut.Message); }
    }

    /// <summary>
    /// Background loop: after the startup delay, on every tick, run a
    /// copy-out attempt when one is due. A failure is logged and retried on
    /// a later tick — a missing drive must never become a crash.
    /// </summary>
    static async Task RunBackupCopyLoopAsync(string dbPath, string appFolder,
        EncryptionService enc, CancellationToken ct)
    {
        // Cancellation during the startup delay ends the loop quietly, without any log line.
        try { await Task.Delay(BackupCopySchedule.StartupDelay, ct); }
        catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var s = ReadBackupCopyState(dbPath);
                if (s.Enabled && s.Folder.Length > 0 &&
                    BackupCopySchedule.IsDue(DateTime.UtcNow,
                        s.LastSuccessUtc, s.LastAttemptUtc, s.LastOutcome))
                {
                    // The daily trigger waits up to two minutes for the shared gate before
                    // reporting Busy.
                    await Task.Run(() => RunBackupCopyOnce(dbPath, appFolder, enc,
                        "daily", TimeSpan.FromMinutes(2)), ct);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { SLog($"[BACKUP-COPY] Loop error: {ex.GetType().Name}: {ex.Message}"); }

            try { await Task.Delay(BackupCopySchedule.Tick, ct); }
            catch (OperationCanceledException) { break; }
        }
    }
        static SmtpSettings LoadSmtpSettings(string dbPath, EncryptionService enc)
    {
        // The cache is returned regardless of dbPath or enc. It is filled only after a fully
        // successful read, so a failed read is retried on the next call.
        if (_smtpCache is not null) return _smtpCache;
        var s = new SmtpSettings();
        try
        {
            using var conn = new SqliteConnection($"Data Source={dbPath}");
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Key, Value FROM AppSettings WHERE Key LIKE 'smtp_%'";
            using var r = cmd.ExecuteReader();
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            while (r.Read()) map[r.GetString(0)] = r.GetString(1);
            s.Enabled   = map.TryGetValue("smtp_enabled",      out var en) && en == "true";
            s.Host      = map.TryGetValue("smtp_host",         out var h)  ? h  : "";
            // Port 587 applies when the key is absent or not an integer.
            s.Port      = map.TryGetValue("smtp_port",         out var p)  && int.TryParse(p, out var portVal) ? portVal : 587;
            s.Username  = map.TryGetValue("smtp_username",     out var u)  ? u  : "";
            // SSL stays on when the key is absent. Otherwise only the exact, case-sensitive "true"
            // enables it, so "True" turns it off. The same exact match applies to smtp_enabled.
            s.UseSsl       =  !map.TryGetValue("smtp_usessl",         out var ssl) || ssl == "true";
            s.FromAddress  = map.TryGetValue("smtp_from_address",  out var fa) ? fa : "";
            s.FromName     = map.TryGetValue("smtp_from_name",     out var fn) ? fn : "DynamicAdvocate";
            // A decrypt failure lands in the catch below. All settings then fall back to defaults,
            // not just the password.
            if (map.TryGetValue("smtp_password_enc", out var ep) && !string.IsNullOrEmpty(ep))
                s.Password = enc.Decrypt(ep, "SmtpPassword");
            _smtpCache = s;
        }
        catch (Exception ex)  // Non-fatal: returns default empty settings on DB error
        {
            SLog("[SMTP] Settings could not be read (" + ex.GetType().Name + "): " + ex.Message);
            s = new SmtpSettings();
        }
        return s;
    }

    /// <summary>
    /// Splits text into windows of at most maxChars, each starting overlap characters before the
    /// previous one ended. For 3000 characters with no punctuation: 0–1200, 1050–2250, 2100–3000.
    /// </summary>
    static List<string> ChunkText(string text, int maxChars = 1200, int overlap = 150)
    {
        var chunks = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return chunks;
        text = text.Trim();
        int pos = 0;
        while (pos < text.Length)
        {
            int end = Math.Min(pos + maxChars, text.Length);
            // Prefer to break at sentence/paragraph boundary
            if (end < text.Length)
            {
                // The search looks back at most 120 characters from end, including the character
                // at end. A break found there pulls the cut to just after the punctuation.
                int bp = text.LastIndexOfAny(new[] { '.', '!', '?', '\n' }, end, Math.Min(120, end - pos));
                if (bp > pos) end = bp + 1;
            }
            var chunk = text[pos..end].Trim();
            // Fragments of 20 characters or fewer are dropped, but the position still advances
            // past them.
            if (chunk.Length > 20) chunks.Add(chunk);
            if (end >= text.Length) break;
            pos = end - overlap;
            // When overlap is not smaller than the chunk just taken, this jumps to end instead of
            // looping or going back to the start.
            if (pos <= 0 || pos >= end) pos = end; // safety: ensure progress
        }
        return chunks;
    }

    /// <summary>
    /// Mismatched lengths and zero vectors both give 0. Otherwise the result lies in [-1, 1].
    /// </summary>
    static float CosineSimilarity(float[] a, float[] b)
    {
        if (a.Length != b.Length) return 0f;
        float dot = 0f, na = 0f, nb = 0f;
        for (int i = 0; i < a.Length; i++) { dot += a[i] * b[i]; na += a[i] * a[i]; nb += b[i] * b[i]; }
        if (na == 0f || nb == 0f) return 0f;
        return dot / (MathF.Sqrt(na) * MathF.Sqrt(nb));
    }

    /// <summary>
    /// Four bytes per float, copied in the machine's native byte order.
    /// </summary>
    static byte[] FloatsToBytes(float[] floats)
    {
        var bytes = new byte[floats.Length * 4];
        Buffer.BlockCopy(floats, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    static float[] BytesToFloats(byte[] bytes)
    {
        // The byte length is expected to be a multiple of 4, as FloatsToBytes produces.
        var floats = new float[bytes.Length / 4];
        Buffer.BlockCopy(bytes, 0, floats, 0, bytes.Length);
        return floats;
    }

        // Embedding models have "embed" in the name (e.g. nomic-embed-text, bge-m3,
    // paraphrase-multilingual-MiniLM).
    // Embedding models can't answer chat requests at all — they just return raw vectors.
    static bool IsEmbeddingModelId(string id) =>
        id.Contains("embed", StringComparison.OrdinalIgnoreCase) ||
        id.StartsWith("bge-", StringComparison.OrdinalIgnoreCase) ||
        id.StartsWith("paraphrase-", StringComparison.OrdinalIgnoreCase);

    // True when the model id advertises a size (e.g. "phi4-mini:3.8b-q8"
    // → 3.8) at or below 3.5B parameters.
    static bool IsSmallModel(string id)
    {
        // -1 means no size found. That, like a size of 0, makes the result false.
        double size = -1;
        foreach (System.Text.RegularExpressions.Match m in
                 System.Text.RegularExpressions.Regex.Matches(id, @"(\d+(?:\.\d+)?)\s*b\b",
                 System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            if (double.TryParse(m.Groups[1].Value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double v))
                size = v;   // last match = parameter count, after quant designators
        }
        // "llama3.2:1b" gives 1 and is small. "qwen2.5:7b" gives 7 and is not. In "phi4-mini", the
        // 4 is not followed by b, so it never matches.
        return size > 0 && size <= 3.5;
    }

    // Robust extraction of a JSON array from a chat response. Local chat models
    // commonly wrap JSON in prose/code fences. Strategy: parse the whole thing as an
    // array first; failing that, take the first array property of a top-level object;
    // failing that, slice from the first '[' to the last ']' and parse that.
    // Deserialize<List<JsonElement>> materializes detached elements, so they stay valid
    // after the temporary JsonDocument is disposed. null = nothing usable.
    static List<JsonElement>? TryExtractJsonArray(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();

        if (text.StartsWith('['))
            try { return JsonSerializer.Deserialize<List<JsonElement>>(text); } catch { }

        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.Array)
                        return JsonSerializer.Deserialize<List<JsonElement>>(p.Value.GetRawText());
        }
        catch { }

        // For "Sure:\n```json\n[1,2]\n```" this slice is "[1,2]".
        int start = text.IndexOf('[');
        int end = text.LastIndexOf(']');
        if (start >= 0 && end > start)
            try { return JsonSerializer.Deserialize<List<JsonElement>>(text[start..(end + 1)]); } catch { }

        return null;
    }

    static async Task<string?> ChatOnceAsync(HttpClient http, string lmBase, string model, string prompt,
        double temperature = 0.1, int numPredict = 1024, bool jsonOnly = true,
        CancellationToken ct = default, string? formatSchemaJson = null)
    {
        try
        {
            // Context window: 4096 when the prompt estimate plus output fits, else 8192.
            int reqCtx = prompt.Length / 3 + numPredict + 512;
            // Prompt characters divided by 3 is the token estimate. A 6000-character prompt with
            // numPredict 1024 gives 2000 + 1024 + 512 = 3536, which fits 4096. At 12000 characters
            // it is 5536, which gets 8192, and anything larger is still capped at 8192.
            int numCtx = reqCtx <= 4096 ? 4096 : 8192;
            var body = new Dictionary<string, object>
            {
                ["model"] = model,
                ["messages"] = new[] { new { role = "user", content = prompt } },
                ["stream"] = false,
                ["keep_alive"] = "15m",
                ["options"] = new Dictionary<string, object>
                {
                    ["temperature"] = temperature,
                    ["num_predict"] = numPredict,
                    ["num_ctx"]     = numCtx
                }
            };
            // A raw JSON schema in 'format' constrains generation to that exact schema;
            // without one, jsonOnly asks for plain JSON mode.
            if (formatSchemaJson is not null)
                body["format"] = System.Text.Json.JsonDocument.Parse(formatSchemaJson).RootElement.Clone();
            else if (jsonOnly)
                body["format"] = "json";
            string json = System.Text.Json.JsonSerializer.Serialize(body);
            using var content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(lmBase + "/api/chat", content, ct);
            if (!resp.IsSuccessStatusCode)
            {
                SLog($"[ChatOnceAsync] HTTP {(int)resp.StatusCode} from /api/chat");
                // Callers get null for every failure: HTTP errors, a missing content field, parse
                // errors and cancellation alike.
                return null;
            }
            using var stream = await resp.Content.ReadAsStreamAsync(ct);
            using var doc = await System.Text.Json.JsonDocument.ParseAsync(stream, cancellationToken: ct);
            if (doc.RootElement.TryGetProperty("message", out var msg)
                && msg.TryGetProperty("content", out var c)
                && c.ValueKind == System.Text.Json.JsonValueKind.String)
                return c.GetString();
            return null;
        }
        catch (Exception ex) { SLog($"[ChatOnceAsync] {ex.GetType().Name}: {ex.Message}"); return null; }
    }

    static async Task<float[]?> EmbedSingleAsync(HttpClient http, string lmBase, string model, string text,
        CancellationToken ct = default)
    {
        try
        {
            // Prefer Ollama's own /api/embed."embeddings" is an array of embeddings
            // (one per input); since we always send a single input string we read
            // embeddings[0], mirroring the /v1/embeddings.data[0].embedding shape
            // below.
            var body = System.Text.Json.JsonSerializer.Serialize(new { model, input = text, keep_alive = "15m" });
            using var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(lmBase + "/api/embed", content, ct);
            // Only a 404 falls back to /v1/embeddings. Every other error status returns null.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return await EmbedSingleLegacyAsync(http, lmBase, model, text, ct);
            if (!resp.IsSuccessStatusCode)
            {
                SLog($"[EmbedSingleAsync] HTTP {(int)resp.StatusCode} from /api/embed");
                return null;
            }
            using var stream = await resp.Content.ReadAsStreamAsync(ct);
            using var doc = await System.Text.Json.JsonDocument.ParseAsync(stream, cancellationToken: ct);
            if (!doc.RootElement.TryGetProperty("embeddings", out var data)) return null;
            var first = data.EnumerateArray().FirstOrDefault();
            // An empty "embeddings" array yields a default element whose kind is not Array, so it
            // returns null here.
            if (first.ValueKind != System.Text.Json.JsonValueKind.Array) return null;
            return first.EnumerateArray().Select(e => e.GetSingle()).ToArray();
        }
        catch (OperationCanceledException) { SLog("[EmbedSingleAsync] timed out (CancellationToken fired)"); return null; }
        catch (Exception ex) { SLog($"[EmbedSingleAsync] unexpected error: {ex.GetType().Name}: {ex.Message}"); return null; }
    }

    // Fallback for EmbedSingleAsync through the OpenAI-compatible /v1/embeddings,
    // used only when Ollama's own /api/embed returns HTTP 404.
    static async Task<float[]?> EmbedSingleLegacyAsync(HttpClient http, string lmBase, string model, string text,
        CancellationToken ct = default)
    {
        try
        {
            var body = System.Text.Json.JsonSerializer.Serialize(new { model, input = text });
            using var content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(lmBase + "/v1/embeddings", content, ct);
            if (!resp.IsSuccessStatusCode)
            {
                SLog($"[EmbedSingleLegacyAsync] HTTP {(int)resp.StatusCode} from /v1/embeddings");
                return null;
            }
            using var stream = await resp.Content.ReadAsStreamAsync(ct);
            using var doc = await System.Text.Json.JsonDocument.ParseAsync(stream, cancellationToken: ct);
            if (!doc.RootElement.TryGetProperty("data", out var data)) return null;
            // An empty "data" array gives a default element. TryGetProperty on it throws and is
            // caught below, returning null.
            var first = data.EnumerateArray().FirstOrDefault();
            if (!first.TryGetProperty("embedding", out var emb)) return null;
            return emb.EnumerateArray().Select(e => e.GetSingle()).ToArray();
        }
        catch (OperationCanceledException) { SLog("[EmbedSingleLegacyAsync] timed out (CancellationToken fired)"); return null; }
        catch (Exception ex) { SLog($"[EmbedSingleLegacyAsync] unexpected error: {ex.GetType().Name}: {ex.Message}"); return null; }
    }

    /// <summary>
    /// Wraps the whole query as one FTS phrase and doubles embedded quotes, so a"b becomes "a""b".
    /// Operators typed by the user are matched as plain text.
    /// </summary>
    static string FtsPhrase(string q) => "\"" + q.Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// ["foo", "bar baz"] gives "foo" OR "bar baz", with each keyword quoted as a phrase.
    /// </summary>
    static string FtsOr(string[] keywords) => string.Join(" OR ", keywords.Select(FtsPhrase));
}
