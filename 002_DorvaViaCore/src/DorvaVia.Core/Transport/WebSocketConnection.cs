/*
 * Wraps a WebSocket so that each Message travels as one binary WebSocket message. Sends are
 * serialized by a semaphore and are never cancelled part-way through a frame; a caller's
 * cancellation only stops that caller waiting. Receives join fragmented frames, up to 16 MiB, into
 * a single Message. They return null on close, transport errors or oversize input. ConnectAsync
 * chooses wss or ws according to TransportFactory.RequiresTls.
 */
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Core.Transport;

public sealed class WebSocketConnection : IConnection, IAsyncDisposable
{
    private const int MaxMessageSize = 16 * 1024 * 1024;
    private readonly WebSocket _socket;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Reused by every receive, so receives must not overlap.
    /// </summary>
    private readonly byte[] _receiveBuffer = new byte[64 * 1024];

    public WebSocketConnection(WebSocket socket, string remoteEndPoint)
    {
        _socket = socket;
        RemoteEndPoint = remoteEndPoint;
    }

    public TransportKind Kind => TransportKind.WebSocket;
    public string RemoteEndPoint { get; }

    public static Func<Func<X509Certificate, X509Chain, CachedRelayRevocationStatus>?>? GetCachedRelayRevocationCheck
    {
        get; set;
    }

    /// <summary>The relay's host name: the cached revocation check applies to its certificate only.</summary>
    public static string RelayHost { get; set; } = "relay.example";

    public static async Task<WebSocketConnection> ConnectAsync(string host, int port, CancellationToken ct = default)
    {
        string scheme = TransportFactory.RequiresTls(host) ? "wss" : "ws";
        var uri = new UriBuilder(scheme, host, port, "/ws").Uri;
        return new WebSocketConnection(await FrameworkWebSocket.ConnectAsync(uri, ct), uri.ToString());
    }

    public ValueTask SendAsync(Message message, CancellationToken ct = default)
        => new(WaitForSendAsync(SendCoreAsync(message, ct), ct));

    private async Task SendCoreAsync(Message message, CancellationToken ct)
    {
        var bytes = message.ToBytes();
        await _sendLock.WaitAsync(ct);
        // The write uses CancellationToken.None so that a half-written frame never reaches the
        // wire; cancellation is handled by WaitForSendAsync instead.
        try { await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, endOfMessage: true, CancellationToken.None); }
        finally { _sendLock.Release(); }
    }

    private static async Task WaitForSendAsync(Task send, CancellationToken ct)
    {
        // Without a cancellable token, or when the send has already finished, there is nothing to
        // race.
        if (!ct.CanBeCanceled || send.IsCompleted) { await send; return; }
        var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var registration = ct.Register(state => ((TaskCompletionSource<bool>)state!).TrySetResult(true), cancelled);
        // If cancellation wins, the send keeps running in the background. The continuation reads
        // any fault so that it is not left unobserved, and the caller gets
        // OperationCanceledException.
        if (await Task.WhenAny(send, cancelled.Task) != send && !send.IsCompleted)
        {
            _ = send.ContinueWith(task => task.Exception, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion, TaskScheduler.Default);
            ct.ThrowIfCancellationRequested();
        }
        await send;
    }

    public async ValueTask<Message?> ReceiveAsync(CancellationToken ct = default)
    {
        try
        {
            var first = await _socket.ReceiveAsync(new ArraySegment<byte>(_receiveBuffer), ct);
            if (first.MessageType == WebSocketMessageType.Close) return null;
            // A single-frame message is copied out, because the buffer is reused on the next call.
            if (first.EndOfMessage) return Message.FromBytes(_receiveBuffer.AsMemory(0, first.Count).ToArray());
            using var assembled = new MemoryStream();
            assembled.Write(_receiveBuffer, 0, first.Count);
            WebSocketReceiveResult part;
            do
            {
                part = await _socket.ReceiveAsync(new ArraySegment<byte>(_receiveBuffer), ct);
                if (part.MessageType == WebSocketMessageType.Close) return null;
                assembled.Write(_receiveBuffer, 0, part.Count);
                // The size is checked after each frame is appended, so the limit can be passed by
                // up to one 64 KiB frame before the catch below turns it into null.
                if (assembled.Length > MaxMessageSize) throw new InvalidDataException("Message too large.");
            }
            while (!part.EndOfMessage);
            return Message.FromBytes(assembled.ToArray());
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or IOException or InvalidDataException)
        {
            return null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Attempts a close handshake for at most two seconds; any failure is ignored and the
            // socket is disposed regardless.
            if (_socket.State == WebSocketState.Open)
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
        }
        catch { }
        _socket.Dispose();
    }
}
