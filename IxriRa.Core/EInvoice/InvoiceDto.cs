using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxriRa.Core.EInvoice;

/// <summary>
/// An invoice as the UI saves it (<c>Invoices.Payload</c>): camelCase JSON with
/// <c>meta</c>, <c>supplier</c>, <c>client</c>, <c>items</c>, <c>isVatPayer</c> and <c>status</c>.
/// Keys the code does not read are ignored.
/// </summary>
public sealed class InvoiceDto
{
    /// <summary>
    /// With case-insensitive names, "isVatPayer" and "IsVatPayer" bind alike. Under
    /// RespectNullableAnnotations, an explicit null for Meta, Supplier, Client or Items throws
    /// JsonException. A key that is left out keeps its initializer. A JSON literal null makes
    /// FromJson throw.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        RespectNullableAnnotations = true,
    };

    /// <summary>
    /// These defaults let the validator reach Meta, the parties and Items without null checks.
    /// </summary>
    public MetaDto Meta { get; set; } = new();
    public PartyDto Supplier { get; set; } = new();
    public PartyDto Client { get; set; } = new();
    public List<LineDto> Items { get; set; } = new();

    /// <summary>The invoice's "Platiteľ DPH" switch; off means every line is category E.</summary>
    public bool IsVatPayer { get; set; }

    /// <summary>"Uhradená" or "Neuhradená", as InvoiceRoutes reads it.</summary>
    [JsonInclude]
    private string? Status { get; set; }

    /// <summary>
    /// The match is exact and case-sensitive. A null or any other Status counts as unpaid.
    /// </summary>
    public bool IsPaid => Status == "Uhradená";

    /// <summary>Parses a Payload. Bad JSON, or JSON that is not an invoice, throws <see cref="JsonException"/>.</summary>
    public static InvoiceDto FromJson(string json) =>
        JsonSerializer.Deserialize<InvoiceDto>(json, Options)
        ?? throw new JsonException("Faktúra je prázdna.");
}

public sealed class MetaDto
{
    public string? Number { get; set; }
    public string? DateIssued { get; set; }
    public string? DateDue { get; set; }
    public string? DateDelivery { get; set; }
    public string? Currency { get; set; }
    /// <summary>UNTDID 1001; blank means 380 (commercial invoice).</summary>
    public string? InvoiceTypeCode { get; set; }
    public string? BuyerReference { get; set; }
    /// <summary>Variabilný symbol.</summary>
    public string? Vs { get; set; }
}

/// <summary>The supplier or the client of an invoice.</summary>
public sealed class PartyDto
{
    /// <summary>
    /// A null or whitespace Name gives BestName "", which the validator reports as BR-06 or BR-07.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// The name to put on the invoice. The payload carries one name, so this is
    /// <see cref="Name"/> trimmed, and "" when it is blank.
    /// </summary>
    public string BestName => (Name ?? "").Trim();

    public string? Street { get; set; }
    /// <summary>Sídlo; used when <see cref="Street"/> is blank.</summary>
    public string? Seat { get; set; }
    public string? City { get; set; }
    public string? PostalCode { get; set; }
    /// <summary>ISO 3166-1 alpha-2; blank means SK.</summary>
    public string? CountryCode { get; set; }

    /// <summary>IČO.</summary>
    public string? Ico { get; set; }
    /// <summary>DIČ, 10 digits.</summary>
    public string? Dic { get; set; }
    /// <summary>IČ DPH, "SK" + DIČ.</summary>
    public string? IcDph { get; set; }

    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Iban { get; set; }
    public string? Swift { get; set; }

    /// <summary>"scheme:value", or a bare value with <see cref="PeppolScheme"/>.</summary>
    public string? PeppolEndpointId { get; set; }
    public string? PeppolScheme { get; set; }
}

public sealed class LineDto
{
    /// <summary>
    /// Quantity is a double, and the validator compares it with 0 exactly.
    /// </summary>
    public double Quantity { get; set; }
    public double UnitPrice { get; set; }
    /// <summary>Percent; null when the line has none.</summary>
    public double? DphRate { get; set; }

    /// <summary>The rate used for VAT: a line without one counts as 0 %, as InvoiceRoutes counts it.</summary>
    public double EffectiveDphRate => DphRate ?? 0;

    /// <summary>Paid on the client's behalf (court fees, expert fees…); category O.</summary>
    public bool IsPassThrough { get; set; }

    /// <summary>UN/ECE Rec 20; blank means C62 (piece).</summary>
    public string? UnitCode { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
}
