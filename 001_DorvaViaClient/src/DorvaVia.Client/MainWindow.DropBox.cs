using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Client.Services.Service;
using DorvaVia.Client.Views;
using DorvaVia.Core.Api;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Client;

// Group file transfer and its group drop box.
public partial class MainWindow
{
    GroupFileHub? _groupFiles;
    FileDropHostBridge? _dropHost;
    string? _dropRevision;
    readonly Dictionary<string, (GroupPeer Peer,
        Func<IReadOnlyList<string>, string, Task> Send)> _dropPeers = [];
    bool _dropVisible, _dropFailureReported;
    int _dropReceivedFiles;
    // Recent files whose order is at or below this cutoff are left out of the
    // drop box's list.
    long _dropListCutoff;
    // The interactive shell last seen while the service runs. A change clears
    // the drop box's history.
    IntPtr? _interactiveShell;
    // Shell mode notices a changed interactive Windows session.
    readonly DispatcherTimer _dropBoxVisibilityPoll = new() { Interval = TimeSpan.FromSeconds(1) };
    bool _dropFilesRefreshPending;

    bool HasPeerDropSession =>
        _slots.Values.Any(s => s.Client.IsPeerSession && s.Client.CanTransferFiles);

    /// <summary>While the service runs, remembers the interactive shell and
    /// clears the drop box's history when that shell changes.</summary>
    void TrackInteractiveShell()
    {
        if (!ServiceAgent.IsRunning) return;
        var shell = DropBoxVisibility.InteractiveShell(_session.User.Username);
        if (_interactiveShell is IntPtr previous && previous != shell)
            ClearDropHistory();
        _interactiveShell = shell;
    }

    /// <summary>Hides the current recent files from the drop box and resets its
    /// received count.</summary>
    void ClearDropHistory()
    {
        _dropListCutoff = FileTransferInfo.LatestOrder;
        _dropReceivedFiles = 0;
        RefreshDropFileList();
    }

    void HookDropBoxVisibility()
    {
        if (!ServiceAgent.IsRunning)
            DropBoxVisibility.Register(this, _session.User.Username);
        StateChanged += (_, _) =>
        {
            foreach (var s in _slots.Values) s.Client.RefreshHostedDesktop();
            UpdateDropBox();
        };
        IsVisibleChanged += (_, _) => UpdateDropBox();
        // The poll follows the interactive shell and updates the drop box when
        // its visibility changes.
        _dropBoxVisibilityPoll.Tick += (_, _) =>
        {
            TrackInteractiveShell();
            if (_dropVisible != ShouldShowDropBox()) UpdateDropBox();
        };
        Closed += (_, _) => _dropBoxVisibilityPoll.Stop();
    }

    void SetUpGroupFiles()
    {
        _groupFiles = new(_session.User.Username, () => _settings.ReceiveFolder);
        _groupFiles.MembersChanged += () => Dispatcher.InvokeAsync(RebuildDropPeers);
        _groupFiles.TransferChanged += (peer, info) =>
            Dispatcher.InvokeAsync(() => OnGroupFileChanged(peer, info));
    }

    /// <summary>Rebuilds the drop box's targets from the remote sessions and the
    /// group's members, under a new revision.</summary>
    void RebuildDropPeers()
    {
        if (_groupFiles == null || _leaving) return;
        _dropRevision = Guid.NewGuid().ToString("N");
        _dropPeers.Clear();
        TrackInteractiveShell();
        foreach (var slot in _slots.Values)
        {
            var client = slot.Client;
            var id = client.PeerId;
            if (id == null) continue;
            var send = client.CapturePeerDropSender();
            if (send != null)
                _dropPeers.Add(Guid.NewGuid().ToString("N"),
                    (new GroupPeer(id, client.PeerName ?? id, true), send));
        }
        foreach (var peer in _groupFiles.Members)
        {
            var send = _groupFiles.CaptureSender(peer);
            if (send != null) _dropPeers.Add(Guid.NewGuid().ToString("N"), (peer, send));
        }
        UpdateDropBox();
    }

