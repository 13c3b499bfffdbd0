using System.IO;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Client.Services;

// What travels beside the picture: files, the remote file browser, the text clipboard and group files.
public sealed partial class RemoteClient
{
    private readonly Dictionary<string, (string Window, BrowserFolder Folder)> _grants = new();
    private readonly HashSet<string> _browserWindows = new();
    private string? _clipboardMine;
    private string? _clipboardPeer;

    // --- files ---

    public Task SendFilesAsync(IReadOnlyList<string> paths) =>
        Role.HasValue && CanTransferFiles ? Files.SendBatchAsync(paths) : Task.CompletedTask;

    /// <summary>Asks the other side to send a file; the hint names it.</summary>
    public Task RequestFileAsync(string hint) =>
        TrySendJsonAsync(MessageType.FileRequest, new FileRequest(string.IsNullOrWhiteSpace(hint) ? null : hint));

    public event Action<string>? FileRequested;

    public Task DeclineFileRequestAsync(string reason) =>
        TrySendJsonAsync(MessageType.FileRequestDeclined, new ErrorMessage(reason));

    /// <summary>
    /// For a pass (a peer session) that can carry files: sends dropped files to the peer, opening each as the
    /// desktop user who dropped them. Null where there is no such session.
    /// </summary>
    public Func<IReadOnlyList<string>, string, Task>? CapturePeerDropSender()
    {
        if (!IsPeerSession || !CanTransferFiles || _sessionId is not { } session) return null;
        return (paths, sourceUserSid) => _sessionId == session
            ? Files.SendBatchAsync(paths, path => FileDropHostLauncher.OpenRead(path, sourceUserSid))
            : Task.CompletedTask;
    }

    // --- the remote file browser ---

    /// <summary>The token both sides name browser messages of this session with; null where files cannot travel.</summary>
    public string? BrowserSession => Role.HasValue && CanTransferFiles ? _sessionId : null;

    public event Action<FileBrowserMessage>? BrowserMessage;
    public event Action? BrowserReset;

    /// <summary>The host stops serving every browser window it had opened.</summary>
    public void RevokeHostedBrowser()
    {
        lock (_grants)
        {
            _grants.Clear();
            _browserWindows.Clear();
        }
        BrowserReset?.Invoke();
    }

    public void OpenBrowserWindow(string window)
    {
        lock (_grants) _browserWindows.Add(window);
    }

    public void CloseBrowserWindow(string window)
    {
        lock (_grants)
        {
            _browserWindows.Remove(window);
            foreach (var token in _grants.Where(g => g.Value.Window == window).Select(g => g.Key).ToList()) _grants.Remove(token);
        }
    }

    public Task SendBrowserAsync(FileBrowserMessage message) =>
        message.Session == BrowserSession ? TrySendJsonAsync(MessageType.FileBrowser, message) : Task.CompletedTask;

    /// <summary>A token for a folder the host has listed to one window: a later request can only name folders it was given.</summary>
    internal string GrantFolder(string window, BrowserFolder folder)
    {
        string token = Guid.NewGuid().ToString("N");
        lock (_grants)
        {
            foreach (var old in _grants.Where(g => g.Value.Window == window).Select(g => g.Key).ToList()) _grants.Remove(old);
            _grants[token] = (window, folder);
        }
        return token;
    }

    /// <summary>Sends files of a listed folder to the viewer, into the destination its "get" named.</summary>
    internal Task SendBrowserFiles(string session, string window, string? target, BrowserFolder folder, string[] names)
    {
        bool open;
        lock (_grants) open = _browserWindows.Contains(window);
        if (!open || session != BrowserSession) return Task.CompletedTask;
        var paths = names.Select(name => Path.Combine(folder.Path, name)).ToList();
        return Files.SendBatchAsync(paths, folder.Open, target);
    }

    // --- the text clipboard ---

    /// <summary>This side's clipboard identity in the session; the peer names it in what it sends.</summary>
    public string? TextClipboardSession => Role.HasValue ? _clipboardMine : null;

    /// <summary>Both sides have said hello: text can travel.</summary>
    public bool TextClipboardReady => Role.HasValue && _clipboardMine is not null && _clipboardPeer is not null;

