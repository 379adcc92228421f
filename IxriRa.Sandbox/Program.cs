using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxriRa.Core;
using IxriRa.Core.Auth;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Win32;
using Velopack;

namespace IxriRa.Sandbox;

internal partial class Program
{
    /// <summary>Parses request body as JSON.</summary>
    internal static async Task<JsonElement> ParseBodyAsync(HttpContext ctx)
    {
        // The reader disposes the request stream when it is done, so the body can be read only
        // once per request. A malformed body makes the parse below throw JsonException, which the
        // caller has to handle.
        using var sr = new StreamReader(ctx.Request.Body);
        string body = await sr.ReadToEndAsync();
        using var doc = JsonDocument.Parse(body);
        // Clone is required because the document is disposed on return, and an uncloned element
        // would point into released memory.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Opens a per-request DB connection instead of the shared singleton. SQLite serialises
    /// writers itself; busy_timeout(5000) + synchronous=FULL below make that safe no matter
    /// which thread the Kestrel continuation lands on.
    /// </summary>
    internal static SqliteConnection OpenDb(string dbPath)
    {
        // Every call returns a new open connection that the caller owns and must dispose.
        var conn = new SqliteConnection($"Data Source={dbPath}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA busy_timeout = 5000; PRAGMA synchronous = FULL;";
        cmd.ExecuteNonQuery();
        return conn;
    }

    // Lightweight heuristic to catch binary junk in DB-extracted text.
    // Plain text reports contain mostly letters and common punctuation, so letter density is high.
    // Corrupted or odd Base64 blobs have letter density < 30%, so this threshold is very safe.
    private static bool IsGibberish(string text)
    {
        // Blank text and text under 30 characters is never flagged, because there is too little to
        // judge.
        if (string.IsNullOrWhiteSpace(text) || text.Length < 30) return false;

        // Only the marker check uses the trimmed text; the ratio below is taken over the full
        // text, leading whitespace included.
        string stripped = text.TrimStart();
        // These placeholder markers stand in for extracted text and have few letter runs, so they
        // are exempt from the ratio test.
        if (stripped.StartsWith("[SCANNED_IMAGE_DETECTED:",  StringComparison.Ordinal) ||
            stripped.StartsWith("[ENCODING_ERROR:",         StringComparison.Ordinal) ||
            stripped.StartsWith("[REQUIRES_PASSWORD]",      StringComparison.Ordinal) ||
            stripped.StartsWith("[FILE_CORRUPTED]",         StringComparison.Ordinal))
            return false;

        // Only runs of three or more letters count, so letters scattered through random data add
        // nothing. For example, "ab1cde2" scores 3 of 7.
        int letterRunSum = 0, current = 0;
        foreach (char c in text)
        {
            if (char.IsLetter(c))
                current++;
            else
            {
                if (current >= 3) letterRunSum += current;
                current = 0;
            }
        }
        // Flushes the run still open at the end of the text.
        if (current >= 3) letterRunSum += current;

        // For example, 100 characters with 30 letters in counted runs gives 0.30, which is below
        // 0.35, so the text is flagged.
        return ((double)letterRunSum / text.Length) < 0.35;
    }

    /// <summary>Apply the disk-layout change that was deferred while the DB needed it.</summary>
    private static void PerformInstallationReset(string manifestPath)
    {
        // Rejects empty and relative paths and bare roots. "C:\" trims to "C:", the same length as
        // its root, so it fails, while "C:\x" passes.
        static bool Safe(string? t) => !string.IsNullOrWhiteSpace(t) && Path.IsPathRooted(t)
                                       && t.TrimEnd('\\', '/').Length > (Path.GetPathRoot(t) ?? "").TrimEnd('\\', '/').Length;
        HashSet<string> scopes;
        string appFolder, dbPath;
        try
        {
            // Missing appFolder or dbPath become empty strings, which Safe rejects, so nothing is
            // deleted for them.
            using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
            var root = doc.RootElement;
            // Scope names compare case-insensitively and empty entries are dropped. A non-string
            // entry throws and lands in the catch below.
            scopes = root.TryGetProperty("scopes", out var sc) && sc.ValueKind == JsonValueKind.Array
                ? sc.EnumerateArray().Select(e => e.GetString() ?? "").Where(x => x.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            appFolder = root.TryGetProperty("appFolder", out var af) ? af.GetString() ?? "" : "";
            dbPath    = root.TryGetProperty("dbPath",    out var dp) ? dp.GetString() ?? "" : "";
        }
        catch (Exception ex)
        {
            // An unreadable manifest is deleted so that it is not retried on every start.
            Console.WriteLine("[RESET] manifest parse failed: " + ex.Message);
            TryDelete(manifestPath);
            return;
        }
        // "all" or "appdata" wipes the whole app folder and takes precedence. "database" alone
        // removes only the database files.
        bool wipeAll = scopes.Contains("all") || scopes.Contains("appdata");
        bool wipeDb  = wipeAll || scopes.Contains("database");
        // The folder name check stops a wrong manifest path from deleting an unrelated directory.
        if (wipeAll) { if (Safe(appFolder) && appFolder.Contains("DynamicAdvocate") && Directory.Exists(appFolder))
            { try { Directory.Delete(appFolder, true); Console.WriteLine("[RESET] appdata wiped: " + appFolder); }
                catch (Exception ex) { Console.WriteLine("[RESET] appdata wipe failed: " + ex.Message); } } }
        else if (wipeDb)
        {
            // The file name check limits deletion to the app's own database file.
            if (Safe(dbPath) && dbPath.EndsWith("ixrira.db", StringComparison.OrdinalIgnoreCase))
            {
                // The WAL and shared-memory companions go with the main file. Each deletion is
                // tried on its own, so one failure does not stop the rest.
                foreach (var suf in new[] { "", "-wal", "-shm" })
                    try { if (File.Exists(dbPath + suf)) File.Delete(dbPath + suf); }
                    catch (Exception ex) { Console.WriteLine("[RESET] db wipe failed (" + dbPath + suf + "): " + ex.Message); }
                // This is logged even when a single deletion failed; those failures were logged
                // above.
                Console.WriteLine("[RESET] database wiped: " + dbPath);
            }
        }
        // Once parsing succeeded, the manifest is removed whatever the outcome, so a reset is
        // applied at most once.
        TryDelete(manifestPath);
        Console.WriteLine("[RESET] installation reset complete.");
    }

    /// <summary>
    /// Best effort: every exception is swallowed, including a missing file.
    /// </summary>
    private static void TryDelete(string path) { try { File.Delete(path); } catch { } }

    /// <summary>Sweep partial backup and staging artifacts older than one day.</summary>
    private static void SweepCrashLeftovers()
    {
        // Anything created within the last day is left alone, so files still being written by a
        // running operation are not touched.
        DateTime cutoff = DateTime.UtcNow.AddDays(-1);

        // Diagnostic-report staging dirs (ds_XXXXXXXX)
        try
        {
            // Matches the "ds_backup_" staging directories made by CreateBackupZip. Each directory
            // is handled on its own, so one failure does not end the sweep.
            foreach (var d in Directory.EnumerateDirectories(Path.GetTempPath(), "ds_*"))
            {
                try
                {
                    // Age is judged by creation time, not last write.
                    if (Directory.GetCreationTimeUtc(d) > cutoff) continue;
                    Directory.Delete(d, true);
                    SLog("[SWEEP] Removed stale staging dir: " + Path.GetFileName(d));
                }
                catch { }
            }
        }
        catch { }

        // Partial .zip.tmp / .dsbackup.tmp
        foreach (var folder in new[] { AppPaths.BackupsAutoFolder, AppPaths.BackupsManualFolder })
        {
            // Each folder is swept separately, so a failure in one does not skip the other.
            try
            {
                if (!Directory.Exists(folder)) continue;
                // These are the in-progress names; CreateBackupZip writes "<name>.zip.tmp" before
                // promoting it.
                var tmps = Directory.EnumerateFiles(folder, "*.zip.tmp")
                    .Concat(Directory.EnumerateFiles(folder, "*.dsbackup.tmp"));
                foreach (var t in tmps)
                {
                    try
                    {
                        if (File.GetCreationTimeUtc(t) > cutoff) continue;
                        File.Delete(t);
                        SLog("[SWEEP] Removed partial backup: " + Path.GetFileName(t));
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Partial server.key.tmp
        try
        {
            string keyTmp = AppPaths.ServerKeyPath + ".tmp";
            if (File.Exists(keyTmp) && File.GetCreationTimeUtc(keyTmp) <= cutoff)
            {
                File.Delete(keyTmp);
                SLog("[SWEEP] Removed stale server.key.tmp");
            }
        }
        catch { }
    }

    internal static string? SessionLogPath => _sessionLogPath;

    /// <summary>
    /// Logging is a no-op until a session log path is set. The lock serialises appends and rotation
    /// across threads, and all errors are swallowed, so logging never throws.
    /// </summary>
    internal static void SLog(string message)
    {
        if (string.IsNullOrEmpty(_sessionLogPath)) return;
        lock (_logLock)
        {
            try
            {
                File.AppendAllText(_sessionLogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
                // Rotation: a periodic size check keeps only the recent tail.
                if ((++_slogWriteCount % 256) == 0)
                {
                    // The size is checked on only every 256th write, and the counter is bumped
                    // under the lock.
                    var fi = new FileInfo(_sessionLogPath);
                    if (fi.Length > SlogMaxBytes)
                    {
                        var all = File.ReadAllText(_sessionLogPath);
                        // The tail is cut in characters, not bytes, so with non-ASCII text the
                        // kept size is only approximate.
                        string tail = all.Length <= SlogKeepBytes ? all : all[^SlogKeepBytes..];
                        // Drop the partial first line created by trimming.
                        int nl = tail.IndexOf('\n');
                        // When there is no newline, or it is the last character, the tail is kept
                        // as is.
                        if (nl >= 0 && nl + 1 < tail.Length) tail = tail[(nl + 1)..];
                        File.WriteAllText(_sessionLogPath,
                            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [LOG] Rotated — older entries trimmed.{Environment.NewLine}" + tail);
                    }
                }
            }
            catch { }
        }
    }

    // Turn an activation-service response into a message the USER can act on (it is shown in
    // the login box). Prefers the service's own "error" field; otherwise maps the status code
    // to an actionable explanation and tags it with a short code so a bug report pinpoints it.
    internal static string AdminErrorMessage(int status, string body, string fallback)
    {
        // The body may be empty or not JSON, for example an HTML error page. A parse failure falls
        // through to the status mapping.
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                // The service's own "error" text is returned verbatim without a code tag; "detail"
                // and "title" are tagged with the status.
                if (root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(err.GetString()))
                    return err.GetString()!;
                if (root.TryGetProperty("detail", out var det) && det.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(det.GetString()))
                    return $"Activation service error: {det.GetString()} [DA-SVC-{status}]";
                if (root.TryGetProperty("title", out var ttl) && ttl.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(ttl.GetString()))
                    return $"Activation service error: {ttl.GetString()} [DA-SVC-{status}]";
            }
        }
        catch { }
        // Statuses not listed, such as 400 or 404, show the caller's fallback. For example, 503
        // gives "Activation service error (HTTP 503) … [DA-SVC-503]".
        return status switch
        {
            401 or 403 => InternalKeyIsFallback
                ? "This app build is missing its licensing key, so the activation service rejected it — update the app to the latest version. [DA-KEY-MISSING]"
                : $"The activation service rejected this app's key — update the app or contact support. [DA-KEY-{status}]",
            429 => "Too many attempts — please wait a few minutes and try again. [DA-RATE-429]",
            >= 500 => $"Activation service error (HTTP {status}) — please try again later. [DA-SVC-{status}]",
            _ => fallback,
        };
    }

    /// <summary>Returns this machine's own tailnet address (100.64.0.0/10).</summary>
    internal static string? FindTailnetIPv4()
    {
        // Only interfaces that are up and only IPv4 addresses are considered. The first match
        // wins.
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    var b = ua.Address.GetAddressBytes();
                    if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return ua.Address.ToString();
                }
            }
        }
        catch { }
        // Null when no interface has such an address or enumeration fails.
        return null;
    }

    // Inbound rule that lets tailnet devices reach this host's server port.
    internal const string HostFirewallRuleName = "DynamicAdvocate Host (Tailnet)";

    // True when this build carries no licensing key: the admin server refuses it, and the
    // messages say "update the app" instead of blaming the key.
    internal static bool InternalKeyIsFallback => string.IsNullOrEmpty(adminSubmitKey);

    internal static bool HostFirewallRuleExists()
    {
        // Off Windows this reports true, so callers skip the firewall step.
        if (!OperatingSystem.IsWindows()) return true;
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("netsh",
                $"advfirewall firewall show rule name=\"{HostFirewallRuleName}\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p is null) return false;
            // Standard output is drained before waiting, so a full pipe cannot block netsh.
            p.StandardOutput.ReadToEnd();
            // Exit code 0 means netsh found the rule; a timeout counts as not found.
            if (!p.WaitForExit(5000)) { try { p.Kill(true); } catch { } return false; }
            return p.ExitCode == 0;
        }
        catch { return false; }
    }

    // Add the tailnet-scoped allow rule. This needs UAC elevation; if the user declines,
    // the call returns false.
    internal static bool EnsureHostFirewallRule(int port)
    {
        if (!OperatingSystem.IsWindows()) return true;
        // Checking first avoids a UAC prompt when the rule is already there.
        if (HostFirewallRuleExists()) return true;
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("netsh",
                $"advfirewall firewall add rule name=\"{HostFirewallRuleName}\" dir=in action=allow protocol=TCP localport={port} remoteip=100.64.0.0/10")
            { UseShellExecute = true, Verb = "runas", CreateNoWindow = true };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p is null) return false;
            // Two minutes leaves time for the user to answer the UAC prompt.
            if (!p.WaitForExit(120_000)) { try { p.Kill(true); } catch { } return false; }
            return p.ExitCode == 0;
        }
        catch { return false; } // user declined UAC, or netsh unavailable
    }

    // Ollama model list, cached for a minute (health and model pickers poll it).
    private static List<string>? _ollamaModelCache;
    /// <summary>
    /// The timestamp is kept as ticks so it can be read and written atomically through Interlocked.
    /// </summary>
    private static long _ollamaModelCacheAtTicks;
    private const int OllamaModelCacheTtlSeconds = 60;

    private static async Task<List<string>> GetOllamaModelsAsync(IHttpClientFactory hf)
    {
        var cached = _ollamaModelCache;
        // Before the first fill the ticks are 0, which is year 1, so the cache counts as expired.
        var lastAt = new DateTime(Interlocked.Read(ref _ollamaModelCacheAtTicks), DateTimeKind.Utc);
        if (cached != null && (DateTime.UtcNow - lastAt).TotalSeconds < OllamaModelCacheTtlSeconds)
            return cached;

        try
        {
            var client = hf.CreateClient("ollama-search");
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var resp = await client.GetAsync("http://localhost:11434/v1/models", cts.Token);
            // On an error status the stale list is returned, so pickers keep their last known
            // models.
            if (!resp.IsSuccessStatusCode) return cached ?? new List<string>();

            string body = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            // Expects {"data":[{"id":…}]}, and entries without an id are dropped. A non-array
            // "data" throws and falls into the catch.
            var result = doc.RootElement.TryGetProperty("data", out var data)
                ? data.EnumerateArray()
                      .Select(m => m.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "")
                      .Where(m => m.Length > 0)
                      .ToList()
                : new List<string>();
            // Failures never refresh the timestamp, so the next call tries again.
            _ollamaModelCache = result;
            Interlocked.Exchange(ref _ollamaModelCacheAtTicks, DateTime.UtcNow.Ticks);
            return result;
        }
        catch { return cached ?? new List<string>(); }
    }

    /// <summary>Reads wrapped backup passphrase (key/salt/iterations) from DB.</summary>
    private static (byte[] key, byte[] salt, int iters)? ReadBackupExportKey(
        string dbPath, EncryptionService enc)
    {
        // A missing setting, bad Base64, a failed decrypt or a non-numeric iteration count all
        // yield null.
        try
        {
            using var conn = OpenDb(dbPath);
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT Key, Value FROM AppSettings " +
                "WHERE Key IN ('backup_pp_key_wrapped','backup_pp_salt','backup_pp_iters')";
            using var rdr = cmd.ExecuteReader();
            string? w = null, s = null, i = null;
            while (rdr.Read())
            {
                switch (rdr.GetString(0))
                {
                    case "backup_pp_key_wrapped": w = rdr.GetString(1); break;
                    case "backup_pp_salt":        s = rdr.GetString(1); break;
                    case "backup_pp_iters":       i = rdr.GetString(1); break;
                }
            }
            if (w is null || s is null || i is null) return null;
            // Only the key is wrapped, under the "BackupExport" purpose; the salt is stored as
            // plain Base64.
            byte[] key = Convert.FromBase64String(enc.Decrypt(w, "BackupExport"));
            byte[] salt = Convert.FromBase64String(s);
            return (key, salt, int.Parse(i));
        }
        catch { return null; }
    }

    /// <summary>
    /// Builds the backup zip: consistent DB snapshot + server.key (if present) + JSON/config files.
    /// Snapshot is taken via VACUUM INTO (dedicated connection, afterwards
    /// no handle on the live DB). Partial zip (from cancel) is removed.
    /// </summary>
    internal static string CreateBackupZip(string dbPath, string appFolder, string destFolder)
    {
        // Pre-flight: snapshot-DB + zip can be ~2× DB size
        EnsureFreeSpace(Path.GetTempPath(),
            (File.Exists(dbPath) ? new FileInfo(dbPath).Length : 0L) + 32L * 1024 * 1024);
        // Both the temp snapshot and the destination zip need the database size plus 32 MB. For
        // example, a 100 MB database needs 132 MB on each drive, and a missing database needs 32
        // MB.
        EnsureFreeSpace(destFolder,
            (File.Exists(dbPath) ? new FileInfo(dbPath).Length : 0L) + 32L * 1024 * 1024);

        // Names are unique only to the second. A second backup in the same second replaces the
        // first through the overwrite move below.
        string ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string zipName = "ixrira_backup_" + ts + ".zip";
        string zipPath = Path.Combine(destFolder, zipName);
        string? snapDir = null;
        try
        {
            // The "ds_" prefix lets SweepCrashLeftovers remove this directory after a crash.
            snapDir = Path.Combine(Path.GetTempPath(), "ds_backup_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(snapDir);
            string snapDb = Path.Combine(snapDir, "ixrira.db");
            using (var conn = new SqliteConnection($"Data Source={dbPath}"))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                // VACUUM INTO writes a consistent copy while other connections stay open. Single
                // quotes in the path are doubled to keep the literal intact.
                cmd.CommandText = "VACUUM INTO '" + snapDb.Replace("'", "''") + "'";
                cmd.ExecuteNonQuery();
            }

            // Integrity gate: a backup that fails quick_check is worse
            // than no backup – it is mistaken for valid and overwrites
            // good copies.
            var evidence = new Dictionary<string, long>();
            long snapSchema;
            // Pooling=False makes the check connection release the snapshot file on dispose, so
            // the finally block can delete the directory.
            using (var chk = new SqliteConnection($"Data Source={snapDb};Pooling=False"))
            {
                chk.Open();
                string chkResult = DatabaseManager.QuickCheck(chk);
                if (chkResult != "ok")
                    throw new InvalidOperationException($"Backup snapshot failed integrity check: {chkResult}");
                // Non-zero data evidence rides along in the manifest already being written:
                // a zero-client "success" is almost certainly a database that wasn't there.
                snapSchema = DatabaseManager.ReadUserVersion(chk);
                // A table missing from an older schema fails its count and is left out of the
                // evidence.
                foreach (var t in new[] { "Clients", "Documents", "Tasks", "Events", "Invoices",
                                          "Companies", "Users", "TimeEntries" })
                {
                    try
                    {
                        using var cc = chk.CreateCommand();
                        cc.CommandText = "SELECT count(*) FROM \"" + t + "\"";
                        evidence[t] = Convert.ToInt64(cc.ExecuteScalar() ?? 0L);
                    }
                    catch { }
                }
            }
            // Drop pooled connections so no handle stays open on the live DB.
            SqliteConnection.ClearAllPools();
            // The backup is refused only when at least one count succeeded and all are zero. If no
            // count succeeded, it proceeds.
            if (evidence.Count > 0 && evidence.Values.All(v => v == 0))
                throw new InvalidOperationException("Refusing to back up an empty database — no data to preserve.");

            bool serverKeyIncluded = false;
            if (File.Exists(AppPaths.ServerKeyPath))
            {
                // The manifest records whether the key was included.
                File.Copy(AppPaths.ServerKeyPath, Path.Combine(snapDir, "server.key"), overwrite: true);
                serverKeyIncluded = true;
            }
            // Only .json and .config files are taken, recursively, and keep their relative layout.
            foreach (var file in Directory.EnumerateFiles(appFolder, "*", SearchOption.AllDirectories))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext is ".json" or ".config")
                {
                    string rel = Path.GetRelativePath(appFolder, file);
                    string dest = Path.Combine(snapDir, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.Copy(file, dest, overwrite: true);
                }
            }

            var manifest = new
            {
                createdAtUtc = DateTime.UtcNow.ToString("o"),
                appVersion   = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown",
                schemaVersion = snapSchema,
                integrityCheck = "ok",
                serverKeyIncluded,
                evidence,
            };
            File.WriteAllText(Path.Combine(snapDir, "backup_manifest.json"),
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));

            Directory.CreateDirectory(destFolder);           // ensure backup folder exists
            // Direct ZipFile.CreateFromDirectory writes straight to its destination, so a full disk left a
            // truncated zip with the final .zip name — a torn file offered as a restore checkpoint. Build to
            // .tmp, promote atomically; the sweep at startup removes .zip.tmp left by a crash and the catch
            // below removes it on a throw.
            string tmpZip = zipPath + ".tmp";
            try
            {
                System.IO.Compression.ZipFile.CreateFromDirectory(
                    snapDir, tmpZip, System.IO.Compression.CompressionLevel.Optimal, includeBaseDirectory: false);
                // The temp zip is in the same folder as the final name, so a complete zip appears
                // under that name only after it is fully written.
                File.Move(tmpZip, zipPath, overwrite: true);
            }
            catch { TryDelete(tmpZip); throw; }
            return zipPath;
        }
        finally
        {
            // The snapshot directory is removed on success and on failure. A failed delete is left
            // for the startup sweep.
            try { if (snapDir != null && Directory.Exists(snapDir)) Directory.Delete(snapDir, true); } catch { }
        }
    }

