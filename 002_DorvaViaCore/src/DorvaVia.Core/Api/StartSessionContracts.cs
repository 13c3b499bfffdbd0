namespace DorvaVia.Core.Api
{
    /// <summary>The request body for starting a support session.</summary>
    public sealed record StartSessionRequest(
        int SupportUserId,
        int GuestUserId,
        string HostDevice = null,
        string ViewerDevice = null);
}
