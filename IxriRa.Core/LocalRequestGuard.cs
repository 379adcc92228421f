using System.Net;

namespace IxriRa.Core;

/// <summary>
/// Decides whether an incoming connection actually came from this machine.
///
/// <para>This is the other half of the trust model applied in
/// <c>NativeDb.ResolveLibraryPath</c>.  That guard defends direct access to the SQLite file;
/// this one defends the only other door into the same data: the local REST API.</para>
///
/// <para>For a while the API listened on every interface and answered whoever arrived.  With
/// the connector turned on (the default, see README §3) a LAN peer could therefore read every
/// document, forget documents and change settings — none of which it could do while the
/// connector was off.  Binding to loopback in
/// <c>IxriRa.Avalonia.Api.ApiServerWorker.StartAsync</c> removes the reachability, and
/// this guard stays as defence in depth should that bind ever be widened again.</para>
///
/// <para>It lives in Core, beside NativeDb, precisely so that it has a test that fails when the
/// check is deleted — the bind call in the API worker has none.</para>
/// </summary>
public static class LocalRequestGuard
{
    /// <summary>
    /// True when the remote address is the loopback interface.
    ///
    /// <para><b>Fails closed.</b>  A null address (a transport that carries no peer address at
    /// all) is refused rather than accepted — there is no case in which an unattributable
    /// request gets to read the library.</para>
    ///
    /// <para>A dual-mode loopback socket reports itself as the IPv4-mapped form
    /// <c>::ffff:127.0.0.1</c>, which is why the address is normalised with
    /// <see cref="IPAddress.MapToIPv4"/> before <see cref="IPAddress.IsLoopback"/> is asked.
    /// Without that step an IPv6 loopback connection would wrongly fail the check.</para>
    /// </summary>
    public static bool IsLoopback(IPAddress? remoteAddress)
    {
        // Missing peer address means refusal.
        if (remoteAddress is null) return false;
        var normalised = remoteAddress.IsIPv4MappedToIPv6
            ? remoteAddress.MapToIPv4()
            : remoteAddress;
        return IPAddress.IsLoopback(normalised);
    }
}
