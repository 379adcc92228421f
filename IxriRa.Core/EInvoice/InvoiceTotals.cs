namespace IxriRa.Core.EInvoice;

/// <summary>Document totals (BG-22), rounded to cents, with the VAT breakdown (BG-23).</summary>
public sealed record InvoiceTotals(
    double LineExtension,
    double TaxExclusive,
    double TaxTotal,
    double TaxInclusive,
    double Payable,
    IReadOnlyList<VatBreakdownLine> Breakdown);

/// <summary>One VAT category and rate with its taxable base and tax.</summary>
public readonly record struct VatBreakdownLine(
    string Code, double Rate, double TaxableAmount, double TaxAmount, string? ExemptionReason);
