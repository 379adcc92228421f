/*
 * Imports clients in two requests. Preview accepts a multipart upload of up to 25 MB, passes the
 * bytes and the encoding and delimiter query values to ClientImportParser, and returns the
 * headers, a suggested mapping and every parsed row. Commit receives a column mapping and the
 * chosen rows as JSON and first writes a backup ZIP. Only if that backup succeeds does it hand the
 * rows to ClientImportWriter on a new SQLite connection. Both endpoints reject more than MaxRows
 * rows.
 */
using System.Text.Json;
using IxriRa.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

namespace IxriRa.Sandbox;

/// <summary>
/// Server-side read of the importable files. The browser only asks to look at one
/// and, later, to write the rows that were ticked — the rows go back in their
/// original form, so nothing has to be re-encoded in JavaScript on the way.
/// </summary>
internal static class ImportRoutes
{
    /// <summary>
    /// Mapping gives one target field name per column position, matched against the cells of each
    /// row, and it must contain "name". Rows come back in the form preview returned them, and a
    /// missing SkipDuplicates counts as true.
    /// </summary>
    internal record CommitBody(
        string[] Mapping,
        List<string[]> Rows,
        bool? SkipDuplicates);

    private const int PreviewRowLimit = 25;  // enough to see the mapping work, small enough to send
    /// <summary>
    /// 25 × 1024 × 1024 = 26,214,400 bytes, checked against the upload's length before it is copied
    /// into memory.
    /// </summary>
    private const long MaxBytes = 25 * 1024 * 1024;
    private const int MaxRows = 20000;

    internal static void Map(WebApplication app, string dbPath, string appFolder)
    {
        app.MapPost("/api/import/clients/preview", async (HttpContext ctx) =>
        {
            try
            {
                // Checking the content type first keeps ReadFormAsync from throwing on a request
                // that is not a form.
                if (!ctx.Request.HasFormContentType)
                    return Results.BadRequest(new { error = "Expected a multipart/form-data upload." });

                var form = await ctx.Request.ReadFormAsync();
                // The upload must use the form field named "file"; any other field name reads as
                // no file at all.
                var file = form.Files["file"];
                if (file is null || file.Length == 0)
                    return Results.BadRequest(new { error = "No file was uploaded." });
                if (file.Length > MaxBytes)
                    return Results.BadRequest(new { error = "The file is larger than 25 MB." });

                using var ms = new MemoryStream();
                // The parser works on the whole file as a byte array, so the size check above
                // bounds the memory this uses.
                await file.CopyToAsync(ms);
                var parsed = ClientImportParser.Parse(
                    ms.ToArray(),
                    ctx.Request.Query["encoding"].ToString(),
                    ctx.Request.Query["delimiter"].ToString());

                // No headers means nothing parsed at all; headers with no rows means only a header
                // line, and each case gets its own message.
                if (parsed.Headers.Length == 0)
                    return Results.BadRequest(new { error = "The file contains no rows." });
                if (parsed.Rows.Count == 0)
                    return Results.BadRequest(new { error = "The file has a header row but no data rows." });
                if (parsed.Rows.Count > MaxRows)
                    return Results.BadRequest(new { error = $"The file has more than {MaxRows} rows." });

                // All rows are returned alongside the 25-row preview, so commit can send them back
                // unchanged instead of rebuilding them in the browser.
                return Results.Ok(new
                {
                    kind = parsed.Kind,
                    encoding = parsed.Encoding,
                    delimiter = parsed.Delimiter,
                    headers = parsed.Headers,
                    suggested = parsed.Suggested,
                    total = parsed.Rows.Count,
                    preview = parsed.Rows.Take(PreviewRowLimit).ToList(),
                    rows = parsed.Rows,
                    targets = ClientImportParser.TargetFields,
                });
            }
            catch (Exception ex)
            {
                // Any exception, including one from the parser, becomes a 400 that carries the
                // exception message.
                return Results.BadRequest(new { error = "The file could not be read: " + ex.Message });
            }
        }).RequireSession();

        app.MapPost("/api/import/clients/commit", async (HttpContext ctx) =>
        {
            try
            {
                // Case-insensitive matching lets camelCase JSON bind to the record; a JSON null
                // body falls back to the defaults below.
                var body = await JsonSerializer.DeserializeAsync<CommitBody>(
                    ctx.Request.Body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                var mapping = body?.Mapping ?? Array.Empty<string>();
                var rows = body?.Rows ?? new List<string[]>();
                var skipDuplicates = body?.SkipDuplicates ?? true;

                // The name check comes first, so a request with no name column fails with that
                // message even if its rows are empty.
                if (Array.IndexOf(mapping, "name") < 0)
                    return Results.BadRequest(new { error = "One column must be mapped to the client name." });
                if (rows.Count == 0)
                    return Results.BadRequest(new { error = "There are no rows to import." });
                if (rows.Count > MaxRows)
                    return Results.BadRequest(new { error = $"More than {MaxRows} rows." });

                // an import is irreversible — back the register up first, and stop if that
                // fails rather than bulk-create without a safety copy
                string backup;
                // The backup runs before any row is written; if it throws, the route returns 500
                // and ClientImportWriter is never called.
                try
                {
                    Directory.CreateDirectory(AppPaths.BackupsManualFolder);
                    backup = Program.CreateBackupZip(dbPath, appFolder, AppPaths.BackupsManualFolder);
                }
                catch (Exception ex)
                {
                    return Results.Problem("Could not create a safety backup, so the import was cancelled: " + ex.Message,
                        statusCode: StatusCodes.Status500InternalServerError);
                }

                // Each commit opens its own connection, which is disposed when the handler
                // returns.
                using var conn = new SqliteConnection("Data Source=" + dbPath);
                conn.Open();
                var result = ClientImportWriter.Write(conn, mapping, rows, skipDuplicates);

                return Results.Ok(new
                {
                    created = result.Created,
                    skipped = result.Skipped,
                    blank = result.Blank,
                    skippedNames = result.SkippedNames,
                    backup = Path.GetFileName(backup),
                });
            }
            catch (Exception ex)
            {
                return Results.Problem("The import failed and nothing was saved: " + ex.Message,
                    statusCode: StatusCodes.Status500InternalServerError);
            }
        }).RequireSession();
    }

    /// <summary>
    /// Returns the trimmed cell at idx, or an empty string when idx is negative or past the row's
    /// end, so idx 5 on a three-cell row gives "".
    /// </summary>
    private static string Cell(string[] row, int idx) =>
        idx < 0 || idx >= row.Length ? "" : row[idx].Trim();
}
