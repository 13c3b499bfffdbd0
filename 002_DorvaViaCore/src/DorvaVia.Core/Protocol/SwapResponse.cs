namespace DorvaVia.Core.Protocol;

/// <summary>
/// "SwapResponse" answers a swap request. Reason may explain why it
/// was not accepted.
/// </summary>
public sealed record SwapResponse(
    bool Accepted,
    string? Reason = null);
