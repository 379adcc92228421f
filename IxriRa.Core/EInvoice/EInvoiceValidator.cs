using IxriRa.Core.EInvoice;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Xsl;

namespace IxriRa.Core.EInvoice;

/// <summary>
/// One finding; RuleId is a BR-* code, a Peppol or local code, or the id of a failed schematron
/// assert ("SCH" when it has none).
/// </summary>
public sealed record ValidationIssue(string RuleId, IssueSeverity Severity, string Message);

/// <summary>
/// Issues keep the order in which they were added. An empty list counts as Valid.
/// </summary>
public sealed class ValidationResult
{
    public List<ValidationIssue> Issues { get; } = new();

    public bool Valid                          // pass iba keď niet fatal/error
                                                => !Issues.Any(i => i.Severity is IssueSeverity.Fatal or IssueSeverity.Error);
    /// <summary>
    /// Fatal and Error count together here, as in Valid, so Valid is false exactly when ErrorCount
    /// &gt; 0.
    /// </summary>
    public int ErrorCount   => Issues.Count(i => i.Severity is IssueSeverity.Fatal or IssueSeverity.Error);
    public int WarningCount => Issues.Count(i => i.Severity == IssueSeverity.Warning);

    internal void Add(string rule, IssueSeverity sev, string msg)
        => Issues.Add(new ValidationIssue(rule, sev, msg));
}

public static class EInvoiceValidator
{
    /// <summary>Plný reťazec kontrol. xml môže byť null – vtedy sa zostaví z faktúry.</summary>
    public static ValidationResult Validate(InvoiceDto inv, string? xml = null)
    {
        // The steps always run in this order, and nothing stops early: business rules run even
        // when the build failed or the XML is malformed, so every issue is reported at once. The
        // rules read inv, not the xml, so XML that a caller passes in is never checked against
        // them.
        var r = new ValidationResult();

        // 1) zostav XML, ak nebolo dodané
        xml ??= SafeBuild(inv, r);

        // 2) XML-WF
        if (xml is not null && !IsWellFormed(xml, out var wfErr))
            r.Add("XML-WF", IssueSeverity.Fatal, "Vygenerované XML nie je platné: " + wfErr);

        // 3) Business rules (EN 16931 BR-*)
        ApplyBusinessRules(inv, r);

        // 4) Schematron (PEPPOL) – ak je xslt k dispozícii
        if (xml is not null) TryRunSchematron(xml, r);

        return r;
    }