    /// <summary>
    /// Free-space guard: refuse the operation with a readable message instead of a mid-write
    /// IOException or a truncated zip. Underestimates on purpose — a false refusal is worse
    /// than letting the write attempt proceed.
    /// </summary>
    private static void EnsureFreeSpace(string path, long neededBytes)
    {
        try
        {
            // When the path has no root, C:\ is checked instead.
            string? root = Path.GetPathRoot(Path.GetFullPath(path));
            var drive = new DriveInfo(root ?? "C:\\");
            // Only this IOException escapes; any other failure skips the guard.
            if (drive.AvailableFreeSpace < neededBytes)
            {
                throw new IOException(
                    $"Nedostatok miesta na disku: {drive.AvailableFreeSpace / (1024 * 1024)} MB voľných, " +
                    $"potrebných ~{neededBytes / (1024 * 1024)} MB.");
            }
        }
        catch (IOException) { throw; }
        catch { /* query failed (unmapped path) — proceed without the guard */ }
    }

    /// <summary>Automatic copy before manual export/import inside application (even without scheduler).</summary>
    private static void CreateAutoBackup(string dbPath, string appFolder)
    {
        // Waits up to five minutes for the shared backup gate. When a backup or restore still
        // holds it, this run is skipped, not queued.
        using var gate = BackupGate.TryAcquire(TimeSpan.FromMinutes(5));
        if (gate is null)
        {
            SLog("[AUTO-BACKUP] Skipped this cycle — another backup or a restore is still running.");
            return;
        }
        using var busy = AppBusyTracker.Begin("auto-backup");
        Directory.CreateDirectory(AppPaths.BackupsAutoFolder);
        // Errors from the zip propagate to the caller; the gate and the busy marker are still
        // released by their using scopes.
        string z = CreateBackupZip(dbPath, appFolder, AppPaths.BackupsAutoFolder);
        SLog("[AUTO-BACKUP] Created: " + Path.GetFileName(z));
        // Pruning runs only after a backup was created successfully.
        PruneAutoBackups(AppPaths.BackupsAutoFolder);
    }

