/*
 * Lists the signed-in account's finished file transfers from its local log, filtered by search
 * text. Initialize must run first. The _loaded flag gates every entry to Render: NotifyChanged,
 * RefreshAsync and search edits. Render reads the entries, filters them, and maps each one to a
 * fully translated FileHistoryRow with its brush. It then sets the list source, the empty-state
 * text and the Clear button. Clear confirms through a dialog before wiping the log, and Show opens
 * the file browser on a received file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Core.Compat;

namespace DorvaVia.Client.Views;

/// <summary>One line in the history — all texts are already translated and all brushes
/// resolved, so the page itself does not need its own logic for it.</summary>
public sealed record FileHistoryRow(string Icon, string Name, string Detail,
    string Result, Brush ResultBrush, string Path, Visibility PathVisibility);

/// <summary>The small history of finished file transfers — the "what went where" an
/// admin asks about. Shown from a local, per-account log.</summary>
public partial class FileHistoryView : UserControl, IPage
{
    /// <summary>
    /// Render dereferences this with "!", so it is only valid after Initialize.
    /// </summary>
    private UserSession? _session;
    private bool _loaded;

    public FileHistoryView() => InitializeComponent();

    public void Initialize(UserSession session)
    {
        _session = session;
        _loaded = true;
    }

    public void NotifyChanged()
    {
        // A hidden page is skipped here and is brought up to date by the next RefreshAsync or
        // search edit.
        if (_loaded && IsVisible) Render();
    }

    /// <summary>
    /// Rendering is synchronous, so an already completed task is returned.
    /// </summary>
    public Task RefreshAsync()
    {
        if (_loaded) Render();
        return Task.CompletedTask;
    }

    private void Render()
    {
        var entries = FileHistory.For(_session!.User.Username);
        var query = SearchBox.Text.Trim();

        var okBrush = (Brush)FindResource("SuccessBrush");
        var failBrush = (Brush)FindResource("DangerBrush");
        var dimBrush = (Brush)FindResource("TextDimBrush");

        var rows = new List<FileHistoryRow>();
        foreach (var e in entries)
        {
            // The query matches either the file name or the peer, ignoring case. An empty query
            // keeps every entry.
            if (query.Length > 0
                && !e.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                && !e.Peer.Contains(query, StringComparison.CurrentCultureIgnoreCase)) continue;

            var when = Format.DateTimeLocal(e.TimeUtc);
            var kind = Loc.T(e.Outgoing
                ? (e.Paste ? "Files_SentPaste" : "Files_Sent")
                : (e.Paste ? "Files_ReceivedPaste" : "Files_Received"));
            var detail = Loc.T("Files_Line", kind, FileStatus.Size(e.Size), e.Peer, when);

            // A path is only offered for incoming, non-paste, completed transfers whose Detail
            // names a file that still exists. Otherwise it is empty, which collapses the Show
            // button.
            var path = !e.Outgoing && !e.Paste && e.Result == "completed"
                && !string.IsNullOrEmpty(e.Detail) && File.Exists(e.Detail) ? e.Detail : "";

            // Any result other than the three named ones counts as failed, and a non-empty Detail
            // is appended as the reason.
            var (result, brush) = e.Result switch
            {
                "completed" => (Loc.T("Files_Done"), okBrush),
                "declined" => (Loc.T("Files_Declined"), dimBrush),
                "cancelled" => (Loc.T("Files_Cancelled"), dimBrush),
                _ => (Loc.T("Files_Failed")
                    + (!string.IsNullOrEmpty(e.Detail)
                        ? " — " + FileStatus.FailReason(e.Detail) : ""), failBrush),
            };

            rows.Add(new FileHistoryRow(e.Outgoing ? "\uE898" : "\uE896",
                e.Name, detail, result, brush, path,
                path.Length > 0 ? Visibility.Visible : Visibility.Collapsed));
        }

        List.ItemsSource = rows;
        // There are three states: rows present gives no text, an empty log shows the empty
        // message, and entries that were all filtered out show the no-match message.
        StateText.Text = rows.Count > 0 ? "" : entries.Count == 0
            ? Loc.T("Files_Empty") : Loc.T("Files_NoMatch");
        StateText.Visibility = rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        // This depends on the unfiltered entry count, so Clear stays available while a search
        // hides everything.
        ClearButton.Visibility = entries.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loaded) Render();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // The dialog has no fields, and its confirm action clears the log; the page re-renders
        // only when the dialog returns true.
        var ok = new FormDialog(Loc.T("Files_ClearTitle"), Loc.T("Files_ClearText"),
            Loc.T("Files_Clear"), Array.Empty<FormField>(),
            _ => { FileHistory.Clear(_session!.User.Username); return Task.FromResult<string?>(null); })
        { Owner = Window.GetWindow(this) }.ShowDialog();
        if (ok == true) Render();
    }

    private void Show_Click(object sender, RoutedEventArgs e)
    {
        // The file is checked again here because it may have been moved or deleted since the row
        // was rendered.
        if (sender is not Button { Tag: string path } || path.Length == 0 || !File.Exists(path)) return;
        ExplorerWindow.Select(path);
    }
}