    // ── 3) Business rules ──────────────────────────────────────────────────
    private static void ApplyBusinessRules(InvoiceDto inv, ValidationResult r)
    {
        // BR-02 / BR-03: povinné identifikačné prvky
        if (Blank(inv.Meta.Number))   r.Add("BR-02", IssueSeverity.Error,
            "Faktúra musí mať číslo (BT-1).");
        if (Blank(inv.Meta.DateIssued)) r.Add("BR-03", IssueSeverity.Error,
            "Faktúra musí mať dátum vystavenia (BT-2).");

        // BR-06: názov dodávateľa
        if (Blank(inv.Supplier.BestName)) r.Add("BR-06", IssueSeverity.Error,
            "Chýba názov dodávateľa (BT-27).");

        // This is compared with null, not with Supplier.IcDph, so BR-CO-26 follows the seller VAT
        // id taken from the builder rather than the raw field.
        var supplierIcDph = UblInvoiceBuilder.SellerVatId(inv);

        // BR-CO-26: dodávateľ musí mať v XML aspoň jeden identifikátor (IČO BT-30 alebo IČ DPH BT-31)
        if (Blank(inv.Supplier.Ico) && supplierIcDph is null)
            r.Add("BR-CO-26", IssueSeverity.Error,
                "Dodávateľ nemá vo faktúre žiadny identifikátor (BT-30/BT-31) – " +
                "samotné DIČ toto pravidlo nesplní. Doplňte IČO v Nastaveniach.");

        // Peppol ID strán – bez platného ID nemá faktúra kam putovať
        CheckEndpoint(inv.Supplier, supplier: true, r);
        if (Blank(inv.Client.BestName)) r.Add("BR-07", IssueSeverity.Error,
            "Chýba názov odberateľa (BT-44).");
        CheckEndpoint(inv.Client, supplier: false, r);

        // BR-S: platiteľ DPH bez IČ DPH
        if (inv.IsVatPayer &&
            inv.Items.Any(i => !i.IsPassThrough && i.EffectiveDphRate > 0) &&
            Blank(inv.Supplier.IcDph))
            r.Add("BR-S-02", IssueSeverity.Error,
                "Faktúra obsahuje položky so štandardnou sadzbou DPH, ale dodávateľ nemá IČ DPH (BT-31).");

        // Upozornenie: dodávateľ nie je platiteľom DPH – položky pôjdu v kategórii E
        // (oslobodené).
        if (!inv.IsVatPayer)
            r.Add("INFO-NONVAT", IssueSeverity.Warning,
                "Dodávateľ nie je platiteľom DPH – položky sú v kategórii „E“ (oslobodené). " +
                "Neplatitelia majú do 1. 7. 2030 povinnosť eFaktúry iba prijímať.");

        // IČ DPH dodávateľa uvedené, no dodávateľ nie je platiteľ DPH: do faktúry sa neuvedie.
        if (!inv.IsVatPayer && !Blank(inv.Supplier.IcDph))
            r.Add("NONVAT-ICDPH", IssueSeverity.Warning,
                $"IČ DPH dodávateľa ({inv.Supplier.IcDph!.Trim()}) sa do faktúry neuvedie – " +
                "dodávateľ nie je označený ako platiteľ DPH. Ak ste platiteľ DPH, prepnite faktúru na „Platiteľ DPH“.");

        // BR-16: aspoň jeden invoice line
        if (inv.Items.Count == 0) r.Add("BR-16", IssueSeverity.Error,
            "Faktúra musí mať aspoň jednu položku (BG-25).");

        // Upozornenia na nulové množstvo a nulovú jednotkovú cenu
        int idx = 0;
        // idx is 1-based, so the first line shows as "Položka 1". Only an exact 0 triggers these
        // warnings.
        foreach (var line in inv.Items)
        {
            idx++;
            if (line.Quantity == 0)  r.Add("QTY-0", IssueSeverity.Warning,
                $"Položka {idx} má nulové množstvo.");
            if (line.UnitPrice == 0) r.Add("PRICE-0", IssueSeverity.Warning,
                $"Položka {idx} má nulovú jednotkovú cenu.");
        }

        // BR-E-02: kategória „oslobodené" bez daňového identifikátora dodávateľa
        var catCodes = inv.Items.Select(i => VatCategoryResolver.Resolve(inv, i).Code).ToList();
        // Example: codes [O, S] give BR-O-11; [O, O] go to the BR-O-02 check; no items give
        // neither.
        bool hasO = catCodes.Contains("O");
        // Any code other than O counts, E included.
        bool hasOtherVat = catCodes.Any(c => c != "O");
        // The rule fails only when both the VAT id and the tax registration id are null.
        if (catCodes.Contains("E") && UblInvoiceBuilder.SellerVatId(inv) is null && UblInvoiceBuilder.SellerTaxRegistrationId(inv) is null)
            r.Add("BR-E-02", IssueSeverity.Error,
                "Položky sú v kategórii „E“ (oslobodené), ale faktúra neobsahuje daňový identifikátor " +
                "dodávateľa (IČ DPH – BT-31 ani DIČ – BT-32). Pravidlo BR-E-02 to hodnotí ako chybu a doručovateľ " +
                "faktúru odmietne. Doplňte platné DIČ (10 číslic) v Nastaveniach.");

        // BR-O-11 / BR-O-12: položky mimo predmetu DPH (kategória O) sa nesmú miešať
        // s akýmkoľvek zdaniteľným plnením na tej istej faktúre.
        if (hasO && hasOtherVat)
            r.Add("BR-O-11", IssueSeverity.Error,
                "Prechodné položky (kategória DPH „O“ – mimo predmetu DPH) nemôžu byť na jednej faktúre " +
                "so zdaniteľnými položkami. Pravidlá BR-O-11 a BR-O-12 to hodnotia ako chybu a doručovateľ " +
                "(Peppol Access Point) takúto faktúru odmietne. Riešenie: vystavte prechodné položky – " +
                "súdne a správne poplatky, znalečné, preddavky uhradené za klienta – na samostatnej faktúre, " +
                "ktorá neobsahuje žiadnu zdaniteľnú položku.");
        else if (hasO)
        {
            // BR-O-02: pri faktúre výhradne s položkami mimo predmetu DPH (O) nesmie byť
            // uvedené ani IČ DPH dodávateľa ani IČ DPH odberateľa.
            if ((inv.IsVatPayer && !Blank(inv.Supplier.IcDph))
                || !Blank(inv.Client.IcDph))
                r.Add("BR-O-02", IssueSeverity.Warning,
                    "Faktúra obsahuje iba prechodné položky (mimo predmetu DPH). Pravidlo BR-O-02 na takejto " +
                    "faktúre zakazuje uviesť IČ DPH dodávateľa aj odberateľa, preto ich vygenerované XML " +
                    "neobsahuje. Identifikácia dodávateľa sa opiera o IČO.");
        }

        // BR-CO-15: Suma s DPH = Základ + DPH
        var totals = UblInvoiceBuilder.ComputeTotals(inv);
        // The sums may differ by up to 0.01: 100.00 + 20.00 against 120.005 passes, while against
        // 120.02 it is an error.
        var lhs = totals.TaxInclusive;
        var rhs = totals.TaxExclusive + totals.TaxTotal;
        if (Math.Abs(lhs - rhs) > 0.01) r.Add("BR-CO-15", IssueSeverity.Error,
            "Suma s DPH sa nerovná základu + DPH (BT-112).");

        // payable > 0
        if (totals.Payable <= 0) r.Add("AMOUNT-0", IssueSeverity.Warning,
            "Suma na úhradu je nulová alebo záporná.");

        // Faktúra bez IBAN nebude mať platobné údaje
        if (Blank(inv.Supplier.Iban)) r.Add("PAY-IBAN", IssueSeverity.Warning,
            "Chýba IBAN – faktúra nebude obsahovať platobné údaje.");
    }