    void UpdateDropBox()
    {
        if (_groupFiles == null || _leaving) return;
        if (_dropPeers.Count == 0)
        {
            _dropBoxVisibilityPoll.Stop();
            _dropHost?.Dispose();
            _dropHost = null;
            _dropVisible = false;
            _dropReceivedFiles = 0;
            // No current rack: a repeated later failure is a new problem.
            _dropFailureReported = false;
            return;
        }
        if (ServiceAgent.IsRunning) _dropBoxVisibilityPoll.Start();
        _dropVisible = ShouldShowDropBox();
        if (_dropHost == null)
        {
            var dropHost = new FileDropHostBridge
            {
                FilesDropped = SendDroppedFilesAsync
            };
            _dropHost = dropHost;
            dropHost.ClearRequested += revision =>
                Dispatcher.InvokeAsync(() =>
                {
                    if (_leaving || _dropHost != dropHost || !_dropVisible ||
                        _dropRevision != revision) return;
                    ClearDropHistory();
                });
            dropHost.RecentFileDismissed += (revision, order) =>
                Dispatcher.InvokeAsync(() =>
                {
                    if (!_leaving && _dropHost == dropHost && _dropVisible &&
                        _dropRevision == revision)
                        DismissRecentFile(order);
                });
            dropHost.Failed += reason => Dispatcher.InvokeAsync(() =>
            {
                if (_leaving || _dropHost != dropHost || _dropFailureReported) return;
                _dropFailureReported = true;
                AddLog(Loc.T("DropBox_StartFailed"));
                ShowAlert(Loc.T("DropBox_StartFailed"));
                ErrorReporter.Record("handled", "file-drop-window",
                    new IOException(reason), false);
            });
        }
        var peers = _dropPeers.Select(pair =>
        {
            var peer = pair.Value.Peer;
            return new FileDropHostPeer(pair.Key, peer.Name, peer.Id, peer.Support);
        }).ToList();
        _dropHost.Update(new FileDropHostState(
            _dropRevision!,
            _dropVisible, _settings.Theme.ToString(),
            string.IsNullOrWhiteSpace(_settings.ReceiveFolder) ?
                FileTransferService.ReceiveFolder : _settings.ReceiveFolder,
            peers, _dropReceivedFiles,
            _recentFiles.Rows.Where(r => r.Order > _dropListCutoff).ToList(),
            0, _session.IsGuest));
    }

    /// <summary>Collects refreshes of the drop box's file list into a single
    /// background dispatcher pass.</summary>
    void RefreshDropFileList()
    {
        if (_dropHost == null || _dropFilesRefreshPending) return;
        _dropFilesRefreshPending = true;
        Dispatcher.InvokeAsync(() =>
        {
            _dropFilesRefreshPending = false;
            if (_dropHost != null) UpdateDropBox();
        }, DispatcherPriority.Background);
    }

    /// <summary>Cancels the transfer behind a recent-file row and removes the
    /// row from every list.</summary>
    void DismissRecentFile(long order)
    {
        if (_groupFiles?.CancelTransfer(order) != true)
            foreach (var slot in _slots.Values)
                if (slot.Client.Files.CancelTransfer(order)) break;
        _recentFiles.Dismiss(order);
        foreach (var slot in _slots.Values) slot.RecentFiles.Dismiss(order);
        if (_dropHost != null) UpdateDropBox();
    }

    /// <summary>Sends dropped files to the chosen target. The drop is sent only
    /// if the drop box is still shown under the same revision and the request
    /// carries the source user's SID.</summary>
    async Task SendDroppedFilesAsync(FileDropHostRequest request)
    {
        await Dispatcher.InvokeAsync(() =>
        {
            if (_leaving || !_dropVisible || !ShouldShowDropBox() ||
                _dropRevision != request.Revision || request.SourceUserSid == null ||
                !_dropPeers.TryGetValue(request.Peer, out var option)) return;
            // A new drag may follow a cancelled one for the same target.
            _dropFailureReported = false;
            _ = ObserveDroppedBatchAsync(option.Send(request.Paths,
                request.SourceUserSid));
        }).Task.ConfigureAwait(false);
    }

    async Task ObserveDroppedBatchAsync(Task batch)
    {
        try { await batch; }
        catch (Exception ex)
        {
            ErrorReporter.Record("handled", "file-drop-batch", ex, false);
        }
    }

    bool ShouldShowDropBox() =>
        HasPeerDropSession || DropBoxVisibility.ShouldShow(
            this, ServiceAgent.IsRunning, _session.User.Username);

    internal void RefreshDropBoxVisibility() => Dispatcher.InvokeAsync(UpdateDropBox);
}
