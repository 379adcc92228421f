namespace IxriRa.Core.EInvoice;

/// <summary>
/// What a postman made of one document.
/// <see cref="Status"/> goes into Invoices.EInvoiceStatus (none|generated|exported|sent|reported|failed),
/// <see cref="MessageId"/> into Invoices.PeppolMessageId; <see cref="Detail"/> is shown to the user.
/// </summary>
public sealed record SendResult(bool Accepted, string Status, string? Detail = null, string? MessageId = null);
