namespace IxriRa.Core.EInvoice;

public readonly record struct VatCategory(string Code, double Rate, string? ExemptionReason)
{
    public bool RequiresExemptionReason => Code is "E" or "O";
    public bool HasPercent => Code is not "O";
}

public static class VatCategoryResolver
{
    /// <summary>§ 4: non-payer supplier bills are outside the VAT system — category E, not O.</summary>
    public const string ExemptNonPayerReason = "Dodávateľ nie je platiteľom DPH podľa § 4 zákona č. 222/2004 Z. z.";

    /// <summary>§ 22 ods. 3: genuine pass-through is not subject to VAT — category O.</summary>
    public const string OutOfScopePassThroughReason =
        "Prechodné položky – nie sú predmetom DPH podľa § 22 ods. 3 zákona č. 222/2004 Z. z.";

    /// <summary>
    /// Order matters. Pass-through wins over payer status, so a non-payer's pass-through line is O,
    /// not E. A payer's rate of zero or less gives Z.
    /// </summary>
    public static VatCategory Resolve(bool isVatPayer, double dphRate, bool isPassThrough)
    {
        if (isPassThrough) return new VatCategory("O", 0, OutOfScopePassThroughReason);
        if (!isVatPayer) return new VatCategory("E", 0, ExemptNonPayerReason);
        return dphRate <= 0 ? new VatCategory("Z", 0, null) : new VatCategory("S", dphRate, null);
    }

    public static VatCategory Resolve(InvoiceDto inv, LineDto line) =>
        Resolve(inv.IsVatPayer, line.EffectiveDphRate, line.IsPassThrough);
}
