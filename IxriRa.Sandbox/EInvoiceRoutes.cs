/*
 * Builds, validates, stores and sends eFaktúra XML from an invoice's saved JSON payload. Preview,
 * export and send share one path: LoadPayload reads the Payload column, TryParse turns it into an
 * InvoiceDto or a 400 message, UblInvoiceBuilder.Build produces the XML, and
 * EInvoiceValidator.Validate checks the DTO together with that XML. Only export and send then call
 * Persist to store the XML and a status. The xml route does not rebuild anything; it reads back
 * what Persist last stored. Each helper opens and disposes its own SQLite connection, and any
 * unexpected exception is logged to standard error and returned as a generic 500.
 */
using System.Data.Common;
using System.Text.Json;
using IxriRa.Core.EInvoice;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Net.Http.Headers;

namespace IxriRa.Sandbox;

/// <summary>
/// The eFaktúra API. The XML is built and validated here, from the invoice's saved form.
///
/// Four calls:
///  - <c>preview</c> — validates without saving anything, so the user can be told what
///    is missing.
///  - <c>export</c> — returns the XML as a file and marks the invoice as exported;
///    <c>force</c> exports it even when validation fails.
///  - <c>xml</c> — the last generated XML.
///  - <c>send</c> — hands a valid document to the <see cref="IDigitalPostman"/> and
///    records the status and message id it returns.
/// </summary>
internal static class EInvoiceRoutes
{
    /// <summary>
    /// The postman every sending call uses.
    /// </summary>
    private static readonly IDigitalPostman Postman = new ManualExportPostman();

    /// <summary>
    /// Registers the four routes against the database at dbPath and chains each one with
    /// RequireSession.
    /// </summary>
    internal static void Map(WebApplication app, string dbPath)
    {
        // ---- Preview: validate only ------------------------------------------
        app.MapPost("/api/invoices/{id}/einvoice/preview", (int id) =>
        {
            try
            {
                var payload = LoadPayload(dbPath, id);
                if (payload is null)
                    return Results.NotFound(new { error = "Faktúra sa nenašla." });

                // TryParse only turns a JsonException into a message, so any other exception from
                // parsing falls through to the outer catch and becomes a 500.
                var (invoice, problem) = TryParse(payload);
                if (invoice is null) return Results.BadRequest(new { error = problem! });

                var xml = UblInvoiceBuilder.Build(invoice);
                // Preview never calls Persist, whatever the result, so calling it any number of
                // times leaves the Invoices row unchanged.
                var vr = EInvoiceValidator.Validate(invoice, xml);
                return Results.Ok(ToResponse(xml, vr));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[POST einvoice/preview] {ex}");
                return Results.Problem("An internal error occurred.", statusCode: 500);
            }
        }).RequireSession();

        // ---- Export: a file, nothing sent -------------------------------------
        app.MapPost("/api/invoices/{id}/einvoice/export", (int id, bool? force) =>
        {
            try
            {
                var payload = LoadPayload(dbPath, id);
                if (payload is null)
                    return Results.NotFound(new { error = "Faktúra sa nenašla." });

                var (invoice, problem) = TryParse(payload);
                if (invoice is null) return Results.BadRequest(new { error = problem! });

                var xml = UblInvoiceBuilder.Build(invoice);
                var vr = EInvoiceValidator.Validate(invoice, xml);
                // Only an explicit force=true overrides a failed validation; a missing or false
                // value returns 422 with the same body as preview, so the client can list the
                // issues. For example, an invalid invoice with force=true is still stored as
                // "exported" and downloaded.
                if (!vr.Valid && force != true)
                    return Results.Json(ToResponse(xml, vr), statusCode: StatusCodes.Status422UnprocessableEntity);

                // The XML is stored before the file is returned, so the stored copy matches the
                // download; no message id is passed, so PeppolMessageId keeps its old value.
                Persist(dbPath, id, xml, "exported");

                // SafeName falls back to the id when the number is blank; a number such as "FA
                // 12/3" becomes eFaktura_FA_12_3.xml.
                var file = $"eFaktura_{SafeName(invoice.Meta.Number, id)}.xml";
                return Results.File(System.Text.Encoding.UTF8.GetBytes(xml), "application/xml", file);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[POST einvoice/export] {ex}");
                return Results.Problem("An internal error occurred.", statusCode: 500);
            }
        }).RequireSession();

        // ---- Last generated XML -----------------------------------------------
        app.MapGet("/api/invoices/{id}/einvoice/xml", (int id) =>
        {
            try
            {
                using var conn = Open(dbPath);
                var cmd = conn.CreateCommand();
                // COALESCE turns NULL columns into empty strings, so GetString cannot fail on
                // NULL, and an empty XML can be told apart from a missing row.
                cmd.CommandText = "SELECT COALESCE(EInvoiceXml,''), COALESCE(InvoiceNumber,'') FROM Invoices WHERE Id=@id";
                cmd.Parameters.AddWithValue("@id", id);
                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) return Results.NotFound(new { error = "Faktúra sa nenašla." });

                var xml = rd.GetString(0);
                // A row exists but nothing has been stored yet; this gets its own 404 message,
                // separate from a missing invoice.
                if (xml.Length == 0)
                    return Results.NotFound(new { error = "eFaktúra ešte nebola vygenerovaná." });

                var file = $"eFaktura_{SafeName(rd.GetString(1), id)}.xml";
                return Results.File(System.Text.Encoding.UTF8.GetBytes(xml), "application/xml", file);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[GET einvoice/xml] {ex}");
                return Results.Problem("An internal error occurred.", statusCode: 500);
            }
        }).RequireSession();

