/*
 * Drives the document features through the HTTP API of a running server: search, the document
 * list, ingestion, OCR, re-extraction, embeddings, opening files, link checks, health and repair.
 * DocumentsFixture writes the sample files, stores the documents folder in AppSettings and
 * restarts the server, so that start-up ingestion and background OCR process them; it then waits
 * until OCR is finished. All tests in DocumentsTests share that one server and folder, so any test
 * that moves files puts them back in a finally block. DocumentsOcrMissingTests runs its own server
 * with empty language data. Docs builds the docx, ASiC-E and PDF bytes.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Docnet.Core;
using Docnet.Core.Models;
using Xunit;

namespace IxriRa.Tests;

// Documents (issue 6): search, the document list, folder ingestion (also at start-up), OCR (backlog and on demand),
// re-extraction, embeddings against the Ollama stand-in, open / open by path / recent files, document links,
// health and repair. Every document is made here: a text file, a docx, a PDF with text, a PDF holding only a
// scanned page, an ASiC-E container.
public class DocumentsTests : IClassFixture<DocumentsTests.DocumentsFixture>
{
    private readonly DocumentsFixture _d;
    public DocumentsTests(DocumentsFixture d) => _d = d;
    private ServerFixture F => _d.Server;

    [Fact]
    public async Task Search_finds_text_docx_pdf_and_scanned_documents_file_names_and_clients()
    {
        using var c = await F.SignedInClientAsync();
        using (var conn = F.OpenDb())
        {
            using var cmd = conn.CreateCommand();
            // A client row, so that client matches can appear alongside documents in the results.
            cmd.CommandText = "INSERT INTO Clients (Name, CreatedAt) VALUES ('Jozef Mrkvička', datetime('now'))";
            cmd.ExecuteNonQuery();
        }

        // Full text (FTS, or the embedding ranking once embeddings exist) — the scan is found through its OCR text.
        using var r = await c.GetAsync("/api/search?q=" + Uri.EscapeDataString("exekútor"));
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        // Only the header's presence is checked here; its value is checked in the test without
        // language data.
        Assert.True(r.Headers.Contains("X-Ocr-Pending"));
        var first = (await Json(r)).EnumerateArray().First();
        Assert.Equal("sken_uznesenie.pdf", first.GetProperty("fileName").GetString());

        // One query per remaining format: docx, plain text and the file inside the ASiC-E
        // container.
        foreach (var (q, file) in new[] { ("Kováčová", "plnomocenstvo.docx"), ("Obchodnej", "zmluva_o_najme.txt"), ("Octavia", "podpisana_zmluva.asice") })
        {
            var docs = await SearchAsync(c, q);
            Assert.Contains(docs, d => d.GetProperty("fileName").GetString() == file);
        }

        // Several keywords (LIKE scan, accents ignored) reach words FTS does not split out.
        var multi = await SearchAsync(c, "x", "nájom", "rozvod");
        Assert.Contains(multi, d => d.GetProperty("fileName").GetString() == "zmluva_o_najme.txt");
        Assert.Contains(multi, d => d.GetProperty("fileName").GetString() == "plnomocenstvo.docx");

        // The file-name scan of the configured folder finds files ingestion does not read, with a stable negative id.
        var byName = (await SearchAsync(c, "tabulka")).Single(d => d.GetProperty("fileName").GetString() == "tabulka_poplatkov.xlsx");
        Assert.True(byName.GetProperty("id").GetInt32() < 0);

        // Matching clients come with the documents.
        using var rc = await c.GetAsync("/api/search?q=Mrkvi");
        Assert.Contains((await Json(rc)).EnumerateArray(), e => e.GetProperty("type").GetString() == "client");

        using var stats = await c.GetAsync("/api/ocr-stats");
        // At least the five documents ingested from the documents folder.
        Assert.True((await Json(stats)).GetProperty("total").GetInt64() >= 5);
    }

    [Fact]
    public async Task Search_keeps_to_the_configured_folders_and_needs_a_query()
    {
        using var c = await F.SignedInClientAsync();
        string outside = _d.NewFolder("mimo");
        File.WriteAllText(Path.Combine(outside, "tajne.txt"), "Dokument mimo archívu: heslo Kvetinovo.");
        // The folder is ingested, so its file is stored. It is neither the documents folder nor an
        // extra path, so search must not return it.
        using (var r = await c.PostAsJsonAsync("/api/ingest", new { path = outside }))
            Assert.Equal(1, (await Json(r)).GetProperty("saved").GetInt32());

        Assert.DoesNotContain(await SearchAsync(c, "Kvetinovo"), d => d.GetProperty("fileName").GetString() == "tajne.txt");
        // An empty q is rejected with 400.
        using var bad = await c.GetAsync("/api/search?q=");
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    [Fact]
    public async Task Document_list_shows_the_database_or_the_files_of_one_folder()
    {
        using var c = await F.SignedInClientAsync();
        // Without a path, the list comes from the Documents table.
        var all = (await Json(await c.GetAsync("/api/documents"))).EnumerateArray().ToList();
        Assert.Contains(all, d => d.GetProperty("name").GetString() == "rozsudok.pdf");
        // The scan was read by the background OCR; its text reached the document cache (DocumentCompleted).
        var scan = all.Single(d => d.GetProperty("name").GetString() == "sken_uznesenie.pdf");
        // Contrast with the test without language data, where the pending scan has aiCatLive true
        // and an empty excerpt.
        Assert.False(scan.GetProperty("aiCatLive").GetBoolean());
        Assert.Contains("UZNESENIE", scan.GetProperty("aiExcerpt").GetString());

        // With a path, the list shows that folder's files on disk, including the xlsx that is not
        // in the database.
        string url = "/api/documents?path=" + Uri.EscapeDataString(_d.DocsFolder);
        var files1 = (await Json(await c.GetAsync(url))).EnumerateArray().ToList();
        var files2 = (await Json(await c.GetAsync(url))).EnumerateArray().ToList();
        Assert.Contains(files1, f => f.GetProperty("name").GetString() == "tabulka_poplatkov.xlsx");
        // Two requests must yield the same ids in the same order.
        Assert.Equal(files1.Select(f => f.GetProperty("id").GetInt32()), files2.Select(f => f.GetProperty("id").GetInt32()));
        // An unknown folder still answers with success, just with an empty array.
        Assert.Empty((await Json(await c.GetAsync("/api/documents?path=/nie/je/tu"))).EnumerateArray());
    }

    [Fact]
    public async Task Ingest_reads_a_folder_skips_unchanged_files_and_defers_scans_to_ocr()
    {
        using var c = await F.SignedInClientAsync();
        // The start-up ingestion already read the documents folder.
        using (var conn = F.OpenDb())
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM Documents WHERE FilePath LIKE @p";
            cmd.Parameters.AddWithValue("@p", Path.Combine(_d.DocsFolder, "%"));
            // Five rows for six files: the plain-text xlsx is never stored.
            Assert.Equal(5L, (long)cmd.ExecuteScalar()!);
        }

        string folder = _d.NewFolder("novy");
        File.WriteAllText(Path.Combine(folder, "poznamka.txt"), "Poznámka k spisu 12C/34/2026.");
        File.WriteAllBytes(Path.Combine(folder, "sken2.pdf"), Docs.ScannedPdf("PREDVOLANIE", "Pojednavanie sa kona v pondelok"));
        var first = await Json(await c.PostAsJsonAsync("/api/ingest", new { path = folder }));
        // Both files are saved, and the scan among them is deferred to the OCR queue.
        Assert.Equal(2, first.GetProperty("saved").GetInt32());
        Assert.Equal(1, first.GetProperty("deferredOcr").GetInt32());
        // Waits for OCR, so that the second ingest does not race the background pass on the scan.
        await _d.WaitForOcrAsync(c);

        var again = await Json(await c.PostAsJsonAsync("/api/ingest", new { path = folder }));
        // Neither file changed, so both are counted as skipped and none as saved.
        Assert.Equal(0, again.GetProperty("saved").GetInt32());
        Assert.Equal(2, again.GetProperty("skipped").GetInt32());

        // A missing path and a folder that does not exist both give 400.
        using var noPath = await c.PostAsJsonAsync("/api/ingest", new { });
        Assert.Equal(HttpStatusCode.BadRequest, noPath.StatusCode);
        using var missing = await c.PostAsJsonAsync("/api/ingest", new { path = Path.Combine(folder, "nie") });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
    }

    [Fact]
    public async Task Ocr_on_demand_and_re_extraction_store_the_text_of_one_document()
    {
        using var c = await F.SignedInClientAsync();
        int scanId = _d.DocId("sken_uznesenie.pdf");
        var ocr = await Json(await c.PostAsync($"/api/documents/{scanId}/ocr", null));
        // The text comes from the page image, since the scan has no text layer.
        Assert.Contains("Mrkva", ocr.GetProperty("text").GetString());

        int docxId = _d.DocId("plnomocenstvo.docx");
        var re = await Json(await c.PostAsync($"/api/documents/{docxId}/re-extract", null));
        Assert.Contains("Kováčová", re.GetProperty("text").GetString());
        // For the container, re-extraction returns the text of the file inside it, and search then
        // finds the container by that text.
        var asice = await Json(await c.PostAsync($"/api/documents/{_d.DocId("podpisana_zmluva.asice")}/re-extract", null));
        Assert.Contains("Octavia", asice.GetProperty("text").GetString());
        Assert.Contains(await SearchAsync(c, "Octavia"), d => d.GetProperty("fileName").GetString() == "podpisana_zmluva.asice");
        // Both keep the file's own time, so the next ingest leaves them alone (the scan is not queued for OCR again).
        var again = await Json(await c.PostAsJsonAsync("/api/ingest", new { path = _d.DocsFolder }));
        // Zero saved and zero deferred across the five stored files after both re-extractions.
        Assert.Equal(0, again.GetProperty("saved").GetInt32());
        Assert.Equal(0, again.GetProperty("deferredOcr").GetInt32());

        // A broken file is reported, not stored.
        string folder = _d.NewFolder("poskodene");
        string broken = Path.Combine(folder, "zly.docx");
        File.WriteAllBytes(broken, Docs.Docx("Pôvodný text zmluvy o dielo."));
        // The valid docx is ingested first so that it has a row and an id; only then is it
        // overwritten with plain text.
        await Json(await c.PostAsJsonAsync("/api/ingest", new { path = folder }));
        File.WriteAllText(broken, "toto nie je docx");
        using var bad = await c.PostAsync($"/api/documents/{_d.DocId("zly.docx")}/re-extract", null);
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);

        // A picture whose text came from OCR: no extractor reads it, so its text stays.
        string picture = Path.Combine(folder, "fotka.png");
        // A few bytes under a .png name are enough, since the row and its text are inserted by
        // hand.
        File.WriteAllBytes(picture, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        using var conn = F.OpenDb();
        using var cmd = conn.CreateCommand();
        // The insert and last_insert_rowid run in one command, on one connection.
        cmd.CommandText = "INSERT INTO Documents (FilePath, FileName, ExtractedText) VALUES (@p, 'fotka.png', 'Text z OCR: Hurbanovo'); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("@p", picture);
        long pictureId = (long)cmd.ExecuteScalar()!;
        using (var r = await c.PostAsync($"/api/documents/{pictureId}/re-extract", null))
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        // The earlier failed re-extraction must have left the stored text as it was.
        cmd.CommandText = "SELECT ExtractedText FROM Documents WHERE Id = " + pictureId;
        Assert.Equal("Text z OCR: Hurbanovo", cmd.ExecuteScalar());

        using var none = await c.PostAsync("/api/documents/999999/ocr", null);
        Assert.Equal(HttpStatusCode.NotFound, none.StatusCode);
    }

    [Fact]
    public async Task Embeddings_are_made_once_and_then_rank_the_search_also_after_the_folder_moved()
    {
        using var c = await F.SignedInClientAsync();
        // The last event must be done, with at least five documents indexed and at least one
        // progress event before it.
        var events = await EmbedAsync(c);
        var done = events.Last();
        Assert.Equal("done", done.GetProperty("type").GetString());
        Assert.True(done.GetProperty("indexed").GetInt32() >= 5);
        Assert.Contains(events, e => e.GetProperty("type").GetString() == "progress");
        using (var conn = F.OpenDb())
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT count(DISTINCT DocumentId) FROM DocumentChunks WHERE Embedding IS NOT NULL";
            Assert.True((long)cmd.ExecuteScalar()! >= 5);
        }

        // Nothing new: the second run indexes nothing.
        var second = (await EmbedAsync(c)).Last();
        // With every document already embedded, the second run ends on this message.
        Assert.Equal("Všetky dokumenty sú už zaindexované.", second.GetProperty("message").GetString());

        // Search now ranks by the embedding of the query.
        var ranked = await SearchAsync(c, "nájomné byt");
        // relevancePercent appears once the embedding ranking is in use, and the lease contract
        // must rank first.
        Assert.True(ranked[0].TryGetProperty("relevancePercent", out _));
        Assert.Equal("zmluva_o_najme.txt", ranked[0].GetProperty("fileName").GetString());

        // A folder beside the documents folder whose name begins the same is not part of it.
        string sibling = _d.DocsFolder + "_stare";
        Directory.CreateDirectory(sibling);
        File.WriteAllText(Path.Combine(sibling, "archiv.txt"), "Archívny spis: pozemok v obci Brezovica, vlastník Ján Starý.");
        await Json(await c.PostAsJsonAsync("/api/ingest", new { path = sibling }));
        await EmbedAsync(c);
        Assert.DoesNotContain(await SearchAsync(c, "Brezovica"), d => d.GetProperty("fileName").GetString() == "archiv.txt");

        // The whole folder moved to another disk: relinking to the new root remaps every document under the old one.
        string newRoot = _d.NewFolder("novy_disk"), moved = Path.Combine(newRoot, Path.GetFileName(_d.DocsFolder));
        // The folder keeps its name and moves under newRoot, so only the root part of each stored
        // path changes.
        Directory.Move(_d.DocsFolder, moved);
        try
        {
            var relinked = await Json(await c.PostAsJsonAsync("/api/system/documents/relink", new { root = newRoot }));
            // The response body is the assertion message, so a failure shows the full relink
            // report.
            Assert.True(relinked.GetProperty("remapped").GetInt32() >= 3, relinked.ToString());
            Assert.Equal(0, relinked.GetProperty("unreachable").GetInt32());
            // The ranked search finds them at once, at their new place, without a restart.
            var found = await SearchAsync(c, "nájomné byt");
            Assert.Equal(Path.Combine(moved, "zmluva_o_najme.txt"), found[0].GetProperty("filePath").GetString());
        }
        finally
        {
            // Moves the folder back and relinks to its parent, so the later tests in this class
            // see the original paths.
            Directory.Move(moved, _d.DocsFolder);
            using var back = await c.PostAsJsonAsync("/api/system/documents/relink", new { root = Path.GetDirectoryName(_d.DocsFolder) });
        }
    }

    [Fact]
    public async Task Open_keeps_recent_files_and_open_by_path_takes_only_document_types()
    {
        using var c = await F.SignedInClientAsync();
        int pdfId = _d.DocId("rozsudok.pdf");
        using (var r = await c.PostAsync($"/api/documents/{pdfId}/open", null))
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        // An ASiC-E container opens as the signed document inside it.
        using (var r = await c.PostAsync($"/api/documents/{_d.DocId("podpisana_zmluva.asice")}/open", null))
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        // The opener's log must show the PDF's full path. For the container it must show the inner
        // file's name, because the signed document inside is opened instead.
        await _d.WaitForOpenedAsync(Path.Combine(_d.DocsFolder, "rozsudok.pdf"));
        await _d.WaitForOpenedAsync("kupna_zmluva.txt");

        var recent = (await Json(await c.GetAsync("/api/recent-files"))).EnumerateArray().ToList();
        Assert.Contains(recent, e => e.GetProperty("docId").GetInt32() == pdfId && e.GetProperty("ext").GetString() == "pdf");

        // The xlsx is not in the database, yet opening it by path is allowed.
        using (var r = await c.PostAsJsonAsync("/api/documents/open-by-path", new { path = Path.Combine(_d.DocsFolder, "tabulka_poplatkov.xlsx") }))
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        string script = Path.Combine(_d.NewFolder("skript"), "spusti.sh");
        File.WriteAllText(script, "echo");
        // A shell script is refused with 400, a missing file gets 404, and an unknown id also gets
        // 404.
        using (var r = await c.PostAsJsonAsync("/api/documents/open-by-path", new { path = script }))
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        using (var r = await c.PostAsJsonAsync("/api/documents/open-by-path", new { path = "/nie/je/tu.pdf" }))
            Assert.Equal(HttpStatusCode.NotFound, r.StatusCode);
        using (var r = await c.PostAsync("/api/documents/999999/open", null))
            Assert.Equal(HttpStatusCode.NotFound, r.StatusCode);

        // The file dialog of the desktop stand-in answers Cancel: nothing is copied.
        var add = await Json(await c.PostAsJsonAsync("/api/documents/add-files", new { folder = _d.DocsFolder }));
        Assert.True(add.GetProperty("cancelled").GetBoolean());
    }

    [Fact]
    public async Task Links_health_and_repair_report_on_the_documents_and_the_database()
    {
        using var c = await F.SignedInClientAsync();
        var links = await Json(await c.GetAsync("/api/system/documents/links"));
        // Before any file is moved, every link resolves.
        Assert.Equal("ok", links.GetProperty("outcome").GetString());
        Assert.Equal(0, links.GetProperty("unreachable").GetInt32());

        // A manual relink checks every link (the start-up check only samples); a file moved away where no
        // other root holds it stays unreachable and is reported, also on the recovery notice.
        string file = Path.Combine(_d.DocsFolder, "zmluva_o_najme.txt"), away = Path.Combine(_d.NewFolder("inde"), "presunuta.txt");
        File.Move(file, away);
        try
        {
            // The file sits in a folder unrelated to the empty new root, so the relink cannot find
            // it anywhere.
            var broken = await Json(await c.PostAsJsonAsync("/api/system/documents/relink", new { root = _d.NewFolder("prazdny") }));
            Assert.Equal(1, broken.GetProperty("unreachable").GetInt32());
            Assert.True(broken.GetProperty("needsUser").GetBoolean());
            Assert.Contains(file, broken.GetProperty("sampleUnreachable").EnumerateArray().Select(e => e.GetString()));
        }
        finally { File.Move(away, file); }

        // A relative root is rejected, and a missing root is rejected with rootMissing in the
        // body.
        using (var r = await c.PostAsJsonAsync("/api/system/documents/relink", new { root = "relativna/cesta" }))
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        using (var r = await c.PostAsJsonAsync("/api/system/documents/relink", new { root = "/nie/je/tu" }))
        {
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            Assert.Contains("\"rootMissing\":true", await r.Content.ReadAsStringAsync());
        }

        // Health is probed by other devices without a token.
        using var anon = new HttpClient { BaseAddress = F.Client.BaseAddress };
        var health = await Json(await anon.GetAsync("/api/health"));
        Assert.True(health.GetProperty("db").GetProperty("ok").GetBoolean());
        Assert.True(health.GetProperty("db").GetProperty("docs").GetInt32() >= 5);
        Assert.True(health.GetProperty("ai").GetProperty("ok").GetBoolean());
        // The file is back by now, yet the notice from the failed relink above is still reported.
        Assert.Equal("documents-unreachable", health.GetProperty("recovery").GetProperty("kind").GetString());
        using (var r = await anon.GetAsync("/api/documents"))
            Assert.Equal(HttpStatusCode.Unauthorized, r.StatusCode);

        var repair = await Json(await c.PostAsync("/api/system/repair", null));
        Assert.True(repair.GetProperty("healthy").GetBoolean());
    }

    /// <summary>
    /// Fails the test on any non-success status, with the status and body as the message. It clones
    /// the root element so that it stays valid on its own after parsing.
    /// </summary>
    internal static async Task<JsonElement> Json(HttpResponseMessage r)
    {
        string body = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, (int)r.StatusCode + " " + body);
        return JsonDocument.Parse(body).RootElement.Clone();
    }

    /// <summary>
    /// Appends one kw parameter per extra keyword and keeps only document hits, dropping clients.
    /// </summary>
    internal static async Task<List<JsonElement>> SearchAsync(HttpClient c, string q, params string[] kw)
    {
        string url = "/api/search?q=" + Uri.EscapeDataString(q) + string.Concat(kw.Select(k => "&kw=" + Uri.EscapeDataString(k)));
        return (await Json(await c.GetAsync(url))).EnumerateArray().Where(e => e.GetProperty("type").GetString() == "doc").ToList();
    }

    /// <summary>
    /// Reads the whole event stream once the response ends. It keeps the lines that start with
    /// "data: " and parses what follows those six characters. The status code is not checked.
    /// </summary>
    private static async Task<List<JsonElement>> EmbedAsync(HttpClient c)
    {
        using var r = await c.PostAsync("/api/documents/embed", null);
        string body = await r.Content.ReadAsStringAsync();
        return body.Split('\n').Where(l => l.StartsWith("data: "))
            .Select(l => JsonDocument.Parse(l[6..]).RootElement.Clone()).ToList();
    }

    // One server for the class: the documents folder is set and the server restarted, so the start-up
    // ingestion reads it and the background OCR reads the scan. The Ollama stand-in is started when nothing
    // listens on its port; opened files go to the xdg-open stand-in's log.
    public sealed class DocumentsFixture : IAsyncLifetime
    {
        public ServerFixture Server { get; } = new();
        /// <summary>
        /// The documents folder is named Spisy and sits beside the app folder; the path is made
        /// absolute.
        /// </summary>
        public string DocsFolder => Path.GetFullPath(Path.Combine(Server.AppFolder, "..", "Spisy"));
        public string OpenedLog => Path.Combine(Server.AppFolder, "..", "opened.log");
        private System.Diagnostics.Process? _ollama;

        public async Task InitializeAsync()
        {
            // Port 11434 is probed first, and the Python stub is started only when nothing listens
            // there.
            if (!Listening(11434))
            {
                _ollama = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3",
                    $"\"{Path.Combine(ServerFixture.RepoRoot, "stubs", "ollama", "ollama_stub.py")}\"") { RedirectStandardError = true })!;
                // Standard error is redirected and read asynchronously, so the process never
                // blocks on a full pipe.
                _ollama.BeginErrorReadLine();
                // Waits up to 40 × 100 ms = 4 s for the port; if it never opens, nothing fails
                // here.
                for (int i = 0; i < 40 && !Listening(11434); i++) await Task.Delay(100);
            }
            // Puts the stub xdg-open directory first on PATH and gives it a log file. Both are set
            // before the server starts.
            Server.ExtraEnvironment["PATH"] = Path.Combine(ServerFixture.RepoRoot, "stubs", "xdg-open") + ":" + Environment.GetEnvironmentVariable("PATH");
            Server.ExtraEnvironment["XDG_OPEN_STUB_LOG"] = OpenedLog;
            await Server.InitializeAsync();

            // Six files are written: one text file, a docx, a text PDF, a scan, an ASiC-E
            // container, and a plain-text file under an xlsx name.
            Directory.CreateDirectory(DocsFolder);
            File.WriteAllText(Path.Combine(DocsFolder, "zmluva_o_najme.txt"),
                "Nájomná zmluva\nPrenajímateľ Peter Novák prenecháva nájomcovi byt v Bratislave na Obchodnej ulici.\nNájomné za byt je splatné vždy do pätnásteho dňa v mesiaci.\n");
            File.WriteAllBytes(Path.Combine(DocsFolder, "plnomocenstvo.docx"),
                Docs.Docx("Plnomocenstvo", "Splnomocniteľka Mária Kováčová splnomocňuje advokáta na zastupovanie v konaní o rozvode manželstva."));
            File.WriteAllBytes(Path.Combine(DocsFolder, "rozsudok.pdf"),
                Docs.TextPdf(14, "Rozsudok v mene Slovenskej republiky", "Okresny sud Bratislava rozhodol o zalobe o nahradu skody."));
            File.WriteAllBytes(Path.Combine(DocsFolder, "sken_uznesenie.pdf"),
                Docs.ScannedPdf("UZNESENIE", "Exekucia na majetok povinneho", "Sudny exekutor Jozef Mrkva"));
            File.WriteAllBytes(Path.Combine(DocsFolder, "podpisana_zmluva.asice"), Docs.Asice("kupna_zmluva.txt", "Kúpna zmluva o predaji automobilu Škoda Octavia."));
            File.WriteAllText(Path.Combine(DocsFolder, "tabulka_poplatkov.xlsx"), "nie je to skutočný xlsx");
            using (var conn = Server.OpenDb())
            {
                using var cmd = conn.CreateCommand();
                // INSERT OR REPLACE overwrites any documents_folder value already present.
                cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES ('documents_folder', @p)";
                cmd.Parameters.AddWithValue("@p", DocsFolder);
                cmd.ExecuteNonQuery();
            }
            // A restart, so that start-up ingestion reads the folder that was just stored.
            Server.Stop();
            await Server.StartAsync();

            using var c = await Server.SignedInClientAsync();
            // Polls up to 120 × 250 ms = 30 s for the scan's row; orZero avoids an exception while
            // the row is still missing.
            for (int i = 0; i < 120 && DocId("sken_uznesenie.pdf", orZero: true) == 0; i++) await Task.Delay(250);
            await WaitForOcrAsync(c);
        }

        public async Task DisposeAsync()
        {
            await Server.DisposeAsync();
            // Kills the stub's process tree only if this fixture started it; any error while
            // killing is ignored.
            try { _ollama?.Kill(true); } catch { }
        }

        public string NewFolder(string name)
        {
            // Six hex characters from a GUID keep repeated calls with the same name apart. The
            // path is made absolute because it contains "..".
            string f = Path.Combine(Server.AppFolder, "..", "ine", name + "-" + Guid.NewGuid().ToString("N")[..6]);
            Directory.CreateDirectory(f);
            return Path.GetFullPath(f);
        }

        /// <summary>
        /// Looks a document up by file name only, taking the first row if several share it. With
        /// orZero it returns 0 instead of throwing when no row exists.
        /// </summary>
        public int DocId(string fileName, bool orZero = false)
        {
            using var conn = Server.OpenDb();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Id FROM Documents WHERE FileName = @n";
            cmd.Parameters.AddWithValue("@n", fileName);
            object? id = cmd.ExecuteScalar();
            if (id == null && orZero) return 0;
            return Convert.ToInt32(id ?? throw new InvalidOperationException(fileName + " is not in the database"));
        }

        // The background OCR pass has read every pending scan.
        public async Task WaitForOcrAsync(HttpClient c)
        {
            // Up to 240 × 250 ms = 60 s. It returns only when no row still holds the [OCR_PENDING:
            // marker and the status endpoint reports that no pass is running; otherwise it throws
            // with the server log.
            for (int i = 0; i < 240; i++)
            {
                using (var conn = Server.OpenDb())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT count(*) FROM Documents WHERE ExtractedText LIKE '[OCR_PENDING:%'";
                    if ((long)cmd.ExecuteScalar()! == 0 && !(await Json(await c.GetAsync("/api/ocr/status"))).GetProperty("isRunning").GetBoolean())
                        return;
                }
                await Task.Delay(250);
            }
            throw new TimeoutException("OCR did not finish: " + Server.ServerLog());
        }

        public async Task WaitForOpenedAsync(string name)
        {
            // Up to 40 × 100 ms = 4 s; the name only has to appear somewhere in the log.
            for (int i = 0; i < 40; i++)
            {
                if (File.Exists(OpenedLog) && File.ReadAllText(OpenedLog).Contains(name)) return;
                await Task.Delay(100);
            }
            Assert.Fail(name + " was not opened");
        }

        /// <summary>
        /// A successful TCP connect to the loopback port counts as listening.
        /// </summary>
        private static bool Listening(int port)
        {
            try { using var t = new TcpClient(); t.Connect("127.0.0.1", port); return true; }
            catch (SocketException) { return false; }
        }
    }
}

// Without Tesseract's language data the scan stays in the OCR backlog: search and the list flag it, on-demand OCR
// says what is missing, and embeddings leave it out.
public class DocumentsOcrMissingTests : IAsyncLifetime
{
    private readonly ServerFixture _f = new();
    private string _folder = "";

    public async Task InitializeAsync()
    {
        // An empty folder as TESSDATA_PREFIX, set before this server starts, so OCR finds no
        // language data.
        string empty = Path.Combine(Path.GetTempPath(), "ixrira-no-tessdata-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(empty);
        _f.ExtraEnvironment["TESSDATA_PREFIX"] = empty;
        await _f.InitializeAsync();
        // The folder is not stored as documents_folder, so the test ingests it explicitly.
        _folder = Path.Combine(_f.AppFolder, "..", "Spisy");
        Directory.CreateDirectory(_folder);
        File.WriteAllBytes(Path.Combine(_folder, "sken.pdf"), Docs.ScannedPdf("OZNAMENIE", "o zaciatku exekucie"));
    }

    public Task DisposeAsync() => _f.DisposeAsync();

    [Fact]
    public async Task A_scan_without_language_data_stays_pending_and_on_demand_ocr_says_why()
    {
        using var c = await _f.SignedInClientAsync();
        var ingest = await DocumentsTests.Json(await c.PostAsJsonAsync("/api/ingest", new { path = Path.GetFullPath(_folder) }));
        Assert.Equal(1, ingest.GetProperty("deferredOcr").GetInt32());
        // Waits up to 80 × 250 ms = 20 s while an OCR pass reports itself running.
        for (int i = 0; i < 80 && (await DocumentsTests.Json(await c.GetAsync("/api/ocr/status"))).GetProperty("isRunning").GetBoolean(); i++)
            await Task.Delay(250);

        var doc = (await DocumentsTests.Json(await c.GetAsync("/api/documents"))).EnumerateArray().Single();
        // The pending scan is the only document: it is flagged, with an empty excerpt.
        Assert.True(doc.GetProperty("aiCatLive").GetBoolean());
        Assert.Equal("", doc.GetProperty("aiExcerpt").GetString());

        using var s = await c.GetAsync("/api/search?q=sken");
        // The header carries a count of pending documents, at least one here.
        Assert.True(int.Parse(s.Headers.GetValues("X-Ocr-Pending").Single()) >= 1);
        var hit = (await DocumentsTests.Json(s)).EnumerateArray().Single(e => e.GetProperty("fileName").GetString() == "sken.pdf");
        Assert.True(hit.GetProperty("naDevici").GetBoolean());

        using var ocr = await c.PostAsync($"/api/documents/{doc.GetProperty("id").GetInt32()}/ocr", null);
        // On-demand OCR answers 400, and the body names tessdata.
        Assert.Equal(HttpStatusCode.BadRequest, ocr.StatusCode);
        Assert.Contains("tessdata", await ocr.Content.ReadAsStringAsync());
    }
}

// Documents made by the tests: the formats are written by hand (docx and ASiC-E are zips, a PDF is text),
// and the "scan" is a text PDF rendered to a picture by PDFium and put into a PDF with no text layer.
internal static class Docs
{
    public static byte[] Docx(params string[] paragraphs)
    {
        // Each paragraph is XML-escaped and becomes one w:p run; xml:space preserve keeps its
        // spaces.
        string body = string.Concat(paragraphs.Select(p => $"<w:p><w:r><w:t xml:space=\"preserve\">{System.Security.SecurityElement.Escape(p)}</w:t></w:r></w:p>"));
        // Three parts: content types, the package relationship to word/document.xml, and the
        // document itself.
        return Zip(("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>"),
            ("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>"),
            ("word/document.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" + body + "</w:body></w:document>"));
    }

    /// <summary>
    /// mimetype is the first entry, followed by the inner file and an empty signature file.
    /// </summary>
    public static byte[] Asice(string innerName, string innerText) =>
        Zip(("mimetype", "application/vnd.etsi.asic-e+zip"), (innerName, innerText), ("META-INF/signatures0.xml", "<XAdESSignatures/>"));

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and disposing the
        // archive writes its central directory before ToArray.
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
            {
                // UTF-8 without a BOM.
                using var w = new StreamWriter(z.CreateEntry(name).Open(), new UTF8Encoding(false));
                w.Write(text);
            }
        return ms.ToArray();
    }

    // One page of Helvetica text (ASCII).
    public static byte[] TextPdf(int size, params string[] lines)
    {
        // Starts at 72,720 with leading size + 8, for example 22 points for size 14. Each line
        // goes out through the ' operator, which moves to the next line and then shows the text,
        // so the first line lands one leading below 72,720.
        string content = $"BT /F1 {size} Tf 72 720 Td {size + 8} TL " + string.Concat(lines.Select(l => $"({l}) ' ")) + "ET";
        // Pdf numbers objects from 1 in list order, and the 2 0 R, 3 0 R, 4 0 R and 5 0 R
        // references depend on that order.
        return Pdf(new List<byte[]>
        {
            A("<< /Type /Catalog /Pages 2 0 R >>"), A("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
            A("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>"),
            A("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"), Stream("", A(content))
        });
    }

    // The text page rendered at 200 DPI, flattened onto white, stored as a grey picture filling the page.
    public static byte[] ScannedPdf(params string[] lines)
    {
        // A scale of 200/72 renders the 612 × 792 point page at 200 DPI, about 1700 × 2200 pixels.
        using var reader = DocLib.Instance.GetDocReader(TextPdf(28, lines), new PageDimensions(200d / 72d));
        using var page = reader.GetPageReader(0);
        int w = page.GetPageWidth(), h = page.GetPageHeight();
        byte[] bgra = page.GetImage(), grey = new byte[w * h];
        for (int i = 0; i < grey.Length; i++)
        {
            // Pixels are BGRA, and v is the mean of B, G and R. Blending over white gives v when a
            // = 255 and 255 when a = 0; v = 0 with a = 128 gives (0 + 255 × 127) / 255 = 127.
            int a = bgra[i * 4 + 3], v = (bgra[i * 4] + bgra[i * 4 + 1] + bgra[i * 4 + 2]) / 3;
            grey[i] = (byte)((v * a + 255 * (255 - a)) / 255);
        }
        var packed = new MemoryStream();
        // ZLibStream writes zlib-framed data, as FlateDecode expects. Disposing it flushes
        // everything into packed before ToArray.
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) z.Write(grey);
        return Pdf(new List<byte[]>
        {
            A("<< /Type /Catalog /Pages 2 0 R >>"), A("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
            A("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /XObject << /Im0 4 0 R >> >> /Contents 5 0 R >>"),
            Stream($"/Type /XObject /Subtype /Image /Width {w} /Height {h} /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode ", packed.ToArray()),
            Stream("", A("q 612 0 0 792 0 0 cm /Im0 Do Q"))
        });
    }

    private static byte[] A(string s) => Encoding.ASCII.GetBytes(s);

    /// <summary>
    /// Length is the byte count of data. A non-empty dict string must end with a space before
    /// /Length.
    /// </summary>
    private static byte[] Stream(string dict, byte[] data) =>
        A($"<< {dict}/Length {data.Length} >>\nstream\n").Concat(data).Concat(A("\nendstream")).ToArray();

    /// <summary>
    /// Records each object's byte offset before writing it. The xref table has the free entry 0
    /// followed by one 10-digit offset per object, and the trailer's Size is the object count plus
    /// one. startxref points at the byte where xref begins.
    /// </summary>
    private static byte[] Pdf(List<byte[]> objects)
    {
        var pdf = new MemoryStream();
        pdf.Write(A("%PDF-1.4\n"));
        var offsets = new List<long>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Position);
            pdf.Write(A($"{i + 1} 0 obj\n"));
            pdf.Write(objects[i]);
            pdf.Write(A("\nendobj\n"));
        }
        long xref = pdf.Position;
        pdf.Write(A($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n" + string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n"))));
        pdf.Write(A($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n"));
        return pdf.ToArray();
    }
}