    public event Action? TextClipboardStateChanged;
    public event Action<TextClipboardMessage>? TextClipboardReceived;

    public Task<bool> SendTextClipboardSelectAsync(string request, string session) =>
        SendClipboardAsync(TextClipboardProtocol.Select, request, session, null);

    public Task<bool> SendTextClipboardAsync(string text, string request, string session) =>
        SendClipboardAsync(TextClipboardProtocol.Text, request, session, text);

    public Task SendTextClipboardAckAsync(string request, string session) =>
        SendClipboardAsync(TextClipboardProtocol.Ack, request, session, null);

    /// <summary>Input that must arrive in order with the clipboard's messages of the same session.</summary>
    public Task SendTextClipboardInputAsync(InputEvent input, string session) =>
        session == _clipboardMine ? SendInputAsync(input) : Task.CompletedTask;

    private Task<bool> SendClipboardAsync(string kind, string request, string session, string? text)
    {
        if (!TextClipboardReady || session != _clipboardMine) return Task.FromResult(false);
        return TrySendJsonAsync(MessageType.TextClipboard, new TextClipboardMessage(kind, session, _clipboardPeer, request, text));
    }

    /// <summary>A new session (or a new side of it) gets new clipboard identities; the old browser windows close.</summary>
    private void ResetChannels()
    {
        _clipboardPeer = null;
        _clipboardMine = Role.HasValue ? Guid.NewGuid().ToString("N") : null;
        RevokeHostedBrowser();
        TextClipboardStateChanged?.Invoke();
        if (_clipboardMine is { } mine)
            _ = TrySendJsonAsync(MessageType.TextClipboard, new TextClipboardMessage(TextClipboardProtocol.Hello, mine));
    }

    private void OnTextClipboard(TextClipboardMessage message)
    {
        if (!Role.HasValue || !TextClipboardProtocol.IsValid(message)) return;
        if (message.Kind == TextClipboardProtocol.Hello)
        {
            bool answer = _clipboardPeer is null;
            _clipboardPeer = message.Session;
            if (answer && _clipboardMine is { } mine)
                _ = TrySendJsonAsync(MessageType.TextClipboard, new TextClipboardMessage(TextClipboardProtocol.Hello, mine));
            TextClipboardStateChanged?.Invoke();
            return;
        }
        if (message.Session == _clipboardPeer && message.PeerSession == _clipboardMine) TextClipboardReceived?.Invoke(message);
    }

    // --- group files ---

    /// <summary>The group this connection's account belongs to, as the relay last told it.</summary>
    public GroupMembers? Group { get; private set; }

    public event Action<RemoteClient>? GroupChanged;

    /// <summary>Where a file message from a group member goes: (group, sender, inner message).</summary>
    public Action<string, string, Message>? GroupFileArrived { get; set; }

    public Task SendGroupFileAsync(string group, string peerId, Message message) =>
        SendAsync(GroupEnvelope.Wrap(group, peerId, message));

    private bool DispatchChannels(Message message)
    {
        switch (message.Type)
        {
            case MessageType.FileOffer or MessageType.FileAnswer or MessageType.FileData or MessageType.FileEnd or MessageType.FileCancel:
                if (Role.HasValue) Files.Handle(message);
                return true;
            case MessageType.FileRequest:
                if (Role.HasValue) FileRequested?.Invoke(Read<FileRequest>(message).Hint ?? "");
                return true;
            case MessageType.FileBrowser:
                var browser = Read<FileBrowserMessage>(message);
                // The host answers what the viewer asks; the viewer takes pages and errors.
                var sender = Role == SessionRole.Host ? SessionRole.Viewer : SessionRole.Host;
                if (Role.HasValue && browser.Session == BrowserSession && browser.Valid(sender)) BrowserMessage?.Invoke(browser);
                return true;
            case MessageType.TextClipboard:
                OnTextClipboard(Read<TextClipboardMessage>(message));
                return true;
            case MessageType.GroupMembers:
                Group = Read<GroupMembers>(message);
                GroupChanged?.Invoke(this);
                return true;
            case MessageType.GroupFile:
                if (GroupEnvelope.TryRead(message.Payload, out var group, out var from, out var inner))
                    GroupFileArrived?.Invoke(group, from, inner);
                return true;
            default:
                return false;
        }
    }
}
