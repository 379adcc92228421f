/*
 * Exercises the core library directly, without the HTTP server: invoice JSON parsing, UBL building
 * and validation, update scheduling, backup encryption, database creation and migration, recovery
 * from a damaged database, relinking of moved documents, and OCR of a rendered PDF. Each database
 * test gets its own temporary folder and database from NewDatabase. It then runs the guardian
 * under test and inspects the file with raw SQL through Sql. Every connection opened here has
 * pooling off, so none keeps the file open when the test deletes its folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Linq;
using IxriRa.Core;
using IxriRa.Core.EInvoice;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace IxriRa.Tests;

// Core's own rules, called the way the server calls them.
public class CoreTests
{
    /// <summary>
    /// A complete invoice for a VAT payer, with two items at the same rate. Tests derive their
    /// variants by plain string replacement, so each fragment they replace must match this text
    /// exactly, spacing included.
    /// </summary>
    private const string Payload = """
        { "meta": { "number": "2026/014", "dateIssued": "2026-12-01", "dateDue": "2026-12-15", "currency": "EUR", "vs": "2026014" },
          "status": "Neuhradená", "isVatPayer": true,
          "supplier": { "name": "Advokátska kancelária Test s.r.o.", "street": "Hlavná 1", "city": "Bratislava", "postalCode": "81101",
                        "countryCode": "SK", "ico": "12345678", "dic": "2023456789", "icDph": "SK2023456789", "iban": "SK3112000000198742637541" },
          "client":   { "name": "Klient a.s.", "street": "Dlhá 5", "city": "Košice", "postalCode": "04001", "countryCode": "SK",
                        "ico": "87654321", "dic": "2029876543", "icDph": "SK2029876543" },
          "items": [ { "description": "Právne služby", "quantity": 2, "unitPrice": 150, "dphRate": 23 },
                     { "description": "Cestovné náhrady", "quantity": 1, "unitPrice": 33, "dphRate": 23 } ] }
        """;

    [Fact]
    public void Invoice_without_number_or_buyer_fails_validation()
    {
        // Blanks both the invoice number and the client name. The validator receives the DTO
        // together with the UBL XML built from it, and the test expects at least one error for
        // each blanked field.
        InvoiceDto inv = InvoiceDto.FromJson(Payload.Replace("\"number\": \"2026/014\"", "\"number\": \"\"").Replace("\"Klient a.s.\"", "\"\""));
        ValidationResult result = EInvoiceValidator.Validate(inv, UblInvoiceBuilder.Build(inv));
        Assert.False(result.Valid);
        Assert.True(result.ErrorCount >= 2);
    }

    [Fact]
    public void Invoice_of_a_non_payer_carries_the_zero_rate_of_its_exempt_lines()
    {
        // Only the payer flag changes; both items still state dphRate 23.
        InvoiceDto inv = InvoiceDto.FromJson(Payload.Replace("\"isVatPayer\": true", "\"isVatPayer\": false"));
        var categories = XDocument.Parse(UblInvoiceBuilder.Build(inv)).Descendants()
            .Where(e => e.Name.LocalName is "TaxCategory" or "ClassifiedTaxCategory").ToList();
        // The two item lines yield three tax-category elements in all. Every one of them must
        // carry Percent 0, not the 23 given in the payload.
        Assert.Equal(3, categories.Count);
        Assert.All(categories, c => Assert.Equal("0", c.Elements().Single(e => e.Name.LocalName == "Percent").Value));
    }

    [Fact]
    public void Update_the_user_asks_for_is_applied_now()
    {
        // Manual timing, an update already staged, no mandatory flag, no ceiling and no deferral:
        // a user-triggered check must apply at once. The decision's reason is the assertion
        // message, so a failure shows why it went the other way.
        UpdateDecision decision = UpdateScheduling.Decide(UpdateTrigger.User, UpdateTiming.Manual, staged: true, mandatory: false,
            ceilingReached: false, deferredUntilUtc: null, DateTime.UtcNow, Array.Empty<string>());
        Assert.True(decision.Apply, decision.Reason);
    }

    [Fact]
    public void Broken_payload_is_a_json_error()
    {
        // The JSON is cut off mid-object; any JsonException subtype passes.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => InvoiceDto.FromJson("{ \"meta\": "));
    }

    [Fact]
    public void Backup_is_encrypted_and_read_back_only_with_its_passphrase()
    {
        string dir = Directory.CreateTempSubdirectory("ixrira-crypto").FullName;
        string zip = Path.Combine(dir, "a.zip"), enc = Path.Combine(dir, "a.dsbackup"), back = Path.Combine(dir, "b.zip");
        // The input need not be a real zip. Five thousand random bytes make the byte-for-byte
        // comparison after the round trip meaningful.
        File.WriteAllBytes(zip, RandomNumberGenerator.GetBytes(5000));
        byte[] salt = BackupCrypto.NewSalt();
        byte[] key = BackupCrypto.DeriveKey("správne heslo", salt, 100_000);

        BackupCrypto.EncryptFile(zip, enc, key, salt, 100_000);
        Assert.True(BackupCrypto.IsEncryptedBackup(enc));
        // Salt and iteration count are read back from the encrypted file's header, so decryption
        // here needs only the file and the passphrase.
        var (readSalt, iterations) = BackupCrypto.ReadHeader(enc);
        BackupCrypto.DecryptToFile(enc, back, BackupCrypto.DeriveKey("správne heslo", readSalt, iterations));
        Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(back));

        // A key derived from another passphrase with the same salt and count must make decryption
        // throw; any exception type is accepted.
        Assert.ThrowsAny<Exception>(() => BackupCrypto.DecryptToFile(enc, back, BackupCrypto.DeriveKey("zlé heslo", readSalt, iterations)));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Fresh_database_is_created_and_migrated_to_the_current_schema()
    {
        string dir = Directory.CreateTempSubdirectory("ixrira-db").FullName;
        string db = Path.Combine(dir, "ixrira.db");

        // InitializeDatabase creates the tables, and EnsureMigrated then brings user_version up to
        // CurrentSchemaVersion.
        new DatabaseManager(db).InitializeDatabase();
        var report = DatabaseGuardian.EnsureMigrated(db);

        using var conn = new SqliteConnection("Data Source=" + db + ";Pooling=False");
        conn.Open();
        Assert.Equal(DatabaseManager.CurrentSchemaVersion, DatabaseManager.ReadUserVersion(conn));
        foreach (string table in new[] { "Documents", "Companies", "Users", "Invoices", "AppSettings", "LocalDeviceToken" })
            Assert.True(DatabaseManager.TableExists(conn, table), table);
        Assert.Equal("ok", DatabaseManager.QuickCheck(conn));
        conn.Close();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Legacy_invoices_keep_their_type_vat_note_and_payload_when_the_table_is_rebuilt()
    {
        string db = NewDatabase();
        // Replaces Invoices with a legacy layout that has InvoiceType, Vat, Note and Payload
        // columns. Setting user_version to 16 makes EnsureMigrated run every migration after that
        // version on this table. The whole script goes through one Sql call.
        Sql(db, """
            DROP TABLE Invoices;
            CREATE TABLE Invoices (Id INTEGER PRIMARY KEY AUTOINCREMENT, ClientId INTEGER NOT NULL, InvoiceNumber TEXT, Amount REAL,
                IssueDate TEXT, DueDate TEXT, IsPaid INTEGER, InvoiceType TEXT, Vat TEXT, Note TEXT, Payload TEXT);
            INSERT INTO Clients (Id, Name) VALUES (1, 'Klient a.s.');
            INSERT INTO Invoices (ClientId, InvoiceNumber, Amount, IsPaid, InvoiceType, Vat, Note, Payload)
                VALUES (1, '2026/014', 333, 0, 'faktura', '23', 'Záloha uhradená', '{"meta":{"number":"2026/014"}}');
            PRAGMA user_version = 16;
            """);

        DatabaseGuardian.EnsureMigrated(db);

        // The four columns are joined with '|' so that a single scalar compares all of them.
        Assert.Equal("faktura|23|Záloha uhradená|{\"meta\":{\"number\":\"2026/014\"}}",
            Sql(db, "SELECT InvoiceType || '|' || Vat || '|' || Note || '|' || Payload FROM Invoices WHERE InvoiceNumber = '2026/014'"));
        Directory.Delete(Path.GetDirectoryName(db)!, true);
    }

    [Fact]
    public void Damaged_database_that_cannot_be_copied_aside_is_not_replaced_by_a_backup()
    {
        string db = NewDatabase(), dir = Path.GetDirectoryName(db)!;
        // Drops pooled connections left over from NewDatabase, so that zipping and overwriting the
        // file meet no open handle.
        SqliteConnection.ClearAllPools();
        Directory.CreateDirectory(Path.Combine(dir, "backups", "auto"));
        // A zip of the still healthy database in backups/auto, which the guardian could restore
        // from.
        using (var zip = ZipFile.Open(Path.Combine(dir, "backups", "auto", "zaloha.zip"), ZipArchiveMode.Create))
            zip.CreateEntryFromFile(db, "ixrira.db");
        // 8192 random bytes replace the database, so it no longer opens as SQLite.
        byte[] damaged = RandomNumberGenerator.GetBytes(8192);
        File.WriteAllBytes(db, damaged);
        File.WriteAllText(Path.Combine(dir, "backups", "corrupt"), "");   // the quarantine copy cannot be made

        var report = DatabaseGuardian.EnsureHealthy(db);

        // Since the damaged file could not be set aside, the guardian must leave it byte for byte
        // as it is rather than restore the zip over it.
        Assert.Equal("unreadable-preserved", report.Action);
        Assert.Equal(damaged, File.ReadAllBytes(db));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Moved_documents_are_relinked_from_three_of_them_on_and_the_documents_folder_follows()
    {
        string db = NewDatabase(), dir = Path.GetDirectoryName(db)!;
        // The old root is recorded in AppSettings but never created. The files exist only under
        // the new root, which is listed in extra_paths.
        string oldRoot = Path.Combine(dir, "stary", "Spisy"), newRoot = Path.Combine(dir, "novy");
        Directory.CreateDirectory(Path.Combine(newRoot, "Novak"));
        Sql(db, "INSERT INTO AppSettings (Key, Value) VALUES ('documents_folder', @d), ('extra_paths', @e)",
            ("@d", oldRoot), ("@e", System.Text.Json.JsonSerializer.Serialize(new[] { newRoot })));
        // Writes the file under the new root, and records it in Documents at the matching path
        // under the old root.
        void Moved(string name)
        {
            File.WriteAllText(Path.Combine(newRoot, "Novak", name), name);
            Sql(db, "INSERT INTO Documents (FilePath, FileName, ExtractedText) VALUES (@p, @n, 'text')",
                ("@p", Path.Combine(oldRoot, "Novak", name)), ("@n", name));
        }

        // One document with a matching tail elsewhere proves nothing.
        Moved("zmluva.txt");
        Assert.Equal(0, DocumentLinkGuardian.EnsureDocumentLinks(db).Remapped);

        Moved("plnomocenstvo.txt");
        Moved("zaloba.txt");
        // Once three documents share the Novak/name tail under the new root, all three are
        // remapped, and documents_folder is rewritten to that root.
        Assert.Equal(3, DocumentLinkGuardian.EnsureDocumentLinks(db).Remapped);
        Assert.Equal(newRoot, Sql(db, "SELECT Value FROM AppSettings WHERE Key = 'documents_folder'"));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Scanned_page_is_read_by_OCR()
    {
        string dir = Directory.CreateTempSubdirectory("ixrira-ocr").FullName;
        string pdf = Path.Combine(dir, "sken.pdf");
        var builder = new PdfDocumentBuilder();
        PdfPageBuilder page = builder.AddPage(PageSize.A4);
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        page.AddText("ZMLUVA O DIELO", 28, new UglyToad.PdfPig.Core.PdfPoint(60, 700), font);
        page.AddText("Objednavatel zaplati cenu diela", 20, new UglyToad.PdfPig.Core.PdfPoint(60, 650), font);
        File.WriteAllBytes(pdf, builder.Build());

        // Points Tesseract at the language data that ServerFixture provides.
        Environment.SetEnvironmentVariable("TESSDATA_PREFIX", ServerFixture.TessdataPath);
        // The PDF has a PdfPig text layer; the test expects the words to come back even though
        // this call bypasses that layer.
        string text = new OcrExtractor().ExtractTextIgnoringEmbeddedText(pdf);

        Assert.Contains("ZMLUVA", text);
        Assert.Contains("zaplati", text);
        Directory.Delete(dir, true);
    }

    // A database of the current schema in a folder of its own, as the start leaves it.
    private static string NewDatabase()
    {
        // Each call creates a fresh temporary folder, so databases never collide between tests.
        string db = Path.Combine(Directory.CreateTempSubdirectory("ixrira-db").FullName, "ixrira.db");
        new DatabaseManager(db).InitializeDatabase();
        DatabaseGuardian.EnsureMigrated(db);
        return db;
    }

    /// <summary>
    /// Opens a new unpooled connection for each call and binds the named parameters. It returns the
    /// first column of the first row, or null when no row comes back.
    /// </summary>
    private static object? Sql(string db, string sql, params (string Name, object Value)[] args)
    {
        using var conn = new SqliteConnection("Data Source=" + db + ";Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        return cmd.ExecuteScalar();
    }
}
