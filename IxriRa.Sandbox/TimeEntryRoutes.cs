/*
 * Registers HTTP endpoints that list, create, edit, delete and bill rows of the SQLite TimeEntries
 * table. Each handler opens its own connection from the dbPath captured when Map runs, runs
 * parameterized SQL and disposes the connection before returning. The Billed column links the
 * routes: once mark-billed sets it to 1, the update and delete statements no longer match that row
 * and answer Conflict. Every handler turns any exception into the same generic problem response,
 * and every route is chained to RequireSession.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace IxriRa.Sandbox;

/// <summary>
/// HTTP endpoints for the time tracking module.
/// All timestamps are ISO-8601 strings (stored as TEXT in SQLite).
/// </summary>
internal static class TimeEntryRoutes
{
    /// <summary>
    /// Shared by POST and PUT, though PUT reads only Description, DurationMinutes and HourlyRate.
    /// DurationMinutes and HourlyRate are non-nullable, so a property missing from the JSON becomes
    /// 0: the duration check rejects that, while a rate of 0 is stored as is.
    /// </summary>
    internal record TimeEntryBody(
        int?    ClientId,
        int?    SubCategoryId,
        string? Description,
        string? StartedAt,
        int     DurationMinutes,
        double  HourlyRate,
        string? Responsible);

    /// <summary>
    /// One InvoiceId is applied to every listed Id; null or a value not above 0 is stored as NULL.
    /// </summary>
    internal record MarkBilledBody(int[] Ids, int? InvoiceId);

    internal static void Map(WebApplication app, string dbPath)
    {
        // Case-insensitive matching lets camelCase JSON such as "clientId" bind to ClientId; one
        // instance is built here and reused by all handlers.
        var jsonOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        // ── GET /api/clients/{clientId}/time-entries?unbilledOnly=true ──────

        app.MapGet("/api/clients/{clientId}/time-entries",
            (int clientId, bool? unbilledOnly) =>
            {
                try
                {
                    using var conn = new SqliteConnection($"Data Source={dbPath}");
                    conn.Open();
                    var list  = new List<object>();
                    using var cmd = conn.CreateCommand();
                    // COALESCE turns NULL columns into 0 or '' so the typed reads below do not
                    // meet DBNull, which means 0 in subCategoryId or invoiceId stands for none.
                    // The Billed filter is appended only when the query flag is exactly true; null
                    // or false lists every entry. Rows are ordered by comparing the StartedAt
                    // text, newest first.
                    cmd.CommandText = @"
                    SELECT Id, ClientId, COALESCE(SubCategoryId,0), COALESCE(Description,''),
                           StartedAt, DurationMinutes, HourlyRate, COALESCE(Responsible,''),
                           Billed, COALESCE(InvoiceId,0)
                    FROM TimeEntries
                    WHERE ClientId = @cid" + (unbilledOnly == true ? " AND Billed = 0" : "") +
                        " ORDER BY StartedAt DESC";
                    cmd.Parameters.AddWithValue("@cid", clientId);
                    using var r = cmd.ExecuteReader();
                    // Column indexes follow the SELECT order. Any Billed value other than 1 is
                    // reported as false.
                    while (r.Read())
                        list.Add(new
                        {
                            id            = r.GetInt32(0),
                            clientId      = r.GetInt32(1),
                            subCategoryId = r.GetInt32(2),
                            description   = r.GetString(3),
                            startedAt     = r.GetString(4),
                            durationMin   = r.GetInt32(5),
                            hourlyRate    = r.GetDouble(6),
                            responsible   = r.GetString(7),
                            billed        = r.GetInt32(8) == 1,
                            invoiceId     = r.GetInt32(9)
                        });
                    return Results.Ok(list);
                }
                catch (Exception) { return Results.Problem("An internal error occurred."); }
            })
        .RequireSession();

        // ── POST /api/time-entries ────────────────────────────────────────

        app.MapPost("/api/time-entries", async (HttpContext ctx) =>
        {
            try
            {
                var b = await JsonSerializer.DeserializeAsync<TimeEntryBody>(
                            ctx.Request.Body, jsonOpts);
                // ClientId must be present and positive; whether that client exists is not checked
                // here.
                if (b == null || b.ClientId == null || b.ClientId <= 0)
                    return Results.BadRequest(new { error = "ClientId is required." });
                if (b.DurationMinutes <= 0)
                    return Results.BadRequest(new { error = "DurationMinutes must be positive." });
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                using var cmd = conn.CreateCommand();
                // Both statements run on the same connection, so ExecuteScalar returns the first
                // column of the final SELECT, which is the Id of the row just inserted. New
                // entries always start with Billed = 0.
                cmd.CommandText = @"
                    INSERT INTO TimeEntries (ClientId, SubCategoryId, Description, StartedAt,
                                             DurationMinutes, HourlyRate, Responsible, Billed, CreatedAt)
                    VALUES (@cid, @scid, @desc, @start, @dur, @rate, @resp, 0, @created);
                    SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@cid",     b.ClientId.Value);
                // A missing SubCategoryId, or one of 0 or below, is stored as NULL, and the list
                // route reads that back as 0.
                cmd.Parameters.AddWithValue("@scid",
                    b.SubCategoryId.HasValue && b.SubCategoryId.Value > 0
                        ? (object)b.SubCategoryId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@desc",    b.Description?.Trim() ?? "");
                // A blank StartedAt defaults to the current local time in round-trip "o" format. A
                // supplied value is stored without parsing or validation.
                cmd.Parameters.AddWithValue("@start",
                    string.IsNullOrWhiteSpace(b.StartedAt)
                        ? DateTime.Now.ToString("o")
                        : b.StartedAt);
                cmd.Parameters.AddWithValue("@dur",     b.DurationMinutes);
                cmd.Parameters.AddWithValue("@rate",    b.HourlyRate);
                cmd.Parameters.AddWithValue("@resp",    b.Responsible?.Trim() ?? "");
                cmd.Parameters.AddWithValue("@created", DateTime.Now.ToString("o"));
                long id = Convert.ToInt64(cmd.ExecuteScalar());
                return Results.Ok(new { id });
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        })
        .RequireSession();

        // ── PUT /api/time-entries/{id} ────────────────────────────────────

        app.MapPut("/api/time-entries/{id}", async (int id, HttpContext ctx) =>
        {
            try
            {
                var b = await JsonSerializer.DeserializeAsync<TimeEntryBody>(
                            ctx.Request.Body, jsonOpts);
                if (b == null) return Results.BadRequest();
                if (b.DurationMinutes <= 0)
                    return Results.BadRequest(new { error = "DurationMinutes must be positive." });
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                using var cmd = conn.CreateCommand();
                // Only these three columns can change. Client, start time and responsible stay as
                // created, and Billed=0 keeps billed entries untouched.
                cmd.CommandText = @"
                    UPDATE TimeEntries
                    SET Description=@desc, DurationMinutes=@dur, HourlyRate=@rate
                    WHERE Id=@id AND Billed=0";
                cmd.Parameters.AddWithValue("@id",   id);
                cmd.Parameters.AddWithValue("@desc", b.Description?.Trim() ?? "");
                cmd.Parameters.AddWithValue("@dur",  b.DurationMinutes);
                cmd.Parameters.AddWithValue("@rate", b.HourlyRate);
                int n = cmd.ExecuteNonQuery();
                // An affected count of 0 covers both an unknown Id and a billed entry, and the two
                // cases are not told apart.
                return n > 0 ? Results.Ok() : Results.Conflict(new { error = "Entry not found or already billed." });
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        })
        .RequireSession();

        // ── DELETE /api/time-entries/{id} ─────────────────────────────────

        app.MapDelete("/api/time-entries/{id}", (int id) =>
        {
            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                using var cmd = conn.CreateCommand();
                // The same Billed=0 guard as the update, so billed entries cannot be deleted.
                cmd.CommandText = "DELETE FROM TimeEntries WHERE Id=@id AND Billed=0";
                cmd.Parameters.AddWithValue("@id", id);
                int n = cmd.ExecuteNonQuery();
                return n > 0 ? Results.Ok() : Results.Conflict(new { error = "Entry not found or already billed." });
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        })
        .RequireSession();

        // ── POST /api/time-entries/mark-billed ────────────────────────────

        app.MapPost("/api/time-entries/mark-billed", async (HttpContext ctx) =>
        {
            try
            {
                var b = await JsonSerializer.DeserializeAsync<MarkBilledBody>(
                            ctx.Request.Body, jsonOpts);
                if (b?.Ids == null || b.Ids.Length == 0)
                    return Results.BadRequest(new { error = "Ids are required." });
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                // All updates commit together. If any statement throws, the transaction is
                // disposed without Commit and none of the updates remain.
                using var tx  = conn.BeginTransaction();
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE TimeEntries SET Billed=1, InvoiceId=@inv WHERE Id=@id AND Billed=0";
                // One command with two parameters is built once, and only the parameter values
                // change on each pass of the loop.
                var pInv = cmd.CreateParameter(); pInv.ParameterName = "@inv";  cmd.Parameters.Add(pInv);
                var pId  = cmd.CreateParameter(); pId.ParameterName  = "@id";   cmd.Parameters.Add(pId);
                pInv.Value = b.InvoiceId.HasValue && b.InvoiceId.Value > 0
                    ? (object)b.InvoiceId.Value : DBNull.Value;
                int count = 0;
                foreach (int eid in b.Ids)
                {
                    pId.Value = eid;
                    // Each execution adds 1 or 0. For Ids [4, 4, 9] with 9 already billed, the
                    // first 4 adds 1, the repeated 4 now fails Billed=0 and adds 0, and 9 adds 0,
                    // so updated is 1.
                    count += cmd.ExecuteNonQuery();
                }
                tx.Commit();
                return Results.Ok(new { updated = count });
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        })
        .RequireSession();
    }
}
