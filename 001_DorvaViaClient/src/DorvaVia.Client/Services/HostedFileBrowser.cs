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
    private string? _window, _token;
    private readonly Stack<BrowserFolder> _parents = new();
    private BrowserFolder? _current;
    private BrowserEntry[] _entries = [];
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

    public async void Receive(FileBrowserMessage m)
    {
        if (client.Role != SessionRole.Host || client.BrowserSession != m.Session) return;
        var revision = _revision;
        try
        {
            if (m.Kind == "open")
            {
                Reset();
                _window = m.Window;
                revision = _revision;
                var shared = configured();
                var opened = await Task.Run(() => string.IsNullOrWhiteSpace(shared)
                    ? BrowserFolder.Select(FileTransferService.ReceiveFolder, create: true)
                    : BrowserFolder.Select(shared, create: false));
                if (revision != _revision || client.BrowserSession != m.Session || _window != m.Window) return;
                _current = opened;
                client.OpenBrowserWindow(m.Window);
            }
            else
            {
                if (_window != m.Window) return;
                if (m.Kind == "close") { Reset(); return; }
                if (_current is null || _token != m.Folder)
                {
                    await Fail(Loc.T("Browser_Changed"));
                    return;
                }
                if (m.Kind == "get")
                {
                    var names = m.Names.Distinct(StringComparer.Ordinal).ToArray();
                    if (names.Any(n => !_entries.Any(e => !e.Directory && e.Name == n)))
                    {
                        await Fail(Loc.T("Browser_FileMissing"));
                        return;
                    }
                    await client.SendBrowserFiles(m.Session, m.Window, m.Target, _current, names);
                    return;
                }
                if (m.Kind == "child" && !_entries.Any(e => e.Directory && e.Name == m.Name))
                {
                    await Fail(Loc.T("Browser_FolderMissing"));
                    return;
                }
            }

            var parent = _current!;
            var folder = m.Kind is "child"
                ? new BrowserFolder(Path.Combine(parent.Path, m.Name!), parent.Sid)
                : m.Kind is "up" && _parents.Count > 0
                    ? _parents.Peek()
                    : parent;
            revision = ++_revision;
            var page = await Task.Run(() => folder.List(m.Page));
            if (revision != _revision || client.BrowserSession != m.Session || _window != m.Window) return;
            if (m.Kind == "child") _parents.Push(parent);
            if (m.Kind == "up" && _parents.Count > 0) _parents.Pop();
            _current = folder;
            _token = client.GrantFolder(m.Window!, folder);
            _entries = page.Item1;
            var path = string.Join(" / ",
                _parents.Reverse().Append(folder).Select(f => new DirectoryInfo(f.Path).Name));
            await client.SendBrowserAsync(new FileBrowserMessage(m.Session, m.Window, "page", m.Page, _token,
                null, path.Length > 1024 ? path.Substring(path.Length - 1024) : path,
                null, _entries, page.Item2, _parents.Count > 0));
        }
        catch (Exception ex) when (BrowserFolder.Expected(ex))
        {
            if (revision == _revision && _window == m.Window && client.BrowserSession == m.Session)
                await Fail(Loc.T("Browser_AccessDenied"));
        }
        Task Fail(string reason) => client.SendBrowserAsync(new FileBrowserMessage(
            m.Session, m.Window, "error", 0, null, null, reason, null, null, false, false));
    }
}
