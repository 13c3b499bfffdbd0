namespace DorvaVia.Core.Protocol;

/// <summary>
/// A clipboard message carried over the encrypted channel. It is plain text, so
/// an image or file cannot be mistaken for a JSON payload at the dispatch point.
/// </summary>
public sealed record TextClipboardMessage(
    string Kind,
    string Session,
    string? PeerSession = null,
    string? Request = null,
    string? Text = null);
