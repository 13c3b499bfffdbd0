using System.ComponentModel;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DorvaVia.Core.Transport;

internal sealed partial class FrameworkWebSocket
{
    private const int BufferSize = 64 * 1024;

    /// <summary>
    /// One attempt: dial, TLS 1.2 or later for wss, the HTTP upgrade, then the framework's client WebSocket over that stream.
    /// With <paramref name="check"/>, the cached revocation lists stand in for the online revocation check; when they have
    /// no answer the attempt throws <see cref="CachedRevocationUnavailableException"/> so the caller validates in full.
    /// </summary>
    private async Task<WebSocket> OpenOnceAsync(Uri address,
        Func<X509Certificate, X509Chain, CachedRelayRevocationStatus>? check, bool cachedCheckWanted, CancellationToken ct)
    {
        Volatile.Write(ref _stage, (int)RelayHandshakeStage.Dial);
        Socket socket = await DirectRoute.ConnectTcpAsync(address.DnsSafeHost, address.Port, ct).ConfigureAwait(false);
        Stream stream = new NetworkStream(socket, ownsSocket: true);
        using CancellationTokenRegistration abort = ct.Register(socket.Close);
        try
        {
            if (address.Scheme == "wss")
            {
                Volatile.Write(ref _stage, (int)RelayHandshakeStage.Tls);
                stream = await AuthenticateAsync(stream, address.IdnHost, check, cachedCheckWanted).ConfigureAwait(false);
            }

            Volatile.Write(ref _stage, (int)RelayHandshakeStage.WebSocketUpgrade);
            byte[] nonce = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
            string key = Convert.ToBase64String(nonce);
            byte[] request = Encoding.ASCII.GetBytes(
                $"GET {address.PathAndQuery} HTTP/1.1\r\nHost: {address.Authority}\r\nUpgrade: websocket\r\n" +
                $"Connection: Upgrade\r\nSec-WebSocket-Key: {key}\r\nSec-WebSocket-Version: 13\r\n\r\n");
            await stream.WriteAsync(request, 0, request.Length, ct).ConfigureAwait(false);
            string accept;
            using (var sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await ReadUpgradeAsync(stream, accept, ct).ConfigureAwait(false);

            Volatile.Write(ref _stage, (int)RelayHandshakeStage.Transport);
            return WebSocket.CreateClientWebSocket(stream, null, BufferSize, BufferSize, TimeSpan.FromSeconds(30),
                false, WebSocket.CreateClientBuffer(BufferSize, BufferSize));
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    private static async Task<Stream> AuthenticateAsync(Stream stream, string host,
        Func<X509Certificate, X509Chain, CachedRelayRevocationStatus>? check, bool cachedCheckWanted)
    {
        SslPolicyErrors? policyErrors = null;
        X509ChainStatusFlags chainStatus = X509ChainStatusFlags.NoError;
        bool cachedRejected = false, cachedUnavailable = false;
        var ssl = new SslStream(stream, false, (_, certificate, chain, errors) =>
        {
            policyErrors = errors;
            foreach (X509ChainStatus status in chain?.ChainStatus ?? Array.Empty<X509ChainStatus>())
                chainStatus |= status.Status;
            if (errors != SslPolicyErrors.None || check is null) return errors == SslPolicyErrors.None;
            switch (check(certificate!, chain!))
            {
                case CachedRelayRevocationStatus.Current: return true;
                case CachedRelayRevocationStatus.Revoked: cachedRejected = true; return false;
                default: cachedUnavailable = true; return false;
            }
        });
        try
        {
            // Without a cached answer the platform checks revocation online.
            await ssl.AuthenticateAsClientAsync(host, null, SslProtocols.Tls12 | SslProtocols.Tls13,
                checkCertificateRevocation: check is null).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is AuthenticationException or IOException or Win32Exception)
        {
            ssl.Dispose();
            if (cachedUnavailable) throw new CachedRevocationUnavailableException();
            throw new RelayTlsException(policyErrors, chainStatus, ex, cachedCheckRejected: cachedRejected && cachedCheckWanted);
        }
        if (ssl.SslProtocol < SslProtocols.Tls12)
        {
            ssl.Dispose();
            throw new RelayTlsException(policyErrors, chainStatus, protocolTooOld: true);
        }
        return ssl;
    }
}
