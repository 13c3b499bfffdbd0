namespace DorvaVia.Core.Api
{
    /// <summary>The request body for authorizing a support session.</summary>
    public sealed record AuthorizeSessionRequest(int SupportUserId, string GuestUsername);

    /// <summary>The support session authorization response.</summary>
    public sealed record AuthorizeSessionResponse(
        bool Allowed,
        string ReasonCode,
        int GuestUserId,
        string GuestName,
        int? MaxSeconds);
}
