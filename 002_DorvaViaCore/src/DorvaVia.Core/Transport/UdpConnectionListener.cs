/*
 * Serves many UDP peers over one bound socket. A receive loop reads each datagram, creates a
 * UdpConnection the first time a remote endpoint appears, offers it to AcceptAsync through a
 * bounded queue of 128, and forwards datagrams to that endpoint's connection. Every five seconds a
 * sweeper disposes connections idle longer than the timeout. Each connection's dispose callback
 * removes it from the dictionary, so a later datagram from that endpoint starts a fresh
 * connection. DisposeAsync runs one shutdown that stops both loops, closes the socket and disposes
 * whatever connections remain.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using DorvaVia.Core.Compat;

namespace DorvaVia.Core.Transport;

public sealed class UdpConnectionListener : IConnectionListener, IAsyncDisposable
{
    private readonly Socket _socket;
    private readonly TimeSpan _idleTimeout;
    private readonly Channel<UdpConnection> _accepted = Channel.CreateBounded<UdpConnection>(128);
    private readonly ConcurrentDictionary<EndPoint, UdpConnection> _connections = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _receiveLoop;
    private readonly Task _sweeper;
    private Task? _shutdown;

    public UdpConnectionListener(IPAddress address, int port, TimeSpan idleTimeout)
    {
        _idleTimeout = idleTimeout;
        _socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp)
        { ReceiveBufferSize = 8 * 1024 * 1024, SendBufferSize = 8 * 1024 * 1024 };
        _socket.Bind(new IPEndPoint(address, port));
        _receiveLoop = Task.Run(ReceiveLoopAsync);
        _sweeper = Task.Run(SweepLoopAsync);
    }

    public async ValueTask<IConnection> AcceptAsync(CancellationToken ct = default)
    {
        // Once the receive loop completes the accept queue, callers get OperationCanceledException
        // instead of a channel error.
        try { return await _accepted.Reader.ReadAsync(ct); }
        catch (ChannelClosedException) { throw new OperationCanceledException(); }
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[64 * 1024];
        // Wildcard endpoint matching the socket's address family, as ReceiveFromAsync requires.
        EndPoint any = new IPEndPoint(_socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                SocketReceiveFromResult received;
                // An error on one receive skips to the next one instead of ending the loop.
                try { received = await _socket.ReceiveFromAsync(buffer, SocketFlags.None, any, _cts.Token); }
                catch (SocketException) { continue; }
                var remote = received.RemoteEndPoint;
                if (!_connections.TryGetValue(remote, out var connection))
                {
                    connection = CreateConnection(remote);
                    _connections[remote] = connection;
                    // If 128 connections are already waiting to be accepted, the new one is
                    // disposed, which removes it from the dictionary. Its datagram is dropped, and
                    // the peer's next datagram tries again.
                    if (!_accepted.Writer.TryWrite(connection)) { await connection.DisposeAsync(); continue; }
                }
                // OnDatagram handles the span synchronously, so it is finished before the next
                // receive overwrites the shared buffer.
                connection.OnDatagram(buffer.AsSpan(0, received.ReceivedBytes));
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { }
        // Ends AcceptAsync once the loop stops for any reason.
        _accepted.Writer.TryComplete();
    }

    private UdpConnection CreateConnection(EndPoint remote)
    {
        UdpConnection connection = null!;
        connection = new UdpConnection(
            remote.ToString() ?? "udp",
            async (data, ct) => await _socket.SendToAsync(data, SocketFlags.None, remote, ct),
            () => ((ICollection<KeyValuePair<EndPoint, UdpConnection>>)_connections).Remove(new KeyValuePair<EndPoint, UdpConnection>(remote, connection)));
        return connection;
    }

    private async Task SweepLoopAsync()
    {
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), _cts.Token);
                // Disposal removes each connection from the dictionary, so a connection that is
                // swept is not disposed again on the next pass.
                foreach (var connection in _connections.Values.Where(c => c.IdleTime > _idleTimeout)) await connection.DisposeAsync();
            }
        }
        catch (OperationCanceledException) { }
    }

    public ValueTask DisposeAsync()
    {
        // The lock and `??=` give every caller, concurrent or repeated, the same shutdown task.
        lock (_accepted) return new ValueTask(_shutdown ??= StopAsync());
    }

    private async Task StopAsync()
    {
        _cts.Cancel();
        // Closing the socket also breaks a receive that is already pending.
        _socket.Dispose();
        await Task.WhenAll(_receiveLoop, _sweeper);
        foreach (var connection in _connections.Values) await connection.DisposeAsync();
        // Drops connections that were never accepted; they were already disposed in the loop
        // above.
        while (_accepted.Reader.TryRead(out _)) { }
        _cts.Dispose();
    }

}
