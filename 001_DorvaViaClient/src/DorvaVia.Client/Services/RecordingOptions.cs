using System;
using System.Threading.Tasks;

namespace DorvaVia.Client.Services;

/// <summary>Settings for a screen recording requested by the local client.</summary>
public sealed class RecordingOptions
{
    /// <summary>The start of the recording's file names.</summary>
    public required string Prefix { get; init; }
    /// <summary>The participant names shown for the recording.</summary>
    public required string Participants { get; init; }

    /// <summary>A display name equal to the username (ignoring case), or an empty display
    /// name, reads as the bare username; otherwise the result is "name (username)".
    /// Without a username the display name is returned.</summary>
    public static string Participant(string? displayName, string? username)
    {
        string name = displayName?.Trim() ?? "", user = username?.Trim() ?? "";
        if (user.Length == 0)
            return name;
        return name.Length != 0 && !string.Equals(name, user, StringComparison.OrdinalIgnoreCase)
            ? $"{name} ({user})" : user;
    }

    public required Func<string> Folder { get; init; }
    public required Func<Task<string?>> Authorize { get; init; }
    public required Func<Task<bool?>> StillAllowed { get; init; }
}
