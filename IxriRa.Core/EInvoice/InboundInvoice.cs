namespace IxriRa.Core.EInvoice;

/// <summary>One document taken from a postman's inbox.</summary>
public sealed record InboundInvoice(string UblXml, string? MessageId, DateTimeOffset ReceivedAt);