    // One entry of GET /api/backup/list: name + type are what POST /api/backup/restore takes back.
    private static object ToBackupInfo(FileInfo file, string type) => new
    {
        name      = file.Name,
        type,
        path      = file.FullName,
        sizeBytes = file.Length,
        createdAt = file.LastWriteTimeUtc.ToString("o"),
        encrypted = file.Extension.Equals(".dsbackup", StringComparison.OrdinalIgnoreCase),
    };

    private static readonly object _diskEncLock = new();
    private static bool _diskEncQueried;
    private static (bool? Protected, int? Raw) _diskEncStatus;

    // Returns (isEncrypted, rawValue). null = unknown, int = raw System.Volume.BitLockerProtection value.
    // Values: 1 = encrypted, 2 = not encrypted, 3 = partially encrypted.
    // The result is queried once and cached for the session.
    private static (bool? Protected, int? Raw) GetDiskEncryptionStatus()
    {
        lock (_diskEncLock)
        {
            // The flag is set before querying, so failures and timeouts are cached too and the
            // status is never queried again in the session.
            if (_diskEncQueried) return _diskEncStatus;
            _diskEncQueried = true;
            int? raw = null;
            try
            {
                string root = Path.GetPathRoot(AppPaths.AppFolder)!;
                if (!string.IsNullOrEmpty(root))
                {
                    // 4 s timeout: a slow volume or network share can stall this shell query.
                    var t = new Thread(() =>
                    {
                        try
                        {
                            var shellAppType = Type.GetTypeFromProgID("Shell.Application");
                            if (shellAppType is null) return;
                            dynamic shell   = Activator.CreateInstance(shellAppType)!;
                            var     folder  = shell.NameSpace(root);
                            if (folder is null) return;
                            object? bitlockValue = folder.Self.ExtendedProperty("System.Volume.BitLockerProtection");
                            if (bitlockValue is int intVal) raw = intVal;
                        }
                        catch { }
                    });
                    // The Shell COM object needs an STA thread.
                    t.SetApartmentState(ApartmentState.STA);
                    t.IsBackground = true;
                    t.Start();
                    // After a timeout the thread is abandoned, not stopped, and the status is
                    // computed from whatever raw holds at that point.
                    bool finished = t.Join(TimeSpan.FromSeconds(4));
                    if (!finished) SLog("[DISKENC] Shell property query timed out — status unknown");
                }
            }
            catch (Exception ex) { SLog($"[DISKENC] {ex.GetType().Name}: {ex.Message}"); }
            // Any value not listed, or no value, maps to null (unknown).
            bool? result = raw switch { 1 or 3 or 5 => true, 2 => false, _ => null };
            _diskEncStatus = (result, raw);
            SLog($"[DISKENC] System.Volume.BitLockerProtection={(raw.HasValue ? raw.Value.ToString() : "n/a")} → protected={result?.ToString() ?? "unknown"}");
            return _diskEncStatus;
        }
    }

