using DorvaVia.Client.Compat;
using DorvaVia.Client.Services;
using DorvaVia.Core.Protocol;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace DorvaVia.Client;

/// <summary>
/// File-received confirmation shown to the support when a guest offers a file. It asks rather than
/// silently accepting unsolicited data. It counts down and declines on its own so a guest cannot
/// wedge the channel by offering on an unattended session; the countdown pauses while the support
/// is picking a folder, so a decision never times out by accident.
/// </summary>
public partial class FileOfferWindow : Window
{
    private const int TimeoutSeconds = 60;

    private TaskCompletionSource<string?>? _answer;
    private bool _accepted;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _remaining = TimeoutSeconds;

    public FileOfferWindow(string senderName, FileOffer offer, string suggestedFolder)
    {
        InitializeComponent();
        // A batch with BatchBytes of 0 falls back to the single file's Size.
        MessageText.Text = offer.BatchCount > 1
            ? Loc.T("FileDialog_TextBatch", senderName, offer.BatchCount,
                    FileStatus.Size(offer.BatchBytes > 0 ? offer.BatchBytes : offer.Size), offer.Name)
            : Loc.T("FileDialog_Text", senderName, offer.Name, FileStatus.Size(offer.Size));
        SelectedFolder = suggestedFolder;
        FolderBox.Text = suggestedFolder;

        UpdateCountdown();
        _timer.Tick += (_, _) =>
        {
            // Decrementing first means the 60th tick declines, exactly TimeoutSeconds after
            // Loaded.
            if (--_remaining <= 0)
                Answer(false);
            else
                UpdateCountdown();
        };
        Loaded += (_, _) => _timer.Start();
        // Every way the window closes ends here: decline, timeout, cancellation or the title-bar
        // close. Only an explicit accept yields the folder; any other close resolves to null.
        Closed += (_, _) => { _timer.Stop(); _answer?.TrySetResult(_accepted ? SelectedFolder : null); };
    }

    /// <summary>
    /// The transfer service's prompt (<see cref="FileTransferService.Prompt"/>): asks in this window over
    /// <paramref name="owner"/>, naming the sender as known when the offer comes. Called from any thread.
    /// </summary>
    public static Func<FileOffer, string, CancellationToken, Task<string?>> PromptFor(Window owner, Func<string?> senderName)
        => (offer, folder, ct) => owner.Dispatcher.InvokeAsync(
            () => new FileOfferWindow(senderName() ?? "?", offer, folder).AskAsync(owner, ct)).Task.Unwrap();

    /// <summary>
    /// The folder the files go to: the suggested one until the support picks another.
    /// </summary>
    public string? SelectedFolder { get; private set; }

    /// <summary>
    /// Shows the window and resolves with the chosen folder, or null when the support declined, the
    /// countdown ran out or the window was closed without an answer.
    /// </summary>
    public async Task<string?> AskAsync(Window? owner, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Continuations run asynchronously so the awaiting caller does not resume inline inside
        // the Closed handler on the dispatcher.
        _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

        // WPF rejects an Owner that has never been shown, so a hidden owner is skipped.
        if (owner is not null && owner.IsVisible)
            Owner = owner;
        // The token may fire on any thread, so the close is marshalled to the dispatcher. The
        // visibility check skips a window that has already closed.
        using var bind = ct.Register(() => Dispatcher.InvokeAsync(() => { if (IsVisible) Close(); }));

        Show();
        string? answer = await _answer.Task;
        // A cancel closes the window, which resolves null. Throwing lets the caller tell
        // cancellation apart from a decline.
        ct.ThrowIfCancellationRequested();
        return answer;
    }

    private void UpdateCountdown()
    {
        CountdownText.Text = Loc.T("FileDialog_Timeout", _remaining);
    }

    private void Change_Click(object sender, RoutedEventArgs e)
    {
        _timer.Stop();
        var dialog = new OpenFolderDialog { Title = Loc.T("FileDialog_PickFolder"), InitialDirectory = ExistingParent(SelectedFolder) };
        if (dialog.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
        {
            SelectedFolder = dialog.FolderName;
            FolderBox.Text = SelectedFolder;
        }

        // A decline that landed while the picker was open already closed the window; do not restart a
        // timer on one that is gone.
        if (!IsVisible) return;
        // After a pick the full minute starts over, not what was left.
        _remaining = TimeoutSeconds;
        UpdateCountdown();
        _timer.Start();
    }

    private static string ExistingParent(string folder)
    {
        try
        {
            string? parent = folder;
            // Walks up to the nearest existing ancestor, e.g. a missing C:\a\b gives C:\a. It ends
            // as "" when no ancestor exists.
            while (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
                parent = Path.GetDirectoryName(parent);
            return parent ?? "";
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "";
        }
    }

    private void Answer(bool accepted)
    {
        if (_answer is null)
        {
            // Shown with ShowDialog rather than AskAsync; setting DialogResult closes it.
            DialogResult = accepted;
            return;
        }
        // Set before Close because the Closed handler reads it.
        _accepted = accepted;
        Close();
    }

    private void Accept_Click(object sender, RoutedEventArgs e) => Answer(true);

    private void Decline_Click(object sender, RoutedEventArgs e) => Answer(false);

    private void Window_SourceInitialized(object sender, EventArgs e) => DarkTitleBar.Apply(this);
}
