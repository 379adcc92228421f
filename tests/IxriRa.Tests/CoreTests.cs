using System.IO.Compression;
using System.Security.Cryptography;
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
        InvoiceDto inv = InvoiceDto.FromJson(Payload.Replace("\"number\": \"2026/014\"", "\"number\": \"\"").Replace("\"Klient a.s.\"", "\"\""));
        ValidationResult result = EInvoiceValidator.Validate(inv, UblInvoiceBuilder.Build(inv));
        Assert.False(result.Valid);
        Assert.True(result.ErrorCount >= 2);
    }

    [Fact]
    public void Broken_payload_is_a_json_error()
    {
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => InvoiceDto.FromJson("{ \"meta\": "));
    }

    [Fact]
    public void Backup_is_encrypted_and_read_back_only_with_its_passphrase()
    {
        string dir = Directory.CreateTempSubdirectory("ixrira-crypto").FullName;
        string zip = Path.Combine(dir, "a.zip"), enc = Path.Combine(dir, "a.dsbackup"), back = Path.Combine(dir, "b.zip");
        File.WriteAllBytes(zip, RandomNumberGenerator.GetBytes(5000));
        byte[] salt = BackupCrypto.NewSalt();
        byte[] key = BackupCrypto.DeriveKey("správne heslo", salt, 100_000);

        BackupCrypto.EncryptFile(zip, enc, key, salt, 100_000);
        Assert.True(BackupCrypto.IsEncryptedBackup(enc));
        var (readSalt, iterations) = BackupCrypto.ReadHeader(enc);
        BackupCrypto.DecryptToFile(enc, back, BackupCrypto.DeriveKey("správne heslo", readSalt, iterations));
        Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(back));

        Assert.ThrowsAny<Exception>(() => BackupCrypto.DecryptToFile(enc, back, BackupCrypto.DeriveKey("zlé heslo", readSalt, iterations)));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Fresh_database_is_created_and_migrated_to_the_current_schema()
    {
        string dir = Directory.CreateTempSubdirectory("ixrira-db").FullName;
        string db = Path.Combine(dir, "ixrira.db");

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

        Environment.SetEnvironmentVariable("TESSDATA_PREFIX", ServerFixture.TessdataPath);
        string text = new OcrExtractor().ExtractTextIgnoringEmbeddedText(pdf);

        Assert.Contains("ZMLUVA", text);
        Assert.Contains("zaplati", text);
        Directory.Delete(dir, true);
    }
}
