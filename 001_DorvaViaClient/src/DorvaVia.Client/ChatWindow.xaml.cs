using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client;

/// <summary>One chat line as it is shown in the list.</summary>
public sealed record ChatRow(bool Mine, string Sender, string Text, string Time);

/// <summary>
/// The chat of a remote session. Sending stops once the session has ended
/// or while a lost line is being recovered.
/// </summary>
public partial class ChatWindow : Window
{
    private readonly RemoteClient _client;
    private readonly UserSession? _session;
    private readonly ObservableCollection<ChatRow> _rows = [];
    private bool _ended;

    public ChatWindow(RemoteClient client, UserSession? session = null)
    {
        InitializeComponent();
        _client = client;
        _session = session;
        RepliesButton.Visibility = session?.IsSupport == true
            ? Visibility.Visible : Visibility.Collapsed;
        Lines.ItemsSource = _rows;
        UpdatePeer();
        // Lines already in the client's log are shown first; later lines arrive through
        // ChatLineAdded.
        foreach (var line in client.ChatLog)
        {
            Add(line);
        }
        client.ChatLineAdded += OnLine;
        client.SessionEnded += OnSessionEnded;
        client.Disconnected += OnDisconnected;
        client.RecoveryChanged += OnRecovery;
        // The handlers are removed on close so the client no longer calls into a closed window.
        Closed += (_, _) =>
        {
            client.ChatLineAdded -= OnLine;
            client.SessionEnded -= OnSessionEnded;
            client.Disconnected -= OnDisconnected;
            client.RecoveryChanged -= OnRecovery;
        };
        Loaded += (_, _) => Input.Focus();
    }

    /// <summary>
    /// Shows the peer's name in the window title and the heading.
    /// </summary>
    public void UpdatePeer()
    {
        var name = _client.PeerName ?? "?";
        Title = Format.Digits(Loc.T("Chat_Title", name));
        PeerText.Text = Loc.T("Chat_Title", name);
    }

    /// <summary>
    /// Rebuilds the view from the client's log and opens it for input again.
    /// </summary>
    public void Reset()
    {
        _rows.Clear();
        foreach (var line in _client.ChatLog)
        {
            Add(line);
        }
        EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SetEnded(false);
        UpdatePeer();
    }

    /// <summary>
    /// These events may be raised off the UI thread, so each change is queued on the window's
    /// dispatcher.
    /// </summary>
    private void OnLine(ChatLine line) =>
        Dispatcher.InvokeAsync(() => Add(line));

    private void OnSessionEnded(string reason) =>
        Dispatcher.InvokeAsync(() => SetEnded(true));

    /// <summary>
    /// A disconnect ends the chat only when no recovery is running; during recovery the box stays
    /// open and only sending is paused.
    /// </summary>
    private void OnDisconnected() =>
        Dispatcher.InvokeAsync(() => SetEnded(!_client.IsRecovering));

    /// <summary>
    /// The ended state is kept as it is; only the waiting display is worked out again from
    /// IsRecovering.
    /// </summary>
    private void OnRecovery(bool waiting) =>
        Dispatcher.InvokeAsync(() => SetEnded(_ended));

    /// <summary>
    /// Ended disables the whole input box, while waiting keeps the box usable and disables only the
    /// send button.
    /// </summary>
    private void SetEnded(bool ended)
    {
        _ended = ended;
        Input.IsEnabled = !ended;
        // Waiting for a lost line to come back: the typed text stays in the
        // box, only sending is paused.
        var waiting = !ended && _client.IsRecovering;
        SendButton.IsEnabled = !ended && !waiting;
        EndedText.SetResourceReference(TextBlock.TextProperty,
            waiting ? "Recovery_SessionWaiting" : "Chat_Ended");
        EndedText.Visibility = ended || waiting ? Visibility.Visible : Visibility.Collapsed;
        StateDot.Fill = (System.Windows.Media.Brush)FindResource(ended || waiting
            ? "TextFaintBrush" : "SuccessBrush");
    }

    private void Add(ChatLine line)
    {
        var sender = line.Mine ? Loc.T("Chat_Me") : line.From;
        // Local time as 24-hour "HH:mm" with the invariant culture, so 14:05 local always shows
        // "14:05".
        _rows.Add(new ChatRow(line.Mine, sender, line.Text,
            line.SentUtc.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)));
        EmptyText.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Scroller.ScrollToEnd();
    }

    private async Task SendCurrentAsync()
    {
        // Once ended, neither Enter nor the button sends anything.
        if (_ended)
        {
            return;
        }
        var text = Input.Text;
        if (await _client.SendChatAsync(text))
        {
            // Keeping the typed text on an error is worth more than one
            // click: nothing is lost and another attempt is possible.
            Input.Clear();
            Input.Focus();
        }
    }

    private async void Send_Click(object sender, RoutedEventArgs e) => await SendCurrentAsync();

    private async void Input_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter sends, Shift+Enter keeps its line break in the box.
        if (e.Key != Key.Return || (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            return;
        }
        // Marking the key handled stops Return from reaching the box as a line break.
        e.Handled = true;
        await SendCurrentAsync();
    }

    /// <summary>
    /// Opens the canned replies as a menu above the button. Picking one only
    /// puts its text into the input field; the last entry opens the window
    /// that manages them.
    /// </summary>
    private async void Replies_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null || sender is not Button button)
        {
            return;
        }
        var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Top, MaxHeight = 360 };
        try
        {
            var replies = await _session.Api.GetCannedRepliesAsync();
            foreach (var reply in replies)
            {
                var item = new MenuItem { Header = reply.Title, ToolTip = reply.Text, MaxWidth = 320 };
                item.Click += (_, _) => InsertReply(reply.Text);
                menu.Items.Add(item);
            }
        }
        catch (ApiException)
        {
            // No canned replies could be read: the menu stays without
            // entries and the manage item below is still there.
        }
        // The separator appears only when there are replies, so a failed or empty load leaves just
        // the manage entry.
        if (menu.Items.Count > 0)
        {
            menu.Items.Add(new Separator());
        }
        var manage = new MenuItem { Header = Loc.T("Replies_Manage") };
        manage.Click += (_, _) => new Dialogs.CannedRepliesWindow(_session) { Owner = this }.ShowDialog();
        menu.Items.Add(manage);
        menu.IsOpen = true;
    }

    private void InsertReply(string text)
    {
        // At the caret, with a space in between where the field already has
        // something in front of it.
        var at = Input.SelectionStart;
        // A selection is replaced by the reply. With "Hi" and the caret at 2, the result is "Hi "
        // plus the reply. At position 0, or after whitespace, no space is added.
        var prefix = at > 0 && !char.IsWhiteSpace(Input.Text[at - 1]) ? " " : "";
        Input.Text = Input.Text.Remove(at, Input.SelectionLength).Insert(at, prefix + text);
        // The caret goes after the inserted text: at 2, a one-space prefix and a 5-character reply
        // give 10.
        Input.CaretIndex = at + prefix.Length + text.Length;
        Input.Focus();
    }

    private void Window_SourceInitialized(object? sender, EventArgs e) =>
        DarkTitleBar.Apply(this);
}
