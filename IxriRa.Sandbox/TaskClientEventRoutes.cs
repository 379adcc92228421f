/*
 * Serves a JSON REST API over one SQLite file for tasks, clients, client subcategories, events,
 * and the documents, invoices and events listed per client. Each handler opens its own connection
 * from dbPath, reads any JSON body with the shared case-insensitive options, runs parameterized
 * SQL, and turns any exception into a generic 500 problem response. The client listing builds a
 * tree of clients, subcategories and tasks from three separate queries joined in memory. Event
 * create and update pass the request through ResolveEventClients and then WriteEventClients inside
 * one transaction, keeping Events.ClientId equal to the first linked client. Client and
 * subcategory deletes run ordered cleanup statements in a transaction, so either all of the
 * changes land or none do.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace IxriRa.Sandbox;

/// <summary>
/// SQLite REST API pre Úlohy, Klientov (+ podkategórie), a udalosti.
/// </summary>
internal static class TaskClientEventRoutes
{
    /// <summary>
    /// Registers all twenty endpoints on the given app, each chained with RequireSession. Every
    /// lambda captures dbPath and builds a fresh connection string per request, so no connection or
    /// command is shared between requests.
    /// </summary>
    internal static void Map(WebApplication app, string dbPath)
    {
        // Case-insensitive binding lets a camelCase client payload such as {"title":...} fill
        // PascalCase body members such as Title. This one options instance is reused by every
        // handler that reads a body.
        var jsonOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        /* ─── TASKS ─────────────────────────────────────────────────── */
        app.MapGet("/api/tasks", () =>
        {
            // The list is created before the try, but it is returned only on the success path. A
            // failure partway through the read yields a problem response, never a partial list.
            var tasks = new List<object>();
            try
            {
                // The using declaration disposes the connection at the end of the lambda. The
                // reader declared later is disposed first, because using declarations unwind in
                // reverse order.
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                var cmd = conn.CreateCommand();
                // The LEFT JOINs keep tasks that have no client or subcategory. COALESCE turns
                // NULL columns into '' or 0, so the reader can call GetString and GetInt32 without
                // null checks. Only c.Name is left raw, which is why column 3 is tested with
                // IsDBNull. Sorting puts open tasks first, then higher Priority, then urgent ones,
                // then by DueDate. Two open tasks with priorities 5 and 2 come out as 5 then 2,
                // whatever their urgency.
                cmd.CommandText = @"
                        SELECT t.Id, t.Title, COALESCE(t.Description,''), c.Name, t.IsDone, t.IsUrgent,
                               COALESCE(t.Responsible,''), COALESCE(t.DueDate,''), COALESCE(t.ClientId,0),
                               COALESCE(t.SubCategoryId,0), COALESCE(sc.Name,''), COALESCE(t.Priority,0)
                        FROM Tasks t
                        LEFT JOIN Clients c ON c.Id = t.ClientId
                        LEFT JOIN ClientSubCategories sc ON sc.Id = t.SubCategoryId
                        ORDER BY t.IsDone ASC, COALESCE(t.Priority,0) DESC, t.IsUrgent DESC, t.DueDate ASC";
                using var r = cmd.ExecuteReader();
                // Columns are read by position, so the indices must follow the SELECT order
                // exactly. For done and urgent, only a stored 1 maps to true; 0 or any other
                // integer maps to false.
                while (r.Read())
                    tasks.Add(new
                    {
                        id = r.GetInt32(0),
                        title = r.GetString(1),
                        description = r.GetString(2),
                        client = r.IsDBNull(3) ? "" : r.GetString(3),
                        done = r.GetInt32(4) == 1,
                        urgent = r.GetInt32(5) == 1,
                        responsible = r.GetString(6),
                        deadline = r.GetString(7),
                        clientId = r.GetInt32(8),
                        subCategoryId = r.GetInt32(9),
                        subCategoryName = r.GetString(10),
                        priority = r.GetInt32(11)
                    });
                // An empty Tasks table produces an empty JSON array rather than a 404.
                return Results.Ok(tasks);
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        }).RequireSession();

        // Creates a task and returns its new id. A body that is not valid JSON makes
        // DeserializeAsync throw, which the catch turns into a 500 rather than a 400.
        app.MapPost("/api/tasks", async (HttpContext ctx) =>
        {
            try
            {
                var body = await JsonSerializer.DeserializeAsync<Program.TaskBody>(ctx.Request.Body, jsonOpts);
                // A missing body, a JSON null, or a blank or whitespace-only Title gets a 400 with
                // an error message before any database work.
                if (body == null || string.IsNullOrWhiteSpace(body.Title))
                    return Results.BadRequest(new { error = "Title is required." });
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                var cmd = conn.CreateCommand();
                // The INSERT and the SELECT run in one command on one connection, so
                // last_insert_rowid() returns the row just inserted. IsDone is always inserted as
                // 0: new tasks start open.
                cmd.CommandText = @"
                        INSERT INTO Tasks (ClientId, SubCategoryId, Title, Description, IsDone, IsUrgent, Responsible, DueDate, CreatedAt, Priority)
                        VALUES (@cid, @scid, @title, @desc, 0, @urgent, @resp, @due, @created, @prio);
                        SELECT last_insert_rowid();";
                // A missing ClientId or SubCategoryId is bound as DBNull so the column stays NULL.
                // The listing queries later COALESCE that NULL to 0.
                cmd.Parameters.AddWithValue("@cid", body.ClientId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@scid", body.SubCategoryId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@title", body.Title);
                cmd.Parameters.AddWithValue("@desc", body.Description ?? "");
                // Urgent is nullable, and only an explicit true stores 1. Both false and absent
                // store 0.
                cmd.Parameters.AddWithValue("@urgent", body.Urgent == true ? 1 : 0);
                cmd.Parameters.AddWithValue("@resp", body.Responsible ?? "");
                cmd.Parameters.AddWithValue("@due", body.Deadline ?? "");
                // CreatedAt uses the round-trip "o" format, an ISO 8601 local timestamp with its
                // offset, so it sorts and parses back without loss.
                cmd.Parameters.AddWithValue("@created", DateTime.Now.ToString("o"));
                // Priority is forced into 0..99. For example, 150 becomes 99, -3 becomes 0, and an
                // absent value becomes 0, so the ORDER BY on Priority only ever sees this range.
                cmd.Parameters.AddWithValue("@prio", Math.Clamp(body.Priority ?? 0, 0, 99));
                // SQLite returns the rowid as a 64-bit integer, so Convert.ToInt64 reads it
                // without narrowing.
                var newId = Convert.ToInt64(cmd.ExecuteScalar());
                return Results.Ok(new { id = newId });
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        }).RequireSession();

        // Rewrites every editable column from the body, so any field left out is reset. A missing
        // Title becomes "", and missing Done or Urgent become 0. ClientId and SubCategoryId are
        // not in the SET list, so an update never moves a task to another client or subcategory.
        app.MapPut("/api/tasks/{id}", async (int id, HttpContext ctx) =>
        {
            try
            {
                var body = await JsonSerializer.DeserializeAsync<Program.TaskBody>(ctx.Request.Body, jsonOpts);
                // Unlike POST, an update does not require a Title; only a missing or null body is
                // rejected, with a bare 400.
                if (body == null) return Results.BadRequest();
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                        UPDATE Tasks SET Title=@title, Description=@desc, IsDone=@done,
                                        IsUrgent=@urgent, Responsible=@resp, DueDate=@due,
                                        Priority=@prio
                        WHERE Id=@id";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@title", body.Title ?? "");
                cmd.Parameters.AddWithValue("@desc", body.Description ?? "");
                cmd.Parameters.AddWithValue("@done", body.Done == true ? 1 : 0);
                cmd.Parameters.AddWithValue("@urgent", body.Urgent == true ? 1 : 0);
                cmd.Parameters.AddWithValue("@resp", body.Responsible ?? "");
                cmd.Parameters.AddWithValue("@due", body.Deadline ?? "");
                cmd.Parameters.AddWithValue("@prio", Math.Clamp(body.Priority ?? 0, 0, 99));
                // The affected-row count is discarded, so an id that matches no task still answers
                // 200.
                cmd.ExecuteNonQuery();
                return Results.Ok();
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        }).RequireSession();

        // Deletes a single task by id. A missing id affects no rows and still returns 200.
        app.MapDelete("/api/tasks/{id}", (int id) =>
        {
            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM Tasks WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
                return Results.Ok();
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        }).RequireSession();

        /* ─── CLIENTS ───────────────────────────────────────────────── */
        app.MapGet("/api/clients", () =>
        {
            // Builds the whole client tree in three passes on one open connection: clients first,
            // then subcategories attached to their client, then tasks attached to a subcategory or
            // a client. The passes must run in this order because each one looks up the maps
            // filled by the ones before.
            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                // Maps client Id to its data object. The subcategory pass appends to that object's
                // SubCategories, and the task pass appends to its Tasks.
                var clientMap = new Dictionary<int, Program.ClientData>();

                var cmd = conn.CreateCommand();
                // A client with no stored Status reports the literal 'Aktívny'. The NULL phone and
                // email columns arrive as ''.
                cmd.CommandText = @"
                        SELECT Id, Name, COALESCE(Phone,''), COALESCE(Email,''), COALESCE(Status,'Aktívny')
                        FROM Clients ORDER BY Name";
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var cid = r.GetInt32(0);
                        // Each row is stored under its Id. If the same key came twice, the later
                        // row would replace the earlier one.
                        clientMap[cid] = new Program.ClientData
                        {
                            Id = cid,
                            Name = r.GetString(1),
                            Phone = r.GetString(2) ?? "",
                            Email = r.GetString(3) ?? "",
                            Status = r.GetString(4) ?? ""
                        };
                    }
                }

                // Maps subcategory Id to its object, so the task pass can route a task by its
                // SubCategoryId without a further query.
                var scMap = new Dictionary<int, Program.SubCategoryData>();
                cmd = conn.CreateCommand();
                // A subcategory with no stored Status reports the literal 'Otvorený'. Ordering by
                // ClientId and then Id makes each client's subcategories appear in id order once
                // appended.
                cmd.CommandText = @"
                        SELECT Id, ClientId, Name, COALESCE(Description,''),
                               COALESCE(CaseNumber,''), COALESCE(Court,''),
                               COALESCE(OpposingParty,''), COALESCE(Status,'Otvorený'),
                               COALESCE(Responsible,''),
                               COALESCE(OpposingRepName,''), COALESCE(OpposingRepType,''),
                               COALESCE(OpposingRepEmail,''), COALESCE(OpposingRepPhone,''),
                               COALESCE(ClosedAt,'')
                        FROM ClientSubCategories ORDER BY ClientId, Id";
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        var scId = r.GetInt32(0);
                        var clientId = r.GetInt32(1);
                        var sc = new Program.SubCategoryData
                        {
                            Id = scId,
                            ClientId = clientId,
                            Name = r.GetString(2) ?? "",
                            Description = r.GetString(3) ?? "",
                            CaseNumber = r.GetString(4) ?? "",
                            Court = r.GetString(5) ?? "",
                            OpposingParty = r.GetString(6) ?? "",
                            Status = r.GetString(7) ?? "",
                            Responsible = r.GetString(8) ?? "",
                            OpposingRepName = r.GetString(9) ?? "",
                            OpposingRepType = r.GetString(10) ?? "",
                            OpposingRepEmail = r.GetString(11) ?? "",
                            OpposingRepPhone = r.GetString(12) ?? "",
                            ClosedAt = r.GetString(13) ?? ""
                        };
                        scMap[scId] = sc;
                        // A subcategory whose ClientId matches no loaded client is still placed in
                        // scMap. It appears under no client, so it and any tasks routed to it are
                        // absent from the response.
                        if (clientMap.TryGetValue(clientId, out var client))
                            client.SubCategories.Add(sc);
                    }
                }

                // This pass needs no joins, because placement in the tree is decided in memory.
                // ClientId and SubCategoryId are COALESCEd to 0, which the routing below treats as
                // "none". The sort matches /api/tasks, so each nested list keeps that order.
                cmd = conn.CreateCommand();
                cmd.CommandText = @"
                        SELECT Id, COALESCE(ClientId,0), COALESCE(SubCategoryId,0),
                               Title, COALESCE(Description,''),
                               IsDone, IsUrgent, COALESCE(Responsible,''), COALESCE(DueDate,''),
                               COALESCE(Priority,0)
                        FROM Tasks
                        ORDER BY IsDone ASC, COALESCE(Priority,0) DESC, IsUrgent DESC, DueDate ASC";
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // The nested task omits client fields, because its position under a client
                        // or subcategory already identifies them.
                        var taskObj = new
                        {
                            id = r.GetInt32(0),
                            title = r.GetString(3),
                            description = r.GetString(4),
                            done = r.GetInt32(5) == 1,
                            urgent = r.GetInt32(6) == 1,
                            responsible = r.GetString(7),
                            deadline = r.GetString(8),
                            subCategoryId = r.GetInt32(2),
                            priority = r.GetInt32(9)
                        };
                        // Routing prefers the subcategory. A task with ClientId 3 and
                        // SubCategoryId 7 goes under subcategory 7, not directly under client 3. A
                        // task with an unknown SubCategoryId 9 and ClientId 3 falls back to client
                        // 3. A task where both are 0, or whose ids match nothing loaded, is left
                        // out of the response.
                        var scId = r.GetInt32(2);
                        var cid = r.GetInt32(1);
                        if (scId > 0 && scMap.TryGetValue(scId, out var sc))
                            sc.Tasks.Add(taskObj);
                        else if (cid > 0 && clientMap.TryGetValue(cid, out var client))
                            client.Tasks.Add(taskObj);
                    }
                }

                // Projects the internal objects to camelCase JSON shapes. The Tasks lists are
                // passed through as built, so their order is the read order of the task query.
                var result = clientMap.Values.Select(c => new
                {
                    id = c.Id,
                    name = c.Name,
                    phone = c.Phone,
                    email = c.Email,
                    status = c.Status,
                    tasks = c.Tasks,
                    subCategories = c.SubCategories.Select(sc => new
                    {
                        id = sc.Id,
                        clientId = sc.ClientId,
                        name = sc.Name,
                        description = sc.Description,
                        caseNumber = sc.CaseNumber,
                        court = sc.Court,
                        opposingParty = sc.OpposingParty,
                        status = sc.Status,
                        responsible = sc.Responsible,
                        opposingRepName = sc.OpposingRepName,
                        opposingRepType = sc.OpposingRepType,
                        opposingRepEmail = sc.OpposingRepEmail,
                        opposingRepPhone = sc.OpposingRepPhone,
                        closedAt = sc.ClosedAt,
                        tasks = sc.Tasks
                    })
                }).ToList();
                return Results.Ok(result);
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        }).RequireSession();

        // Creates a client with a required Name. Status defaults to 'Aktívny' when absent. The new
        // id comes back through the same INSERT-then-last_insert_rowid pattern used for tasks.
        app.MapPost("/api/clients", async (HttpContext ctx) =>
        {
            try
            {
                var body = await JsonSerializer.DeserializeAsync<Program.ClientBody>(ctx.Request.Body, jsonOpts);
                if (body == null || string.IsNullOrWhiteSpace(body.Name))
                    return Results.BadRequest(new { error = "Name is required." });
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                        INSERT INTO Clients (Name, Phone, Email, Status, CreatedAt)
                        VALUES (@name, @phone, @email, @status, @created);
                        SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@name", body.Name);
                cmd.Parameters.AddWithValue("@phone", body.Phone ?? "");
                cmd.Parameters.AddWithValue("@email", body.Email ?? "");
                cmd.Parameters.AddWithValue("@status", body.Status ?? "Aktívny");
                cmd.Parameters.AddWithValue("@created", DateTime.Now.ToString("o"));
                var newId = Convert.ToInt64(cmd.ExecuteScalar());
                return Results.Ok(new { id = newId });
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        }).RequireSession();

        // Overwrites all four client columns. A missing Name is stored as "" because, unlike POST,
        // blank names are not rejected here, and a missing Status resets to 'Aktívny'. An unknown
        // id still returns 200.
        app.MapPut("/api/clients/{id}", async (int id, HttpContext ctx) =>
        {
            try
            {
                var body = await JsonSerializer.DeserializeAsync<Program.ClientBody>(ctx.Request.Body, jsonOpts);
                if (body == null) return Results.BadRequest();
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                        UPDATE Clients SET Name=@name, Phone=@phone, Email=@email, Status=@status
                        WHERE Id=@id";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@name", body.Name ?? "");
                cmd.Parameters.AddWithValue("@phone", body.Phone ?? "");
                cmd.Parameters.AddWithValue("@email", body.Email ?? "");
                cmd.Parameters.AddWithValue("@status", body.Status ?? "Aktívny");
                cmd.ExecuteNonQuery();
                return Results.Ok();
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        }).RequireSession();

        // Removes a client and handles the rows that refer to it inside one transaction. Some rows
        // are deleted (tasks, time entries, event links, subcategories), while documents, invoices
        // and events are kept with their reference set to NULL. If any statement throws, the
        // transaction is disposed without Commit and rolls back, so nothing changes.
        app.MapDelete("/api/clients/{id}", (int id) =>
        {
            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                // The transaction is declared with using, so leaving the lambda without reaching
                // Commit rolls back every statement run before the failure.
                using var tx = conn.BeginTransaction();
                var cmd = conn.CreateCommand();
                // The one command object is reused for every statement. Its @id parameter is added
                // once below, and each new CommandText picks it up.
                cmd.Transaction = tx;
                // The subcategory tasks must be deleted while the ClientSubCategories rows still
                // exist, because this subquery finds them through those rows.
                cmd.CommandText = @"
                        DELETE FROM Tasks WHERE SubCategoryId IN
                            (SELECT Id FROM ClientSubCategories WHERE ClientId = @id)";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();

                // This also depends on the subcategory rows, so it has to run before they are
                // deleted further down.
                cmd.CommandText = @"
                        UPDATE Documents SET SubCategoryId = NULL WHERE SubCategoryId IN
                            (SELECT Id FROM ClientSubCategories WHERE ClientId = @id)";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "UPDATE Documents SET ClientId = NULL WHERE ClientId = @id";
                cmd.ExecuteNonQuery();

                // Time entries for the client are deleted outright, whereas the documents above
                // and the invoices next are only detached.
                cmd.CommandText = "DELETE FROM TimeEntries WHERE ClientId = @id";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "UPDATE Invoices SET ClientId = NULL WHERE ClientId = @id";
                cmd.ExecuteNonQuery();

                // Link rows in EventClients go before the subcategories and the client they point
                // at.
                cmd.CommandText = "DELETE FROM EventClients WHERE ClientId = @id";
                cmd.ExecuteNonQuery();

                // Deleting the subcategories is safe only at this point, after the two
                // subquery-based statements above have used them.
                cmd.CommandText = "DELETE FROM ClientSubCategories WHERE ClientId = @id";
                cmd.ExecuteNonQuery();

                // Events stay on the calendar but lose their client reference, so they no longer
                // appear under this client.
                cmd.CommandText = "UPDATE Events SET ClientId = NULL WHERE ClientId = @id";
                cmd.ExecuteNonQuery();

                // Removes the tasks that point straight at the client; tasks under its
                // subcategories were removed at the start.
                cmd.CommandText = "DELETE FROM Tasks WHERE ClientId = @id";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "DELETE FROM Clients WHERE Id = @id";
                cmd.ExecuteNonQuery();

                // Nothing becomes visible to other connections until this commit.
                tx.Commit();
                return Results.Ok();
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        }).RequireSession();

        /* ─── SUB-CATEGORIES ────────────────────────────────────────── */
        app.MapGet("/api/clients/{clientId}/subcategories", (int clientId) =>
        {
            // Returns the subcategories of one client in id order. An unknown clientId yields an
            // empty array. The column defaults match the client-tree query, so both endpoints
            // report the same values.
            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                var result = new List<object>();
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                        SELECT Id, ClientId, Name, COALESCE(Description,''),
                               COALESCE(CaseNumber,''), COALESCE(Court,''),
                               COALESCE(OpposingParty,''), COALESCE(Status,'Otvorený'),
                               COALESCE(Responsible,''),
                               COALESCE(OpposingRepName,''), COALESCE(OpposingRepType,''),
                               COALESCE(OpposingRepEmail,''), COALESCE(OpposingRepPhone,''),
                               COALESCE(ClosedAt,'')
                        FROM ClientSubCategories WHERE ClientId = @cid ORDER BY Id";
                cmd.Parameters.AddWithValue("@cid", clientId);
                using var r = cmd.ExecuteReader();
                // Fourteen columns are read by position, in the exact SELECT order, so adding a
                // column means updating both lists together.
                while (r.Read())
                    result.Add(new
                    {
                        id = r.GetInt32(0),
                        clientId = r.GetInt32(1),
                        name = r.GetString(2),
                        description = r.GetString(3),
                        caseNumber = r.GetString(4),
                        court = r.GetString(5),
                        opposingParty = r.GetString(6),
                        status = r.GetString(7),
                        responsible = r.GetString(8),
                        opposingRepName = r.GetString(9),
                        opposingRepType = r.GetString(10),
                        opposingRepEmail = r.GetString(11),
                        opposingRepPhone = r.GetString(12),
                        closedAt = r.GetString(13)
                    });
                return Results.Ok(result);
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        }).RequireSession();

        // Creates a subcategory under the route's clientId with a required Name. Every text field
        // is trimmed, and an absent text field is stored as "".
        app.MapPost("/api/clients/{clientId}/subcategories", async (int clientId, HttpContext ctx) =>
        {
            try
            {
                var body = await JsonSerializer.DeserializeAsync<Program.SubCategoryBody>(ctx.Request.Body, jsonOpts);
                if (body == null || string.IsNullOrWhiteSpace(body.Name))
                    return Results.BadRequest(new { error = "Name is required." });
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                        INSERT INTO ClientSubCategories (ClientId, Name, Description, CaseNumber, Court, OpposingParty, Status, Responsible,
                                                         OpposingRepName, OpposingRepType, OpposingRepEmail, OpposingRepPhone, ClosedAt, CreatedAt)
                        VALUES (@cid, @name, @desc, @caseNum, @court, @opp, @status, @resp, @repName, @repType, @repEmail, @repPhone, @closed, @created);
                        SELECT last_insert_rowid();";
                // A blank or missing Status becomes 'Otvorený'; any other value is trimmed. For
                // example, " Uzavretý " becomes 'Uzavretý' and then matches the exact,
                // case-sensitive check below.
                var normalizedStatus = string.IsNullOrWhiteSpace(body.Status) ? "Otvorený" : body.Status!.Trim();
                var closedAt = "";
                // ClosedAt is filled only for the status 'Uzavretý'. A parseable body.ClosedAt is
                // reduced to its yyyy-MM-dd date, dropping any time part, and a missing or
                // unparseable value falls back to today. Any other status stores ClosedAt as "".
                if (normalizedStatus == "Uzavretý")
                    closedAt = DateTime.TryParse(body.ClosedAt, out var dt)
                        ? dt.ToString("yyyy-MM-dd")
                        : DateTime.Now.ToString("yyyy-MM-dd");
                cmd.Parameters.AddWithValue("@cid", clientId);
                // Name cannot be null here, because the check above already rejected blank names;
                // the trim removes surrounding spaces before storing.
                cmd.Parameters.AddWithValue("@name", body.Name!.Trim());
                cmd.Parameters.AddWithValue("@desc", body.Description?.Trim() ?? "");
                cmd.Parameters.AddWithValue("@caseNum", body.CaseNumber?.Trim() ?? "");
                cmd.Parameters.AddWithValue("@court", body.Court?.Trim() ?? "");
                cmd.Parameters.AddWithValue("@opp", body.OpposingParty?.Trim() ?? "");
                cmd.Parameters.AddWithValue("@status", normalizedStatus);
                cmd.Parameters.AddWithValue("@closed", closedAt);
                cmd.Parameters.AddWithValue("@resp", body.Responsible?.Trim() ?? "");
                cmd.Parameters.AddWithValue("@repName", body.OpposingRepName?.Trim() ?? "");
                cmd.Parameters.AddWithValue("@repType", body.OpposingRepType?.Trim() ?? "");
                cmd.Parameters.AddWithValue("@repEmail", body.OpposingRepEmail?.Trim() ?? "");
                cmd.Parameters.AddWithValue("@repPhone", body.OpposingRepPhone?.Trim() ?? "");
                cmd.Parameters.AddWithValue("@created", DateTime.Now.ToString("o"));
                var newId = Convert.ToInt64(cmd.ExecuteScalar());
                return Results.Ok(new { id = newId });
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        }).RequireSession();

        // Replaces every editable field of a subcategory, and a Name is required. ClientId is not
        // in the SET list, so a subcategory cannot be moved to another client through this
        // endpoint.
        app.MapPut("/api/subcategories/{id}", async (int id, HttpContext ctx) =>
        {
            try
            {
                var body = await JsonSerializer.DeserializeAsync<Program.SubCategoryBody>(ctx.Request.Body, jsonOpts);
                if (body == null || string.IsNullOrWhiteSpace(body.Name))
                    return Results.BadRequest(new { error = "Name is required." });
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                        UPDATE ClientSubCategories
                        SET Name=@name, Description=@desc, CaseNumber=@caseNum, Court=@court,
                            OpposingParty=@opp, Status=@status, Responsible=@resp,
                            OpposingRepName=@repName, OpposingRepType=@repType,
                            OpposingRepEmail=@repEmail, OpposingRepPhone=@repPhone,
                            ClosedAt=@closed
                        WHERE Id=@id";
                var normalizedStatus = string.IsNullOrWhiteSpace(body.Status) ? "Otvorený" : body.Status!.Trim();
                var closedAt = "";
                // Picks the closing date in this order: an explicit parseable ClosedAt, then the
                // date already stored on the row, then today. Re-saving a closed subcategory
                // without a date therefore keeps its original closing date. Any status other than
                // 'Uzavretý' clears ClosedAt to "".
                if (normalizedStatus == "Uzavretý")
                {
                    if (DateTime.TryParse(body.ClosedAt, out var dt))
                        closedAt = dt.ToString("yyyy-MM-dd");
                    else
                    {
                        // The lookup runs before the UPDATE on the same connection, so it reads
                        // the old value. For an id that does not exist, ExecuteScalar returns
                        // null, Convert.ToString turns that into "", and the fallback to today
                        // applies; the UPDATE then changes no row and the call still returns 200.
                        var check = conn.CreateCommand();
                        check.CommandText = "SELECT COALESCE(ClosedAt,'') FROM ClientSubCategories WHERE Id=@id";
                        check.Parameters.AddWithValue("@id", id);
                        closedAt = Convert.ToString(check.ExecuteScalar()) ?? "";
                        if (string.IsNullOrWhiteSpace(closedAt))
                            closedAt = DateTime.Now.ToString("yyyy-MM-dd");
                    }
                }
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@name", body.Name!.Trim());
                cmd.Parameters.AddWithValue("@desc", body.Description?.Trim() ?? "");
                cmd.Parameters.AddWithValue("@caseNum", body.CaseNumber?.Trim() ?? "");
                cmd.Parameters.AddWithValue("@court", body.Court?.Trim() ?? "");
                cmd.Parameters.AddWithValue("@opp", body.OpposingParty?.Trim() ?? "");
                cmd.Parameters.AddWithValue("@status", normalizedStatus);
                cmd.Parameters.AddWithValue("@closed", closedAt);
                cmd.Parameters.AddWithValue("@resp", body.Responsible?.Trim() ?? "");
                cmd.Parameters.AddWithValue("@repName", body.OpposingRepName?.Trim() ?? "");
                cmd.Parameters.AddWithValue("@repType", body.OpposingRepType?.Trim() ?? "");
                cmd.Parameters.AddWithValue("@repEmail", body.OpposingRepEmail?.Trim() ?? "");
                cmd.Parameters.AddWithValue("@repPhone", body.OpposingRepPhone?.Trim() ?? "");
                cmd.ExecuteNonQuery();
                return Results.Ok();
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        }).RequireSession();

        // Deletes one subcategory in a transaction. Its tasks are deleted even if they also carry
        // a ClientId, while documents, event links and time entries are kept but detached from it.
        // The subcategory row itself goes last.
        app.MapDelete("/api/subcategories/{id}", (int id) =>
        {
            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                using var tx = conn.BeginTransaction();
                var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM Tasks WHERE SubCategoryId = @id";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();

                cmd.CommandText = "UPDATE Documents SET SubCategoryId = NULL WHERE SubCategoryId = @id";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "UPDATE EventClients SET SubCategoryId = NULL WHERE SubCategoryId = @id";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "UPDATE TimeEntries SET SubCategoryId = NULL WHERE SubCategoryId = @id";
                cmd.ExecuteNonQuery();

                cmd.CommandText = "DELETE FROM ClientSubCategories WHERE Id = @id";
                cmd.ExecuteNonQuery();

                tx.Commit();
                return Results.Ok();
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        }).RequireSession();

        /* ─── EVENTS ────────────────────────────────────────────────── */
        app.MapGet("/api/events", () =>
        {
            // Loads all links first and then all events, so each event's clients come from an
            // in-memory lookup instead of one query per event.
            var events = new List<object>();
            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();

                // Maps event id to its links, each holding the client id, client name, subcategory
                // id (0 when none) and subcategory name.
                var eventLinksMap = new Dictionary<int, List<(int ClientId, string Name, int SubId, string SubName)>>();
                var cmd = conn.CreateCommand();
                // The inner JOIN on Clients skips links whose client row no longer exists. The
                // LEFT JOIN keeps links that have no subcategory. Ordering by EventId and then
                // c.Name gives each event its client names in name order.
                cmd.CommandText = @"
                        SELECT ec.EventId, ec.ClientId, c.Name,
                               COALESCE(ec.SubCategoryId, 0), COALESCE(sc.Name, '')
                        FROM EventClients ec
                        JOIN Clients c ON c.Id = ec.ClientId
                        LEFT JOIN ClientSubCategories sc ON sc.Id = ec.SubCategoryId
                        ORDER BY ec.EventId, c.Name";
                using (var linkReader = cmd.ExecuteReader())
                {
                    while (linkReader.Read())
                    {
                        var eid = linkReader.GetInt32(0);
                        // A list is created the first time an event id is seen, and later rows for
                        // that event append to it.
                        if (!eventLinksMap.TryGetValue(eid, out var list))
                            eventLinksMap[eid] = list = new List<(int, string, int, string)>();
                        list.Add((linkReader.GetInt32(1), linkReader.GetString(2), linkReader.GetInt32(3), linkReader.GetString(4)));
                    }
                }

                cmd = conn.CreateCommand();
                // Absent values take fixed defaults: Repeat 'none', Color '#3b82f6', AllDay 0.
                // EventDate is not COALESCEd, so column 2 is checked with IsDBNull.
                cmd.CommandText = @"
                        SELECT e.Id, e.Title, e.EventDate, COALESCE(e.EventTime,''),
                               COALESCE(e.Category,''), COALESCE(e.EndTime,''), COALESCE(e.Location,''),
                               COALESCE(e.Repeat,'none'), COALESCE(e.Color,'#3b82f6'),
                               COALESCE(e.Note,''), COALESCE(e.AllDay,0)
                        FROM Events e
                        ORDER BY e.EventDate ASC";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // The date is split into day, a zero-based month and year, the same convention
                    // the POST and PUT handlers undo with Month + 1. For example, a March date
                    // gives month 2. A NULL or unparseable date gives 0 for all three.
                    var dateStr = r.IsDBNull(2) ? "" : r.GetString(2);
                    int day = 0, month = 0, year = 0;
                    if (DateTime.TryParse(dateStr, out var parsed))
                    {
                        day = parsed.Day;
                        month = parsed.Month - 1;
                        year = parsed.Year;
                    }
                    // links is null for an event with no EventClients rows. The projection then
                    // returns "" for clientName and empty arrays for clientIds, clientNames and
                    // links. Otherwise clientName joins the names with ", ".
                    var links = eventLinksMap.GetValueOrDefault(r.GetInt32(0));
                    events.Add(new
                    {
                        id = r.GetInt32(0),
                        title = r.GetString(1),
                        day,
                        month,
                        year,
                        startTime = r.GetString(3),
                        category = r.GetString(4),
                        endTime = r.GetString(5),
                        location = r.GetString(6),
                        repeat = r.GetString(7),
                        color = r.GetString(8),
                        note = r.GetString(9),
                        allDay = r.GetInt32(10) == 1,
                        clientName = links == null ? "" : string.Join(", ", links.Select(l => l.Name)),
                        clientIds = links == null ? Array.Empty<int>() : links.Select(l => l.ClientId).ToArray(),
                        clientNames = links == null ? Array.Empty<string>() : links.Select(l => l.Name).ToArray(),
                        links = links == null ? Array.Empty<object>() : links.Select(l => (object)new
                        {
                            // Each link is boxed to object so that both branches of the
                            // conditional share the element type object[]. subCategoryId is 0 when
                            // the link has no subcategory.
                            clientId = l.ClientId,
                            clientName = l.Name,
                            subCategoryId = l.SubId,
                            subCategoryName = l.SubName
                        }).ToArray()
                    });
                }
                // Events come back sorted by their stored EventDate text in ascending order.
                return Results.Ok(events);
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        }).RequireSession();

        // Creates an event, together with its client links, in a single transaction and returns
        // the event id.
        app.MapPost("/api/events", async (HttpContext ctx) =>
        {
            try
            {
                var body = await JsonSerializer.DeserializeAsync<Program.EventBody>(ctx.Request.Body, jsonOpts);
                if (body == null || string.IsNullOrWhiteSpace(body.Title))
                    return Results.BadRequest(new { error = "Title is required." });

                // The date is built from Year, Month and Day when all three are set, with Month
                // zero-based, so Month 0 with Day 15 gives the 15th of January. An impossible
                // combination such as Month 1 with Day 31 makes the DateTime constructor throw,
                // which the catch turns into a 500. Otherwise body.Date is used as given, or today
                // when it is null.
                var dateStr = (body.Year > 0 && body.Month >= 0 && body.Day > 0)
                    ? new DateTime(body.Year, body.Month + 1, body.Day).ToString("yyyy-MM-dd")
                    : body.Date ?? DateTime.Now.ToString("yyyy-MM-dd");

                // The legacy single ClientId is accepted here. A null result (no link information)
                // becomes an empty array, so the event is created with no links and a NULL
                // ClientId.
                var eventLinks = ResolveEventClients(body, includeLegacySingle: true) ?? Array.Empty<(int clientId, int? subCategoryId)>();

                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                // The event row and its link rows commit together, so an event is never left
                // without links it was meant to have.
                using var tx = conn.BeginTransaction();
                var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // The 'google' category, matched exactly, takes a path that inserts only if no
                // google event with the same title, date and start time exists. It then selects
                // the lowest matching Id. Posting the same google event twice returns the first
                // event's id, and the links are written to that existing event. Every other
                // category always inserts a new row.
                var isGoogle = (body.Category ?? "") == "google";
                cmd.CommandText = isGoogle
                    ? @"
                        INSERT INTO Events (ClientId, Title, EventDate, EventTime, Category, EndTime, Location, Repeat, Color, Note, AllDay)
                        SELECT @cid, @title, @date, @start, @cat, @end, @loc, @rep, @color, @note, @allDay
                        WHERE NOT EXISTS (SELECT 1 FROM Events
                                          WHERE Category = 'google' AND Title = @title
                                            AND EventDate = @date AND COALESCE(EventTime,'') = @start);
                        SELECT Id FROM Events
                        WHERE Category = 'google' AND Title = @title
                          AND EventDate = @date AND COALESCE(EventTime,'') = @start
                        ORDER BY Id LIMIT 1;"
                    : @"
                        INSERT INTO Events (ClientId, Title, EventDate, EventTime, Category, EndTime, Location, Repeat, Color, Note, AllDay)
                        VALUES (@cid, @title, @date, @start, @cat, @end, @loc, @rep, @color, @note, @allDay);
                        SELECT last_insert_rowid();";
                // Events.ClientId holds the first resolved link's client, or DBNull when there are
                // no links, mirroring what WriteEventClients stores in EventClients.
                cmd.Parameters.AddWithValue("@cid", eventLinks.Length > 0 ? eventLinks[0].clientId : (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@title", body.Title);
                cmd.Parameters.AddWithValue("@date", dateStr);
                cmd.Parameters.AddWithValue("@start", body.StartTime ?? "");
                cmd.Parameters.AddWithValue("@cat", body.Category ?? "");
                cmd.Parameters.AddWithValue("@end", body.EndTime ?? "");
                cmd.Parameters.AddWithValue("@loc", body.Location ?? "");
                cmd.Parameters.AddWithValue("@rep", body.Repeat ?? "none");
                cmd.Parameters.AddWithValue("@color", body.Color ?? "#3b82f6");
                cmd.Parameters.AddWithValue("@note", body.Note ?? "");
                cmd.Parameters.AddWithValue("@allDay", body.AllDay == true ? 1 : 0);
                // The value is either the new rowid or the id of the matching google event,
                // depending on which SQL text was chosen.
                var newId = Convert.ToInt64(cmd.ExecuteScalar());

                // The link rows are written with the same connection and transaction as the event,
                // so they commit or roll back together with it.
                if (eventLinks.Length > 0)
                    WriteEventClients(conn, tx, newId, eventLinks);

                tx.Commit();
                return Results.Ok(new { id = newId });
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        }).RequireSession();

        // Overwrites every event field, so fields left out of the body are reset. Unlike POST, a
        // missing date falls back to "" rather than today, and a missing Title becomes "".
        app.MapPut("/api/events/{id}", async (int id, HttpContext ctx) =>
        {
            try
            {
                var body = await JsonSerializer.DeserializeAsync<Program.EventBody>(ctx.Request.Body, jsonOpts);
                if (body == null) return Results.BadRequest();

                // Uses the same zero-based Month rule as POST; an impossible day and month
                // combination throws and yields a 500.
                var dateStr = (body.Year > 0 && body.Month >= 0 && body.Day > 0)
                    ? new DateTime(body.Year, body.Month + 1, body.Day).ToString("yyyy-MM-dd")
                    : body.Date ?? "";

                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                using var tx = conn.BeginTransaction();
                var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"
                        UPDATE Events SET Title=@title, EventDate=@date, EventTime=@start, Category=@cat,
                                         EndTime=@end, Location=@loc, Repeat=@rep, Color=@color, Note=@note, AllDay=@allDay
                        WHERE Id=@id";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@title", body.Title ?? "");
                cmd.Parameters.AddWithValue("@date", dateStr);
                cmd.Parameters.AddWithValue("@start", body.StartTime ?? "");
                cmd.Parameters.AddWithValue("@cat", body.Category ?? "");
                cmd.Parameters.AddWithValue("@end", body.EndTime ?? "");
                cmd.Parameters.AddWithValue("@loc", body.Location ?? "");
                cmd.Parameters.AddWithValue("@rep", body.Repeat ?? "none");
                cmd.Parameters.AddWithValue("@color", body.Color ?? "#3b82f6");
                cmd.Parameters.AddWithValue("@note", body.Note ?? "");
                cmd.Parameters.AddWithValue("@allDay", body.AllDay == true ? 1 : 0);
                cmd.ExecuteNonQuery();

                // The legacy single ClientId is ignored on update. Links change only when the body
                // has a Clients or ClientIds array. A null result leaves the existing links and
                // Events.ClientId untouched. An empty array removes every link and sets ClientId
                // to NULL.
                var eventLinks = ResolveEventClients(body, includeLegacySingle: false);
                if (eventLinks != null)
                {
                    cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    // The old link set is deleted and the new one inserted, so after this step the
                    // event's links equal the request's list exactly.
                    cmd.CommandText = "DELETE FROM EventClients WHERE EventId = @id";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                    if (eventLinks.Length > 0)
                        WriteEventClients(conn, tx, id, eventLinks);

                    cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    // Keeps Events.ClientId equal to the first link, the same rule POST applies.
                    cmd.CommandText = "UPDATE Events SET ClientId = @cid WHERE Id = @id";
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.Parameters.AddWithValue("@cid", eventLinks.Length > 0 ? eventLinks[0].clientId : (object)DBNull.Value);
                    cmd.ExecuteNonQuery();
                }

                // The field update and the link replacement commit together.
                tx.Commit();
                return Results.Ok();
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        }).RequireSession();

        // Both statements run in one command, link rows first and then the event. An unknown id
        // affects nothing and still returns 200.
        app.MapDelete("/api/events/{id}", (int id) =>
        {
            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM EventClients WHERE EventId = @id; DELETE FROM Events WHERE Id = @id";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
                return Results.Ok();
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        }).RequireSession();

        /* ─── PER-CLIENT DOCUMENTS & INVOICES ──────────────────────── */
        app.MapGet("/api/clients/{clientId}/documents", (int clientId, int? subCategoryId) =>
        {
            // Lists a client's documents, newest LastModified first. A subCategoryId query
            // parameter, when given, narrows the list; a value of 0 matches no NULL SubCategoryId
            // rows, because the comparison is plain equality. Only fixed SQL text is concatenated,
            // and both values travel as parameters. Category defaults to 'Nezaradené'.
            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                var result = new List<object>();
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                        SELECT Id, FileName, FilePath, COALESCE(LastModified,''),
                               COALESCE(Category,'Nezaradené'), COALESCE(SubCategoryId,0)
                        FROM Documents
                        WHERE ClientId = @cid" + (subCategoryId.HasValue ? " AND SubCategoryId = @scid" : "") + " ORDER BY LastModified DESC";
                cmd.Parameters.AddWithValue("@cid", clientId);
                if (subCategoryId.HasValue)
                    cmd.Parameters.AddWithValue("@scid", subCategoryId.Value);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // A parseable LastModified is shown as "dd. MM. yyyy". Anything else,
                    // including "", is passed back unchanged.
                    var lmRaw = r.GetString(3);
                    var lm = DateTime.TryParse(lmRaw, out var lmDt) ? lmDt.ToString("dd. MM. yyyy") : lmRaw;
                    result.Add(new
                    {
                        id = r.GetInt32(0),
                        name = r.IsDBNull(1) ? "Neznámy dokument" : r.GetString(1),
                        path = r.IsDBNull(2) ? "" : r.GetString(2),
                        modified = lm,
                        category = r.GetString(4),
                        subCategoryId = r.GetInt32(5)
                    });
                }
                return Results.Ok(result);
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        }).RequireSession();

        // Sets or clears a document's client and subcategory together. {clientId:4} stores 4 with
        // a NULL subcategory. {subCategoryId:9} alone clears both columns, because a subcategory
        // is stored only when a client is given too. An id that matches no document returns 404.
        app.MapPut("/api/documents/{id}/link", async (int id, HttpContext ctx) =>
        {
            try
            {
                var body = await JsonSerializer.DeserializeAsync<Program.DocumentLinkBody>(ctx.Request.Body, jsonOpts);
                if (body == null) return Results.BadRequest();
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE Documents SET ClientId=@cid, SubCategoryId=@scid WHERE Id=@id";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@cid", body.ClientId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@scid", body.ClientId == null || body.SubCategoryId == null ? DBNull.Value : (object)body.SubCategoryId.Value);
                var rows = cmd.ExecuteNonQuery();
                return rows > 0 ? Results.Ok() : Results.NotFound();
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        }).RequireSession();

        // Lists a client's invoices, newest Id first. Missing number, dates and Vs become "", and
        // missing Amount and IsPaid become 0.
        app.MapGet("/api/clients/{clientId}/invoices", (int clientId) =>
        {
            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                var result = new List<object>();
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                        SELECT Id, COALESCE(InvoiceNumber,''), COALESCE(Amount,0),
                               COALESCE(IssueDate,''), COALESCE(DueDate,''), COALESCE(IsPaid,0),
                               COALESCE(Vs,'')
                        FROM Invoices WHERE ClientId = @cid ORDER BY Id DESC";
                cmd.Parameters.AddWithValue("@cid", clientId);
                using var r = cmd.ExecuteReader();
                // Amount is read as a double; isPaid is true only for a stored 1.
                while (r.Read())
                    result.Add(new
                    {
                        id = r.GetInt32(0),
                        number = r.GetString(1),
                        amount = r.GetDouble(2),
                        issueDate = r.GetString(3),
                        dueDate = r.GetString(4),
                        isPaid = r.GetInt32(5) == 1,
                        vs = r.GetString(6)
                    });
                return Results.Ok(result);
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        }).RequireSession();

        // Lists events that involve the client, latest EventDate first. The LEFT JOIN matches only
        // this client's link rows. An event qualifies if it has such a link or if its own ClientId
        // equals the client.
        app.MapGet("/api/clients/{clientId}/events", (int clientId, int? subCategoryId) =>
        {
            try
            {
                using var conn = new SqliteConnection($"Data Source={dbPath}");
                conn.Open();
                var result = new List<object>();
                var cmd = conn.CreateCommand();
                // With subCategoryId set, the filter applies to ec.SubCategoryId. This drops
                // events found only through e.ClientId, whose ec columns are NULL. subCategoryId
                // in the output is 0 when there is no link or the link has no subcategory.
                cmd.CommandText = @"
                        SELECT e.Id, e.Title, e.EventDate, COALESCE(e.EventTime,''), COALESCE(e.EndTime,''),
                               COALESCE(e.Location,''), COALESCE(e.Color,'#3b82f6'), COALESCE(e.AllDay,0),
                               COALESCE(ec.SubCategoryId, 0)
                        FROM Events e
                        LEFT JOIN EventClients ec ON ec.EventId = e.Id AND ec.ClientId = @cid
                        WHERE (ec.ClientId IS NOT NULL OR e.ClientId = @cid)" + (subCategoryId.HasValue ? " AND ec.SubCategoryId = @scid" : "") + " ORDER BY e.EventDate DESC";
                cmd.Parameters.AddWithValue("@cid", clientId);
                if (subCategoryId.HasValue)
                    cmd.Parameters.AddWithValue("@scid", subCategoryId.Value);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    result.Add(new
                    {
                        id = r.GetInt32(0),
                        title = r.GetString(1),
                        date = r.IsDBNull(2) ? "" : r.GetString(2),
                        startTime = r.GetString(3),
                        endTime = r.GetString(4),
                        location = r.GetString(5),
                        color = r.GetString(6),
                        allDay = r.GetInt32(7) == 1,
                        subCategoryId = r.GetInt32(8)
                    });
                return Results.Ok(result);
            }
            catch (Exception) { return Results.Problem("An internal error occurred."); }
        }).RequireSession();
    }

    /// <summary>
    /// Resolve the list of (clientId, subCategoryId) links for one event from its
    /// request body. Supports both the legacy single-client form ({clientId,
    /// subCategoryId}) and the multi-link form ({clients:[{clientId,
    /// subCategoryId},...]}). Returns null when the body carries no link info at
    /// all (the caller must then leave the existing links untouched), an empty
    /// array when the event should end up with no links, or the resolved links.
    /// </summary>
    private static (int clientId, int? subCategoryId)[]? ResolveEventClients(
        Program.EventBody body, bool includeLegacySingle)
    {
        // Precedence is Clients, then ClientIds, then the single ClientId. Within Clients, ids of
        // 0 or below are dropped, duplicates keep the first entry's subcategory, and a subcategory
        // of 0 or below becomes null. For example, [{1,5},{1,6},{0,3},{2,-1}] resolves to
        // [(1,5),(2,null)].
        if (body.Clients != null)
        {
            return body.Clients
                .Where(c => c.ClientId > 0)
                .GroupBy(c => c.ClientId)
                .Select(g => (clientId: g.Key,
                              subCategoryId: g.First().SubCategoryId is > 0 ? g.First().SubCategoryId : null))
                .ToArray();
        }

        // Keeps only positive, distinct ids, with no subcategory: [3,3,0,4] resolves to
        // [(3,null),(4,null)].
        if (body.ClientIds != null)
        {
            return body.ClientIds.Where(i => i > 0).Distinct()
                .Select(i => (clientId: i, subCategoryId: (int?)null)).ToArray();
        }

        // Only POST passes true for includeLegacySingle. A null or non-positive ClientId falls
        // through to null. body.SubCategoryId is not read on this path.
        if (includeLegacySingle && body.ClientId is > 0)
            return new[] { (clientId: body.ClientId.Value, subCategoryId: (int?)null) };

        return null;
    }

    /// <summary>
    /// Inserts one EventClients row per link on the caller's connection and transaction; committing
    /// is left to the caller. A single command is built once, and only its parameter values change
    /// in the loop. INSERT OR IGNORE skips any row the table's constraints would reject, instead of
    /// failing the transaction.
    /// </summary>
    private static void WriteEventClients(SqliteConnection conn, SqliteTransaction tx,
        long eventId, IReadOnlyList<(int clientId, int? subCategoryId)> links)
    {
        var ins = conn.CreateCommand();
        ins.Transaction = tx;
        // Resolve the subcategory with a subquery: only attach a
        // subcategory that actually belongs to that client.
        ins.CommandText = @"
            INSERT OR IGNORE INTO EventClients (EventId, ClientId, SubCategoryId)
            SELECT @eid, @cid,
                   (SELECT Id FROM ClientSubCategories WHERE Id = @scid AND ClientId = @cid)";
        // The typed parameters are created once and reused for every link; only their values are
        // reassigned.
        var eid = ins.Parameters.Add("@eid", Microsoft.Data.Sqlite.SqliteType.Integer);
        var cid = ins.Parameters.Add("@cid", Microsoft.Data.Sqlite.SqliteType.Integer);
        var scid = ins.Parameters.Add("@scid", Microsoft.Data.Sqlite.SqliteType.Integer);
        // The event id is the same for every row, so it is set once before the loop.
        eid.Value = eventId;
        foreach (var (clientId, subCategoryId) in links)
        {
            cid.Value = clientId;
            // A null or non-positive subcategory is bound as DBNull. "Id = NULL" never matches, so
            // the subquery yields NULL. The same happens when the subcategory belongs to another
            // client: the link is still stored, just without a subcategory.
            scid.Value = subCategoryId is > 0 ? subCategoryId.Value : (object)DBNull.Value;
            ins.ExecuteNonQuery();
        }
    }
}
