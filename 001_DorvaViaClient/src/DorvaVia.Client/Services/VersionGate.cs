using System.Text.Json;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Services;

/// <summary>Asks the server whether this version may still be used.</summary>
public static class VersionGate
{
    /// <summary>The server's answer, or null when it could not be had.</summary>
    public static async Task<UpdateCheckDto?> CheckAsync(ApiClient api)
    {
        try
        {
            return await api.CheckForUpdateAsync(AppVersion.Text);
        }
        catch (Exception e) when (e is ApiException or JsonException or OperationCanceledException or ObjectDisposedException)
        {
            return null;
        }
    }

    /// <summary>What the user is told when this version is blocked: the server's own words when it sent any.</summary>
    public static string MessageFor(UpdateCheckDto? check)
        => check is { Message.Length: > 0 } ? check.Message : Loc.Reason("update_required");
}
