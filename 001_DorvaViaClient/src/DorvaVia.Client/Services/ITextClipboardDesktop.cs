namespace DorvaVia.Client.Services;

/// <summary>What a read of the clipboard found.</summary>
public sealed record TextClipboardSnapshot(
    uint Sequence,
    string? Text,
    bool Owned,
    bool Failed = false,
    string? SourceSession = null);

/// <summary>This machine's clipboard, as far as <see cref="TextClipboardCoordinator"/> shares it: text only.</summary>
public interface ITextClipboardDesktop : IDisposable
{
    /// <summary>The clipboard changed; raised on the listener's thread.</summary>
    event Action? Changed;

    /// <summary>The clipboard's sequence number, which moves on with every change.</summary>
    uint Sequence { get; }

    /// <summary>The text on the clipboard, and whether this program put it there for a session.</summary>
    Task<TextClipboardSnapshot> ReadAsync();

    /// <summary>Puts text from <paramref name="sourceSession"/> on the clipboard, unless <paramref name="stillCurrent"/> says no by then.</summary>
    Task<bool> WriteAsync(string text, Func<bool> stillCurrent, string sourceSession);
}