        // ---- Send through the postman -------------------------------------------
        app.MapPost("/api/invoices/{id}/einvoice/send", async (int id) =>
        {
            try
            {
                var payload = LoadPayload(dbPath, id);
                if (payload is null)
                    return Results.NotFound(new { error = "Faktúra sa nenašla." });

                var (invoice, problem) = TryParse(payload);
                if (invoice is null) return Results.BadRequest(new { error = problem! });

                var xml = UblInvoiceBuilder.Build(invoice);
                var vr = EInvoiceValidator.Validate(invoice, xml);
                // Unlike export, send has no force override, so an invalid document never reaches
                // the postman.
                if (!vr.Valid)
                    return Results.Json(ToResponse(xml, vr), statusCode: StatusCodes.Status422UnprocessableEntity);

                var result = await Postman.SendAsync(xml);
                // Persist runs whether or not the postman accepted the document, so the returned
                // status is recorded either way; the message id is written only when the postman
                // returned one.
                Persist(dbPath, id, xml, result.Status, result.MessageId);

                return Results.Ok(new { channel = Postman.Name, result.Accepted,
                                        result.Status, result.Detail, result.MessageId });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[POST einvoice/send] {ex}");
                return Results.Problem("An internal error occurred.", statusCode: 500);
            }
        }).RequireSession();
    }

    private static SqliteConnection Open(string dbPath)
    {
        // Each call opens a fresh connection, and the caller owns it and must dispose it.
        var conn = new SqliteConnection("Data Source=" + dbPath);
        conn.Open();
        return conn;
    }

    /// <summary>
    /// The invoice's saved form (<c>Payload</c>), or null when there is none.
    /// </summary>
    private static string? LoadPayload(string dbPath, int id)
    {
        using var conn = Open(dbPath);
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(Payload,'') FROM Invoices WHERE Id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        // A missing row makes ExecuteScalar return null, and COALESCE maps a NULL column to an
        // empty string; together with the whitespace check, all three cases come back as null and
        // lead to a 404.
        var payload = cmd.ExecuteScalar() as string;
        return string.IsNullOrWhiteSpace(payload) ? null : payload;
    }

    private static (InvoiceDto? Invoice, string? Problem) TryParse(string payload)
    {
        try
        {
            // Any exception other than JsonException passes through to the caller unchanged.
            return (InvoiceDto.FromJson(payload), null);
        }
        catch (JsonException ex)
        {
            return (null, "Neplatný formát faktúry: " + ex.Message);
        }
    }

    private static void Persist(string dbPath, int id, string xml, string status, string? messageId = null)
    {
        using var conn = Open(dbPath);
        var cmd = conn.CreateCommand();
        // Two statement forms keep a null messageId from overwriting an existing PeppolMessageId
        // with NULL.
        cmd.CommandText = messageId is null
            ? "UPDATE Invoices SET EInvoiceXml=@xml, EInvoiceStatus=@st WHERE Id=@id"
            : "UPDATE Invoices SET EInvoiceXml=@xml, EInvoiceStatus=@st, PeppolMessageId=@mid WHERE Id=@id";
        cmd.Parameters.AddWithValue("@xml", xml);
        cmd.Parameters.AddWithValue("@st", status);
        cmd.Parameters.AddWithValue("@id", id);
        if (messageId is not null) cmd.Parameters.AddWithValue("@mid", messageId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Shapes the validation result for the client. Severity is lowercased from its enum name, so a
    /// value named Error is sent as "error". The XML is included so the user can inspect it next to
    /// the issues.
    /// </summary>
    private static object ToResponse(string xml, ValidationResult vr) => new
    {
        xml,
        valid = vr.Valid,
        errors = vr.ErrorCount,
        warnings = vr.WarningCount,
        issues = vr.Issues.Select(i => new
        {
            rule = i.RuleId,
            severity = i.Severity.ToString().ToLowerInvariant(),
            message = i.Message,
        }),
    };

    /// <summary>
    /// The invoice number, made safe for a Content-Disposition file name — which can
    /// legally contain a space, a slash or a quote.
    /// </summary>
    private static string SafeName(string number, int id)
    {
        // A blank or whitespace-only number is replaced by the id, so invoice 42 with no number
        // yields "42".
        var s = string.IsNullOrWhiteSpace(number) ? id.ToString() : number;
        var sb = new System.Text.StringBuilder(s.Length);
        // Every character except a letter, digit, hyphen or underscore becomes an underscore.
        // Non-ASCII letters pass char.IsLetterOrDigit and are kept.
        foreach (var c in s) sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return sb.ToString();
    }
}
