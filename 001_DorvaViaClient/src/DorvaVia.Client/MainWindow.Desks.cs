using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorvaVia.Client.Capture.Video;
using DorvaVia.Core.Api;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Client.Services.Service;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Client
{
    public partial class MainWindow : Window
    {
        /// <summary>A desk under way, or on its way: its connection, where it is, what it shows.</summary>
        /// <param name="client">The connection.</param>
        private Slot CreateSlot(RemoteClient client)
        {
            Slot slot = new(client, Dispatcher);
            _slots[client] = slot;

            slot.Countdown.Tick += (_, _) => TickCountdown(slot, true);
            slot.TransferHide.Tick += (_, _) => { slot.TransferHide.Stop(); slot.FileChipExpired = true; UpdateStatus(slot); };
            WireSlot(slot);
            _groupFiles?.Attach(client);
            _textClipboard?.Attach(client);
            return slot;
        }
        /// <summary>Forgets a desk, whatever its state: a connection being set up is dragged back down, a session's screens close, the pending clocks go with it.</summary>
        private void RemoveSlot(RemoteClient client)
        {
            _groupFiles?.Detach(client);
            _textClipboard?.Detach(client);
            if (!_slots.TryRemove(client, out Slot? slot)) return;
            if (ReferenceEquals(_pendingSlot, slot)) ClearPending();
            EndSessionUi(slot);
        }
        // The desks under way, each one lit up about a session with its own people, or told to do so.
        // `Peer` marks the ones that sit on `_slots` for the pass they wait out, not for work of their own.
        private IEnumerable<Slot> Sessions => _slots.Values.Where(s => !s.Peer && s.BusyClient);

        #region --- One desk ---

        /// <summary>Lights one desk's messages up about that one desk; every confirmation a desk gets back leaves through the desk it came from.</summary>
        /// <param name="slot">The desk.</param>
        private void WireSlot(Slot slot)
        {
            // Every confirmation leaves through the desk it came from, and tells the pass handed it in.
            RemoteClient client = slot.Client;
            client.ApproveRequest = request => Dispatcher.InvokeAsync(async () =>
            {
                if (_leaving) return false;

                // Keyed by the viewer. A redirected request can be in the queue of the desk the viewer
                // IS hosting too, and answering the one queue's ask must not close the other's.
                ApproveWindow ask = request.PeerView
                    ? ApproveWindow.Custom(Loc.T("Dialog_PeerTitle"), Loc.T("Dialog_PeerText", request.FromName ?? "?", request.FromId ?? "?"))
                    : new ApproveWindow(request.FromName ?? "?", request.FromId ?? "?");
                string viewerId = request.FromId ?? "";
                _approveDialogs[viewerId] = ask;
                try { return await ask.AskAsync(this); }
                finally { _approveDialogs.Remove(viewerId); }
            }).Task.Unwrap();
            client.RequestWithdrawn += viewerId => Dispatcher.InvokeAsync(() =>
            {
                if (_approveDialogs.TryGetValue(viewerId, out ApproveWindow? ask)) ask.Close();
            });

            // Decided now, not when the confirmation comes: whether the agent holds the unattended
            // password is not knowable until the whole flow underneath ends, and the bad-password
            // backoff has to see this same decision.
            client.CheckAccessPassword = password =>
            {
                RefreshAgentAccess();
                AccessDecision decision = _gate.Check(password, _settings.UnattendedEnabled, _settings.UnattendedHash);
                if (ServiceAgent.IsRunning)
                    ServiceConfig.Log($"agent: a connection request carried an access password: {decision} (connect without asking: {(_settings.UnattendedEnabled ? "on" : "off")}, locked: {_gate.IsLocked})");
                return decision;
            };

            var browser = new HostedFileBrowser(client, () => _settings.BrowserShare(_session.User.Username));
            client.BrowserMessage += message => Dispatcher.InvokeAsync(() => browser.Receive(message));
            client.BrowserReset += () => Dispatcher.InvokeAsync(browser.Reset);

            client.Files.DefaultFolder = () => _settings.ReceiveFolder;
            // A support is asked before a guest's file is taken; the guest's side takes what its support sends.
            if (_session.CanConnect) client.Files.Prompt = FileOfferWindow.PromptFor(this, () => slot.PeerName ?? client.PeerName);
            client.Files.Changed += info => Dispatcher.InvokeAsync(() => OnFileChanged(slot, info));
            client.FileRequested += hint => Dispatcher.InvokeAsync(() => OnFileRequested(slot, hint));
            client.InputLockChanged += locked => Dispatcher.InvokeAsync(() => OnInputLockChanged(slot, locked));
            client.Log += line => Dispatcher.InvokeAsync(() => AddLog(line));
            client.ServerError += code => Dispatcher.InvokeAsync(async () =>
            {
                // The service at this PC has the host's connection; the window's own goes only when
                // the host comes back from that service and signs in here.
                if (slot.IsMain && !ServiceAgent.IsRunning && client.Unattended && code is "hosted_elsewhere" or "support_here")
                {
                    ShowServiceTakeOver();
                    ShowAlert(Loc.Reason(code));
                    return;
                }

                if (slot.IsMain && ServiceAgent.IsRunning && code is "hosted_elsewhere" or "support_here" or "replaced")
                {
                    // The relay keeps one id per account, so it says no over and over for as long as
                    // the other machine holds it. Every minute is the relay checking that hold again
                    // on this machine's behalf, and the line now says WHY it is no: a guest taken over
                    // this way kept getting this answer with the log still ending at the connection.
                    ServiceConfig.PublishRelayHold(_session.User.Username, code);
                    if (_heldElsewhere != code)
                    {
                        string holder = code switch
                        {
                            "support_here" => "a support user or admin is signed in at this PC; the guest's service steps aside meanwhile",
                            "hosted_elsewhere" => "this account is connected from another PC",
                            _ => "another sign-in of this account took the connection",
                        };
                        ServiceConfig.Log("agent: " + holder + " (" + code + "); asking the relay again every minute");
                    }
                    _heldElsewhere = code;
                    return;
                }

                // `replaced`, unlike the rest, is also reachable by the desk showing what the service's
                // connection is: restarting the service replaces its own connection, and another
                // machine's login in the middle of that left exactly that last answer here.
                if (slot.IsMain && code == "replaced") StayOnline = false;
                if (slot.IsMain && code == "replaced" && await ServiceHostsThisGuestAsync())
                {
                    await _client.DisconnectAsync();
                    ShowServiceTakeOver();
                    return;
                }
                if (slot.IsMain && code is "auth_failed" or "replaced" or "role_not_allowed") RequestLogout(code);
                else ShowAlert(Loc.Reason(code));
            });
            client.RequestRefused += code => Dispatcher.InvokeAsync(async () =>
            {
                // The handoff to the agent beat the relay noticing this PC was a guest: it is asleep,
                // the asker has been told and came back. Asking again now connects.
                if (code == "target_reconnecting" && ReferenceEquals(_pendingSlot, slot))
                {
                    var send = _pendingSend;
                    if (send is not null && !_retried)
                    {
                        if (_retryScheduled) return;
                        _retryScheduled = true;
                        PendingText.Text = Loc.T("Request_RetryingHost");
                        await Task.Delay(TimeSpan.FromSeconds(3));
                        if (_leaving || !ReferenceEquals(_pendingSend, send)) return;

                        _retried = true;
                        PendingText.Text = Loc.T("Request_Pending", Format.Id(_pendingTarget ?? ""));
                        try { await send(); return; }
                        catch (Exception e) when (e is IOException or ObjectDisposedException
                                               or SocketException or WebSocketException)
                        {
                            // The pending-send pointer can be repointed while this connection attempt is
                            // blocked, especially when the host refused the first request before the
                            // relay's own reconnect deadline.  In that case this stale attempt has
                            // nothing to report: the new pending connection still owns its fresh UI.
                            if (!ReferenceEquals(_pendingSend, send)) return;
                        }
                    }
                }
                if (code != "request_pending")
                {
                    if (ReferenceEquals(_pendingSlot, slot)) ClearPending();
                    _connections.ReleaseAsync(client);
                }
                ShowAlert(Loc.Reason(code));
            });
            client.SessionStarted += started => Dispatcher.InvokeAsync(() => OnSessionStarted(slot, started));
            client.SessionEnded += reason => Dispatcher.InvokeAsync(() =>
            {
                if (_leaving) return; // The close below ends the session too, and nobody is there to tell.
                if (reason is not null)
                {
                    AddLog(Loc.T("Log_SessionEnded", Loc.Reason(reason)));
                    if (reason == "time_limit")
                        ShowAlert(Loc.Reason(reason));
                }
                string peerId = client.PeerId; // kept past EndSessionUi, which forgets the peer
                bool peer = slot.Peer;         // and the flag is only what the signal below forgets too
                EndSessionUi(slot);
                slot.Peer = false;
                if (peer) RebuildDropPeers();
                // A support pass is not the guest's consultation, and marking it `done` server side is
                // its own business anyway; only the guest and the support host rate.
                if (!peer)
                {
                    if (_session.IsGuest) AskForRatingAsync(peerId);
                    else if (_session.CanConnect) AskForOutcomeAsync(peerId);
                }
                _connections.ReleaseAsync(client);
            });

            client.ChatLineAdded += line => Dispatcher.InvokeAsync(() => OnChatLine(slot, line));
            client.SwapRequested += () => Dispatcher.InvokeAsync(() => OnSwapProposed(slot));
            client.PauseChanged += paused => Dispatcher.InvokeAsync(() => OnPauseChanged(slot, paused));
            client.QuotaLeftChanged += seconds => Dispatcher.InvokeAsync(() => OnQuotaLeft(slot, seconds));
            client.LinkChanged += () => Dispatcher.InvokeAsync(() => ShowLink(slot));
            // The viewer and the give-away wait this signal out rather than poll for it.
            client.RecoveryChanged += waiting => Dispatcher.InvokeAsync(() =>
            {
                if (_leaving || !_slots.ContainsKey(client)) return;

                SetSwapWaiting(slot, false);
                UpdateStatus(slot);
                TickCountdown(slot, false);
                // A pass is gone for good when its host signs off while the guest is still out
                // (`pass_host_active`): nobody called `OnSessionStarted` again to trim the session
                // down to the work the host can do here.
                if (slot.Peer) RebuildDropPeers();
                if (!waiting) AddLog(Loc.T("Recovery_SessionBack", client.PeerName ?? client.PeerId ?? ""));
            });
            client.ResumeCancellationNeeded += token => Dispatcher.InvokeAsync(() => QueueResumeCancellation(token));
            client.ResumeCancellationAcknowledged += token => Dispatcher.InvokeAsync(() => _resumeCancellations.Remove(token));
            client.SwapRefused += code => Dispatcher.InvokeAsync(() =>
            {
                SetSwapWaiting(slot, false);
                ShowAlert(Loc.Reason(code));
            });
            client.RolesSwapped += changed => Dispatcher.InvokeAsync(() => OnRolesSwapped(slot, changed));
            if (slot.IsMain)
            {
                client.IdAssigned += id => Dispatcher.InvokeAsync(() =>
                {
                    _myId = id;
                    MyIdText.Text = Format.Id(id);
                    SetServerState(ServerState.Online);
                    _welcome?.TrySetResult(true);
                    if (_heldElsewhere != null)
                    {
                        ServiceConfig.PublishRelayHold(_session.User.Username, null);
                        ServiceConfig.Log("agent: connected to the relay again as " + id);
                        _heldElsewhere = null;
                    }
                    AddLog(Loc.T("Log_Connected", Format.Digits($"{_settings.ServerHost}:{_settings.ServerPort}")));
                    FlushResumeCancellationsAsync();
                    ScheduleReconnect();
                });
                client.Disconnected += () => Dispatcher.InvokeAsync(() => OnMainLinkLost(slot));
            }
            else
            {
                client.Disconnected += () => Dispatcher.InvokeAsync(() =>
                {
                    if (ReferenceEquals(_pendingSlot, slot)) ClearPending();

                    // The relay gave the transport away for a redirect, or for another request from a
                    // desk already under way. The guest waits in the relay's handoff window; only a
                    // failed re-dial below falls back to the normal one-minute relay reconnect.
                    if (client.CanResumeConnection && client.Role.HasValue)
                    {
                        ScheduleReconnect();
                        return;
                    }

                    _connections.ReleaseAsync(client);
                });
            }
        }

        /// <summary>The capture method, picture quality, frame rate and picture encoding going into a desk from this computer's settings, and the default viewer scale for users who may connect.</summary>
        /// <param name="client">The host side's client.</param>
        private void ApplyHostSettings(RemoteClient client)
        {
            HostSettings hostSettings = client.Settings;
            hostSettings.CaptureMethod = _settings.CaptureMethod;
            hostSettings.JpegQuality = _settings.Quality;
            client.DefaultViewerScale = _session.CanConnect ? _settings.ScalePercent : null;
            hostSettings.Fps = _settings.Fps;
            hostSettings.H264 = H264Policy.Resolve(_settings.UseH264);
        }

        #endregion
        #region --- Connecting ---

        private async void Connect_Click(object sender, RoutedEventArgs e)
        {
            await RequestSessionAsync(TargetIdBox.Text.Trim());
        }

        private async void Target_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && ConnectButton.IsEnabled)
                await RequestSessionAsync(TargetIdBox.Text.Trim());
        }

        /// <summary>A list's button (or its name's double click) for the chosen guest: back to the
        /// Home page, where the connecting progress and the viewer itself are.</summary>
        /// <param name="guestId">The chosen guest mobile number.</param>
        private async void ConnectToGuest(string guestId)
        {
            NavHome.IsChecked = true;
            TargetIdBox.Text = guestId;
            await RequestSessionAsync(guestId);
        }

        private async Task RequestSessionAsync(string target, string? accessPassword = null)
        {
            if (target.Length == 0) return;

            HideAlert();
            if (_serverState != ServerState.Online)
            {
                ShowAlert(Loc.T("Hint_NeedServer"));
                return;
            }
            if (_pendingSlot is not null || _preparingRequest is not null)
            {
                ShowAlert(Loc.T("Request_Pending", Format.Id(_pendingTarget ?? target)));
                return;
            }

            // Refuse up front, before the relay has even heard of it, the request that would only come
            // back rejected: a second desk at a computer already under way, whether as host, a guest or
            // a support pass. Typing a handle and watching it be free-typed all over again is worse than
            // one local answer; the relay still says no to anything this check cannot see.
            string wanted = IdText.Normalize(target);
            if (Sessions.Any(s => string.Equals(s.Client.PeerId, wanted, StringComparison.OrdinalIgnoreCase)))
            {
                ShowAlert(Loc.T("Request_AlreadyConnected", Format.Id(target)));
                return;
            }

            object preparation = new();
            _preparingRequest = preparation;
            UpdateConnectControls();
            try
            {
                RemoteClient? client = await _connections.AcquireAsync();
                // The request was superseded, the window is closing or the server went away while
                // waiting for a connection: give the connection back and send nothing.
                if (!ReferenceEquals(_preparingRequest, preparation) || _leaving || _serverState != ServerState.Online)
                {
                    if (client is not null) await _connections.ReleaseAsync(client);
                    return;
                }
                if (client is null || !_slots.TryGetValue(client, out Slot? slot))
                {
                    // Every desk needs a relay connection of its own, and none is free.
                    ShowAlert(Loc.T("Request_NoConnection", _session.IsGuest ? 3 : 6));
                    return;
                }

                StartPending(target, slot);
                string password = accessPassword ?? AccessPasswordBox.Password;
                _pendingSend = () => client.RequestSessionAsync(target, password);
                try { await _pendingSend(); }
                catch (Exception e)
                {
                    if (ReferenceEquals(_pendingSlot, slot)) ClearPending();
                    await _connections.ReleaseAsync(client);
                    if (e is not (IOException or ObjectDisposedException or SocketException or WebSocketException)) throw;
                    ShowAlert(Loc.T("Hint_NeedServer"));
                    return;
                }
                AddLog(Loc.T("Log_Requested", Format.Id(target)));
            }
            finally
            {
                if (ReferenceEquals(_preparingRequest, preparation)) _preparingRequest = null;
                UpdateConnectControls();
            }
        }

        #endregion
        #region --- Sessions ---

        private void OnSessionStarted(Slot slot, SessionStarted started)
        {
            if (ReferenceEquals(_pendingSlot, slot)) ClearPending();
            HideAlert();
            SetSwapWaiting(slot, false);
            // A recovered session keeps its chat, its quota warning and its recent files.
            if (!started.Resumed)
            {
                slot.Chat?.Reset();
                slot.QuotaWarned = false;
                slot.RecentFiles.Clear();
            }

            bool viewing = started.Role == SessionRole.Viewer;
            slot.PeerName = started.PeerName;
            slot.Peer = started.Peer;
            if (started.Peer) RebuildDropPeers();
            // A rating window still open for this peer closes now that a new session with them starts.
            if (_session.IsGuest) CloseRatingWindowFor(started.PeerId);

            if (_pendingVm is not null && ReferenceEquals(_pendingVmSlot, slot)) RemovePendingRow();

            SessionVm vm = slot.Vm ??= CreateVm(slot);
            vm.PeerName = started.PeerName;
            vm.PeerId = Format.Id(started.PeerId);
            vm.Viewing = viewing;
            RefreshScaleAvailability();
            // A recovered session keeps the time it first started.
            if (!started.Resumed || vm.StartedUtc == default) vm.StartedUtc = DateTime.UtcNow;
            vm.CanShow = viewing;
            vm.Peer = started.Peer;
            vm.CanPause = viewing && _session.CanConnect && !started.Peer;
            slot.LastFile = null;
            slot.HasQuota = started.MaxSeconds.HasValue;
            if (started.MaxSeconds is int seconds)
            {
                slot.SecondsLeft = seconds;
                TickCountdown(slot, false);
                slot.Countdown.Start();
            }
            else
            {
                slot.Countdown.Stop();
                slot.SecondsLeft = 0;
                vm.TimeText = _session.CanConnect && !started.Peer ? Loc.T("Banner_TimeLeftUnlimited") : null;
                slot.Viewer?.UpdateTimeLeft(vm.TimeText ?? "");
            }

            UpdateStatus(slot);

            if (viewing)
            {
                // Only the user's own consultations, not passes, are remembered as recent devices.
                if (_session.CanConnect && !started.Peer)
                {
                    _settings.RememberDevice(started.PeerId, started.PeerName);
                    QueueSave();
                    RefreshRecent();
                    _ = ExplainMissingDropBoxAsync(slot, started.PeerId, started.PeerName);
                }

                if (slot.Viewer is null) OpenViewer(slot, started);
                slot.Viewer?.SetPaused(slot.Client.IsPaused);
            }
            else
            {
                // The recovered session came back with this side hosting: there is no picture to
                // show, so the viewer still open from before closes.
                if (started.Resumed && slot.Viewer is ViewerView recovered)
                {
                    recovered.ClosingForSwap = true;
                    recovered.Close();
                }
            }

            ShowLink(slot);
        }

        /// <summary>Logs why a guest's drop box cannot be offered: files cannot travel over this connection, the relay is too old, or the guest is not in the group.</summary>
        /// <param name="slot">The desk the details travel to.</param>
        /// <param name="guestId">The guest.</param>
        /// <param name="guestName">The guest's name, for the log.</param>
        private async Task ExplainMissingDropBoxAsync(Slot slot, string guestId, string guestName)
        {
            await Task.Delay(TimeSpan.FromSeconds(4));
            RemoteClient client = slot.Client;
            if (_leaving || client.Role is null
                    || !string.Equals(client.PeerId, guestId, StringComparison.OrdinalIgnoreCase))
                return;
            if (!client.CanTransferFiles)
                AddLog(Loc.T("Log_DropBoxUdp"));
            else if (client.Group is not GroupMembers group)
                AddLog(Loc.T("Log_DropBoxRelayOld"));
            else if (!group.Members.Any(m => string.Equals(m.Id, guestId, StringComparison.OrdinalIgnoreCase)))
                AddLog(Loc.T("Log_DropBoxGuestOld", guestName));
        }

        private SessionVm CreateVm(Slot slot)
        {
            SessionVm vm = new();
            vm.ChatClicked += () => OpenChat(slot, true);
            vm.SwapClicked += async () => await ProposeSwapAsync(slot);
            vm.SendFileClicked += () => FilePicker.PickAndSend(slot.Client, this);
            vm.EndClicked += async () => await slot.Client.EndSessionAsync();
            vm.ShowClicked += () => ShowViewer(slot);
            vm.PauseClicked += async () => await TogglePauseAsync(slot.Client);
            SessionsPanel.Items.Add(vm);
            return vm;
        }

        /// <summary>The status line of a desk's session row: recovery, a file on its way, waiting, just done or failed, a pause, a swap waiting for an answer, or else the plain role.</summary>
        /// <param name="slot">The desk that changed.</param>
        private void UpdateStatus(Slot slot)
        {
            SessionVm? vm = slot.Vm;
            if (vm is null) return;

            FileTransferInfo? transfer = slot.LastFile;
            bool fileLine = transfer is { State: FileTransferState.Waiting or FileTransferState.Active };

            (vm.Status, vm.Kind) = slot.Client.IsRecovering
                ? (Loc.T("Recovery_SessionWaiting"), SessionKind.Waiting)
                : transfer?.State is FileTransferState.Queued or FileTransferState.Confirming
                    ? (FileStatus.Describe(transfer), SessionKind.Waiting)
                : fileLine && transfer!.State == FileTransferState.Waiting
                    ? (Loc.T("Status_FileWaiting", transfer.Name), SessionKind.Waiting)
                : fileLine && transfer!.Outgoing
                    ? (Loc.T("Status_Sending", transfer.Name, FileStatus.Percent(transfer)), SessionKind.Sending)
                : fileLine
                    ? (Loc.T("Status_Receiving", transfer!.Name, FileStatus.Percent(transfer)), SessionKind.Receiving)
                : slot.Client.IsPaused
                    ? (Loc.T("Status_Paused"), SessionKind.Paused)
                : slot.SwapWaiting
                    ? (Loc.T("Status_SwapWaiting"), SessionKind.Waiting)
                : transfer is { State: FileTransferState.Completed } && !slot.FileChipExpired
                    ? (Loc.T(transfer.Outgoing ? "Status_Sent" : "Status_Received", transfer.Name), SessionKind.FileDone)
                : transfer?.State is FileTransferState.Failed or FileTransferState.Cancelled && !slot.FileChipExpired
                    ? (FileStatus.Describe(transfer), SessionKind.FileFailed)
                : transfer is not null && !slot.FileChipExpired
                    ? (Loc.T(transfer.Outgoing ? "Status_SendFailed" : "Status_ReceiveFailed", transfer.Name), SessionKind.FileFailed)
                : slot.Peer
                    ? (Loc.T(vm.Viewing ? "Status_PeerWatching" : "Status_PeerWatched"), vm.Viewing ? SessionKind.Viewing : SessionKind.Hosting)
                : (Loc.T(vm.Viewing ? "Status_Supporting" : "Status_Hosting"), vm.Viewing ? SessionKind.Viewing : SessionKind.Hosting);

            vm.TransferActive = fileLine;
            vm.TransferPercent = transfer is null ? 0 : FileStatus.Percent(transfer);
            vm.TransferText = transfer is null ? null : FileStatus.Describe(transfer);
            vm.Paused = slot.Client.IsPaused || slot.Client.IsRecovering;
            vm.CanPause = vm.Viewing && _session.CanConnect && !slot.Peer && !slot.Client.IsRecovering;
            vm.SwapWaiting = slot.SwapWaiting;
            vm.Changed();
        }

        /// <summary>Shows the request being set up as a pending row among the sessions.</summary>
        /// <param name="target">The mobile number being asked for.</param>
        /// <param name="slot">The desk the request will be asked through.</param>
        private void ShowPendingRow(string target, Slot slot)
        {
            RemovePendingRow();
            _pendingVmSlot = slot;
            _pendingVm = new SessionVm { Pending = true, PeerName = target, PeerId = Format.Id(target), Kind = SessionKind.Pending, Status = Loc.T("Status_Pending") };
            SessionsPanel.Items.Add(_pendingVm);
        }

        private void RemovePendingRow()
        {
            if (_pendingVm is not null) SessionsPanel.Items.Remove(_pendingVm);
            _pendingVm = null;
            _pendingVmSlot = null;
        }

        /// <summary>Brings a desk's viewer to the front, and does nothing while the desk has no viewer.</summary>
        /// <param name="slot">The desk.</param>
        private static void ShowViewer(Slot slot) => slot.Viewer?.Activate();

        #endregion
    }
}
