/*
 * Chooses a physical network adapter (wired, Wi-Fi or mobile, excluding names that look virtual or
 * tunnelled) as the source of outgoing connections, and falls back to the operating system's
 * default routing whenever no such choice has been recently proven. HTTP traffic goes through
 * FrameworkHandler, which calls PrepareAsync before each send; that throttled probe proves a route
 * and attaches BindServicePoint to the request's service point. Raw TCP and UDP sockets go through
 * ConnectTcpAsync and ConnectUdpAsync, which bind to an adapter only while the last proof is under
 * ten minutes old. The static timestamps, proven adapter and state string are shared across
 * threads and read or written only under Gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DorvaVia.Core.Compat;

namespace DorvaVia.Core.Transport
{
    /// <summary>Decides whether DorvaVia should insist on taking a normal internet adapter.</summary>
    public static partial class DirectRoute
    {
        /// <summary>
        /// Guards _blockedUntil, _provenAt, _provenAdapter, _state and _probedAt, so that time
        /// checks and state updates from concurrent requests are read and written consistently.
        /// </summary>
        private static readonly object Gate = new();
        private static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan BlockedFor = TimeSpan.FromMinutes(10);
        /// <summary>
        /// A proof counts for this long after _provenAt; for example, a proof stamped at time t is
        /// honoured until just before t plus 10 minutes, and after that every connect takes the
        /// default route.
        /// </summary>
        private static readonly TimeSpan ProofLasts = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Numeric value of the Windows IP_UNICAST_IF socket option, which pins outgoing packets to
        /// an interface index.
        /// </summary>
        private const int IpUnicastIf = 31;
        private readonly record struct Adapter(string Name, IPAddress Address, int Index);
        private static DateTime _blockedUntil;
        private static DateTime _provenAt;
        private static Adapter? _provenAdapter;
        /// <summary>
        /// Encodes the last reported adapter as "+name" if it worked or "-name" if it failed; empty
        /// means nothing is reported.
        /// </summary>
        private static string _state = "";
        private static readonly TimeSpan ProbeEvery = TimeSpan.FromSeconds(15);
        private static DateTime _probedAt;
        private static readonly string[] VirtualMarks = { "vEthernet", "Hyper-V", "VMware", "VirtualBox", "Tailscale", "ZeroTier", "Loopback", "TAP", "WSL", "Bluetooth" };

        /// <summary>Turn off to force Windows' normal route.</summary>
        public static bool Enabled { get; set; } = true;

        /// <summary>The current non-Tailscale adapter, if one has been proven.</summary>
        public static event Action<string?, bool>? Changed;

        /// <summary>The proven non-Tailscale adapter and whether it worked.</summary>
        public static (string? Adapter, bool Worked) Current
        {
            get
            {
                // Decodes _state, for example "+Wi-Fi" becomes ("Wi-Fi", true) and "-Ethernet"
                // becomes ("Ethernet", false); an empty state reports (null, true).
                lock (Gate) return string.IsNullOrEmpty(_state) ? (null, true) : (_state[1..], _state[0] == '+');
            }
        }

        /// <summary>Create the handler used by the HTTP clients.</summary>
        public static HttpMessageHandler CreateHandler() =>
            Enabled ? new FrameworkHandler() : new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false };

        /// <summary>Find and remember a working adapter before a handler-based request.</summary>
        public static async Task PrepareAsync(Uri server, CancellationToken ct = default)
        {
            // Literal IP hosts need no DNS lookup and are skipped. Probing also waits until any
            // block window has passed and 15 seconds have elapsed since the last stamped probe.
            if (!Enabled || server.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6) return;
            bool probe;
            lock (Gate) probe = DateTime.UtcNow >= _blockedUntil && DateTime.UtcNow - _probedAt >= ProbeEvery;
            if (!probe) return;

            IPAddress[] resolved;
            try { resolved = await ResolveAsync(server.DnsSafeHost, ct).ConfigureAwait(false); }
            catch { return; }
            // Returning here, or on a failed lookup, leaves _probedAt unchanged, so the very next
            // request will try again instead of waiting 15 seconds.
            if (!resolved.Any(a => Detour(a, server.Port).Count > 0)) return;   // nothing to prove from

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source stops the proof after 3 seconds or when the caller cancels,
            // whichever comes first.
            cts.CancelAfter(AttemptTimeout);
            try
            {
                await ProveAsync(resolved, server.Port, cts.Token).ConfigureAwait(false);
                // The delegate is installed only after ProveAsync completes without throwing; any
                // failure is swallowed so the request still proceeds on the default route.
                ServicePointManager.FindServicePoint(server).BindIPEndPointDelegate = BindServicePoint;
            }
            catch { }
            lock (Gate) _probedAt = DateTime.UtcNow;
        }

        private static IPEndPoint? BindServicePoint(ServicePoint servicePoint, IPEndPoint remote, int retryCount)
        {
            // Returning null lets the framework choose the local endpoint itself; any retry after
            // the first attempt always falls back that way.
            if (!Enabled || retryCount > 0) return null;
            Adapter? preferred;
            lock (Gate) preferred = DateTime.UtcNow - _provenAt < ProofLasts ? _provenAdapter : null;
            if (preferred is not { } adapter || adapter.Address.AddressFamily != remote.AddressFamily) return null;
            // Binds only if the proven adapter is among the candidates Detour offers for this
            // remote address; port 0 lets the system pick an ephemeral local port.
            return Detour(remote.Address, remote.Port).Any(a => a.Address.Equals(adapter.Address)) ? new IPEndPoint(adapter.Address, 0) : null;
        }

        /// <summary>Open a TCP socket on a proven adapter, without changing WinHTTP or the operating system.</summary>
        public static async ValueTask<Socket> ConnectTcpAsync(string host, int port, CancellationToken ct = default)
        {
            var addresses = await ResolveAsync(host, ct);
            bool proven;
            lock (Gate) proven = DateTime.UtcNow - _provenAt < ProofLasts;
            if (Enabled && proven)
                foreach (var address in addresses)
                    if (Detour(address, port) is [var chosen, ..])
                    {
                        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                        try
                        {
                            Bind(socket, chosen);
                            socket.NoDelay = true;
                            await ConnectSocketAsync(socket, new IPEndPoint(address, port), ct);
                            return socket;
                        }
                        catch (SocketException) { socket.Dispose(); ct.ThrowIfCancellationRequested(); }
                        catch { socket.Dispose(); throw; }
                    }

            // This constructor creates a dual-mode socket, so the whole address list can be tried
            // regardless of whether each address is IPv4 or IPv6.
            var plain = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                plain.NoDelay = true;
                await ConnectSocketAsync(plain, addresses, port, ct);
                return plain;
            }
            catch { plain.Dispose(); throw; }
        }

        /// <summary>Open a UDP socket on a proven adapter while keeping a per-stream fallback to normal Windows routing.</summary>
        public static async ValueTask<Socket> ConnectUdpAsync(string host, int port, CancellationToken ct = default)
        {
            var addresses = await ResolveAsync(host, ct);
            bool proven;
            lock (Gate) proven = DateTime.UtcNow - _provenAt < ProofLasts;
            if (Enabled && proven)
                foreach (var address in addresses)
                    if (Detour(address, port) is [var adapter, ..])
                    {
                        var socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                        try
                        {
                            Bind(socket, adapter);
                            // Connecting a UDP socket performs no handshake; it fixes the default
                            // peer, so failures here come mostly from binding or local routing.
                            await ConnectSocketAsync(socket, new IPEndPoint(address, port), ct);
                            return socket;
                        }
                        catch (SocketException) { socket.Dispose(); ct.ThrowIfCancellationRequested(); }
                        catch { socket.Dispose(); throw; }
                    }

            var plain = new Socket(SocketType.Dgram, ProtocolType.Udp);
            try
            {
                await ConnectSocketAsync(plain, addresses, port, ct);
                return plain;
            }
            catch { plain.Dispose(); throw; }
        }

        private static async ValueTask<IPAddress[]> ResolveAsync(string host, CancellationToken ct)
        {
            // A literal address skips DNS entirely.
            if (IPAddress.TryParse(host, out var literal)) return new[] { literal };
            return await Dns.GetHostAddressesAsync(host);
        }

        private static async ValueTask ConnectSocketAsync(Socket socket, EndPoint endPoint, CancellationToken ct)
        {
            // Closing the socket on cancellation aborts the pending BeginConnect, which then makes
            // EndConnect throw; disposing the registration after the await keeps a later
            // cancellation from closing a socket that has already been returned.
            using var registration = ct.Register(socket.Close);
            await Task.Factory.FromAsync(
                (callback, state) => socket.BeginConnect(endPoint, callback, state),
                socket.EndConnect,
                null);
        }

        private static async ValueTask ConnectSocketAsync(Socket socket, IPAddress[] addresses, int port, CancellationToken ct)
        {
            using var registration = ct.Register(socket.Close);
            await Task.Factory.FromAsync(
                (callback, state) => socket.BeginConnect(addresses, port, callback, state),
                socket.EndConnect,
                null);
        }

        private static void Bind(Socket socket, Adapter adapter)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    // For IPv4 the option takes the interface index in network byte order, while
                    // IPv6 takes it unchanged; index 12, for example, becomes 0x0C000000 on a
                    // little-endian machine.
                    if (adapter.Address.AddressFamily == AddressFamily.InterNetwork)
                        socket.SetSocketOption(SocketOptionLevel.IP, (SocketOptionName)IpUnicastIf, IPAddress.HostToNetworkOrder(adapter.Index));
                    else
                        socket.SetSocketOption(SocketOptionLevel.IPv6, (SocketOptionName)IpUnicastIf, adapter.Index);
                }
                catch (SocketException) { /* the normal bind still proves the chosen source address */ }
            }
            // Binding to the adapter's address with port 0 fixes the source address even where the
            // interface option is unavailable or was rejected.
            socket.Bind(new IPEndPoint(adapter.Address, 0));
        }

        private static List<Adapter> PhysicalAdapters(AddressFamily family)
        {
            var result = new List<Adapter>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType is not (NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ethernet3Megabit or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2)) continue;
                if (LooksVirtual(nic.Description) || LooksVirtual(nic.Name)) continue;
                var ip = nic.GetIPProperties();
                // An adapter counts only if it has a real gateway in the requested family, because
                // without one it has no route beyond the local link.
                if (!ip.GatewayAddresses.Any(g => g.Address.AddressFamily == family && !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any))) continue;
                // Takes the first usable unicast address in the family, skipping loopback, IPv6
                // link-local and IPv4 169.254.x.x self-assigned addresses.
                var preferred = ip.UnicastAddresses.Select(u => u.Address).FirstOrDefault(a => a.AddressFamily == family && !IPAddress.IsLoopback(a) && !a.IsIPv6LinkLocal && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal));
                if (preferred is null) continue;
                int index;
                // Reading the index for a family the adapter does not support throws
                // NetworkInformationException, so such an adapter is skipped rather than failing
                // the whole scan.
                try { index = family == AddressFamily.InterNetwork ? ip.GetIPv4Properties().Index : ip.GetIPv6Properties().Index; }
                catch (NetworkInformationException) { continue; }
                result.Add(new(nic.Name, preferred, index));
            }
            return result;
        }

        /// <summary>
        /// The match is a case-insensitive substring test against both description and name, so
        /// "vethernet" inside a longer name also counts as virtual.
        /// </summary>
        private static bool LooksVirtual(string text) => VirtualMarks.Any(mark => text.Contains(mark, StringComparison.OrdinalIgnoreCase));

        private static void Tell(string? adapter, bool worked)
        {
            var next = adapter is null ? "" : (worked ? "+" : "-") + adapter;
            // Changed fires only when the encoded state actually differs, and it is raised outside
            // the lock so handlers cannot deadlock against Gate.
            lock (Gate) { if (next == (_state ?? "")) return; _state = next; }
            Changed?.Invoke(adapter, worked);
        }

        private sealed class FrameworkHandler : HttpClientHandler
        {
            /// <summary>
            /// Uses the same settings as the plain handler CreateHandler returns when Enabled is
            /// off: no proxy and no automatic redirects.
            /// </summary>
            public FrameworkHandler() { UseProxy = false; AllowAutoRedirect = false; }
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                // Preparing first lets the bind delegate be in place on the service point before
                // the base handler opens its connection; requests with relative URIs are sent
                // without preparation.
                if (request.RequestUri is { IsAbsoluteUri: true } uri) await PrepareAsync(uri, ct).ConfigureAwait(false);
                return await base.SendAsync(request, ct).ConfigureAwait(false);
            }
        }
    }
}
