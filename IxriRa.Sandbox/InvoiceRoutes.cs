/*
 * Registers HTTP endpoints under /api/invoices that store and read invoices in the SQLite file at
 * dbPath, each wrapped by RouteAccessMarkers.RequireSession. POST and PUT keep the client-built
 * invoice JSON verbatim as Payload. They also copy a few values into columns: number, dates, vs,
 * paid flag, the item count, a total computed from the items, and a client id found by name.
 * Inside one transaction they write the invoice row and then call MarkBilledEntries to link the
 * listed time entries to it; PUT first releases the links when a new list is sent. GET returns the
 * stored payloads with the row id added, the summary returns column values by due date, and DELETE
 * releases an invoice's time entries and then removes it.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace IxriRa.Sandbox;

/// <summary>
/// /api/invoices — invoice persistence into SQLite.
/// Frontend builds the full invoice JSON and POSTs it here.
/// </summary>
internal static class InvoiceRoutes
{
    /// <summary>
    /// Mark all timelog entries referenced by the invoice payload as Billed=1
    /// with InvoiceId=invoiceId. Called inside an active transaction.
    /// </summary>
    private static void MarkBilledEntries(
        SqliteConnection conn, SqliteTransaction tx,
        JsonElement body, long invoiceId)
    {
        // If the property is missing, is not an array, or is empty, the method returns without
        // touching TimeEntries, so the entries' current links stay as they are.
        if (!body.TryGetProperty("billedTimeEntryIds", out var ids)
            || ids.ValueKind != JsonValueKind.Array
            || ids.GetArrayLength() == 0)
            return;

        // One command is reused for every id: @inv stays fixed and only @id changes per iteration.
        // Enlisting it in tx makes these updates commit or roll back together with the caller's
        // invoice write.
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // The Billed=0 condition skips an entry that is already billed, so it is never moved from
        // another invoice. PUT releases this invoice's own entries before calling here so they can
        // be relinked.
        cmd.CommandText =
            "UPDATE TimeEntries SET Billed=1, InvoiceId=@inv WHERE Id=@id AND Billed=0";
        var pInvId = cmd.CreateParameter(); pInvId.ParameterName = "@inv";
        pInvId.Value = invoiceId;
        cmd.Parameters.Add(pInvId);
        var pId = cmd.CreateParameter(); pId.ParameterName = "@id";
        cmd.Parameters.Add(pId);

        foreach (var idEl in ids.EnumerateArray())
        {
            // Elements that are not integers, such as strings, 3.5 or null, are skipped. Ids that
            // match no row, or only a billed one, update nothing and raise no error.
            if (!idEl.TryGetInt64(out long entryId)) continue;
            pId.Value = entryId;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Each handler builds its own connection from the captured dbPath, so requests share nothing
    /// but the database file.
    /// </summary>
    internal static void Map(WebApplication app, string dbPath)
    {
        RouteAccessMarkers.RequireSession(app.MapGet("/api/invoices", () =>
        {
            try
            {
                using var conn = new SqliteConnection("Data Source=" + dbPath);
                conn.Open();
                using var cmd = conn.CreateCommand();
                // COALESCE turns NULL Payload and EInvoiceStatus into empty strings, so GetString
                // below never meets DBNull; rows come newest id first.
                cmd.CommandText = "SELECT Id, COALESCE(Payload,''), COALESCE(EInvoiceStatus,'') " +
                                  "FROM Invoices ORDER BY Id DESC";
                using var rdr = cmd.ExecuteReader();
                var results = new List<string>();
                while (rdr.Read())
                {
                    string payload = rdr.GetString(1).Trim();
                    string einvStatus = rdr.GetString(2);
                    // After trimming, a payload shorter than two characters cannot be a JSON
                    // object, because "{}" is the shortest. Such blank rows are dropped without
                    // parsing.
                    if (payload.Length < 2) continue;
                    try
                    {
                        // A row whose payload is invalid JSON throws JsonException, which the
                        // inner catch swallows, and a non-object root is skipped. Either way, one
                        // bad row leaves the rest of the list intact.
                        using var doc = JsonDocument.Parse(payload);
                        if (doc.RootElement.ValueKind != JsonValueKind.Object) continue;
                        using var ms = new System.IO.MemoryStream();
                        using (var w = new Utf8JsonWriter(ms))
                        {
                            w.WriteStartObject();
                            // Every stored property is copied unchanged, then dbId and
                            // eInvoiceStatus are written after them.
                            foreach (var prop in doc.RootElement.EnumerateObject())
                                prop.WriteTo(w);
                            // dbId is the table row id, separate from any id inside the payload.
                            // eInvoiceStatus is written only when the column is non-empty, so
                            // readers must treat it as optional.
                            w.WriteNumber("dbId", rdr.GetInt32(0));
                            if (einvStatus.Length > 0)
                                w.WriteString("eInvoiceStatus", einvStatus);
                            w.WriteEndObject();
                            // Flushing moves the writer's buffered bytes into ms before ToArray
                            // copies them for UTF-8 decoding.
                            w.Flush();
                            results.Add(System.Text.Encoding.UTF8.GetString(ms.ToArray()));
                        }
                    }
                    catch (System.Text.Json.JsonException) { }
                }
                // Each element is already serialized JSON, so the array is built by string joining
                // rather than reserializing; no usable rows yields "[]".
                string json = "[" + string.Join(",", results) + "]";
                return Results.Content(json, "application/json");
            }
            catch (Exception ex)
            {
                // The full exception goes to stderr, while the caller only gets a generic problem
                // response.
                Console.Error.WriteLine($"[GET /api/invoices] {ex}");
                return Results.Problem("An internal error occurred.");
            }
        }));

        RouteAccessMarkers.RequireSession(app.MapGet("/api/invoices/summary", () =>
        {
            try
            {
                using var conn = new SqliteConnection("Data Source=" + dbPath);
                conn.Open();
                var list = new List<object>();
                using var cmd = conn.CreateCommand();
                // The LEFT JOIN keeps invoices whose ClientId is NULL or matches no client, and
                // their client value becomes "". DueDate is sorted as text, so empty due dates
                // come first.
                cmd.CommandText = @"
                        SELECT i.Id, COALESCE(i.InvoiceNumber,''), COALESCE(i.Amount,0),
                               COALESCE(i.IssueDate,''), COALESCE(i.DueDate,''),
                               COALESCE(i.IsPaid,0), COALESCE(c.Name,'')
                        FROM Invoices i
                        LEFT JOIN Clients c ON c.Id = i.ClientId
                        ORDER BY i.DueDate ASC";
                using var rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    // isPaid is true only when the column holds exactly 1.
                    list.Add(new
                    {
                        id            = rdr.GetInt32(0),
                        invoiceNumber = rdr.GetString(1),
                        amount        = rdr.GetDouble(2),
                        issueDate     = rdr.GetString(3),
                        dueDate       = rdr.GetString(4),
                        isPaid        = rdr.GetInt32(5) == 1,
                        client        = rdr.GetString(6)
                    });
                }
                return Results.Ok(list);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[GET /api/invoices/summary] {ex}");
                return Results.Problem("An internal error occurred.");
            }
        }));

        RouteAccessMarkers.RequireSession(app.MapPost("/api/invoices", (JsonElement body) =>
        {
            try
            {
                // The raw body becomes Payload, which GET /api/invoices later returns. The values
                // extracted below are only column copies for querying and the summary.
                string payload = body.GetRawText();

                // Extract columns from payload for fast querying
                string invoiceNumber = "", dateIssued = "", dateDue = "", vs = "", status = "Neuhradená";
                // A missing meta field leaves "", and JSON null also gives "". A number or other
                // non-string makes GetString throw, which the outer catch turns into a problem
                // response.
                if (body.TryGetProperty("meta", out var meta))
                {
                    if (meta.TryGetProperty("number", out var pn)) invoiceNumber = pn.GetString() ?? "";
                    if (meta.TryGetProperty("dateIssued", out var pdi)) dateIssued = pdi.GetString() ?? "";
                    if (meta.TryGetProperty("dateDue", out var pdd)) dateDue = pdd.GetString() ?? "";
                    if (meta.TryGetProperty("vs", out var pvs)) vs = pvs.GetString() ?? "";
                }
                // Only the exact string "Uhradená" sets IsPaid=1 below. Any other status, or no
                // status, is stored as unpaid.
                if (body.TryGetProperty("status", out var ps)) status = ps.GetString() ?? "Neuhradená";

                // Compute total
                double total = 0; int itemCount = 0;
                // Each item adds quantity × unitPrice × (1 + dphRate/100). For example, quantity
                // 2, unitPrice 50 and dphRate 20 give 2 × 50 × 1.2 = 120. A missing quantity or
                // unitPrice makes that item 0, and a missing or non-numeric dphRate counts as 0%.
                // If items is not an array, GetArrayLength throws and the request fails.
                if (body.TryGetProperty("items", out var itemsEl))
                {
                    itemCount = itemsEl.GetArrayLength();
                    foreach (var it in itemsEl.EnumerateArray())
                    {
                        double qty   = it.TryGetProperty("quantity",  out var pq)  ? pq.GetDouble()  : 0;
                        double price = it.TryGetProperty("unitPrice", out var pup) ? pup.GetDouble() : 0;
                        double dph   = it.TryGetProperty("dphRate",   out var pd) && pd.ValueKind == JsonValueKind.Number ? pd.GetDouble() : 0;
                        total += qty * price * (1 + dph / 100.0);
                    }
                }

                // Resolve clientId from client name
                using var conn = new SqliteConnection("Data Source=" + dbPath);
                conn.Open();
                // clientId stays null, and NULL is stored, when client.name is absent or empty or
                // no client matches. LOWER on both sides makes the match case-insensitive, and
                // LIMIT 1 takes a single row when several names match.
                int? clientId = null;
                if (body.TryGetProperty("client", out var clientEl) &&
                    clientEl.TryGetProperty("name", out var clientNameEl))
                {
                    string clientName = clientNameEl.GetString() ?? "";
                    if (!string.IsNullOrEmpty(clientName))
                    {
                        using var cidCmd = conn.CreateCommand();
                        cidCmd.CommandText = "SELECT Id FROM Clients WHERE LOWER(Name)=LOWER(@n) LIMIT 1";
                        cidCmd.Parameters.AddWithValue("@n", clientName);
                        var cidVal = cidCmd.ExecuteScalar();
                        if (cidVal != null && cidVal != System.DBNull.Value)
                            clientId = Convert.ToInt32(cidVal);
                    }
                }

                // The transaction starts after the client lookup, so only the insert and the
                // time-entry marking are grouped. If anything throws before Commit, disposing tx
                // rolls both back.
                using var tx = conn.BeginTransaction();
                using var ins = conn.CreateCommand();
                ins.Transaction = tx;
                // The INSERT and SELECT last_insert_rowid() run as one batch on the same
                // connection, so ExecuteScalar returns the new row's id.
                ins.CommandText = @"
                        INSERT INTO Invoices (ClientId, InvoiceNumber, Amount, Items, Vs, IsPaid, IssueDate, DueDate, Payload, CreatedAt)
                        VALUES (@cid, @num, @amount, @items, @vs, @paid, @issued, @due, @payload, @created);
                        SELECT last_insert_rowid();";
                ins.Parameters.AddWithValue("@cid", (object?)clientId ?? System.DBNull.Value);
                ins.Parameters.AddWithValue("@num", invoiceNumber);
                // The total is rounded to two decimals, so 120.004 is stored as 120.
                ins.Parameters.AddWithValue("@amount", Math.Round(total, 2));
                ins.Parameters.AddWithValue("@items", itemCount);
                ins.Parameters.AddWithValue("@vs", vs);
                ins.Parameters.AddWithValue("@paid", status == "Uhradená" ? 1 : 0);
                ins.Parameters.AddWithValue("@issued", dateIssued);
                ins.Parameters.AddWithValue("@due", dateDue);
                ins.Parameters.AddWithValue("@payload", payload);
                // CreatedAt is local time in round-trip "o" format; it is set only here, and PUT
                // leaves it unchanged.
                ins.Parameters.AddWithValue("@created", DateTime.Now.ToString("o"));

                long newId = Convert.ToInt64(ins.ExecuteScalar());
                // Marking needs newId, so it must follow the insert, and both still sit inside tx.
                MarkBilledEntries(conn, tx, body, newId);
                tx.Commit();
                return Results.Ok(new { id = newId });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[POST /api/invoices] {ex}");
                return Results.Problem("An internal error occurred.");
            }
        }));

        // The field extraction, total and client lookup are the same as in POST; the route id
        // selects the row to overwrite.
        RouteAccessMarkers.RequireSession(app.MapPut("/api/invoices/{id}", (int id, JsonElement body) =>
        {
            try
            {
                string payload = body.GetRawText();
                string invoiceNumber = "", dateIssued = "", dateDue = "", vs = "", status = "Neuhradená";
                if (body.TryGetProperty("meta", out var meta))
                {
                    if (meta.TryGetProperty("number", out var pn)) invoiceNumber = pn.GetString() ?? "";
                    if (meta.TryGetProperty("dateIssued", out var pdi)) dateIssued = pdi.GetString() ?? "";
                    if (meta.TryGetProperty("dateDue", out var pdd)) dateDue = pdd.GetString() ?? "";
                    if (meta.TryGetProperty("vs", out var pvs)) vs = pvs.GetString() ?? "";
                }
                if (body.TryGetProperty("status", out var ps)) status = ps.GetString() ?? "Neuhradená";

                double total = 0; int itemCount = 0;
                if (body.TryGetProperty("items", out var itemsEl))
                {
                    itemCount = itemsEl.GetArrayLength();
                    foreach (var it in itemsEl.EnumerateArray())
                    {
                        double qty   = it.TryGetProperty("quantity",  out var pq)  ? pq.GetDouble()  : 0;
                        double price = it.TryGetProperty("unitPrice", out var pup) ? pup.GetDouble() : 0;
                        double dph   = it.TryGetProperty("dphRate",   out var pd) && pd.ValueKind == JsonValueKind.Number ? pd.GetDouble() : 0;
                        total += qty * price * (1 + dph / 100.0);
                    }
                }

                using var conn = new SqliteConnection("Data Source=" + dbPath);
                conn.Open();

                int? clientId = null;
                if (body.TryGetProperty("client", out var clientEl) &&
                    clientEl.TryGetProperty("name", out var clientNameEl))
                {
                    string clientName = clientNameEl.GetString() ?? "";
                    if (!string.IsNullOrEmpty(clientName))
                    {
                        using var cidCmd = conn.CreateCommand();
                        cidCmd.CommandText = "SELECT Id FROM Clients WHERE LOWER(Name)=LOWER(@n) LIMIT 1";
                        cidCmd.Parameters.AddWithValue("@n", clientName);
                        var cidVal = cidCmd.ExecuteScalar();
                        if (cidVal != null && cidVal != System.DBNull.Value)
                            clientId = Convert.ToInt32(cidVal);
                    }
                }

                using var tx = conn.BeginTransaction();
                using var upd = conn.CreateCommand();
                upd.Transaction = tx;
                upd.CommandText = @"
                        UPDATE Invoices
                        SET ClientId=@cid, InvoiceNumber=@num, Amount=@amount, Items=@items, Vs=@vs,
                            IsPaid=@paid, IssueDate=@issued, DueDate=@due, Payload=@payload
                        WHERE Id=@id";
                upd.Parameters.AddWithValue("@id", id);
                upd.Parameters.AddWithValue("@cid", (object?)clientId ?? System.DBNull.Value);
                upd.Parameters.AddWithValue("@num", invoiceNumber);
                upd.Parameters.AddWithValue("@amount", Math.Round(total, 2));
                upd.Parameters.AddWithValue("@items", itemCount);
                upd.Parameters.AddWithValue("@vs", vs);
                upd.Parameters.AddWithValue("@paid", status == "Uhradená" ? 1 : 0);
                upd.Parameters.AddWithValue("@issued", dateIssued);
                upd.Parameters.AddWithValue("@due", dateDue);
                upd.Parameters.AddWithValue("@payload", payload);
                // Zero affected rows means no invoice has this id. The handler returns 404 before
                // any time entry is touched, and the uncommitted tx is rolled back on dispose.
                if (upd.ExecuteNonQuery() == 0)
                    return Results.NotFound();
                // A new list of billed entries: those left out of it go back to unbilled, so they can be invoiced again
                if (body.TryGetProperty("billedTimeEntryIds", out var billedIds) && billedIds.ValueKind == JsonValueKind.Array)
                {
                    using var release = conn.CreateCommand();
                    release.Transaction = tx;
                    release.CommandText = "UPDATE TimeEntries SET Billed=0, InvoiceId=NULL WHERE InvoiceId = @id";
                    release.Parameters.AddWithValue("@id", id);
                    release.ExecuteNonQuery();
                }
                MarkBilledEntries(conn, tx, body, id);
                tx.Commit();
                return Results.Ok();
            }
            catch (Exception)
            {
                // Any failure, including a transaction rolled back on dispose, yields the generic
                // problem response; this handler writes nothing to stderr.
                return Results.Problem("An internal error occurred.");
            }
        }));

        RouteAccessMarkers.RequireSession(app.MapDelete("/api/invoices/{id}", (int id) =>
        {
            try
            {
                using var conn = new SqliteConnection("Data Source=" + dbPath);
                conn.Open();
                using var cmd = conn.CreateCommand();
                // its time entries go back to unbilled, so they can be invoiced again
                cmd.CommandText = "UPDATE TimeEntries SET Billed=0, InvoiceId=NULL WHERE InvoiceId = @id; " +
                                  "DELETE FROM Invoices WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
                return Results.Ok();
            }
            catch (Exception)
            {
                return Results.Problem("An internal error occurred.");
            }
        }));
    }
}
