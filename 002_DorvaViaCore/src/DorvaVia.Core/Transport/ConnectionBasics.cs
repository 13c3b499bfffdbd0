/*
 * Defines the relay's basic transports and the exceptions that describe a failed relay handshake.
 * TransportFactory.ConnectAsync chooses a connection from the requested kind and the host: a Tcp
 * request to any host that RequiresTls reports as non-loopback goes over WebSocket, and raw TCP is
 * only used for loopback. TcpConnection frames each message as a little-endian length, a type byte
 * and the payload. Concurrent senders are serialized by one semaphore, and a caller's cancellation
 * ends only its wait, never a write already under way. RelayHandshakeTimeoutException and
 * RelayTlsException turn a stage or TLS outcome into a readable Diagnostic string.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using DorvaVia.Core.Compat;
using DorvaVia.Core.Protocol;
namespace DorvaVia.Core.Transport;

public sealed class RelayHandshakeTimeoutException : TimeoutException
{
    /// <summary>
    /// Stage records which handshake step was in progress when the time limit ran out, and
    /// Diagnostic maps it to text.
    /// </summary>
    public RelayHandshakeTimeoutException(RelayHandshakeStage stage, Exception? inner = null)
        : base("The relay handshake timed out.", inner)
    {
        Stage = stage;
    }
    public RelayHandshakeStage Stage { get; }
    public string Diagnostic => Stage switch
    {
        RelayHandshakeStage.Dial => "timeout during relay DNS/TCP connect",
        RelayHandshakeStage.Tls => "timeout during relay TLS handshake or certificate validation",
        RelayHandshakeStage.WebSocketUpgrade => "timeout during relay WebSocket upgrade",
        RelayHandshakeStage.Transport => "timeout opening relay transport",
        RelayHandshakeStage.Welcome => "timeout waiting for relay Hello/Welcome",
        _ => "relay handshake timeout"
    };
}

public sealed class RelayTlsException : System.Security.Authentication.AuthenticationException
{
    /// <summary>
    /// Diagnostic is built from the arguments. For example, cachedCheckRejected with policy errors
    /// RemoteCertificateChainErrors gives "TLS authentication, cached certificate validation
    /// rejected the peer, baseline policy=RemoteCertificateChainErrors, baseline chain=…".
    /// </summary>
    internal RelayTlsException(SslPolicyErrors? policyErrors,
        X509ChainStatusFlags chainStatus, Exception? cause = null,
        bool protocolTooOld = false, bool cachedCheckRejected = false) : base("Relay TLS authentication failed.", cause)
    {
        PolicyErrors = policyErrors;
        ChainStatus = chainStatus;
        // Walks the inner-exception chain and keeps the native code of the first Win32Exception
        // found; a chain without one leaves NativeErrorCode null.
        for (Exception? error = cause; error is not null; error = error.InnerException)
            if (error is System.ComponentModel.Win32Exception win)
            {
                NativeErrorCode = win.NativeErrorCode;
                break;
            }
        Diagnostic = protocolTooOld ? "TLS protocol below 1.2" : "TLS authentication";
        if (cachedCheckRejected)
            Diagnostic += ", cached certificate validation rejected the peer";
        if (policyErrors is { } appliedErrors)
            Diagnostic += (cachedCheckRejected ? $", baseline policy={appliedErrors}, baseline chain={ChainStatus}" : $", policy={appliedErrors}, chain={ChainStatus}");
        // The native code is printed as eight hex digits, so 5 becomes 0x00000005.
        if (NativeErrorCode is { } native) Diagnostic += $", native=0x{native:X8}";
    }
    public SslPolicyErrors? PolicyErrors { get; }
    public X509ChainStatusFlags ChainStatus { get; }
    public int? NativeErrorCode { get; }
    public string Diagnostic { get; }
}

/// <summary>
/// TCP transport: every message is a 4-byte length prefix followed by the
/// 1-byte type and payload, so a receiver can bound memory usage before
/// reading.
/// </summary>
public sealed partial class TcpConnection : IConnection
{
    private const int MaxMessageSize = 16 * 1024 * 1024;

    private readonly TcpClient? _client;
    private readonly NetworkStream _stream;
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <summary>
    /// Keeps the TcpClient so that DisposeAsync releases it along with the stream.
    /// </summary>
    public TcpConnection(TcpClient client) : this(client.Client, client.GetStream())
    {
        _client = client;
    }

    private TcpConnection(Socket socket, NetworkStream stream)
    {
        // Disables Nagle's algorithm so that small frames go out at once instead of waiting to be
        // coalesced.
        socket.NoDelay = true;
        _stream = stream;
        // Falls back to "tcp" when the socket reports no remote endpoint.
        RemoteEndPoint = socket.RemoteEndPoint?.ToString() ?? "tcp";
    }

    public TransportKind Kind => TransportKind.Tcp;
    public string RemoteEndPoint { get; }

    public static async Task<TcpConnection> ConnectAsync(string host, int port,
        CancellationToken ct = default)
    {
        // Non-loopback hosts are refused here; TransportFactory sends them over WebSocket instead.
        if (TransportFactory.RequiresTls(host))
            throw new NotSupportedException("Raw TCP is available only on loopback.");
        Socket socket = await DirectRoute.ConnectTcpAsync(host, port, ct);
        // The NetworkStream owns the socket, so disposing the stream closes it. If construction
        // throws, the socket is disposed here so it does not leak.
        try { return new TcpConnection(socket, new NetworkStream(socket, true)); }
        catch { socket.Dispose(); throw; }
    }

    // Each frame leaves as one ordered write under the send lock.
    public ValueTask SendAsync(Message message, CancellationToken ct = default)
        => new(WaitForSendAsync(SendCoreAsync(message, ct), ct));

    private async Task SendCoreAsync(Message message, CancellationToken ct)
    {
        // The length prefix counts the type byte plus the payload. A 3-byte payload gives length 4
        // and an 8-byte frame: prefix bytes 0–3, type at 4, payload at 5–7.
        int length = 1 + message.Payload.Length;
        // The pool may return a larger array, so only the first 4 + length bytes are written.
        byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(4 + length);
        try
        {
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(buffer, (uint)length);
            buffer[4] = (byte)message.Type;
            message.Payload.CopyTo(buffer.AsMemory(5));
            // The caller's token can cancel only the wait for the lock. The write itself uses
            // CancellationToken.None so a frame is never cut off partway, which would
            // desynchronize the length-prefixed stream.
            await _sendLock.WaitAsync(ct);
            try
            {
                await _stream.WriteAsync(
                    buffer.AsMemory(0, 4 + length), CancellationToken.None);
            }
            finally { _sendLock.Release(); }
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(buffer); }
    }

    // The cancelled state leaves an abandoned, uncancellable write in flight;
    // its outcome is observed so it can never surface as
    // UnobservedTaskException.
    private static async Task WaitForSendAsync(Task send, CancellationToken ct)
    {
        // With an uncancellable token or an already finished send, the send's own outcome is
        // simply awaited.
        if (!ct.CanBeCanceled || send.IsCompleted) { await send; return; }
        TaskCompletionSource<bool> cancelled = new(TaskCreationOptions.RunContinuationsAsynchronously);
        using CancellationTokenRegistration registration = ct.Register(static state =>
            ((TaskCompletionSource<bool>)state!).TrySetResult(true), cancelled);
        // Races the send against a task that completes when the token fires.
        if (await Task.WhenAny(send, cancelled.Task) != send && !send.IsCompleted)
        {
            // Attaches a continuation that reads the faulted send's Exception, so a later failure
            // counts as observed.
            _ = send.ContinueWith(static task => task.Exception,
                CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion |
                TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            // Reports cancellation to the caller while the write carries on in the background.
            ct.ThrowIfCancellationRequested();
        }
        await send;
    }

    /// <summary>
    /// Loops until the buffer is full. It returns false if the stream ends first, after any bytes
    /// already read have been consumed.
    /// </summary>
    private async ValueTask<bool> ReadExactAsync(Memory<byte> buffer, CancellationToken ct)
    {
        while (!buffer.IsEmpty)
        {
            int read = await _stream.ReadAsync(buffer, ct);
            if (read == 0) return false;
            buffer = buffer[read..];
        }
        return true;
    }

    public ValueTask DisposeAsync()
    {
        _stream.Dispose();
        _client?.Dispose();
        return default;
    }
}

/// <summary>
/// Accepts raw TCP connections.
/// </summary>
public sealed class TcpConnectionListener : IConnectionListener
{
    private readonly TcpListener _listener;

    public TcpConnectionListener(IPAddress address, int port)
    {
        // Starts listening at once, so connections queue before the first AcceptAsync.
        _listener = new TcpListener(address, port);
        _listener.Start();
    }

    /// <summary>
    /// Each accepted client becomes a TcpConnection that owns and later disposes it.
    /// </summary>
    public async ValueTask<IConnection> AcceptAsync(CancellationToken ct = default)
        => new TcpConnection(await _listener.AcceptTcpClientAsync(ct));

    public ValueTask DisposeAsync()
    {
        _listener.Stop();
        return default;
    }
}

public static class TransportFactory
{
    public static Task<IConnection> ConnectAsync(TransportKind kind, string host,
        int port, CancellationToken ct = default)
        => kind switch
        {
            TransportKind.Tcp => RequiresTls(host)
                ? Wrap(WebSocketConnection.ConnectAsync(host, port, ct))
                : Wrap(TcpConnection.ConnectAsync(host, port, ct)),
            TransportKind.WebSocket => Wrap(WebSocketConnection.ConnectAsync(host, port, ct)),
            TransportKind.Udp => Wrap(UdpConnection.ConnectAsync(host, port, ct)),
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };

    /// <summary>
    /// Converts Task&lt;T&gt; to Task&lt;IConnection&gt;, because Task&lt;T&gt; is not covariant.
    /// </summary>
    private static async Task<IConnection> Wrap<T>(Task<T> task) where T : IConnection
        => await task;

    /// <summary>
    /// Loopback hosts may use cleartext. Any hostname other than localhost and
    /// any non-loopback address requires TLS.
    /// </summary>
    public static bool RequiresTls(string host)
        => !string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
           && (!IPAddress.TryParse(host, out IPAddress? address) || !IPAddress.IsLoopback(address));

    /// <summary>
    /// With TLS only Tcp and WebSocket are allowed, both on 443. Udp with TLS throws, and without
    /// TLS the plain ports are used, so Udp gets 7002.
    /// </summary>
    public static int DefaultPort(TransportKind kind, bool useTls) => useTls
        ? kind switch
        {
            TransportKind.Tcp or TransportKind.WebSocket => 443,
            _ => throw new NotSupportedException("The public relay requires an encrypted, reliable transport.")
        }
        : DefaultPort(kind);

    public static int DefaultPort(TransportKind kind) => kind switch
    {
        TransportKind.Tcp => 7000,
        TransportKind.WebSocket => 7001,
        TransportKind.Udp => 7002,
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };
}
