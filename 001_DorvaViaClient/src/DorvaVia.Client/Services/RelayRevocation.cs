using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DorvaVia.Core.Api;
using DorvaVia.Core.Transport;

namespace DorvaVia.Client.Services;

/// <summary>
/// Keeps this client's relay-certificate revocation cache fresh, fetching the CRLs named
/// in the certificates' own CRL distribution points.
///
/// Each distribution point is mapped onto the app's own API host, so the fetch cannot be
/// steered to an arbitrary URL.
/// </summary>
internal static class RelayRevocation
{
    private static readonly HttpClient Mirror;
    // One fetch in flight at a time, process-wide.
    private static readonly object Gate = new();
    private static Task? _activeRefresh;
    private static string? _lastLeaf;
    private static DateTime _lastAttempt;

    internal static CachedRelayRevocationStatus Check(
        System.Security.Cryptography.X509Certificates.X509Certificate? certificate,
        X509Chain? chain)
    {
        // The cache is consulted first. A Revoked answer is final, and no fetch is started for it.
        CachedRelayRevocationStatus status =
            RelayCrlCache.TryValidate(certificate, chain);
        if (status == CachedRelayRevocationStatus.Revoked)
            return status;

        var sources = RelayCrlCache.GetSources(chain);
        if (sources.Length == 0)
            return status;

        Task refresh;
        lock (Gate)
        {
            // A running fetch is joined rather than duplicated, even when it was started for
            // another certificate.
            if (_activeRefresh is { IsCompleted: false } running)
            {
                refresh = _activeRefresh;
            }
            else
            {
                // A new fetch only for a new certificate, or once the interval since the
                // last attempt has passed: four hours when known good, thirty seconds otherwise.
                string leaf = certificate!.GetCertHashString();
                DateTime now = DateTime.UtcNow;
                TimeSpan interval = status == CachedRelayRevocationStatus.Current
                    ? TimeSpan.FromHours(4)
                    : TimeSpan.FromSeconds(30);
                // A last attempt that lies in the future, such as after a clock change, forces a
                // new fetch. If the status is Current and the last attempt was an hour ago, this
                // returns. If it is Unknown and the last attempt was 45 seconds ago, it fetches.
                if (leaf == _lastLeaf && now >= _lastAttempt && now - _lastAttempt < interval)
                    return status;

                // The chain is captured as bytes here, so the background fetch does not use the
                // X509Chain object.
                var chainDer = chain!.ChainElements.Cast<X509ChainElement>()
                    .Select(e => e.Certificate.RawData).ToArray();
                // These are stamped before the fetch starts, so a failed fetch still counts as an
                // attempt.
                _lastLeaf = leaf;
                _lastAttempt = now;
                _activeRefresh = refresh = Task.Run(() => RefreshAsync(sources, chainDer));
            }
        }

        // The caller waits at most 12 seconds, while the fetch may run on until its 40-second
        // deadline. A faulted fetch is ignored because the cache is checked again below.
        try { refresh.Wait(TimeSpan.FromSeconds(12)); }
        catch (AggregateException) { }

        // This revalidates against whatever the cache holds now, even if the fetch has not
        // finished.
        return RelayCrlCache.TryValidate(certificate, chain);
    }

    private static async Task RefreshAsync(Uri[] sources, byte[][] chainDer)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        await Task.WhenAll(sources.Select(source => FetchAsync(source, chainDer, deadline.Token)))
            .ConfigureAwait(false);
    }

    /// <summary>Each CDP URL in the certificate, mapped onto this app's own API host.</summary>
    private static async Task FetchAsync(Uri source, byte[][] chainDer, CancellationToken ct)
    {
        try
        {
            // A distribution point that cannot be mapped onto an API path is skipped.
            if (!CrlSource.TryGetApiPath(source.AbsoluteUri, out string apiPath))
                return;

            var address = new Uri(new Uri(AppSettings.Load().ApiBaseUrl), apiPath);
            await DirectRoute.PrepareAsync(address, ct).ConfigureAwait(false);
            using HttpResponseMessage response = await Mirror.GetAsync(address, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return;
            byte[] der = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            RelayCrlCache.TryRemember(source, der, chainDer);
        }
        // A CRL that cannot be fetched changes nothing: it simply has nothing to say.
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                      or OperationCanceledException or CryptographicException)
        {
        }
    }

    static RelayRevocation()
    {
        // Redirects, proxy, cookies and credentials are all off, so the request goes only to the
        // mapped address. The body limit is 4 MiB (4 << 20), and a larger response fails the
        // fetch.
        Mirror = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            UseDefaultCredentials = false,
        })
        {
            // A CRL is never large.
            MaxResponseContentBufferSize = 4L << 20,
        };
    }
}