    /// <summary>
    /// Spustí PEPPOL BIS schematron (uložený v EInvoice/schematron/).
    /// Chýba zdroj → nič; engine nevie pracovať → zapíše Warning, nikdy Fatal.
    /// </summary>
    private static void TryRunSchematron(string xml, ValidationResult r)
    {
        // A missing XSLT adds nothing at all. Any exception becomes a single SCH-ENGINE Warning. A
        // malformed xml also ends up here, next to its XML-WF Fatal.
        try
        {
            var xsltPath = Path.Combine(AppContext.BaseDirectory,
                                                  "EInvoice", "schematron", "peppol-en16931-ubl.xslt");
            if (!File.Exists(xsltPath)) return;

            var xslt = new XslCompiledTransform();
            // document() and script are off. The resolver still loads xsl:include and xsl:import
            // relative to xsltPath.
            xslt.Load(xsltPath, new XsltSettings(enableDocumentFunction: false, enableScript: false),
                      new XmlUrlResolver());

            using var xmlReader = XmlReader.Create(new StringReader(xml));
            using var svrlOut = new StringWriter();
            // The inner using disposes the writer, which flushes it before svrlOut.ToString() is
            // read. Without it the SVRL could be cut short.
            using (var xw = XmlWriter.Create(svrlOut, new XmlWriterSettings { OmitXmlDeclaration = true }))
                xslt.Transform(xmlReader, xw);

            // Parse SVRL
            var svrl = System.Xml.Linq.XDocument.Parse(svrlOut.ToString());
            // Elements are matched by this exact namespace. SVRL in any other namespace yields no
            // failed-assert and so no issues.
            XNamespace ns = "http://purl.oclc.org/dsdl/svrl";

            foreach (var fa in svrl.Descendants(ns + "failed-assert"))
            {
                // Only a "warning" flag (any case) maps to Warning. No flag, or any other value,
                // is Fatal.
                var flag = (string?)fa.Attribute("flag") ?? "fatal";
                var id   = (string?)fa.Attribute("id")   ?? "SCH";
                var txt  = fa.Element(ns + "text")?.Value.Trim() ?? "Schematron rule failed.";
                var sev  = flag.Equals("warning", StringComparison.OrdinalIgnoreCase)
                         ? IssueSeverity.Warning : IssueSeverity.Fatal;
                r.Add(id, sev, txt);
            }
        }
        catch (Exception ex)
        {
            // Ak sa schematrón zhroutí, nezostaňme tichí – použivateľ to má vidieť.
            r.Add("SCH-ENGINE", IssueSeverity.Warning,
                "Schematron validáciu nebolo možné spustiť: " + ex.Message);
        }
    }

