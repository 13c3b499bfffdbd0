/*
 * Opens a WebSocket to the relay on a background task and races it against a timer of 45 seconds
 * for wss and 15 otherwise. On timeout, the int stage field is read with Volatile.Read to name the
 * stalled step. The late attempt is aborted and disposed in the background, and the caller gets
 * RelayHandshakeTimeoutException, or OperationCanceledException if its own token fired. A cached
 * revocation check is used only for wss on port 443 to the relay host, with a single fully
 * validated retry if the cache is unavailable. ReadUpgradeAsync and IsSwitchingProtocols accept
 * the server's HTTP response only if it is a strict 101 upgrade.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DorvaVia.Core.Transport;

/// <summary>
/// Opens relay WebSocket connections for the Framework 4.8 build, bounding the
/// whole handshake by a timeout and reporting the stage it stalled in.
/// </summary>
internal sealed partial class FrameworkWebSocket
{
    /// <summary>
    /// Holds the current RelayHandshakeStage as an int, so it can be read atomically from another
    /// thread.
    /// </summary>
    private int _stage;

    public static async Task<WebSocket> ConnectAsync(Uri address, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        FrameworkWebSocket opening = new();
        // The abort source is not linked to the caller's token; it is cancelled only after a
        // timeout, by AbortLateOpenAsync.
        CancellationTokenSource abort = new();
        // The timer is linked to ct, so caller cancellation completes the delay early. WhenAny
        // then returns the timeout and ThrowIfCancellationRequested reports the cancellation.
        CancellationTokenSource clock = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task<WebSocket> connection;
        Task timeout;
        try
        {
            timeout = Task.Delay(TimeSpan.FromSeconds(address.Scheme == "wss" ? 45 : 15),
                clock.Token);
            connection = Task.Run(() => opening.OpenAsync(address, GetCachedCheck(address), abort.Token));
            if (await Task.WhenAny(connection, timeout).ConfigureAwait(false) != connection)
            {
                RelayHandshakeStage stage = (RelayHandshakeStage)Volatile.Read(ref opening._stage);
                // From here on AbortLateOpenAsync owns abort and disposes it.
                _ = Task.Run(() => AbortLateOpenAsync(abort, connection));
                ct.ThrowIfCancellationRequested();
                throw new RelayHandshakeTimeoutException(stage);
            }
            // Stops the timer once the connection has won the race.
            clock.Cancel();

            using (abort)
            {
                WebSocket completed = await connection.ConfigureAwait(false);
                // If the caller cancelled just as the connection completed, the socket is disposed
                // instead of handed back.
                if (ct.IsCancellationRequested)
                {
                    completed.Dispose();
                    throw new OperationCanceledException(ct);
                }
                return completed;
            }
        }
        finally { clock?.Dispose(); }
    }

    private static async Task AbortLateOpenAsync(CancellationTokenSource abort, Task<WebSocket> attempt)
    {
        using (abort)
        {
            try
            {
                // Cancelling runs registered callbacks, and their failures arrive as an
                // AggregateException.
                abort.Cancel();
            }
            catch (AggregateException)
            {
                // Every cancellation callback has already run.
            }
            // Waits for the abandoned attempt; if it still succeeded, its socket is disposed, and
            // any failure is swallowed so it never goes unobserved.
            try { (await attempt.ConfigureAwait(false)).Dispose(); }
            catch (Exception) { }
        }
    }

    private static Func<X509Certificate, X509Chain, CachedRelayRevocationStatus>? GetCachedCheck(Uri address)
    {
        return address.Scheme == "wss" && address.Port == 443 &&
            string.Equals(address.IdnHost, WebSocketConnection.RelayHost, StringComparison.OrdinalIgnoreCase)
            ? WebSocketConnection.GetCachedRelayRevocationCheck?.Invoke() : null;
    }

    private async Task<WebSocket> OpenAsync(
        Uri address, Func<X509Certificate, X509Chain, CachedRelayRevocationStatus>? check, CancellationToken ct)
    {
        if (check is null)
            return await OpenOnceAsync(address, null, check is not null, ct).ConfigureAwait(false);
        // Only CachedRevocationUnavailableException triggers the retry without the cached check;
        // every other failure propagates.
        try { return await OpenOnceAsync(address, check, true, ct).ConfigureAwait(false); }
        catch (CachedRevocationUnavailableException)
        {
            // An unavailable cached check falls back to one full validation.
        }
        return await OpenOnceAsync(address, null, check is not null, ct).ConfigureAwait(false);
    }

    private sealed class CachedRevocationUnavailableException : Exception;

    private static async Task ReadUpgradeAsync(Stream stream, string accept, CancellationToken ct)
    {
        // The response header may be at most 8192 bytes. A full buffer, end of stream or a
        // rejected response all end in WebSocketException.
        byte[] headers = new byte[8192];
        int count = 0;
        while (count < headers.Length)
        {
            // Reads one byte at a time so that nothing after the blank line ending the headers is
            // consumed, since those bytes belong to WebSocket frames.
            int read = await stream.ReadAsync(headers, count, 1, ct).ConfigureAwait(false);
            if (read == 0) break;
            count += read;
            if (count >= 4 && headers[count - 4] == 13 && headers[count - 3] == 10 && headers[count - 2] == 13 && headers[count - 1] == 10)
            {
                string response = Encoding.ASCII.GetString(headers, 0, count);
                string[] lines = response.Split(new[] { "\r\n" }, StringSplitOptions.None);
                if (IsSwitchingProtocols(lines, accept)) return;
                break;
            }
        }
        throw new System.Net.WebSockets.WebSocketException("The relay did not complete the WebSocket handshake.");
    }

    private static bool IsSwitchingProtocols(string[] lines, string accept)
    {
        // Header names and tokens are compared case-insensitively; only the
        // status code, not its reason phrase, is checked.
        if (!lines[0].StartsWith("HTTP/1.1 101 ", StringComparison.Ordinal)) return false;
        bool connectionUpgrade = false, websocket = false, responseKey = false;
        // The response ends in CRLFCRLF, so the split leaves two trailing empty strings that the
        // bound skips. "HTTP/1.1 101 x\r\nUpgrade: websocket\r\n\r\n" splits into four entries and
        // only entry 1 is checked.
        for (int i = 1; i < lines.Length - 2; i++)
        {
            string line = lines[i];
            int separator = line.IndexOf(':');
            // A header line with no colon, or one that starts with a colon, rejects the whole
            // response.
            if (separator <= 0) return false;
            string name = line[..separator], value = line[(separator + 1)..].Trim();
            // Connection may list several tokens, so "keep-alive, Upgrade" is accepted.
            if (name.Equals("Connection", StringComparison.OrdinalIgnoreCase))
                connectionUpgrade |= value.Split(',').Any(token =>
                    token.Trim().Equals("Upgrade", StringComparison.OrdinalIgnoreCase));
            if (name.Equals("Upgrade", StringComparison.OrdinalIgnoreCase))
            {
                // No extensions or subprotocols are offered, so none are
                // permitted. A duplicated or rewritten Upgrade is rejected.
                if (websocket || !value.Equals("websocket", StringComparison.OrdinalIgnoreCase))
                    return false;
                websocket = true;
            }
            if (name.Equals("Sec-WebSocket-Accept", StringComparison.OrdinalIgnoreCase))
            {
                // The accept key must match exactly and appear only once.
                if (responseKey || !value.Equals(accept, StringComparison.Ordinal)) return false;
                responseKey = true;
            }
            if (name.Equals("Sec-WebSocket-Protocol", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Sec-WebSocket-Extensions", StringComparison.OrdinalIgnoreCase))
                return false;
        }
        // All three required headers must have been seen.
        return connectionUpgrade && websocket && responseKey;
    }
}
