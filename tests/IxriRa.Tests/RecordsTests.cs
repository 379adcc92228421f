/*
 * Drives the firm's record endpoints end to end over HTTP and checks what comes back. Each test
 * signs in through the shared ServerFixture and creates its records through the API with SendAsync
 * and CreateAsync. A few tests write to or read from the database directly through OpenDb, or
 * check files under AppFolder, to see what the API does not return. The tests assume nothing about
 * the order in which they run, because each one finds its own records by the ids it created or by
 * names it alone uses.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Xunit;

namespace IxriRa.Tests;

// The firm's records through the server, signed in as the owner: clients, case files (spisy), tasks, events,
// time entries, invoices, e-invoices, client import, the export of all data, and support (suggestions, bug
// reports, session log). Each test makes its own clients, so the tests share one server without meeting.
public class RecordsTests : IClassFixture<ServerFixture>
{
    /// <summary>
    /// One fixture instance is built by xUnit and given to every test in this class, so the server,
    /// its database and AppFolder are shared by all of them.
    /// </summary>
    private readonly ServerFixture _server;

    /// <summary>
    /// xUnit passes in the ServerFixture named by IClassFixture.
    /// </summary>
    public RecordsTests(ServerFixture server) => _server = server;

    /// <summary>
    /// Sends one request and returns its status and parsed JSON body, so a test can check a refusal
    /// as easily as a success.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(HttpClient c, HttpMethod method, string path, object? body = null)
    {
        using var req = new HttpRequestMessage(method, path);
        // With no body the request goes out without content, which the e-invoice preview and send
        // endpoints accept.
        if (body is not null) req.Content = JsonContent.Create(body);
        using var r = await c.SendAsync(req);
        string text = await r.Content.ReadAsStringAsync();
        // An empty response body gives a default JsonElement (ValueKind Undefined), and reading a
        // property from it throws. Clone makes the element independent of the JsonDocument it was
        // parsed from.
        return (r.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    /// <summary>
    /// Posts a new record and returns the id the server gave it. Any status other than 200 fails
    /// the test with the path, numeric status and body in the message, for example "/api/tasks →
    /// 400 {...}".
    /// </summary>
    private static async Task<int> CreateAsync(HttpClient c, string path, object body)
    {
        var (status, json) = await SendAsync(c, HttpMethod.Post, path, body);
        Assert.True(status == HttpStatusCode.OK, path + " → " + (int)status + " " + json);
        // Every create endpoint used here answers with an object carrying an "id" property.
        return json.GetProperty("id").GetInt32();
    }

    /// <summary>
    /// Single throws if the id is missing or listed twice, so this lookup also checks that each
    /// client appears exactly once in the list.
    /// </summary>
    private static JsonElement ClientIn(JsonElement clients, int id) =>
        clients.EnumerateArray().Single(c => c.GetProperty("id").GetInt32() == id);

    /// <summary>
    /// Inserts a document row straight into the database because these tests have no upload
    /// endpoint for documents, and returns the new row's id for the link endpoint.
    /// </summary>
    private int AddDocument(string fileName)
    {
        using var conn = _server.OpenDb();
        using var cmd = conn.CreateCommand();
        // last_insert_rowid is SQLite's id of the row just inserted on this connection, so the
        // insert and the select must run in one command on the same connection. The fixed
        // LastModified yields the formatted date checked in the case-file test.
        cmd.CommandText = @"INSERT INTO Documents (FilePath, FileName, LastModified, Category)
                            VALUES (@p, @n, '2026-12-01T10:00:00', 'Zmluvy'); SELECT last_insert_rowid();";
        // The path points into AppFolder/docs, and only the file name is read back through the
        // client documents endpoint.
        cmd.Parameters.AddWithValue("@p", Path.Combine(_server.AppFolder, "docs", fileName));
        cmd.Parameters.AddWithValue("@n", fileName);
        // ExecuteScalar returns last_insert_rowid as a boxed 64-bit integer, which Convert.ToInt32
        // narrows to the id type the API uses.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    // An invoice as the UI saves it; the supplier and buyer carry what a Peppol e-invoice needs.
    private static object InvoicePayload(string number, string clientName, object[] items, int[]? billed = null) => new
    {
        meta = new { number, dateIssued = "2026-12-10", dateDue = "2026-12-24", vs = number, currency = "EUR" },
        supplier = new { name = "Advokátska kancelária Test s.r.o.", street = "Hlavná 1", city = "Bratislava", postalCode = "81101",
                         countryCode = "SK", ico = "12345678", dic = "2023456789", icDph = "SK2023456789", iban = "SK3112000000198742637541" },
        client = new { name = clientName, street = "Dlhá 5", city = "Košice", postalCode = "04001", countryCode = "SK",
                       ico = "87654321", dic = "2029876543", icDph = "SK2029876543" },
        items,
        isVatPayer = true,
        status = "Neuhradená",
        billedTimeEntryIds = billed ?? Array.Empty<int>()
    };

    /// <summary>
    /// One service line: 2 × 100 = 200 net plus 23 % VAT (46) gives 246, the amount checked for
    /// FE-001.
    /// </summary>
    private static readonly object[] Services = { new { description = "Právne služby", quantity = 2, unitPrice = 100, dphRate = 23 } };

    /// <summary>
    /// Covers the whole client lifecycle and the single validation rule on the name.
    /// </summary>
    [Fact]
    public async Task Clients_are_created_updated_listed_and_deleted_and_an_empty_name_is_refused()
    {
        using var c = await _server.SignedInClientAsync();
        int a = await CreateAsync(c, "/api/clients", new { name = "Klient A – Novák s.r.o.", phone = "+421900111222", email = "novak@example.sk" });
        // B starts as Neaktívny, so the update below has to change its status as well as its name.
        int b = await CreateAsync(c, "/api/clients", new { name = "Klient B – Kováčová", status = "Neaktívny" });

        // A name of only spaces is refused just like an empty one, so the server trims before it
        // checks.
        var (refused, error) = await SendAsync(c, HttpMethod.Post, "/api/clients", new { name = "  " });
        Assert.Equal(HttpStatusCode.BadRequest, refused);
        Assert.Equal("Name is required.", error.GetProperty("error").GetString());

        // The update sends every field, and the list below checks each of them.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(c, HttpMethod.Put, $"/api/clients/{b}",
            new { name = "Klient B – Kováčová-Malá", phone = "0905", email = "jana@example.sk", status = "Aktívny" })).Status);

        var (_, list) = await SendAsync(c, HttpMethod.Get, "/api/clients");
        JsonElement ca = ClientIn(list, a), cb = ClientIn(list, b);
        Assert.Equal("+421900111222", ca.GetProperty("phone").GetString());
        // Client A was created without a status and still reads back as Aktívny, so that is the
        // default status.
        Assert.Equal("Aktívny", ca.GetProperty("status").GetString());
        Assert.Equal("Klient B – Kováčová-Malá", cb.GetProperty("name").GetString());
        Assert.Equal("jana@example.sk", cb.GetProperty("email").GetString());

        // After deleting A, B must still be listed: the delete removes only the client it names.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(c, HttpMethod.Delete, $"/api/clients/{a}")).Status);
        (_, list) = await SendAsync(c, HttpMethod.Get, "/api/clients");
        Assert.DoesNotContain(list.EnumerateArray(), x => x.GetProperty("id").GetInt32() == a);
        Assert.Contains(list.EnumerateArray(), x => x.GetProperty("id").GetInt32() == b);
    }

    /// <summary>
    /// Case files (subcategories) belong to one client. This test checks their status and close
    /// date, and documents linked either to the client alone or to one of its case files.
    /// </summary>
    [Fact]
    public async Task Case_files_are_kept_with_their_client_closed_reopened_and_documents_linked_to_them()
    {
        using var c = await _server.SignedInClientAsync();
        int client = await CreateAsync(c, "/api/clients", new { name = "Spisy – Alfa a.s." });
        int dispute = await CreateAsync(c, $"/api/clients/{client}/subcategories",
            new { name = "Spor o dlh", caseNumber = "12C/34/2026", court = "OS Bratislava I", opposingParty = "Dlžník a.s." });
        // This case file is created already closed, with an explicit date that the next update
        // must keep.
        int closed = await CreateAsync(c, $"/api/clients/{client}/subcategories", new { name = "Zmluvy", status = "Uzavretý", closedAt = "2026-11-30" });
        // A case file with an empty name is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(c, HttpMethod.Post, $"/api/clients/{client}/subcategories", new { name = "" })).Status);

        // Closing without a date keeps the stored date; any other status clears it.
        await SendAsync(c, HttpMethod.Put, $"/api/subcategories/{closed}", new { name = "Zmluvy 2026", status = "Uzavretý" });
        // Setting the dispute to Otvorený is the "any other status" case: its closedAt must come
        // back empty.
        await SendAsync(c, HttpMethod.Put, $"/api/subcategories/{dispute}",
            new { name = "Spor o dlh", caseNumber = "12C/34/2026", court = "OS Bratislava I", status = "Otvorený" });
        var (_, spisy) = await SendAsync(c, HttpMethod.Get, $"/api/clients/{client}/subcategories");
        JsonElement z = spisy.EnumerateArray().Single(s => s.GetProperty("id").GetInt32() == closed);
        Assert.Equal("Zmluvy 2026", z.GetProperty("name").GetString());
        // The update closed the file again without sending closedAt, and the stored 2026-11-30
        // survived.
        Assert.Equal("2026-11-30", z.GetProperty("closedAt").GetString());
        JsonElement d = spisy.EnumerateArray().Single(s => s.GetProperty("id").GetInt32() == dispute);
        Assert.Equal("OS Bratislava I", d.GetProperty("court").GetString());
        // A cleared close date comes back as an empty string, not null, so GetString returns "".
        Assert.Equal("", d.GetProperty("closedAt").GetString());

        int doc1 = AddDocument("zaloba.pdf"), doc2 = AddDocument("zmluva.docx");
        // doc1 is linked to the client and to the dispute, doc2 to the client only.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(c, HttpMethod.Put, $"/api/documents/{doc1}/link", new { clientId = client, subCategoryId = dispute })).Status);
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(c, HttpMethod.Put, $"/api/documents/{doc2}/link", new { clientId = client })).Status);
        // An unknown document id gives 404, not an empty success.
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(c, HttpMethod.Put, "/api/documents/999999/link", new { clientId = client })).Status);

        var (_, all) = await SendAsync(c, HttpMethod.Get, $"/api/clients/{client}/documents");
        // The order of the listing is not part of the contract, so the names are sorted before
        // they are compared.
        Assert.Equal(new[] { "zaloba.pdf", "zmluva.docx" }, all.EnumerateArray().Select(x => x.GetProperty("name").GetString()).Order());
        // Filtering by subCategoryId leaves only doc1, the document linked to the dispute.
        var (_, inSpis) = await SendAsync(c, HttpMethod.Get, $"/api/clients/{client}/documents?subCategoryId={dispute}");
        Assert.Equal("zaloba.pdf", Assert.Single(inSpis.EnumerateArray()).GetProperty("name").GetString());
        // LastModified 2026-12-01T10:00:00 is shown as "01. 12. 2026": day and month padded to two
        // digits, with a space after each dot.
        Assert.Equal("01. 12. 2026", inSpis[0].GetProperty("modified").GetString());

        // Unlinking from the client drops the case file too.
        await SendAsync(c, HttpMethod.Put, $"/api/documents/{doc1}/link", new { clientId = (int?)null, subCategoryId = dispute });
        (_, all) = await SendAsync(c, HttpMethod.Get, $"/api/clients/{client}/documents");
        // Only doc2 is left: doc1 lost its client even though the request still named the dispute.
        Assert.Equal("zmluva.docx", Assert.Single(all.EnumerateArray()).GetProperty("name").GetString());

        // Deleting the closed case file leaves the dispute as the client's only one.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(c, HttpMethod.Delete, $"/api/subcategories/{closed}")).Status);
        (_, spisy) = await SendAsync(c, HttpMethod.Get, $"/api/clients/{client}/subcategories");
        Assert.Equal(dispute, Assert.Single(spisy.EnumerateArray()).GetProperty("id").GetInt32());
    }

    /// <summary>
    /// Tasks are checked for validation, priority limits and nesting under the client's case file.
    /// Events are checked for their client links, both with and without a case file.
    /// </summary>
    [Fact]
    public async Task Tasks_and_events_are_created_listed_updated_and_deleted()
    {
        using var c = await _server.SignedInClientAsync();
        int client = await CreateAsync(c, "/api/clients", new { name = "Úlohy – Beta s.r.o." });
        int other = await CreateAsync(c, "/api/clients", new { name = "Úlohy – Gama s.r.o." });
        int spis = await CreateAsync(c, $"/api/clients/{client}/subcategories", new { name = "Vymáhanie" });

        // t1 sits in the Vymáhanie case file with priority 5, which is within range and kept.
        int t1 = await CreateAsync(c, "/api/tasks", new { title = "Podať žalobu", clientId = client, subCategoryId = spis, urgent = true, deadline = "2026-12-20", priority = 5 });
        int t2 = await CreateAsync(c, "/api/tasks", new { title = "Zavolať klientovi", clientId = client });
        // A task with an empty title is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(c, HttpMethod.Post, "/api/tasks", new { title = "" })).Status);
        // 150 is above the top of the range and must come back as 99.
        await SendAsync(c, HttpMethod.Put, $"/api/tasks/{t2}", new { title = "Zavolať klientovi – hotovo", done = true, priority = 150 });

        var (_, tasks) = await SendAsync(c, HttpMethod.Get, "/api/tasks");
        JsonElement a = tasks.EnumerateArray().Single(t => t.GetProperty("id").GetInt32() == t1);
        // The task list joins in the case file's name and the client's name instead of returning
        // only their ids.
        Assert.Equal("Vymáhanie", a.GetProperty("subCategoryName").GetString());
        Assert.Equal("Úlohy – Beta s.r.o.", a.GetProperty("client").GetString());
        JsonElement b = tasks.EnumerateArray().Single(t => t.GetProperty("id").GetInt32() == t2);
        Assert.True(b.GetProperty("done").GetBoolean());
        Assert.Equal(99, b.GetProperty("priority").GetInt32());   // clamped to 0..99
        var (_, clients) = await SendAsync(c, HttpMethod.Get, "/api/clients");
        // The clients list nests each case file's tasks under it. [0] is safe because this client
        // has only the one case file, and t1 is its only task since t2 has no case file.
        Assert.Equal(t1, ClientIn(clients, client).GetProperty("subCategories")[0].GetProperty("tasks")[0].GetProperty("id").GetInt32());
        // Deleting t2 removes it from the task list.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(c, HttpMethod.Delete, $"/api/tasks/{t2}")).Status);
        (_, tasks) = await SendAsync(c, HttpMethod.Get, "/api/tasks");
        Assert.DoesNotContain(tasks.EnumerateArray(), t => t.GetProperty("id").GetInt32() == t2);

        // Month is 0-based; the spis is kept only on the link of the client it belongs to.
        int e1 = await CreateAsync(c, "/api/events", new
        {
            title = "Pojednávanie", day = 15, month = 11, year = 2026, startTime = "09:00", endTime = "10:30", location = "OS BA I",
            clients = new[] { new { clientId = client, subCategoryId = spis }, new { clientId = other, subCategoryId = spis } }
        });
        // e2 is given a date string instead of day/month/year, and a plain clientIds list instead
        // of client links.
        int e2 = await CreateAsync(c, "/api/events", new { title = "Porada", date = "2026-12-18", startTime = "14:00", clientIds = new[] { other } });
        // The update replaces the event's clients: other is dropped and client is added.
        await SendAsync(c, HttpMethod.Put, $"/api/events/{e2}", new { title = "Porada tímu", date = "2026-12-18", startTime = "15:00", clientIds = new[] { client } });

        var (_, events) = await SendAsync(c, HttpMethod.Get, "/api/events");
        JsonElement ev1 = events.EnumerateArray().Single(e => e.GetProperty("id").GetInt32() == e1);
        // Month 11 goes in and comes out unchanged, so it stays 0-based (December) in both
        // directions.
        Assert.Equal(11, ev1.GetProperty("month").GetInt32());
        var links = ev1.GetProperty("links").EnumerateArray()
            .ToDictionary(l => l.GetProperty("clientId").GetInt32(), l => l.GetProperty("subCategoryId").GetInt32());
        Assert.Equal(spis, links[client]);
        // Case file spis belongs to client, not to other, so other's link comes back with 0,
        // meaning no case file.
        Assert.Equal(0, links[other]);
        JsonElement ev2 = events.EnumerateArray().Single(e => e.GetProperty("id").GetInt32() == e2);
        Assert.Equal("Porada tímu", ev2.GetProperty("title").GetString());
        // Only the client from the update is left on e2, which shows the client links were
        // replaced, not added to.
        Assert.Equal(new[] { client }, ev2.GetProperty("clientIds").EnumerateArray().Select(x => x.GetInt32()));

        var (_, clientEvents) = await SendAsync(c, HttpMethod.Get, $"/api/clients/{client}/events");
        // Both events are linked to the client: e1 from creation, e2 from the update.
        Assert.Equal(new[] { e1, e2 }, clientEvents.EnumerateArray().Select(e => e.GetProperty("id").GetInt32()).Order());
        var (_, spisEvents) = await SendAsync(c, HttpMethod.Get, $"/api/clients/{client}/events?subCategoryId={spis}");
        // Only e1 carries the spis link, so the case file filter leaves just that event.
        Assert.Equal(e1, Assert.Single(spisEvents.EnumerateArray()).GetProperty("id").GetInt32());

        // Deleting e1 removes it from the event list.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(c, HttpMethod.Delete, $"/api/events/{e1}")).Status);
        (_, events) = await SendAsync(c, HttpMethod.Get, "/api/events");
        Assert.DoesNotContain(events.EnumerateArray(), e => e.GetProperty("id").GetInt32() == e1);
    }

    /// <summary>
    /// Time entries can be changed freely until they are marked billed. After that both edit and
    /// delete answer 409 Conflict.
    /// </summary>
    [Fact]
    public async Task Time_entries_are_logged_edited_billed_and_then_locked()
    {
        using var c = await _server.SignedInClientAsync();
        int client = await CreateAsync(c, "/api/clients", new { name = "Čas – Delta s.r.o." });
        // 90 minutes at 80 per hour, with an explicit start time.
        int te1 = await CreateAsync(c, "/api/time-entries", new { clientId = client, description = "Štúdium spisu", startedAt = "2026-12-01T09:00:00", durationMinutes = 90, hourlyRate = 80.0 });
        // subCategoryId 0 means no case file and is accepted.
        int te2 = await CreateAsync(c, "/api/time-entries", new { clientId = client, description = "Konzultácia", durationMinutes = 30, hourlyRate = 80.0, subCategoryId = 0 });
        // A duration of 0 is refused, and so is an entry without a client on the next line.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(c, HttpMethod.Post, "/api/time-entries", new { clientId = client, durationMinutes = 0 })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(c, HttpMethod.Post, "/api/time-entries", new { durationMinutes = 10 })).Status);

        // The edit changes description, minutes and rate, and the unbilled listing below shows the
        // first two.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(c, HttpMethod.Put, $"/api/time-entries/{te2}", new { description = "Konzultácia osobne", durationMinutes = 45, hourlyRate = 90.0 })).Status);
        // The reply counts the entries it marked: 1 for the one id sent.
        var (_, billed) = await SendAsync(c, HttpMethod.Post, "/api/time-entries/mark-billed", new { ids = new[] { te1 } });
        Assert.Equal(1, billed.GetProperty("updated").GetInt32());
        // An empty list of ids is refused rather than answered with updated = 0.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(c, HttpMethod.Post, "/api/time-entries/mark-billed", new { ids = Array.Empty<int>() })).Status);

        // A billed entry can no longer be changed or deleted.
        Assert.Equal(HttpStatusCode.Conflict, (await SendAsync(c, HttpMethod.Put, $"/api/time-entries/{te1}", new { durationMinutes = 5 })).Status);
        Assert.Equal(HttpStatusCode.Conflict, (await SendAsync(c, HttpMethod.Delete, $"/api/time-entries/{te1}")).Status);

        // unbilledOnly leaves te2 only, since te1 is billed. The duration field here is named
        // durationMin, not durationMinutes.
        var (_, open) = await SendAsync(c, HttpMethod.Get, $"/api/clients/{client}/time-entries?unbilledOnly=true");
        JsonElement e2 = Assert.Single(open.EnumerateArray());
        Assert.Equal(te2, e2.GetProperty("id").GetInt32());
        Assert.Equal(45, e2.GetProperty("durationMin").GetInt32());
        Assert.Equal("Konzultácia osobne", e2.GetProperty("description").GetString());

        // Deleting the unbilled te2 succeeds, which leaves te1 still marked billed in the full
        // listing.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(c, HttpMethod.Delete, $"/api/time-entries/{te2}")).Status);
        var (_, all) = await SendAsync(c, HttpMethod.Get, $"/api/clients/{client}/time-entries");
        Assert.True(Assert.Single(all.EnumerateArray()).GetProperty("billed").GetBoolean());
    }

    /// <summary>
    /// Invoices link time entries through billedTimeEntryIds, compute their totals with VAT, and
    /// free the entries again when those links are dropped or the invoice is deleted.
    /// </summary>
    [Fact]
    public async Task Invoices_are_saved_summed_renumbered_and_deleted_and_deleting_one_frees_its_time_entries()
    {
        using var c = await _server.SignedInClientAsync();
        const string name = "Faktúry – Epsilon s.r.o.";
        int client = await CreateAsync(c, "/api/clients", new { name });
        // te is 60 minutes at 100 per hour, billed on FE-001 below.
        int te = await CreateAsync(c, "/api/time-entries", new { clientId = client, description = "Zastupovanie", durationMinutes = 60, hourlyRate = 100.0 });

        // The buyer is matched to the client by name, whatever its (ASCII) case; a line without a VAT rate counts as 0 %.
        int inv1 = await CreateAsync(c, "/api/invoices", InvoicePayload("FE-001", "Faktúry – EPSILON S.R.O.", Services, new[] { te }));
        // With a null dphRate the line counts as 0 %: 1 × 50 = 50.
        int inv2 = await CreateAsync(c, "/api/invoices", InvoicePayload("FE-002", name,
            new object[] { new { description = "Kolok", quantity = 1, unitPrice = 50, dphRate = (double?)null } }));

        var (_, entries) = await SendAsync(c, HttpMethod.Get, $"/api/clients/{client}/time-entries");
        // Saving FE-001 with te in billedTimeEntryIds sets the entry's invoiceId to that invoice.
        Assert.Equal(inv1, Assert.Single(entries.EnumerateArray()).GetProperty("invoiceId").GetInt32());

        var (_, clientInvoices) = await SendAsync(c, HttpMethod.Get, $"/api/clients/{client}/invoices");
        var amounts = clientInvoices.EnumerateArray().ToDictionary(i => i.GetProperty("id").GetInt32(), i => i.GetProperty("amount").GetDouble());
        // 2 × 100 × 1.23 = 246, compared to 2 decimal places.
        Assert.Equal(246.0, amounts[inv1], 2);
        Assert.Equal(50.0, amounts[inv2], 2);

        // The update renumbers FE-002 and doubles the quantity: 2 × 50 at 0 % = 100.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(c, HttpMethod.Put, $"/api/invoices/{inv2}", InvoicePayload("FE-002-B", name,
            new object[] { new { description = "Kolok", quantity = 2, unitPrice = 50, dphRate = 0 } }))).Status);
        var (_, summary) = await SendAsync(c, HttpMethod.Get, "/api/invoices/summary");
        JsonElement s2 = summary.EnumerateArray().Single(i => i.GetProperty("id").GetInt32() == inv2);
        Assert.Equal("FE-002-B", s2.GetProperty("invoiceNumber").GetString());
        Assert.Equal(100.0, s2.GetProperty("amount").GetDouble(), 2);
        // The summary shows the client's stored name even though FE-001 wrote the buyer's name in
        // capitals.
        Assert.Equal(name, s2.GetProperty("client").GetString());

        // An entry left out of the invoice's new list of billed entries is free again.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(c, HttpMethod.Put, $"/api/invoices/{inv1}",
            InvoicePayload("FE-001", name, Services, Array.Empty<int>()))).Status);
        (_, entries) = await SendAsync(c, HttpMethod.Get, $"/api/clients/{client}/time-entries?unbilledOnly=true");
        // te is unbilled again after the update with an empty list, and the next update links it
        // back to FE-001.
        Assert.Equal(te, Assert.Single(entries.EnumerateArray()).GetProperty("id").GetInt32());
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(c, HttpMethod.Put, $"/api/invoices/{inv1}",
            InvoicePayload("FE-001", name, Services, new[] { te }))).Status);

        // The full list returns each invoice in the saved payload's shape, with the database id as
        // dbId and the number under meta.
        var (_, full) = await SendAsync(c, HttpMethod.Get, "/api/invoices");
        JsonElement p2 = full.EnumerateArray().Single(i => i.GetProperty("dbId").GetInt32() == inv2);
        Assert.Equal("FE-002-B", p2.GetProperty("meta").GetProperty("number").GetString());

        // Deleting FE-001 also frees te, so it shows up among the unbilled entries again.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(c, HttpMethod.Delete, $"/api/invoices/{inv1}")).Status);
        (_, summary) = await SendAsync(c, HttpMethod.Get, "/api/invoices/summary");
        Assert.DoesNotContain(summary.EnumerateArray(), i => i.GetProperty("id").GetInt32() == inv1);
        (_, entries) = await SendAsync(c, HttpMethod.Get, $"/api/clients/{client}/time-entries?unbilledOnly=true");
        Assert.Equal(te, Assert.Single(entries.EnumerateArray()).GetProperty("id").GetInt32());
    }

    /// <summary>
    /// An e-invoice is built as UBL XML, validated, stored on export and then sent. With no access
    /// point connected, sending only reports the manual route.
    /// </summary>
    [Fact]
    public async Task E_invoice_is_previewed_exported_read_back_and_handed_to_the_manual_postman()
    {
        using var c = await _server.SignedInClientAsync();
        // The invoice has no billed time entries, so billed defaults to an empty array.
        int inv = await CreateAsync(c, "/api/invoices", InvoicePayload("EF/2026/7", "eFaktúra – Zeta a.s.", Services));

        var (status, preview) = await SendAsync(c, HttpMethod.Post, $"/api/invoices/{inv}/einvoice/preview");
        Assert.Equal(HttpStatusCode.OK, status);
        // On failure, the list of validation issues becomes the assertion message.
        Assert.True(preview.GetProperty("valid").GetBoolean(), preview.GetProperty("issues").ToString());
        // The invoice number goes into the XML unchanged, slashes included.
        Assert.Contains("<cbc:ID>EF/2026/7</cbc:ID>", preview.GetProperty("xml").GetString());

        // Previewing stores nothing: until an export has run, there is no XML to fetch.
        using (var none = await c.GetAsync($"/api/invoices/{inv}/einvoice/xml"))
            Assert.Equal(HttpStatusCode.NotFound, none.StatusCode);

        using (var export = await c.PostAsync($"/api/invoices/{inv}/einvoice/export", null))
        {
            Assert.Equal(HttpStatusCode.OK, export.StatusCode);
            Assert.Equal("application/xml", export.Content.Headers.ContentType!.MediaType);
            // The slashes in the number become underscores in the download name: EF/2026/7 turns
            // into eFaktura_EF_2026_7.xml.
            Assert.Equal("eFaktura_EF_2026_7.xml", export.Content.Headers.ContentDisposition!.FileName);
        }
        // After the export the stored XML can be fetched, and it uses the UBL Invoice-2 namespace.
        using (var xml = await c.GetAsync($"/api/invoices/{inv}/einvoice/xml"))
            Assert.Contains("urn:oasis:names:specification:ubl:schema:xsd:Invoice-2", await xml.Content.ReadAsStringAsync());
        var (_, list) = await SendAsync(c, HttpMethod.Get, "/api/invoices");
        // The export also records eInvoiceStatus = exported on the invoice.
        Assert.Equal("exported", list.EnumerateArray().Single(i => i.GetProperty("dbId").GetInt32() == inv).GetProperty("eInvoiceStatus").GetString());

        // No access point is connected: the postman keeps the document here and says how to deliver it.
        var (sent, result) = await SendAsync(c, HttpMethod.Post, $"/api/invoices/{inv}/einvoice/send");
        // Sending answers 200 even though nothing was accepted, and the outcome is carried in the
        // body.
        Assert.Equal(HttpStatusCode.OK, sent);
        Assert.Equal("manual-export", result.GetProperty("channel").GetString());
        Assert.False(result.GetProperty("accepted").GetBoolean());
        Assert.Equal("generated", result.GetProperty("status").GetString());
        // The detail names the buyer with the DIČ set in InvoicePayload, 2029876543, after the
        // prefix 0245 and a colon.
        Assert.Contains("0245:2029876543", result.GetProperty("detail").GetString());

        // An unknown invoice id gives 404 for the preview.
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(c, HttpMethod.Post, "/api/invoices/999999/einvoice/preview")).Status);
    }

    [Fact]
    public async Task An_invalid_e_invoice_is_refused_for_export_and_sending_unless_export_is_forced()
    {
        // The second line is a pass-through fee at 0 % next to a 23 % line, and this invoice
        // exists to fail validation.
        using var c = await _server.SignedInClientAsync();
        // A court fee passed through (category O) on the same invoice as taxed services breaks BR-O-11.
        int inv = await CreateAsync(c, "/api/invoices", InvoicePayload("EF/2026/8", "eFaktúra – Eta a.s.", new object[]
        {
            new { description = "Právne služby", quantity = 1, unitPrice = 100, dphRate = 23 },
            new { description = "Súdny poplatok", quantity = 1, unitPrice = 50, dphRate = 0, isPassThrough = true }
        }));

        var (exportStatus, body) = await SendAsync(c, HttpMethod.Post, $"/api/invoices/{inv}/einvoice/export");
        // A failed validation gives 422, and the body lists each issue with its rule name.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, exportStatus);
        Assert.Contains(body.GetProperty("issues").EnumerateArray(), i => i.GetProperty("rule").GetString() == "BR-O-11");
        // Send is refused with 422 as well, and neither refusal stores any XML.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await SendAsync(c, HttpMethod.Post, $"/api/invoices/{inv}/einvoice/send")).Status);
        using (var none = await c.GetAsync($"/api/invoices/{inv}/einvoice/xml"))
            Assert.Equal(HttpStatusCode.NotFound, none.StatusCode);

        // force=true exports despite the issues, and the stored XML can be fetched afterwards.
        using (var forced = await c.PostAsync($"/api/invoices/{inv}/einvoice/export?force=true", null))
            Assert.Equal(HttpStatusCode.OK, forced.StatusCode);
        using (var xml = await c.GetAsync($"/api/invoices/{inv}/einvoice/xml"))
            Assert.Equal(HttpStatusCode.OK, xml.StatusCode);
    }

    /// <summary>
    /// The client import reads the file and suggests a mapping in a preview step, then creates
    /// clients in a commit step, skipping duplicates and blank rows.
    /// </summary>
    [Fact]
    public async Task Clients_are_imported_from_a_Slovak_Excel_CSV_after_a_safety_backup()
    {
        using var c = await _server.SignedInClientAsync();
        // This existing client is the duplicate that the lower-case, double-spaced row in the CSV
        // must be matched against.
        await CreateAsync(c, "/api/clients", new { name = "Import – Jana Malá" });

        // Windows-1250, semicolons, a title line above the header, a quoted comma, a blank row.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        byte[] csv = Encoding.GetEncoding(1250).GetBytes(
            "Zoznam klientov\r\nMeno;Telefón;E-mail;Stav\r\nImport – Alfa s.r.o.;0901 111 222;alfa@example.sk;Aktívny\r\n" +
            "\"Import – Beta, a.s.\";0902;beta@example.sk;\r\nimport –  jana malá;;;\r\n;;;\r\n");
        // The upload goes in the multipart field "file".
        using var form = new MultipartFormDataContent { { new ByteArrayContent(csv), "file", "klienti.csv" } };
        using var r = await c.PostAsync("/api/import/clients/preview", form);
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        JsonElement preview = JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;
        // The preview reports the encoding and delimiter it detected in the raw bytes.
        Assert.Equal("windows-1250", preview.GetProperty("encoding").GetString());
        Assert.Equal(";", preview.GetProperty("delimiter").GetString());
        // The header words Meno, Telefón, E-mail and Stav map to name, phone, email and status.
        Assert.Equal(new[] { "name", "phone", "email", "status" }, preview.GetProperty("suggested").EnumerateArray().Select(x => x.GetString()));
        // Three data rows: the title line and header are not counted, and neither is the trailing
        // ;;; row.
        Assert.Equal(3, preview.GetProperty("total").GetInt32());
        // The quoted "Import – Beta, a.s." stays in one cell despite its comma.
        Assert.Equal("Import – Beta, a.s.", preview.GetProperty("rows")[1][0].GetString());

        // A mapping without a name column is refused.
        var (refused, _) = await SendAsync(c, HttpMethod.Post, "/api/import/clients/commit",
            new { mapping = new[] { "phone", "email" }, rows = new[] { new[] { "1", "2" } } });
        Assert.Equal(HttpStatusCode.BadRequest, refused);

        // A row holding only a space is added to check that the commit counts blank rows too.
        string[][] rows = preview.GetProperty("rows").Deserialize<string[][]>()!.Append(new[] { " ", "", "", "" }).ToArray();
        var (status, result) = await SendAsync(c, HttpMethod.Post, "/api/import/clients/commit",
            new { mapping = preview.GetProperty("suggested"), rows, skipDuplicates = true });
        Assert.Equal(HttpStatusCode.OK, status);
        // Alfa and Beta are created, the Jana Malá row is skipped as a duplicate of the existing
        // client, and the added row is counted as blank.
        Assert.Equal(2, result.GetProperty("created").GetInt32());
        Assert.Equal(1, result.GetProperty("skipped").GetInt32());
        Assert.Equal(1, result.GetProperty("blank").GetInt32());
        // The commit first writes a backup under backups/manual and returns its file name.
        Assert.True(File.Exists(Path.Combine(_server.AppFolder, "backups", "manual", result.GetProperty("backup").GetString()!)));

        var (_, clients) = await SendAsync(c, HttpMethod.Get, "/api/clients");
        JsonElement beta = clients.EnumerateArray().Single(x => x.GetProperty("name").GetString() == "Import – Beta, a.s.");
        Assert.Equal("beta@example.sk", beta.GetProperty("email").GetString());
        // Beta's status cell was empty, so the client gets the default Aktívny.
        Assert.Equal("Aktívny", beta.GetProperty("status").GetString());
        // Exactly one client matches Jana Malá ignoring case, so the duplicate row did not create
        // a second one.
        Assert.Single(clients.EnumerateArray(), x => x.GetProperty("name").GetString()!.Contains("Jana Malá", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Exporting all data either goes through a save dialog or, with download = true, comes back as
    /// a zip in the response.
    /// </summary>
    [Fact]
    public async Task All_firm_data_is_exported_as_a_download_and_the_save_dialog_cancel_saves_nothing()
    {
        using var c = await _server.SignedInClientAsync();
        int client = await CreateAsync(c, "/api/clients", new { name = "Export – Théta s.r.o." });
        await CreateAsync(c, $"/api/clients/{client}/subcategories", new { name = "Export – spis" });

        // This machine's caller gets the save dialog, which the desktop stand-in answers with Cancel.
        var (status, cancelled) = await SendAsync(c, HttpMethod.Post, "/api/export/all-data", new { title = "Export" });
        Assert.Equal(HttpStatusCode.OK, status);
        // A cancelled dialog is still a 200, with cancelled = true in the body.
        Assert.True(cancelled.GetProperty("cancelled").GetBoolean());

        using var r = await c.PostAsJsonAsync("/api/export/all-data", new { download = true });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Equal("application/zip", r.Content.Headers.ContentType!.MediaType);
        // The whole response is read into memory so that ZipArchive can seek through it.
        using var zip = new ZipArchive(new MemoryStream(await r.Content.ReadAsByteArrayAsync()));
        Assert.Contains(zip.Entries, e => e.FullName == "README.txt");
        // Entries are read as UTF-8, and GetEntry is null for a missing entry, so a missing file
        // fails on the dereference.
        string Read(string name) => new StreamReader(zip.GetEntry(name)!.Open(), Encoding.UTF8).ReadToEnd();
        Assert.Contains("Export – Théta s.r.o.", Read("klienti.csv"));
        Assert.Contains("Export – spis", Read("spisy.csv"));
    }

    /// <summary>
    /// Suggestions and bug reports are posted as multipart forms, stored with their files and logs,
    /// and listed back.
    /// </summary>
    [Fact]
    public async Task Suggestions_and_bug_reports_are_stored_with_attachments_and_stay_queued_while_the_vendor_refuses()
    {
        using var c = await _server.SignedInClientAsync();
        // Two files are attached, and only the .txt one may be kept.
        using (var form = new MultipartFormDataContent
        {
            { new StringContent("Tmavý režim"), "header" }, { new StringContent("Prosím o tmavý režim."), "description" },
            { new StringContent("language"), "category" },
            { new ByteArrayContent(Encoding.UTF8.GetBytes("obrazovka")), "files", "obrazovka.txt" },
            { new ByteArrayContent(new byte[] { 0x4D, 0x5A }), "files", "program.exe" }
        })
        {
            using var r = await c.PostAsync("/api/support/suggestions", form);
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        }
        // A suggestion with an empty header is refused.
        using (var form = new MultipartFormDataContent { { new StringContent(""), "header" }, { new StringContent("bez hlavičky"), "description" } })
        {
            using var r = await c.PostAsync("/api/support/suggestions", form);
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        }
        // frontendLog is added to the end of the stored bug report log.
        using (var form = new MultipartFormDataContent
        {
            { new StringContent("Pád pri exporte"), "header" }, { new StringContent("Program spadol."), "description" },
            { new StringContent("[ui] klik na export"), "frontendLog" }
        })
        {
            using var r = await c.PostAsync("/api/support/bug-reports", form);
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        }

        var (_, suggestions) = await SendAsync(c, HttpMethod.Get, "/api/support/suggestions");
        JsonElement s = suggestions.EnumerateArray().Single(x => x.GetProperty("header").GetString() == "Tmavý režim");
        Assert.Equal("language", s.GetProperty("category").GetString());
        // The stored suggestion reads back as status sent.
        Assert.Equal("sent", s.GetProperty("status").GetString());
        var (_, bugs) = await SendAsync(c, HttpMethod.Get, "/api/support/bug-reports");
        Assert.Contains(bugs.EnumerateArray(), x => x.GetProperty("header").GetString() == "Pád pri exporte");

        // Only the allowed file type is kept, in the support folder beside the data.
        string[] saved = Directory.GetFiles(Path.Combine(_server.AppFolder, "support", "suggestions"), "*", SearchOption.AllDirectories);
        // The .exe attachment is dropped, so a single file is left in the suggestions folder or
        // its subfolders.
        Assert.Equal("obrazovka.txt", Path.GetFileName(Assert.Single(saved)));

        using var conn = _server.OpenDb();
        using (var cmd = conn.CreateCommand())
        {
            // The bug report's log and ids are not in the API listing, so they are read straight
            // from the database.
            cmd.CommandText = "SELECT LogText, AdminId, ClientKey FROM BugReports WHERE Header = 'Pád pri exporte'";
            using var rd = cmd.ExecuteReader();
            Assert.True(rd.Read());
            string log = rd.GetString(0);
            // The log starts with the server's own log, including its startup entries, and ends
            // with the text sent as frontendLog.
            Assert.StartsWith("=== BACKEND LOG ===", log);
            Assert.Contains("[STARTUP]", log);
            Assert.EndsWith("[ui] klik na export", log);
            Assert.True(rd.IsDBNull(1));         // not relayed: still queued
            // ClientKey is filled even though the report has not been relayed.
            Assert.False(rd.IsDBNull(2));
        }

        using var sessionLog = await c.GetAsync("/api/support/session-log");
        Assert.Equal(HttpStatusCode.OK, sessionLog.StatusCode);
        // The session log records that the bug report was filed.
        Assert.Contains("[SUPPORT] Bug report", await sessionLog.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Deleting a client that has case files, tasks, event links, time entries, a linked document
    /// and an invoice still succeeds.
    /// </summary>
    [Fact]
    public async Task A_client_with_case_files_linked_events_time_entries_and_invoices_can_be_deleted()
    {
        using var c = await _server.SignedInClientAsync();
        const string name = "Mazanie – Iota s.r.o.";
        int client = await CreateAsync(c, "/api/clients", new { name });
        int other = await CreateAsync(c, "/api/clients", new { name = "Mazanie – Kappa s.r.o." });
        int spis = await CreateAsync(c, $"/api/clients/{client}/subcategories", new { name = "Spor" });
        int spis2 = await CreateAsync(c, $"/api/clients/{client}/subcategories", new { name = "Iný spor" });
        await CreateAsync(c, "/api/tasks", new { title = "Úloha v spise", clientId = client, subCategoryId = spis });
        int ev = await CreateAsync(c, "/api/events", new { title = "Pojednávanie", date = "2026-12-21", startTime = "10:00",
            clients = new[] { new { clientId = client, subCategoryId = spis }, new { clientId = other, subCategoryId = 0 } } });
        // te is logged on spis2, which is deleted next while the entry still sits on it.
        int te = await CreateAsync(c, "/api/time-entries", new { clientId = client, subCategoryId = spis2, description = "Práca", durationMinutes = 20, hourlyRate = 50.0 });
        int doc = AddDocument("mazanie.pdf");
        await SendAsync(c, HttpMethod.Put, $"/api/documents/{doc}/link", new { clientId = client, subCategoryId = spis });
        // The invoice bills te and names the client as buyer.
        int inv = await CreateAsync(c, "/api/invoices", InvoicePayload("DEL-1", name, Services, new[] { te }));

        // A case file with time logged on it: the entry stays with the client.
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(c, HttpMethod.Delete, $"/api/subcategories/{spis2}")).Status);
        var (_, entries) = await SendAsync(c, HttpMethod.Get, $"/api/clients/{client}/time-entries");
        // The entry now has subCategoryId 0: it stayed with the client and only lost its case
        // file.
        Assert.Equal(0, Assert.Single(entries.EnumerateArray()).GetProperty("subCategoryId").GetInt32());

        Assert.Equal(HttpStatusCode.OK, (await SendAsync(c, HttpMethod.Delete, $"/api/clients/{client}")).Status);
        var (_, clients) = await SendAsync(c, HttpMethod.Get, "/api/clients");
        Assert.DoesNotContain(clients.EnumerateArray(), x => x.GetProperty("id").GetInt32() == client);
        var (_, events) = await SendAsync(c, HttpMethod.Get, "/api/events");
        // The event is kept, now linked to other alone.
        Assert.Equal(new[] { other }, events.EnumerateArray().Single(e => e.GetProperty("id").GetInt32() == ev)
            .GetProperty("clientIds").EnumerateArray().Select(x => x.GetInt32()));
        var (_, summary) = await SendAsync(c, HttpMethod.Get, "/api/invoices/summary");
        // The invoice is kept, and the summary shows an empty client for it.
        Assert.Equal("", summary.EnumerateArray().Single(i => i.GetProperty("id").GetInt32() == inv).GetProperty("client").GetString());
    }
}
