/*
 * Carries messages over UDP by cutting each serialized message into chunks of at most 1200 bytes.
 * Each chunk gets an 8-byte header holding the message id, chunk index and chunk count, and
 * incoming datagrams are joined again through UdpReassembler. Datagrams arrive via OnDatagram,
 * either from the receive loop that ConnectAsync starts or from a listener. Finished messages go
 * into a bounded queue that ReceiveAsync drains. _receiveGate guards the reassembler, the queue
 * and the byte count together. Complete stops intake and ends the queue; DisposeAsync also empties
 * it and runs the owner's dispose callback.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading.Channels;
using DorvaVia.Core.Compat;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Core.Transport;

public sealed class UdpConnection : IConnection, IAsyncDisposable
{
    private readonly Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> _sendDatagram;
    private readonly Action? _onDispose;
    /// <summary>
    /// Cap on bytes waiting in _incoming; going over it discards the oldest messages instead of
    /// refusing new ones.
    /// </summary>
    private const int ReceiveBudget = 16 * 1024 * 1024;
    private readonly UdpReassembler _reassembler = new();
    private readonly Channel<Message> _incoming = Channel.CreateBounded<Message>(512);
    private readonly object _receiveGate = new();
    private readonly object _idLock = new();
    /// <summary>
    /// Stopwatch timestamp of the last datagram, written by the receive side and read by IdleTime
    /// from other threads, hence the Interlocked access.
    /// </summary>
    private long _lastSeen = Stopwatch.GetTimestamp();
    private long _queuedBytes;
    private bool _completed;
    private uint _nextId;
    /// <summary>
    /// 0 until the first DisposeAsync swaps it to 1; SendAsync checks it between chunks.
    /// </summary>
    private int _disposed;
    internal UdpConnection(string remote, Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask> sendDatagram, Action? onDispose)
    {
        RemoteEndPoint = remote;
        _sendDatagram = sendDatagram;
        _onDispose = onDispose;
    }

    public TransportKind Kind => TransportKind.Udp;
    public string RemoteEndPoint { get; }
    /// <summary>
    /// Scales the stopwatch tick difference into TimeSpan ticks; with a Frequency of 10,000,000 the
    /// factor is exactly 1.
    /// </summary>
    internal TimeSpan IdleTime => TimeSpan.FromTicks((long)((Stopwatch.GetTimestamp() - Interlocked.Read(ref _lastSeen)) * ((double)TimeSpan.TicksPerSecond / Stopwatch.Frequency)));

    internal void OnDatagram(ReadOnlySpan<byte> datagram)
    {
        // Refreshed before any check, so even datagrams that are later ignored keep the connection
        // from looking idle.
        Interlocked.Exchange(ref _lastSeen, Stopwatch.GetTimestamp());
        lock (_receiveGate)
        {
            // Nothing is queued until the reassembler hands back a finished payload; after
            // Complete every datagram is ignored.
            if (_completed || !_reassembler.TryAdd(datagram, out var payload)) return;
            var message = Message.FromBytes(payload);
            // Drop old messages before exercising back-pressure.
            while (_queuedBytes > 0 && _queuedBytes + payload.Length > ReceiveBudget) Dequeue();
            // The `_queuedBytes > 0` guard stops the drop loop once the queue is empty, so one
            // payload larger than the budget is still queued. When the channel is full at 512
            // messages, the oldest is removed to make room; holding the lock keeps ReceiveAsync
            // from taking that slot in between.
            if (!_incoming.Writer.TryWrite(message))
            {
                Dequeue();
                _incoming.Writer.TryWrite(message);
            }
            _queuedBytes += payload.Length;
        }
    }

    private Message? Dequeue()
    {
        if (!_incoming.Reader.TryRead(out var message)) return null;
        // Subtracts the size counted for this message, keeping _queuedBytes in step with what
        // OnDatagram added.
        _queuedBytes -= 1 + message.Payload.Length;
        return message;
    }

    internal void Complete()
    {
        lock (_receiveGate) { _completed = true; _reassembler.Clear(); _incoming.Writer.TryComplete(); }
    }

    public async ValueTask SendAsync(Message message, CancellationToken ct = default)
    {
        var bytes = message.ToBytes();
        // Ceiling division: a 2500-byte message gives 3 chunks of 1200, 1200 and 100 bytes. Index
        // and count travel as 16-bit fields, which limits a message to 65535 chunks.
        int count = (bytes.Length + 1200 - 1) / 1200;
        if (count > ushort.MaxValue) throw new InvalidOperationException("Message too large for UDP.");
        // Ids are taken under a lock so that concurrent sends get distinct ids and their chunks
        // are not mixed on reassembly.
        uint id; lock (_idLock) id = _nextId++;
        for (int index = 0; index < count; index++)
        {
            // Checked for each chunk, so a dispose part-way through a message stops the remaining
            // chunks.
            if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException(nameof(UdpConnection));
            ct.ThrowIfCancellationRequested();
            var data = bytes.AsMemory(index * 1200, Math.Min(1200, bytes.Length - index * 1200));
            byte[] datagram = new byte[8 + data.Length];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(datagram, id);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(datagram.AsSpan(4), (ushort)index);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(datagram.AsSpan(6), (ushort)count);
            data.CopyTo(datagram.AsMemory(8));
            await _sendDatagram(datagram, ct);
        }
    }
    public async ValueTask<Message?> ReceiveAsync(CancellationToken ct = default)
    {
        // WaitToReadAsync returns false once the queue is completed and empty, which yields null.
        // If OnDatagram removed the waiting message first to make room, Dequeue returns null and
        // the loop waits again.
        while (await _incoming.Reader.WaitToReadAsync(ct))
            lock (_receiveGate) { var message = Dequeue(); if (message is not null) return message; }
        return null;
    }
    public ValueTask DisposeAsync()
    {
        // Only the first call gets past this point; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return default;
        Complete();
        lock (_receiveGate) while (Dequeue() is not null) { }
        _onDispose?.Invoke();
        return default;
    }

    public static async Task<UdpConnection> ConnectAsync(string host, int port, CancellationToken ct = default)
    {
        // Rejects any host for which TransportFactory.RequiresTls holds, since these datagrams
        // carry no encryption.
        if (TransportFactory.RequiresTls(host)) throw new NotSupportedException("Unencrypted UDP is available only on loopback.");
        var socket = await DirectRoute.ConnectUdpAsync(host, port, ct);
        socket.ReceiveBufferSize = 4 * 1024 * 1024;
        var cts = new CancellationTokenSource();
        UdpConnection connection = null!;
        connection = new UdpConnection(socket.RemoteEndPoint?.ToString() ?? host,
            async (data, token) => await socket.SendAsync(data, token),
            () => { cts.Cancel(); socket.Dispose(); cts.Dispose(); });
        _ = Task.Run(async () =>
        {
            // 64 KiB holds the largest possible UDP datagram, so a received datagram is not cut
            // short.
            var buffer = new byte[64 * 1024];
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    int received = await socket.ReceiveAsync(buffer, cts.Token);
                    connection.OnDatagram(buffer.AsSpan(0, received));
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
            {
            }
            // Reached on any of the caught exits, so a pending ReceiveAsync finishes with null
            // instead of waiting forever.
            connection.Complete();
        });
        return connection;
    }
}
