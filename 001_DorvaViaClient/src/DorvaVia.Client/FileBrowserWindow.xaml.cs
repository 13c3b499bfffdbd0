using System;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Windows;
using DorvaVia.Client.Compat;
using DorvaVia.Client.Services;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Client;

/// <summary>
/// The other side's shared files, a page at a time. The host lists and checks every step; this window asks and shows.
/// Chosen files are fetched into a folder picked here: its token goes with the "get" and comes back on the offers,
/// so they are taken without a second question.
/// </summary>
public partial class FileBrowserWindow : Window
{
    private readonly RemoteClient _client;
    private readonly string _session;
    private readonly string _window = Guid.NewGuid().ToString("N");
    private string? _folder;   // the host's token for the folder on show

    public FileBrowserWindow(RemoteClient client, string browserSession)
    {
        InitializeComponent();
        _client = client;
        _session = browserSession;
        Title = Pane.Heading.Text = Loc.T("Browser_Title", client.PeerName ?? "?");
        Pane.Choose.IsEnabled = false;
        Pane.SelectionChanged += () => Pane.Choose.IsEnabled = Pane.SelectedFiles.Length > 0;
        Pane.Navigate += OnNavigate;
        client.BrowserMessage += OnMessage;
        client.BrowserReset += OnReset;
        Loaded += (_, _) =>
        {
            client.OpenBrowserWindow(_window);
            Send(new FileBrowserMessage(_session, _window, "open"));
        };
        Closed += (_, _) =>
        {
            client.BrowserMessage -= OnMessage;
            client.BrowserReset -= OnReset;
            Send(new FileBrowserMessage(_session, _window, "close"));
            client.CloseBrowserWindow(_window);
        };
    }

    /// <summary>A page or an error from the host; raised off the UI thread.</summary>
    private void OnMessage(FileBrowserMessage message)
    {
        if (message.Session != _session || message.Window != _window || !message.Valid(SessionRole.Host)) return;
        Dispatcher.InvokeAsync(() =>
        {
            if (message.Kind == "error")
            {
                ShowError(message.Name);
                return;
            }

            ShowError(null);
            _folder = message.Folder;
            Pane.Display(message.Name ?? "", message.Page, message.Entries!, message.More, message.CanGoUp);
        });
    }

    private void OnReset() => Dispatcher.InvokeAsync(Close);

    private void OnNavigate(string mode, int page, string? name)
    {
        if (_folder is null) return;
        if (mode != "choose")
        {
            Send(new FileBrowserMessage(_session, _window, mode, page, _folder, Name: name));
            return;
        }

        // Fetch the chosen files into a folder picked here.
        var names = Pane.SelectedFiles;
        if (names.Length == 0) return;
        var start = _client.Files.Folder;
        var dialog = new OpenFolderDialog { Title = Loc.T("FileDialog_PickFolder"), InitialDirectory = Directory.Exists(start) ? start : "" };
        if (dialog.ShowDialog(this) != true || string.IsNullOrWhiteSpace(dialog.FolderName)) return;
        Send(new FileBrowserMessage(_session, _window, "get", 0, _folder, _client.Files.GrantDestination(dialog.FolderName), Names: names));
    }

    private async void Send(FileBrowserMessage message)
    {
        try
        {
            await _client.SendBrowserAsync(message);
        }
        catch (Exception ex) when (ex is IOException or SocketException or WebSocketException or ObjectDisposedException)
        {
            ShowError(ex.Message);
        }
    }

    private void ShowError(string? text)
    {
        ErrorText.Text = text ?? "";
        ErrorText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Window_SourceInitialized(object sender, EventArgs e) => DarkTitleBar.Apply(this);
}
