/*
 * Turns an InvoiceDto into an indented UBL Invoice XML string under the Peppol billing
 * customization and profile IDs. Build first resolves the currency and calls ComputeTotals, which
 * groups line amounts by the VAT category that VatCategoryResolver assigns to each line. It then
 * writes the header, both parties, payment means, tax totals and monetary totals, and appends the
 * invoice lines in item order. The public policy methods decide which identifiers appear, such as
 * the seller's VAT or tax-registration ID and each party's electronic endpoint. No state is shared
 * between calls, and an invalid Slovak endpoint value aborts the whole build with an exception.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace IxriRa.Core.EInvoice;

public static class UblInvoiceBuilder
{
    private static readonly XNamespace Inv = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    public const string CustomizationId = "urn:cen.eu:en16931:2017#compliant#urn:fdc:peppol.eu:2017:poacc:billing:3.0";
    public const string ProfileId = "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0";
    /// <summary>
    /// Under this endpoint scheme the value must be a 10-digit DIČ, as checked by IsDic; both
    /// ResolveEndpoint and Party enforce this.
    /// </summary>
    public const string SlovakScheme = "0245";
    /// <summary>Legacy Slovak DIČ scheme; flagged when a Slovak party still uses it.</summary>
    public const string LegacySlovakScheme = "9950";
    public const string DefaultCountry = "SK";
    public const string DefaultCurrency = "EUR";
    public const string DefaultUnitCode = "C62";

    /// <summary>
    /// XmlWriter takes the encoding in the XML declaration from the TextWriter, and a plain
    /// StringWriter reports UTF-16, so this override makes the declaration say UTF-8.
    /// </summary>
    private sealed class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }

    // --- totals ----------------------------------------------------------

    public static InvoiceTotals ComputeTotals(InvoiceDto inv)
    {
        // Lines that share a category code and rate merge into one breakdown row, and the row
        // keeps the first non-null exemption reason it meets. Example: 2×10.00 and 1×5.00 at S
        // 20%, plus 1×3.00 pass-through, give (S,20)=25.00 and (O,0)=3.00.
        var map = new Dictionary<(string code, double rate), (double taxable, string? reason)>();
        var lineExt = 0.0;
        foreach (var i in inv.Items)
        {
            var vc = VatCategoryResolver.Resolve(inv, i);
            // Each line is rounded before it is summed, so the totals match the line amounts that
            // InvoiceLine writes.
            var ext = Round2(i.Quantity * i.UnitPrice);
            lineExt += ext;
            var key = (vc.Code, vc.HasPercent ? vc.Rate : 0.0);
            // When the key is absent, b stays at its default (0.0, null), so the first line in a
            // group needs no special case.
            map.TryGetValue(key, out var b);
            map[key] = (b.taxable + ext, b.reason ?? vc.ExemptionReason);
        }
        var breakdown = new List<VatBreakdownLine>();
        var taxTotal = 0.0;
        foreach (var kv in map)
        {
            var (code, rate) = kv.Key;
            var taxable = Round2(kv.Value.taxable);
            // Only standard-rated groups carry tax, rounded once per group. In the example,
            // 25.00×20/100 gives 5.00, while O gives 0, so the total is 28.00 + 5.00 = 33.00
            // payable.
            var tax = code == "S" ? Round2(taxable * rate / 100.0) : 0.0;
            taxTotal += tax;
            breakdown.Add(new VatBreakdownLine(code, rate, taxable, tax, kv.Value.reason));
        }
        lineExt = Round2(lineExt);
        taxTotal = Round2(taxTotal);
        // No document-level allowances, charges or prepayments are modelled, so tax-exclusive
        // equals the line sum and payable equals tax-inclusive.
        var taxEx = lineExt;
        var payable = Round2(taxEx + taxTotal);
        return new InvoiceTotals(lineExt, taxEx, taxTotal, payable, payable, breakdown);
    }

    /// <summary>
    /// An empty item list counts as false. When this is true, the VAT IDs of both seller and buyer
    /// are left out.
    /// </summary>
    public static bool IsOutOfScopeOnly(InvoiceDto inv) =>
        inv.Items.Count > 0 && inv.Items.All(i => VatCategoryResolver.Resolve(inv, i).Code == "O");

    // --- build -----------------------------------------------------------

    public static string Build(InvoiceDto inv)
    {
        var ccy = Blank(inv.Meta.Currency) ? DefaultCurrency : inv.Meta.Currency.Trim().ToUpperInvariant();
        var totals = ComputeTotals(inv);
        var outOfScopeOnly = IsOutOfScopeOnly(inv);

        // Children are added in schema sequence order. Null results from CIf and PaymentMeans are
        // skipped by XElement, so optional elements simply disappear.
        var invoice = new XElement(Inv + "Invoice",
            new XAttribute(XNamespace.Xmlns + "cac", Cac.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "cbc", Cbc.NamespaceName),
            C("CustomizationID", CustomizationId),
            C("ProfileID", ProfileId),
            C("ID", inv.Meta.Number),
            CIf("IssueDate", Date(inv.Meta.DateIssued)),
            CIf("DueDate", Date(inv.Meta.DateDue)),
            C("InvoiceTypeCode", Blank(inv.Meta.InvoiceTypeCode) ? "380" : inv.Meta.InvoiceTypeCode.Trim()),
            C("DocumentCurrencyCode", ccy),
            C("BuyerReference", BuyerRef(inv.Meta)),
            Party(Cac + "AccountingSupplierParty", inv.Supplier,
                  vatId: SellerVatId(inv), taxRegistrationId: SellerTaxRegistrationId(inv)),
            Party(Cac + "AccountingCustomerParty", inv.Client,
                  vatId: outOfScopeOnly || Blank(inv.Client.IcDph) ? null : inv.Client.IcDph.Trim(),
                  taxRegistrationId: null),
            PaymentMeans(inv),
            TaxTotal(totals, ccy),
            MonetaryTotal(totals, ccy));

        // Line IDs are 1-based and follow item order. The lines go after the totals because
        // InvoiceLine comes last in the UBL sequence.
        var n = 1;
        foreach (var l in inv.Items) invoice.Add(InvoiceLine(inv, l, n++, ccy));

        return Serialize(new XDocument(new XDeclaration("1.0", "UTF-8", null), invoice));
    }

    private static XElement Party(XName wrapper, PartyDto p, string? vatId, string? taxRegistrationId)
    {
        // When the resolution is not Ok, the party is written without an EndpointID at all.
        var ep = ResolveEndpoint(p);
        var party = new XElement(Cac + "Party");
        if (ep.Ok)
        {
            // This is a last guard. An Ok endpoint under 0245 whose value is not a 10-digit DIČ
            // throws instead of being written.
            if (ep.Scheme == SlovakScheme && !IsDic(ep.Value))
                throw new InvalidOperationException(
                    $"Refusing to write '{ep.Value}' under EAS {SlovakScheme}.");
            party.Add(new XElement(Cbc + "EndpointID",
                new XAttribute("schemeID", ep.Scheme), ep.Value));
        }
        // The display name prefers Name and falls back to BestName, while RegistrationName below
        // uses the reverse order.
        party.Add(new XElement(Cac + "PartyName",
            C("Name", Blank(p.Name) ? p.BestName : p.Name)));
        party.Add(PostalAddress(p));
        // For the supplier, the VAT and TAX entries exclude each other: SellerVatId needs
        // IsVatPayer and SellerTaxRegistrationId returns null for payers.
        if (!Blank(vatId))
            party.Add(new XElement(Cac + "PartyTaxScheme",
                C("CompanyID", vatId!), new XElement(Cac + "TaxScheme", C("ID", "VAT"))));
        if (!Blank(taxRegistrationId))
            party.Add(new XElement(Cac + "PartyTaxScheme",
                C("CompanyID", taxRegistrationId!), new XElement(Cac + "TaxScheme", C("ID", "TAX"))));
        var legal = new XElement(Cac + "PartyLegalEntity",
            C("RegistrationName", Blank(p.BestName) ? p.Name : p.BestName));
        if (!Blank(p.Ico)) legal.Add(C("CompanyID", p.Ico.Trim()));
        party.Add(legal);
        // A Contact block appears only when there is a phone or an email. A name by itself does
        // not create one.
        if (!Blank(p.Email) || !Blank(p.Phone))
        {
            var ct = new XElement(Cac + "Contact");
            if (!Blank(p.Name)) ct.Add(C("Name", p.Name));
            if (!Blank(p.Phone)) ct.Add(C("Telephone", p.Phone.Trim()));
            if (!Blank(p.Email)) ct.Add(C("ElectronicMail", p.Email.Trim()));
            party.Add(ct);
        }
        return new XElement(wrapper, party);
    }

    private static XElement PostalAddress(PartyDto p)
    {
        // Street falls back to Seat. Country is always written and defaults to SK, because UBL
        // requires it.
        var street = !Blank(p.Street) ? p.Street.Trim() : (p.Seat ?? "").Trim();
        var city = (p.City ?? "").Trim();
        var zip = (p.PostalCode ?? "").Trim();
        var cc = Blank(p.CountryCode) ? DefaultCountry : p.CountryCode.Trim().ToUpperInvariant();
        var a = new XElement(Cac + "PostalAddress");
        if (!Blank(street)) a.Add(C("StreetName", street));
        if (!Blank(city)) a.Add(C("CityName", city));
        if (!Blank(zip)) a.Add(C("PostalZone", zip));
        a.Add(new XElement(Cac + "Country", C("IdentificationCode", cc)));
        return a;
    }

    private static XElement? PaymentMeans(InvoiceDto inv)
    {
        // Spaces inside the IBAN are removed. Without an IBAN, the whole PaymentMeans element is
        // left out.
        var iban = (inv.Supplier.Iban ?? "").Replace(" ", "").Trim();
        if (Blank(iban)) return null;
        var fin = new XElement(Cac + "PayeeFinancialAccount", C("ID", iban.ToUpperInvariant()));
        if (!Blank(inv.Supplier.Swift))
            fin.Add(new XElement(Cac + "FinancialInstitutionBranch",
                C("ID", inv.Supplier.Swift.Trim().ToUpperInvariant())));
        // The elements are added in the order code, PaymentID (the Vs reference) and then account,
        // to keep the schema sequence.
        var pm = new XElement(Cac + "PaymentMeans", C("PaymentMeansCode", "30"));
        if (!Blank(inv.Meta.Vs)) pm.Add(C("PaymentID", inv.Meta.Vs.Trim()));
        pm.Add(fin);
        return pm;
    }

    private static XElement TaxTotal(InvoiceTotals t, string ccy)
    {
        var tt = new XElement(Cac + "TaxTotal", Amount("TaxAmount", t.TaxTotal, ccy));
        foreach (var b in t.Breakdown)
        {
            var cat = new XElement(Cac + "TaxCategory", C("ID", b.Code));
            // Out-of-scope categories carry no Percent, and only E and O get an exemption reason.
            // The pattern binds as (E or O) && reason present.
            if (b.Code is not "O") cat.Add(C("Percent", Pct(b.Rate)));
            if (b.Code is "E" or "O" && !Blank(b.ExemptionReason)) cat.Add(C("TaxExemptionReason", b.ExemptionReason!));
            cat.Add(new XElement(Cac + "TaxScheme", C("ID", "VAT")));
            tt.Add(new XElement(Cac + "TaxSubtotal",
                Amount("TaxableAmount", b.TaxableAmount, ccy),
                Amount("TaxAmount", b.TaxAmount, ccy),
                cat));
        }
        return tt;
    }

    private static XElement MonetaryTotal(InvoiceTotals t, string ccy) => new(Cac + "LegalMonetaryTotal",
        Amount("LineExtensionAmount", t.LineExtension, ccy),
        Amount("TaxExclusiveAmount", t.TaxExclusive, ccy),
        Amount("TaxInclusiveAmount", t.TaxInclusive, ccy),
        Amount("PayableAmount", t.Payable, ccy));

    /// <summary>
    /// The extension is computed exactly as in ComputeTotals so that each line agrees with the
    /// breakdown sums.
    /// </summary>
    private static XElement InvoiceLine(InvoiceDto inv, LineDto line, int index, string ccy)
    {
        var vc = VatCategoryResolver.Resolve(inv, line);
        var ext = Round2(line.Quantity * line.UnitPrice);
        var unit = Blank(line.UnitCode) ? DefaultUnitCode : line.UnitCode.Trim();
        // The name falls back to Category and then to a fixed Slovak placeholder. Only Name is cut
        // to 200 characters.
        var name = !Blank(line.Description) ? line.Description.Trim() : (line.Category ?? "Položka");
        var ctc = new XElement(Cac + "ClassifiedTaxCategory", C("ID", vc.Code));
        if (vc.HasPercent) ctc.Add(C("Percent", Pct(vc.Rate)));
        ctc.Add(new XElement(Cac + "TaxScheme", C("ID", "VAT")));
        var item = new XElement(Cac + "Item", C("Name", Truncate(name, 200)));
        // AddFirst puts Description before Name, as the Item sequence requires.
        if (!Blank(line.Category)) item.AddFirst(C("Description", line.Category + ": " + name));
        item.Add(ctc);
        return new XElement(Cac + "InvoiceLine",
            C("ID", index.ToString(CultureInfo.InvariantCulture)),
            new XElement(Cbc + "InvoicedQuantity", new XAttribute("unitCode", unit), Qty(line.Quantity)),
            Amount("LineExtensionAmount", ext, ccy),
            item,
            new XElement(Cac + "Price", Amount("PriceAmount", line.UnitPrice, ccy)));
    }

    // --- policy ---------------------------------------------------------

    public static bool IsSlovak(PartyDto p) =>
        Blank(p.CountryCode) || p.CountryCode.Trim().Equals(DefaultCountry, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The string must be exactly ten ASCII digits. A null string gives false, and spaces or a
    /// country prefix fail the check.
    /// </summary>
    public static bool IsDic(string? s) =>
        s is not null && s.Length == 10 && s.All(char.IsAsciiDigit);

    /// <summary>
    /// An explicit Dic wins, with spaces removed but not validated here. Otherwise it is taken from
    /// IcDph, so "SK 2020123456" becomes "SK2020123456", which has 12 characters and yields
    /// "2020123456".
    /// </summary>
    public static string? SlovakDic(PartyDto p)
    {
        if (!Blank(p.Dic)) return p.Dic.Replace(" ", "").Trim();
        var v = (p.IcDph ?? "").Replace(" ", "").Trim().ToUpperInvariant();
        return v.Length == 12 && v.StartsWith(DefaultCountry, StringComparison.Ordinal) && IsDic(v[2..])
            ? v[2..] : null;
    }

    /// <summary>
    /// The seller VAT ID is given only to VAT payers with an IČ DPH, and only when the invoice is
    /// not entirely out of scope.
    /// </summary>
    public static string? SellerVatId(InvoiceDto inv) =>
        inv.IsVatPayer && !Blank(inv.Supplier.IcDph) && !IsOutOfScopeOnly(inv) ? inv.Supplier.IcDph.Trim() : null;

    /// <summary>
    /// This applies only to non-payers. A Slovak supplier gets a DIČ validated by IsDic, and a
    /// foreign supplier gets its trimmed Dic as it is.
    /// </summary>
    public static string? SellerTaxRegistrationId(InvoiceDto inv)
    {
        if (inv.IsVatPayer) return null;
        var p = inv.Supplier;
        if (IsSlovak(p))
        {
            var dic = SlovakDic(p);
            return IsDic(dic) ? dic : null;
        }
        return Blank(p.Dic) ? null : p.Dic.Trim();
    }

    /// <summary>
    /// An explicit endpoint wins over a derived one. Without one, foreign parties report Missing
    /// and Slovak parties fall back to their DIČ under 0245.
    /// </summary>
    public static EndpointResolution ResolveEndpoint(PartyDto p)
    {
        var sk = IsSlovak(p);
        if (!Blank(p.PeppolEndpointId))
        {
            var raw = p.PeppolEndpointId.Trim();
            var colon = raw.IndexOf(':');
            string? scheme;
            string value;
            // "0245:2020123456" splits at the colon. Because the test is colon > 0, a leading
            // colon is not a separator, and PeppolScheme is used instead.
            if (colon > 0) { scheme = raw[..colon].Trim(); value = raw[(colon + 1)..].Trim(); }
            else { scheme = Blank(p.PeppolScheme) ? null : p.PeppolScheme.Trim(); value = raw; }

            // A blank value under 0245 does not return Missing here; it goes on and comes back as
            // InvalidDic.
            if (Blank(value) && scheme != SlovakScheme)
                return new EndpointResolution(scheme ?? "", "", EndpointProblem.Missing);
            if (scheme is null)
            {
                // A bare ID with no scheme is accepted only for Slovak parties, and it is then
                // assumed to be a DIČ.
                if (!sk) return new EndpointResolution("", value, EndpointProblem.BareIdWithoutScheme);
                scheme = SlovakScheme;
            }
            // The legacy-scheme check runs before DIČ validation, so a Slovak party that uses 9950
            // always gets that specific problem.
            if (sk && scheme == LegacySlovakScheme)
                return new EndpointResolution(scheme, value, EndpointProblem.SlovakPartyUses9950);
            if (scheme == SlovakScheme && !IsDic(value))
                return new EndpointResolution(scheme, value, EndpointProblem.InvalidDic);
            return new EndpointResolution(scheme, value, EndpointProblem.None);
        }
        if (!sk) return new EndpointResolution("", "", EndpointProblem.Missing);
        var dic = SlovakDic(p);
        if (dic is null) return new EndpointResolution(SlovakScheme, "", EndpointProblem.Missing);
        if (!IsDic(dic)) return new EndpointResolution(SlovakScheme, dic, EndpointProblem.InvalidDic);
        return new EndpointResolution(SlovakScheme, dic, EndpointProblem.None);
    }

    // --- helpers --------------------------------------------------------

    private static string BuyerRef(MetaDto m) =>
        !Blank(m.BuyerReference) ? m.BuyerReference.Trim() :
        !Blank(m.Vs) ? m.Vs.Trim() :
        !Blank(m.Number) ? m.Number.Trim() : "N/A";

    private static XElement C(string name, string value) => new(Cbc + name, value);
    /// <summary>
    /// A blank value returns null, which the XElement constructors ignore, so the element is
    /// omitted.
    /// </summary>
    private static XElement? CIf(string name, string? value) => Blank(value) ? null : new(Cbc + name, value);
    private static XElement Amount(string name, double v, string ccy) =>
        new(Cbc + name, new XAttribute("currencyID", ccy), Money(v));

    private static bool Blank(string? s) => string.IsNullOrWhiteSpace(s);
    /// <summary>
    /// Example: 0.125 becomes 0.13, whereas the default banker's rounding would give 0.12.
    /// </summary>
    private static double Round2(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    private static string Money(double v) => Round2(v).ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Up to four decimals are written and trailing zeros are dropped, so 1.5 becomes "1.5" and 2
    /// becomes "2".
    /// </summary>
    private static string Qty(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
    /// <summary>
    /// 20 becomes "20" and 7.5 becomes "7.5".
    /// </summary>
    private static string Pct(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    private static string? Date(string? s)
    {
        if (Blank(s)) return null;
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // An unparsable date keeps its first ten characters without checking them, and a shorter
        // string yields null, so the element is dropped.
        return s!.Length >= 10 ? s[..10] : null;
    }

    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];

    private static string Serialize(XDocument doc)
    {
        var settings = new XmlWriterSettings
        {
            Indent = true,
            Encoding = new UTF8Encoding(false),
            OmitXmlDeclaration = false
        };
        using var sw = new Utf8StringWriter();
        using (var xw = XmlWriter.Create(sw, settings)) doc.Save(xw);
        return sw.ToString();
    }
}
