using System.Net;
using System.Net.Sockets;

namespace DorvaVia.Core.Transport;

public static partial class DirectRoute
{
    /// <summary>
    /// The physical adapters to take for a remote that the operating system routes through a virtual
    /// adapter (a VPN such as Tailscale); empty when its own route already leaves by a physical one.
    /// </summary>
    private static List<Adapter> Detour(IPAddress remote, int port)
    {
        if (IPAddress.IsLoopback(remote)) return new();
        var physical = PhysicalAdapters(remote.AddressFamily);
        if (physical.Count == 0 || RouteSource(remote, port) is not { } source) return new();
        return physical.Any(a => a.Address.Equals(source)) ? new() : physical;
    }

    /// <summary>The source address the operating system picks for a remote. Connecting a UDP socket sends nothing.</summary>
    private static IPAddress? RouteSource(IPAddress remote, int port)
    {
        try
        {
            using var probe = new Socket(remote.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            probe.Connect(remote, port);
            return (probe.LocalEndPoint as IPEndPoint)?.Address;
        }
        catch (SocketException) { return null; }
    }

    /// <summary>
    /// Connects once through each detour adapter in turn. The first that reaches the server is proven for a while and
    /// the HTTP connections bind to it; when none does, detours are blocked for a while and Windows' route is used.
    /// </summary>
    private static async Task ProveAsync(IPAddress[] addresses, int port, CancellationToken ct)
    {
        string? tried = null;
        foreach (var address in addresses)
            foreach (var adapter in Detour(address, port))
            {
                tried ??= adapter.Name;
                using var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    Bind(socket, adapter);
                    await ConnectSocketAsync(socket, new IPEndPoint(address, port), ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
                {
                    if (ct.IsCancellationRequested) break;
                    continue;
                }
                lock (Gate)
                {
                    _provenAt = DateTime.UtcNow;
                    _provenAdapter = adapter;
                }
                Tell(adapter.Name, true);
                return;
            }

        if (tried is null) return;
        lock (Gate) _blockedUntil = DateTime.UtcNow + BlockedFor;
        Tell(tried, false);
    }
}
