/*
 * Describes a file browser's wire message and checks whether a received one is well formed for its
 * sender: requests from a non-default role, pages and errors from the default one.
 */
namespace DorvaVia.Core.Protocol;

using System;
using System.Linq;

/// <summary>
/// Wire form of every browser request, listing, and error.
/// </summary>
public sealed record FileBrowserMessage(string Session, string Window, string Kind,
    int Page = 0, string? Folder = null, string? Target = null, string? Name = null,
    string[]? Names = null, BrowserEntry[]? Entries = null, bool More = false,
    bool CanGoUp = false)
{
    public const int PageSize = 48;
    public const int MaxBytes = 3 * 65536;

    /// <summary>
    /// A token is a GUID written as 32 hex digits with no hyphens or braces; null or any other
    /// format fails.
    /// </summary>
    public static bool Token(string? value) =>
        Guid.TryParseExact(value, "N", out _);

    public bool Valid(SessionRole sender)
    {
        // The page bound keeps Page times PageSize within int range, so a computed offset cannot
        // overflow.
        if (string.IsNullOrEmpty(Session) || Session.Length > 100 ||
            !Token(Window) || Page < 0 ||
            Page > int.MaxValue / PageSize ||
            Name?.Length > 1024 ||
            Names?.Length > PageSize || Entries?.Length > PageSize)
        {
            return false;
        }

        if (sender != default)
        {
            // A "get" needs a folder, a target and at least one name, each 1 to 255 characters.
            return Kind is "open" or "close" ||
                Token(Folder) && (Kind is "list" or "up" ||
                    Kind == "child" && Name is { Length: > 0 and <= 255 } ||
                    Kind == "get" && Token(Target) &&
                        Names is { Length: > 0 } && Names.All(n => n is { Length: > 0 and <= 255 }));
        }

        if (Kind == "error") return true;
        // A null entry fails the check.
        return Kind == "page" && Token(Folder) && Entries is not null &&
            Entries.All(e => e?.Name is { Length: > 0 and <= 255 } && e.Size >= 0);
    }
}