    // ── Caller identity, shared by every route family ──

    /// <summary>The signed-in user's id from the bearer token's "sub" claim; null when there is none.</summary>
    internal static int? GetUserId(HttpContext ctx)
    {
        // A missing or non-numeric "sub" gives null.
        return int.TryParse(ctx.User.FindFirstValue("sub"), out int id) ? id : null;
    }

    /// <summary>The caller when they are the owner of their firm, else null (the route answers 403).</summary>
    internal static (int userId, int companyId)? RequireOwner(HttpContext ctx, SqliteConnection conn)
    {
        int? userId = GetUserId(ctx);
        if (userId is null) return null;
        using var cmd = conn.CreateCommand();
        // Ownership comes from the database row, not from the token's is_owner claim, so a change
        // there applies to the next request.
        cmd.CommandText = "SELECT CompanyId FROM Users WHERE Id = @id AND IsOwner = 1";
        cmd.Parameters.AddWithValue("@id", userId.Value);
        // SQLite returns integers as long, so any other result means no owner row.
        return cmd.ExecuteScalar() is long companyId ? (userId.Value, (int)companyId) : null;
    }

    /// <summary>True when the request comes from this machine (loopback).</summary>
    internal static bool IsLocalCaller(HttpContext ctx) => LocalRequestGuard.IsLoopback(ctx.Connection.RemoteIpAddress);

