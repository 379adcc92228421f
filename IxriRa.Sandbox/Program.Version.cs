/*
 * Fetches release notes for a version, first from the admin server and then from GitHub. It keeps
 * four AppSettings rows that record whether the running build is new since the last start and
 * whether its changelog was acknowledged. It refreshes the admin endpoint from a discovery
 * document and lists documents from a folder or the database. adminUrl is shared state:
 * DiscoverAdminEndpointAsync overwrites it and FetchReleaseNotesAsync reads it, so running
 * discovery first sends later note fetches to the new endpoint. GetJustUpdatedAsync keeps
 * answering justUpdated=true until AcknowledgeChangelog sets changelog_shown, and failures are
 * logged and turned into neutral results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using IxriRa.Core;
using Path = System.IO.Path;

namespace IxriRa.Sandbox;

internal partial class Program
{
    sealed partial class VersionState
    {
        // ---------------------------------------------------------------------
        // Fetch release notes from the admin server (or GitHub fallback)
        //
        // Tries the admin server first (includes beta/test builds), then falls back
        // to the GitHub Releases API.
        // ---------------------------------------------------------------------
        internal async Task<string?> FetchReleaseNotesAsync(string?version = null)
        {
            // version=null → current build; otherwise a specific release.
            var notesVersion = string.IsNullOrWhiteSpace(version) ? AppVersion : version!.TrimStart('v');

            // 1. Admin server — includes named-beta releases
            if (!string.IsNullOrEmpty(adminUrl))
            {
                // Any exception on the admin path, whether network, timeout or a malformed URL, is
                // logged and falls through to the GitHub step rather than failing the call.
                try
                {
                    using var http = adminHttp.CreateClient("release-notes");
                    // Named-beta builds (release repo marked "-test") try the test
                    // channel first, then main. Stable builds only look at main.
                    var isNamedBeta = ReleasesRepo.Contains("-test", StringComparison.OrdinalIgnoreCase);
                    // Order decides precedence: for a repo name such as "owner/app-test",
                    // ?channel=test is asked first and its notes win over main for the same
                    // version.
                    var channelOrder = isNamedBeta ? new[] { "test", "main" } : new[] { "main" };
                    foreach (var channel in channelOrder)
                    {
                        // A non-success status, or a body with no usable notes, moves on to the
                        // next channel; after the last one, control drops to the GitHub step.
                        var resp = await http.GetAsync($"{adminUrl}/api/release-notes/{notesVersion}?channel={channel}");
                        if (resp.IsSuccessStatusCode)
                        {
                            // ParseAdminReleaseNotes accepts either a JSON object or plain
                            // markdown and returns null when neither holds any text.
                            var md = ParseAdminReleaseNotes(await resp.Content.ReadAsStringAsync());
                            if (md != null)
                            {
                                SLog($"[UPDATE] Release notes fetched from admin server (v={notesVersion}, channel={channel}).");
                                return md;
                            }
                        }
                    }
                }
                catch (Exception ex) { SLog("[UPDATE] Admin notes fetch skipped: " + ex.Message); }
            }

            // 2. GitHub Releases API
            try
            {
                // The Authorization header is set on this client's defaults only after the admin
                // requests above have finished, and only when a token is configured.
                using var http = adminHttp.CreateClient("release-notes"); // reuse client with same config
                if (!string.IsNullOrEmpty(GithubToken))
                    http.DefaultRequestHeaders.Add("Authorization", $"Bearer {GithubToken}");

                // Release tags are expected with a leading "v", and notesVersion had any "v"
                // stripped, so "v1.4.0" and "1.4.0" both request tag v1.4.0.
                var url = $"https://api.github.com/repos/{ReleasesRepo}/releases/tags/v{notesVersion}";
                var resp = await http.GetAsync(url);
                if (resp.IsSuccessStatusCode)
                {
                    var json = await resp.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    // A missing or blank "body" falls through to return null; a response that is
                    // not JSON throws in Parse and is caught below.
                    if (doc.RootElement.TryGetProperty("body", out var bodyEl))
                    {
                        var body = bodyEl.GetString();
                        if (!string.IsNullOrWhiteSpace(body))
                        {
                            SLog("[UPDATE] Release notes fetched from GitHub.");
                            return body;
                        }
                    }
                }
            }
            catch (Exception ex) { SLog("[UPDATE] GitHub notes fetch skipped: " + ex.Message); }

            // Callers get null for every failure path; GetJustUpdatedAsync then stores "" as the
            // cached notes.
            return null; // both sources have nothing
        }


        // The admin server's release-notes answer: JSON with the markdown under "notes" (or
        // "markdown"/"body"), or the markdown itself. Null when there is none.
        static string? ParseAdminReleaseNotes(string json)
        {
            // md starts as the raw text, so when parsing throws the input is returned unchanged as
            // markdown.
            string? md = json;
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Once the text parses as JSON, the raw text is dropped: an array, or an object
                // such as {"notes":null}, yields null rather than the JSON itself.
                md = null;
                if (root.ValueKind == JsonValueKind.Object)
                    foreach (var name in new[] { "notes", "markdown", "body" })
                        if (root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String) { md = el.GetString(); break; }
            }
            catch (JsonException) { /* plain markdown */ }
            // Whitespace-only content counts as no notes.
            return string.IsNullOrWhiteSpace(md) ? null : md;
        }

        // Where DiscoverAdminEndpointAsync() keeps the discovered admin endpoint for the next start.
        internal static string adminEndpointCache => Path.Combine(appFolder, "admin-endpoint.txt");

        // Reports whether this is the first run after an update (until the changelog is marked as seen)
        internal async Task<IResult> GetJustUpdatedAsync()
        {
            // These four rows form the update state: the last recorded version, whether its
            // changelog was acknowledged, the cached notes, and the version the update came from.
            const string keyLastVersion = "last_known_version";
            const string keyChangelogShown = "changelog_shown";
            const string keyChangelogNotes = "changelog_notes";
            const string keyChangelogFrom = "changelog_from";
            try
            {
                using var conn = new SqliteConnection("Data Source=" + dbPath);
                conn.Open();

                var cfg = new Dictionary<string, string>(StringComparer.Ordinal);
                using (var cmd = conn.CreateCommand())
                {
                    // Only the fixed key constants are interpolated into the SQL; no outside input
                    // reaches this string.
                    cmd.CommandText = $"SELECT Key, Value FROM AppSettings\n" +
                                      $"                            WHERE Key IN ('{keyLastVersion}','{keyChangelogShown}','{keyChangelogNotes}','{keyChangelogFrom}')";
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) cfg[r.GetString(0)] = r.GetString(1);
                }

                // Missing rows take defaults: no recorded version makes a fresh install count as a
                // new version, and a missing flag counts as "false".
                var lastVersion = cfg.TryGetValue(keyLastVersion, out var lv) ? lv : "";
                var changelogShown = cfg.TryGetValue(keyChangelogShown, out var cs) ? cs : "false";
                var cachedNotes = cfg.TryGetValue(keyChangelogNotes, out var ch) ? ch : "";
                var changelogFrom = cfg.TryGetValue(keyChangelogFrom, out var cf) ? cf : "";

                // Versions are compared by parsed value first, so "1.02.0" equals "1.2.0"; when
                // either string fails to parse, such as "1.2.0-beta", only exact string equality
                // counts.
                var sameParsed = Version.TryParse(lastVersion, out var vLast) && Version.TryParse(AppVersion, out var vCur) && vLast == vCur;
                var isNewVersion = !(sameParsed || lastVersion == AppVersion);

                // Already seen this version's changelog — nothing to do.
                if (isNewVersion == false && changelogShown == "true")
                    return Results.Ok(new { justUpdated = false, version = AppVersion, previousVersion = (string?)null, notes = (string?)null });

                // Same version but not yet acknowledged: every call reports justUpdated=true with
                // the stored changelog_from until AcknowledgeChangelog runs.
                if (isNewVersion is false)
                {
                    // Version already recorded but changelog not yet shown — use cached notes.
                    var previousVersion = string.IsNullOrEmpty(changelogFrom) ? null : changelogFrom;
                    var notesVal = string.IsNullOrEmpty(cachedNotes) ? (string?)null : cachedNotes;
                    // Fetch again and refresh the cache if the notes changed.
                    var freshNotes = UpdateScheduling.StripSeverityMarkers(await this.FetchReleaseNotesAsync());
                    // Only a non-empty, changed result rewrites the cache; a failed fetch
                    // returning null leaves both the cache and notesVal as they were.
                    if (!string.IsNullOrEmpty(freshNotes) && freshNotes != cachedNotes)
                    {
                        using var upd = conn.CreateCommand();
                        upd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES (@k, @v)";
                        upd.Parameters.AddWithValue("@k", keyChangelogNotes);
                        upd.Parameters.AddWithValue("@v", freshNotes);
                        upd.ExecuteNonQuery();
                        notesVal = freshNotes;
                    }
                    return Results.Ok(new { justUpdated = true, version = AppVersion, previousVersion = previousVersion, notes = notesVal });
                }
                else
                {
                    // First run after update — record the new version, clear shown flag
                    var previousVersion = string.IsNullOrEmpty(lastVersion) ? null : lastVersion;
                    // On a fresh install lastVersion is empty, so the log shows '' as the old
                    // version and previousVersion is null.
                    SLog($"[UPDATE] First run after update: '{lastVersion}' → '{AppVersion}'");

                    // Fetch notes before the transaction so the network call
                    // completes before any DB write lock is acquired.
                    var notes = UpdateScheduling.StripSeverityMarkers(await this.FetchReleaseNotesAsync());

                    // The four writes commit together; if one throws, none are saved and the next
                    // call again sees a new version.
                    using var tx = conn.BeginTransaction();
                    void Set(string k, string v)
                    {
                        using var cmd = conn.CreateCommand();
                        cmd.Transaction = tx;
                        cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES (@k, @v)";
                        cmd.Parameters.AddWithValue("@k", k);
                        cmd.Parameters.AddWithValue("@v", v);
                        cmd.ExecuteNonQuery();
                    }
                    Set(keyLastVersion, AppVersion);
                    // A null previousVersion is stored as "", which the branch above reads back as
                    // null.
                    Set(keyChangelogFrom, previousVersion ?? "");
                    // Resetting the flag stops an acknowledgement given for an earlier version
                    // from hiding this version's changelog.
                    Set(keyChangelogShown, "false");
                    Set(keyChangelogNotes, notes ?? "");
                    tx.Commit();
                    return Results.Ok(new { justUpdated = true, version = AppVersion, previousVersion = previousVersion, notes = notes });
                }
            }
            catch (Exception ex)
            {
                // Any database or other error is reported as no update, so the caller shows no
                // changelog instead of an error.
                SLog("[UPDATE] just-updated check error: " + ex.Message);
                return Results.Ok(new { justUpdated = false, version = AppVersion, previousVersion = (string?)null, notes = (string?)null });
            }
        }

        // ---------------------------------------------------------------------
        // Marks the changelog as shown
        // ---------------------------------------------------------------------
        internal IResult AcknowledgeChangelog()
        {
            try
            {
                using var conn = new SqliteConnection("Data Source=" + dbPath);
                conn.Open();
                using var cmd = conn.CreateCommand();
                // Only the flag changes; it stays "true" until GetJustUpdatedAsync sees a
                // different version and resets it.
                cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES ('changelog_shown', 'true')";
                cmd.ExecuteNonQuery();
            }
            catch { }
            // Errors are swallowed and OK is returned regardless; if the write failed, the next
            // check reports the changelog again.
            return Results.Ok((object?)null);
        }

        // Refreshes the admin endpoint from the discovery document in the releases repo.
        internal async Task DiscoverAdminEndpointAsync()
        {
            // The discovery document is read as a raw file from the main branch of the releases
            // repo.
            var discoveryUrl = "https://raw.githubusercontent.com/" + ReleasesRepo + "/main/admin-endpoint.json";
            var rng = new Random();
            // Up to three tries; only exceptions and non-404 error statuses lead to another try.
            int maxAttempts = 3;
            int attempt = 1;
            while (attempt <= maxAttempts)
            {
                try
                {
                    using var http = adminHttp.CreateClient("release-notes");
                    HttpResponseMessage dr = await http.GetAsync(discoveryUrl);
                    // No discovery document published — keep the current endpoint.
                    if (dr.StatusCode == HttpStatusCode.NotFound) { break; }
                    if (dr.IsSuccessStatusCode)
                    {
                        var body = await dr.Content.ReadAsStringAsync();
                        using var doc = JsonDocument.Parse(body);
                        // Whitespace and trailing slashes are trimmed so that a value ending in
                        // "/" does not produce "//api/..." when FetchReleaseNotesAsync appends its
                        // path.
                        string adminEndpoint = doc.RootElement.TryGetProperty("adminUrl", out var adminEl)
                            ? (adminEl.GetString()?.Trim().TrimEnd('/') ?? "")
                            : "";
                        // Anything that is not https, including a missing key or a null value,
                        // ends discovery without a retry and keeps the current endpoint.
                        if (!adminEndpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        {
                            SLog("[ADMIN] Discovery document had no usable https adminUrl — ignoring.");
                            break;
                        }

                        // Because the comparison ignores case, a difference only in letter case is
                        // not treated as a new endpoint.
                        if (!string.Equals(adminEndpoint, adminUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            SLog($"[ADMIN] Discovered new admin endpoint: {adminEndpoint} (was {(string.IsNullOrEmpty(adminUrl) ? "none" : adminUrl)})");
                            // The in-memory value takes effect for later note fetches at once; a
                            // failed file write only loses it for the next start.
                            adminUrl = adminEndpoint;
                            // Persist for next start.
                            try { File.WriteAllText(adminEndpointCache, adminEndpoint); }
                            catch { /* best-effort persist */ }
                        }
                        // A successful read ends the loop whether or not the endpoint changed.
                        break;
                    }
                    // non-OK, not 404 → retry below
                }
                catch (Exception ex)
                {
                    // JSON parse errors also land here, so a malformed document is retried.
                    SLog($"[ADMIN] Endpoint discovery attempt {attempt} failed: {ex.GetType().Name}: {ex.Message}");
                    // Fall through to backoff retry below
                }
                // Backoff happens only between attempts, never after the last: rng.Next(0, 4) adds
                // 0–3 s, so attempt 1 waits 2–5 s and attempt 2 waits 4–7 s.
                if (attempt < maxAttempts)
                    await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(attempt * 2 + rng.Next(0, 4)));
                attempt++;
            }
        }

        // Lists .pdf/.docx/.doc/.txt/.odt/.xlsx/.xls under the given folder, or the documents in the database when no folder is given
    internal IResult ListDocuments(string folderPath)
    {
        // With a folder, the listing comes from disk only and the database is not touched; without
        // one, it comes from the Documents table.
        if (!string.IsNullOrWhiteSpace(folderPath))
        {
            // A missing folder yields an empty list rather than an error.
            if (!Directory.Exists(folderPath)) return Microsoft.AspNetCore.Http.Results.Ok(new List<object>());
            var supported = new[] { ".pdf", ".docx", ".doc", ".txt", ".odt", ".xlsx", ".xls" };
            // AttributesToSkip = 0 includes the hidden and system files that the default options
            // skip, and IgnoreInaccessible skips unreadable directories instead of throwing.
            var files = Directory.EnumerateFiles(folderPath, "*.*",
                    new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                .Where(f => supported.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .Select(f =>
                {
                    var fi = new FileInfo(f);
                    // The id comes from StablePathId on the path rather than from a database key;
                    // the other fields are fixed defaults shaped like the database entries.
                    var uid = StablePathId(f);
                    return (object)new { id = uid, name = fi.Name, path = f, updated = fi.LastWriteTime.ToString("dd. MM. yyyy"), cat = "Nezaradené", fav = false, summary = (string?)null, aiSearchable = false };
                })
                .ToList();
            return Microsoft.AspNetCore.Http.Results.Ok(files);
        }
        var docs = new List<object>();
        try
        {
            using var conn = new SqliteConnection("Data Source=" + dbPath);
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The last column flags documents still pending deferred OCR.
            cmd.CommandText = "SELECT Id, FileName, FilePath, LastModified, Category, IsTemplate, COALESCE(AiCategorized,0), CASE WHEN " + IxriRa.Core.DeferredOcrService.PendingSqlPredicate("") + " THEN 1 ELSE 0 END FROM Documents";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                int docId = reader.GetInt32(0);
                var rawDate = reader.IsDBNull(3) ? "" : reader.GetString(3);
                bool aiCatLive = reader.GetInt32(7) == 1;
                string displayDate;
                // The stored date is parsed with the current culture; a value that will not parse
                // is shown exactly as stored.
                if (DateTime.TryParse(rawDate, out var pd)) displayDate = pd.ToString("dd. MM. yyyy");
                else displayDate = rawDate;
                // A pending-OCR document with no stored date falls back to its file's last write
                // time if the path exists; any I/O error leaves the date empty.
                if (aiCatLive && displayDate.Length == 0)
                {
                    try
                    {
                        var pp = reader.IsDBNull(2) ? "" : reader.GetString(2);
                        if (pp.Length > 0 && File.Exists(pp))
                            displayDate = File.GetLastWriteTime(pp).ToString("dd. MM. yyyy");
                    }
                    catch { /* keep empty */ }
                }
                // The excerpt is the fifth item of the docMetaCache entry, cut to its first 600
                // characters; documents not in the cache get "".
                string aiExcerpt = docMetaCache.TryGetValue(docId, out var em) ? (em.Item5.Length > 600 ? em.Item5.Substring(0, 600) : em.Item5) : "";
                if (aiCatLive) aiExcerpt = ""; // pending documents expose no excerpt
                // fav is read from the IsTemplate column (index 5), and COALESCE makes a NULL
                // AiCategorized read as aiSearchable false.
                docs.Add(new
                {
                    id = docId,
                    name = reader.IsDBNull(1) ? "Neznámy dokument" : reader.GetString(1),
                    path = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    updated = displayDate,
                    cat = reader.IsDBNull(4) ? "Nezaradené" : reader.GetString(4),
                    fav = !reader.IsDBNull(5) && reader.GetInt32(5) == 1,
                    aiSearchable = reader.GetInt32(6) == 1,
                    aiExcerpt = aiExcerpt,
                    aiCatLive = aiCatLive
                });
            }
            return Microsoft.AspNetCore.Http.Results.Ok(docs);
        }
        catch (Exception ex)
        {
            SLog("[ENDPOINT ERROR] (" + ex.GetType().Name + "): " + ex.Message);
            // Exception details go only to the log; the response carries a generic problem
            // message.
            return Microsoft.AspNetCore.Http.Results.Problem("An internal error occurred.");
        }
    }
    }
}
