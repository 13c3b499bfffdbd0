namespace DorvaVia.Core.Api
{
    /// <summary>The request body for validating a token.</summary>
    public sealed record ValidateTokenRequest(string Token, string Device = null);
}
