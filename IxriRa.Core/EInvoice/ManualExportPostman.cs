using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace IxriRa.Core.EInvoice;

/// <summary>
/// The postman while no access point is connected: nothing leaves this computer.
/// A document handed to it is checked and left as the invoice's last XML; the user
/// exports it and delivers it themselves (to the buyer, or through their own access point).
/// Never accepts, never receives.
/// </summary>
public sealed class ManualExportPostman : IDigitalPostman
{
    private static readonly XNamespace Inv = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    public string Name => "manual-export";

    public bool CanSend => false;
    public bool CanReceive => false;

    public Task<SendResult> SendAsync(string ublXml, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        XElement? root;
        try { root = XDocument.Parse(ublXml).Root; }
        catch (XmlException ex)
        {
            return Task.FromResult(new SendResult(false, "failed", "XML eFaktúry nie je platné: " + ex.Message));
        }
        // Only a root named Invoice in the UBL Invoice-2 namespace passes. Any other root, or an
        // Invoice element in another namespace, is reported as failed rather than generated.
        if (root is null || root.Name != Inv + "Invoice")
            return Task.FromResult(new SendResult(false, "failed", "Dokument nie je eFaktúra (UBL Invoice)."));

        var number = ((string?)root.Element(Cbc + "ID"))?.Trim();
        var ep = root.Element(Cac + "AccountingCustomerParty")?.Element(Cac + "Party")?.Element(Cbc + "EndpointID");
        // A buyer without an EndpointID gives an empty hint, so the message simply drops the
        // Peppol ID part.
        var to = ep is null ? "" : $" (Peppol ID {(string?)ep.Attribute("schemeID")}:{ep.Value.Trim()})";

        // Accepted is always false and the status is "generated", because nothing is sent.
        return Task.FromResult(new SendResult(false, "generated",
            $"eFaktúra {number} nebola odoslaná – program nemá pripojeného doručovateľa (Peppol Access Point). " +
            $"XML je uložené pri faktúre: exportujte ho a doručte odberateľovi{to} sami."));
    }

    /// <summary>
    /// This postman never receives, so the inbox is always empty.
    /// </summary>
    public Task<IReadOnlyList<InboundInvoice>> FetchInboxAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<InboundInvoice>>(Array.Empty<InboundInvoice>());
}
