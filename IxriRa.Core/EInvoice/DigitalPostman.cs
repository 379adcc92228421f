using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IxriRa.Core.EInvoice;

/// <summary>
/// One access point: a transport and the network behind it.
///
/// FetchInboxAsync is only meaningful where <see cref="CanReceive"/> is true.
/// </summary>
public interface IDigitalPostman
{
    /// <summary>Short name for log lines.</summary>
    string Name { get; }

    /// <summary>
    /// The two flags are independent, so a postman may be send-only, receive-only, both or neither.
    /// </summary>
    bool CanSend { get; }
    bool CanReceive { get; }

    /// <summary>Send one UBL document (XML text).</summary>
    Task<SendResult> SendAsync(string ublXml, CancellationToken ct = default);

    /// <summary>Drain the network inbox into inbound invoices. Empty if not receiving.</summary>
    Task<IReadOnlyList<InboundInvoice>> FetchInboxAsync(CancellationToken ct = default);
}
