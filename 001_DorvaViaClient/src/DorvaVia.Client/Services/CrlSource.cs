namespace DorvaVia.Client.Services;

/// <summary>
/// Where a relay certificate's revocation lists come from. The client never fetches a list from the address the
/// certificate names: a list from a known CA host is fetched through the API host's mirror of it.
/// </summary>
public static class CrlSource
{
    public const string CrlDistributionPointsOid = "2.5.29.31";
    public const string IssuingDistributionPointOid = "2.5.29.28";
    public const string DeltaCrlIndicatorOid = "2.5.29.27";

    // The CA hosts whose lists the API mirrors, each with its subdomains.
    private static readonly string[] KnownHosts = { "lencr.org", "digicert.com", "sectigo.com", "globalsign.com" };

    /// <summary>The API path that mirrors a list at <paramref name="cdpUrl"/>: "api/crl/{host}{path}". False for any other address.</summary>
    public static bool TryGetApiPath(string cdpUrl, out string apiPath)
    {
        apiPath = "";
        if (!Uri.TryCreate(cdpUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp ||
            !uri.IsDefaultPort || uri.Query.Length > 0 || uri.UserInfo.Length > 0 || uri.HostNameType != UriHostNameType.Dns)
            return false;
        string host = uri.IdnHost.ToLowerInvariant();
        if (!KnownHosts.Any(known => host == known || host.EndsWith("." + known, StringComparison.Ordinal)))
            return false;
        apiPath = "api/crl/" + host + uri.AbsolutePath;
        return true;
    }
}