    // ─────────────────────────────────────────────────────────────────────────
    private static string? SafeBuild(InvoiceDto inv, ValidationResult r)
    {
        // On failure this returns null. Validate then skips XML-WF and schematron, and the
        // business rules still run.
        try { return UblInvoiceBuilder.Build(inv); }
        catch (Exception ex)
        {
            r.Add("BUILD", IssueSeverity.Fatal,
                "XML sa nepodarilo vygenerovať: " + ex.Message);
            return null;
        }
    }

    private static bool IsWellFormed(string xml, out string? error)
    {
        try { System.Xml.Linq.XDocument.Parse(xml); error = ""; return true; }
        catch (Exception ex) { error = ex.Message; return false; }
    }

    /// <summary>
    /// Overí elektronickú adresu strany v Peppol sieti. Bez správnej adresy Peppol Access
    /// Point faktúru nedoručí. Slovenský subjekt so schémou 9950 finančná správa
    /// vyžaduje zmeniť na 0245 (FAQ 9/DPH/2025/IM, príklad 23).
    /// </summary>
    private static void CheckEndpoint(PartyDto p, bool supplier, ValidationResult r)
    {
        // Returns at once when the endpoint resolves. Problems not listed in the switch add no
        // issue.
        var e     = UblInvoiceBuilder.ResolveEndpoint(p);
        if (e.Ok) return;

        var who   = supplier ? "Dodávateľ" : "Odberateľ";   // začiatok vety
        var whose = supplier ? "dodávateľa" : "odberateľa"; // genitív pre opisné fráze
        var where = supplier ? "v Nastaveniach" : "v paneli eFaktúra";

        var dic   = UblInvoiceBuilder.SlovakDic(p);         // DIČ určené na vzorec 0245:
        // The suggestion uses the real DIČ only when it passes IsDic; otherwise it shows a
        // placeholder.
        var suggested = UblInvoiceBuilder.IsDic(dic) ? "0245:" + dic : "0245:<DIČ>";

        switch (e.Problem)
        {
            // This case must stay above plain Missing, or Slovak parties would get the generic
            // message.
            case EndpointProblem.Missing when UblInvoiceBuilder.IsSlovak(p):
                // R020 is used for the supplier and R010 for the client.
                r.Add(supplier ? "PEPPOL-EN16931-R020" : "PEPPOL-EN16931-R010", IssueSeverity.Error,
                    $"{who} nemá elektronickú adresu (Peppol ID). Slovenský subjekt sa adresuje v tvare 0245:DIČ – " +
                    $"doplňte DIČ {whose} {where}, bez neho eFaktúru nemožno doručiť.");
                break;
            case EndpointProblem.Missing:
                r.Add(supplier ? "PEPPOL-EN16931-R020" : "PEPPOL-EN16931-R010", IssueSeverity.Error,
                    $"{who} nemá elektronickú adresu (Peppol ID). Doplňte ju {where} v tvare schéma:hodnota – " +
                    $"bez nej eFaktúru nemožno doručiť.");
                break;
            case EndpointProblem.SlovakPartyUses9950:
                r.Add("SK-EAS-0245", IssueSeverity.Error,
                    $"Peppol ID {whose} „{p.PeppolEndpointId!.Trim()}“ používa schému 9950 (IČ DPH). " +
                    $"Finančná správa vyžaduje " +
                    $"pre slovenské subjekty schému 0245:DIČ (FAQ 9/DPH/2025/IM, príklad 23). Opravte Peppol ID {where} na {suggested}.");
                break;
            case EndpointProblem.BareIdWithoutScheme:
                r.Add("EAS-SCHEME", IssueSeverity.Error,
                    $"Peppol ID {whose} „{e.Value}“ nemá uvedenú schému. Pri zahraničnom subjekte ju nemožno odvodiť – " +
                    $"zadajte ho {where} v tvare schéma:hodnota (napr. 9930:DE123456789).");
                break;
            case EndpointProblem.InvalidDic:
                r.Add("SK-DIC", IssueSeverity.Error,
                    $"DIČ {whose} „{e.Value}“ nie je platné – musí mať presne 10 číslic, bez predpony SK. " +
                    $"Peppol ID slovenského subjektu má tvar 0245:DIČ. Opravte údaj {where}.");
                break;
        }
    }

    /// <summary>
    /// null, "" and whitespace-only all count as blank.
    /// </summary>
    private static bool Blank(string? s) => string.IsNullOrWhiteSpace(s);
}
