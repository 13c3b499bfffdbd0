namespace DorvaVia.Core.Api;

/// <summary>Typed text as the server and the relay expect it.</summary>
public static class IdText
{
    /// <summary>Persian (U+06F0..) and Arabic-Indic (U+0660..) digits become ASCII digits; everything else stays.</summary>
    public static string Normalize(string text)
    {
        var chars = text.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            if (c is >= '\u06F0' and <= '\u06F9') chars[i] = (char)('0' + (c - '\u06F0'));
            else if (c is >= '\u0660' and <= '\u0669') chars[i] = (char)('0' + (c - '\u0660'));
        }
        return new string(chars);
    }
}