    /// <summary>
    /// The one session-token issuer. Signs with the server's JWT key and writes the claims the bearer
    /// middleware reads: sub, company_id, step (partial | full), tv (Users.TokenVersion), is_owner, remember_device.
    /// </summary>
    internal static string GenerateJwt(int userId, int companyId, string username, string step, TimeSpan expiry,
                                       bool rememberDevice = false, bool isOwner = false)
    {
        // TokenVersion is read fresh for every token. If the read fails, the "tv" claim is 0.
        long tokenVersion = 0;
        try
        {
            using var conn = OpenDb(dbPath);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT TokenVersion FROM Users WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", userId);
            tokenVersion = cmd.ExecuteScalar() is long v ? v : 0;
        }
        catch (Exception ex) { SLog("[AUTH] TokenVersion read failed: " + ex.Message); }

        var claims = new List<Claim>
        {
            new("sub", userId.ToString()),
            new("company_id", companyId.ToString()),
            new("username", username),
            new("step", step),
            new("tv", tokenVersion.ToString())
        };
        // Optional claims are written only when true; an absent claim means false.
        if (isOwner) claims.Add(new Claim("is_owner", "1"));
        if (rememberDevice) claims.Add(new Claim("remember_device", "1"));

        var token = new JwtSecurityToken(
            claims: claims,
            expires: DateTime.UtcNow.Add(expiry),
            signingCredentials: new SigningCredentials(jwtKey, SecurityAlgorithms.HmacSha256));
        return jwtHandler.WriteToken(token);
    }

    // ── Failed-attempt limiter (login, 2FA, device renewal) ──
    private static readonly ConcurrentDictionary<string, (int, DateTime)> _attempts = new();

    /// <summary>True while <paramref name="key"/> is blocked; <paramref name="reset"/> clears it after a success.</summary>
    internal static bool IsRateLimited(string key, bool reset = false)
    {
        if (reset)
        {
            _attempts.TryRemove(key, out _);
            return false;
        }
        var check = new LoginAttemptUpdate { success = true, now = DateTime.UtcNow };
        // A key with no recorded attempts is never blocked.
        if (!_attempts.TryGetValue(key, out var entry)) return false;
        check.UpdateEntry(key, entry);
        return check.blocked;
    }

    internal static void RecordAttempt(string key, bool success)
    {
        var update = new LoginAttemptUpdate { success = success, now = DateTime.UtcNow };
        // Under contention ConcurrentDictionary may call the update delegate more than once for
        // one call.
        _attempts.AddOrUpdate(key, update.AddEntry, update.UpdateEntry);
    }
}
