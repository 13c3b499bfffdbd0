/*
 * Serves a remote guest's folder browser on the host, one window at a time. An "open" request
 * resets any earlier window and picks the configured shared folder, or else the receive folder. It
 * then falls through to the same listing path that navigation uses. Every other request must name
 * the open window and echo the token from the last page sent. Each listing bumps a revision
 * counter, so a slower, older listing that finishes late is dropped and cannot overwrite newer
 * state.
 */
using DorvaVia.Core.Protocol;
using System.IO;

namespace DorvaVia.Client.Services;

/// <summary>
/// What the guest server lets a guest browse: one folder and the folders underneath it, by
/// browser requests. It never opens a hole: a request has to name the window it is about, and
/// the server hands out direct paths only for entries it listed.
/// </summary>
internal sealed class HostedFileBrowser(RemoteClient client, Func<string> configured)
{
    private readonly RemoteClient client = client;
    private readonly Func<string> configured = configured;
    /// <summary>
    /// The window being served and the token granted for the folder in the last page sent; a
    /// request carrying any other token gets an error reply.
    /// </summary>
    private string? _window, _token;
    private readonly Stack<BrowserFolder> _parents = new();
    private BrowserFolder? _current;
    private BrowserEntry[] _entries = [];
    /// <summary>
    /// Bumped by Reset and by each listing; an awaited step compares the value it captured against
    /// it to tell whether it has been superseded.
    /// </summary>
    private int _revision;

    public void Reset()
    {
        _revision++;   // anything still in flight stands down
        if (_window is not null) client.CloseBrowserWindow(_window);
        _window = _token = null;
        _current = null;
        _entries = [];
        _parents.Clear();
    }

    public async void Receive(FileBrowserMessage message)
    {
        if (client.Role != SessionRole.Host || client.BrowserSession != message.Session) return;
        var revision = _revision;
        try
        {
            if (message.Kind == "open")
            {
                Reset();
                _window = message.Window;
                // Captured again after Reset, so this open's own bump does not look like a newer
                // request.
                revision = _revision;
                var shared = configured();
                var opened = await Task.Run(() => string.IsNullOrWhiteSpace(shared)
                    ? BrowserFolder.Select(FileTransferService.ReceiveFolder, create: true)
                    : BrowserFolder.Select(shared, create: false));
                // A close, another open or a session change during folder selection leaves this
                // result unused.
                if (revision != _revision || client.BrowserSession != message.Session || _window != message.Window) return;
                _current = opened;
                client.OpenBrowserWindow(message.Window);
            }
            else
            {
                if (_window != message.Window) return;
                if (message.Kind == "close") { Reset(); return; }
                if (_current is null || _token != message.Folder)
                {
                    await Fail(Loc.T("Browser_Changed"));
                    return;
                }
                if (message.Kind == "get")
                {
                    var names = message.Names.Distinct(StringComparer.Ordinal).ToArray();
                    // Each requested name must exactly match a file, not a folder, from the last
                    // listed page.
                    if (names.Any(n => !_entries.Any(e => !e.Directory && e.Name == n)))
                    {
                        await Fail(Loc.T("Browser_FileMissing"));
                        return;
                    }
                    await client.SendBrowserFiles(message.Session, message.Window, message.Target, _current, names);
                    return;
                }
                if (message.Kind == "child" && !_entries.Any(e => e.Directory && e.Name == message.Name))
                {
                    await Fail(Loc.T("Browser_FolderMissing"));
                    return;
                }
            }

            var parent = _current!;
            // Any other kind, such as "open" or a page change, relists the current folder, and
            // "up" with an empty parent stack also stays put.
            var folder = message.Kind is "child"
                ? new BrowserFolder(Path.Combine(parent.Path, message.Name!), parent.Sid)
                : message.Kind is "up" && _parents.Count > 0
                    ? _parents.Peek()
                    : parent;
            revision = ++_revision;
            var page = await Task.Run(() => folder.List(message.Page));
            // The parent stack and current folder change only after this check, so a superseded
            // listing leaves them as they were.
            if (revision != _revision || client.BrowserSession != message.Session || _window != message.Window) return;
            if (message.Kind == "child") _parents.Push(parent);
            if (message.Kind == "up" && _parents.Count > 0) _parents.Pop();
            _current = folder;
            _token = client.GrantFolder(message.Window!, folder);
            _entries = page.Item1;
            var path = string.Join(" / ",
                _parents.Reverse().Append(folder).Select(f => new DirectoryInfo(f.Path).Name));
            // The breadcrumb keeps only its last 1024 characters, so a 1100-character path loses
            // its first 76.
            await client.SendBrowserAsync(new FileBrowserMessage(message.Session, message.Window, "page", message.Page, _token,
                null, path.Length > 1024 ? path.Substring(path.Length - 1024) : path,
                null, _entries, page.Item2, _parents.Count > 0));
        }
        catch (Exception ex) when (BrowserFolder.Expected(ex))
        {
            // Failures from a request that has since been superseded send no error.
            if (revision == _revision && _window == message.Window && client.BrowserSession == message.Session)
                await Fail(Loc.T("Browser_AccessDenied"));
        }
        Task Fail(string reason) => client.SendBrowserAsync(new FileBrowserMessage(
            message.Session, message.Window, "error", 0, null, null, reason, null, null, false, false));
    }
}
