using DorvaVia.Core.Protocol;

namespace DorvaVia.Core.Transport;

/// <summary>The transports to the relay. The order gives the default ports 7000, 7001 and 7002.</summary>
public enum TransportKind
{
    Tcp,
    WebSocket,
    Udp
}

/// <summary>One message link to a peer or to the relay, whatever the transport.</summary>
public interface IConnection : IAsyncDisposable
{
    TransportKind Kind { get; }
    string RemoteEndPoint { get; }
    ValueTask SendAsync(Message message, CancellationToken ct = default);

    /// <summary>The next message, or null once the link has closed.</summary>
    ValueTask<Message?> ReceiveAsync(CancellationToken ct = default);
}

public interface IConnectionListener : IAsyncDisposable
{
    ValueTask<IConnection> AcceptAsync(CancellationToken ct = default);
}

/// <summary>How far the relay handshake got, in order.</summary>
public enum RelayHandshakeStage
{
    Dial,
    Tls,
    WebSocketUpgrade,
    Transport,
    Welcome
}

/// <summary>
/// What the cached revocation lists say of the relay's certificate. Unknown and
/// NotCovered give no answer: the connection falls back to one full validation.
/// </summary>
public enum CachedRelayRevocationStatus
{
    Unknown,
    Current,
    Revoked,
    NotCovered
}
