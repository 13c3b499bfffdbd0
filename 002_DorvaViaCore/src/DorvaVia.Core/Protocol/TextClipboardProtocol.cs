/*
 * Checks clipboard messages: each needs a session that is a GUID written as 32 hex digits, and its
 * Kind decides which other fields must be present or absent. Only text messages carry text, which
 * is length-limited, free of NUL characters and well-formed UTF-16.
 */
using System;

namespace DorvaVia.Core.Protocol;

public static class TextClipboardProtocol
{
    public const int MaxTextLength = 16_000;
    // 16000 characters expand to at most 48000 UTF-8 bytes.
    public const int MaxPayloadBytes = 131_072;

    public const string Hello = "hello";
    public const string Text  = "text";
    public const string Ack   = "ack";
    public const string Select = "select";

    /// <summary>
    /// Format "N" accepts only the undashed 32-digit form.
    /// </summary>
    public static bool IsIdentity(string? value) =>
        value is { Length: 32 } && Guid.TryParseExact(value, "N", out _);

    public static bool IsValidText(string? value)
    {
        if (value is null || value.Length > MaxTextLength || value.IndexOf('\0') >= 0) return false;
        for (int i = 0; i < value.Length; i++)
        {
            if (!char.IsSurrogate(value[i])) continue;
            // A high surrogate must be followed at once by a low one. The increment steps over the
            // pair, so a lone or reversed surrogate returns false.
            if (char.IsHighSurrogate(value[i]) && ++i < value.Length && char.IsLowSurrogate(value[i])) continue;
            return false;
        }
        return true;
    }

    public static bool IsValid(TextClipboardMessage value)
    {
        if (!IsIdentity(value.Session) || (value.PeerSession is not null && !IsIdentity(value.PeerSession))) return false;
        return value.Kind switch
        {
            Hello => value.Request is null && value.Text is null,
            Text  => value.PeerSession is not null && IsIdentity(value.Request) && IsValidText(value.Text),
            Ack or Select => value.PeerSession is not null && IsIdentity(value.Request) && value.Text is null,
            _ => false,
        };
    }
}
