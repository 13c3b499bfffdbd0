/*
 * Handles the main window's file, connection, recording and service duties. Group file updates are
 * logged, counted for the drop list and written to history once they reach a final state. The
 * keep-awake request follows the staying-online state. Power and network events feed a single
 * reconnect loop, which also sends queued resume cancellations and reconnects observers.
 * Restarting a remote host is followed by a poll until the guest is back, then a new session
 * request. Recording this PC runs through one recorder field and a save task that blocks new
 * starts until it ends. The service checks compare the configured hosted account with the
 * signed-in one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Win32;
using DorvaVia.Client.Capture.Video;
using DorvaVia.Client.Compat;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Client.Services.Service;
using DorvaVia.Core.Api;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Client
{
    public partial class MainWindow : Window, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// Completed incoming files past _dropListCutoff raise the drop counter. Every update is
        /// recorded and refreshes the list. A queued outgoing transfer is logged as an offer, and
        /// an active incoming one with nothing done yet is logged as incoming.
        /// </summary>
        private void OnGroupFileChanged(GroupPeer peer, FileTransferInfo info)
        {
            if (info.Order > _dropListCutoff && info != null && info.State == FileTransferState.Completed && !info.Outgoing)
                _dropReceivedFiles++;
            _recentFiles.Record(info, peer.Name);
            RefreshDropFileList();
            var size = FileStatus.Size(info.Size);
            if (info != null && info.State == FileTransferState.Queued && info.Outgoing)
                AddLog(Loc.T("Log_FileOffered", info.Name, size, peer.Name));
            else if (info != null && info.State == FileTransferState.Active && !info.Outgoing && info.Done == 0)
                AddLog(Loc.T("Log_FileIncoming", info.Name, size, peer.Name));

            // Updates that are not final stop here. Failure reporting, the history entry and the
            // outcome log line are only for final states.
            if (!FileStatus.IsFinal(info)) return;
            ReportFailedTransfer(info, true);
            // The account name is trimmed and lower-cased and the state is stored as lower-case
            // text, so history entries compare evenly whatever case the session used.
            FileHistory.Add(new FileHistoryEntry(DateTime.UtcNow, _session.User.Username.Trim().ToLowerInvariant(), info.Outgoing, info.Name, info.Size, peer.Name, info.State.ToString().ToLowerInvariant(), info.Detail, false));
            FilesPage.NotifyChanged();
            string key;
            // Completed picks the sent or saved text by direction, Cancelled has its own text, and
            // any other final state counts as failed.
            switch (info.State)
            {
                case FileTransferState.Completed: key = info.Outgoing ? "Log_FileSentTo" : "Log_FileSavedFrom"; break;
                case FileTransferState.Cancelled: key = "Log_FileCancelled"; break;
                default: key = "Log_FileFailed"; break;
            }
            // Completed incoming files pass Detail as a fourth argument, empty when null.
            // Cancelled passes only name, size and peer. Failures pass the reason FailReason
            // builds from Detail.
            AddLog(info.State == FileTransferState.Completed
                ? info.Outgoing ? Loc.T(key, info.Name, size, peer.Name) : Loc.T(key, info.Name, size, peer.Name, info.Detail ?? "")
                : info.State == FileTransferState.Cancelled
                    ? Loc.T(key, info.Name, size, peer.Name)
                    : Loc.T(key, info.Name, size, peer.Name, FileStatus.FailReason(info.Detail)));
        }

        private void CloseDropBox()
        {
            // The poll is stopped before the host is disposed. Nulling the host and clearing the
            // peers lets a repeated call skip the disposal.
            _dropBoxVisibilityPoll.Stop();
            _dropHost?.Dispose(); _dropHost = null; _dropPeers.Clear();
            _groupFiles?.CloseAll();
        }

        private void ChooseShare_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = Loc.T("Browser_ChooseShare") };
            if (dialog.ShowDialog(this) != true) return;
            // The folder is checked by BrowserFolder.Select before it is stored. Expected errors
            // show an alert and leave the share as it was; any other exception propagates.
            try { BrowserFolder.Select(dialog.FolderName, false); }
            catch (Exception ex) when (BrowserFolder.Expected(ex)) { ShowAlert(ex.Message); return; }
            ChangeBrowserShare(dialog.FolderName);
        }

        private void RemoveShare_Click(object sender, RoutedEventArgs e) => ChangeBrowserShare(null);

        /// <summary>
        /// A null path removes the share for this user. Each slot's client revokes its hosted
        /// browser, so no peer keeps browsing the folder that was shared before.
        /// </summary>
        private void ChangeBrowserShare(string? path)
        {
            _settings.SetBrowserShare(_session.User.Username, path);
            foreach (var slot in _slots.Values) slot.Client.RevokeHostedBrowser();
            ShowReceiveFolder();
            QueueSave();
        }

        private void LogFilesShow_Click(object sender, RoutedEventArgs e)
        {
            // Show returning false means there were no log files to show. IO and access errors are
            // put into the status text instead of being thrown.
            try { LogFilesStatus.Text = LogFiles.Show() ? "" : Loc.T("LogFiles_None"); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { LogFilesStatus.Text = Loc.T("LogFiles_ShowFailed", ex.Message); }
        }

        private void LogFilesClear_Click(object sender, RoutedEventArgs e)
        {
            if (ApproveWindow.Custom(Loc.T("LogFiles_ClearTitle"), Loc.T("LogFiles_ClearText")).ShowDialog() != true) return;
            // Clear returns the paths it could not remove; an empty list means success, otherwise
            // they are listed one per line.
            var failures = LogFiles.Clear();
            LogFilesStatus.Text = failures.Count == 0 ? Loc.T("LogFiles_Cleared") : Loc.T("LogFiles_ClearFailed", string.Join("\n", failures));
        }

        // The PC is kept from sleeping only while staying online, in the guest role,
        // and when the setting asks for it. Closing the window clears it.
        private bool StayOnline
        {
            get => _stayOnline;
            // Every assignment re-evaluates the keep-awake request, so callers need no separate
            // update.
            set { _stayOnline = value; UpdateKeepAwake(); }
        }

        private void HookPower()
        {
            // The handlers are kept in locals so the Closed handler can remove exactly these
            // delegates from the static events. Without that the events would keep the window
            // alive. Work is sent to the Dispatcher because these events are not raised on the UI
            // thread.
            PowerModeChangedEventHandler powerMode = new PowerModeChangedEventHandler((_, e) =>
            {
                if (e.Mode == PowerModes.Resume)
                    Dispatcher.InvokeAsync(OnResumedAsync);
            });
            SystemEvents.PowerModeChanged += powerMode;
            NetworkAddressChangedEventHandler networkChanged = new NetworkAddressChangedEventHandler((_, _) => Dispatcher.InvokeAsync(() =>
            {
                // A network change probes connections that still look connected (not awaited),
                // then wakes the reconnect loop so it does not wait out its current delay.
                if (!_stayOnline || _leaving) return;
                foreach (var connection in RecoveryConnections().Where(c => c.IsConnected))
                    connection.ProbeConnectionAsync();
                WakeReconnect();
            }));
            NetworkChange.NetworkAddressChanged += networkChanged;
            Closed += (_, _) =>
            {
                SystemEvents.PowerModeChanged -= powerMode;
                NetworkChange.NetworkAddressChanged -= networkChanged;
                // Setting only the continuous flag drops any earlier keep-awake request, so the PC
                // can sleep again once the window is gone.
                SetThreadExecutionState(EsContinuous);
            };
        }

        // Awake only while staying online, and only for a holder who asked for it.
        private void UpdateKeepAwake()
        {
            // This is the Win32 SetThreadExecutionState call: the 1u bit is the system-required
            // flag. For example, staying online as a guest with KeepAwake on sends continuous|1
            // and keeps the PC awake; if any of the three is false, only the continuous flag goes
            // out and the request is cleared.
            SetThreadExecutionState(EsContinuous |
                ((_stayOnline && _session.IsGuest && _settings.KeepAwake) ? 1u : 0u));
        }

        private void KeepAwake_Changed(object sender, RoutedEventArgs e)
        {
            // While settings are loading, the switch is set from code, and this guard keeps that
            // from being saved back.
            if (_loading) return;
            _settings.KeepAwake = KeepAwakeSwitch.IsChecked == true;
            UpdateKeepAwake();
            QueueSave();
        }

        private async Task OnResumedAsync()
        {
            // Resume acts only when staying online and the main client has a slot. Connections
            // recover one after another, awaited in turn, then the loop is woken.
            if (!_stayOnline || !_slots.TryGetValue(_client, out _)) return;
            AddLog(Loc.T("Log_PcWokeUp"));
            foreach (var connection in RecoveryConnections())
                await connection.RecoverConnectionAsync();
            WakeReconnect();
        }

        private void OnMainLinkLost(Slot slot)
        {
            _myId = null;
            // When the service takes over, this account's own id stays shown, because the service
            // now answers for it; otherwise the id is blanked.
            MyIdText.Text = _serviceTakesOver ? Format.Id(_session.User.Username) : "---";
            ClearPending();
            // A client that is recovering keeps its session UI, so a short drop does not tear it
            // down.
            if (!slot.Client.IsRecovering) EndSessionUi(slot);
            SetServerState(_serviceTakesOver ? HostedRelayState() : ServerState.Offline);
            ScheduleReconnect();
        }

        private void ScheduleReconnect()
        {
            // _reconnecting lets only one loop run at a time; the loop resets it in its finally
            // block.
            if (!_stayOnline || _reconnecting) return;
            _reconnecting = true;
            _ = ReconnectLoopAsync();
        }

        private async Task ReconnectLoopAsync()
        {
            try
            {
                int attempt = 0;
                while (_stayOnline && !_leaving)
                {
                    // The wait ends early when WakeReconnect releases the semaphore. Otherwise it
                    // lasts HeldElsewhereRetry while the account is held elsewhere, or a delay
                    // from ReconnectDelays picked by attempt and capped at the last entry. For
                    // example, with three delays, attempt 7 uses the third.
                    await _reconnectWake.WaitAsync(_heldElsewhere != null ? HeldElsewhereRetry
                        : TimeSpan.FromSeconds(ReconnectDelays[Math.Min(attempt, ReconnectDelays.Length - 1)]));
                    if (!_stayOnline || _leaving) return;

                    if (!_client.IsConnected)
                    {
                        AddLog(Loc.T("Log_Reconnecting"));
                        await ConnectToServerAsync(reconnect: true);
                    }

                    // Observers and cancellations need the main client to be registered, so they
                    // wait until ClientId is set.
                    if (_client.ClientId != null)
                    {
                        await FlushResumeCancellationsAsync();
                        foreach (var observer in RecoveryConnections()
                            .Where(c => !ReferenceEquals(c, _client) && !c.IsConnected && c.CanResumeConnection).ToArray())
                        {
                            if (!_stayOnline || _leaving) return;
                            // A failed observer connect is left for the next pass; attempt still
                            // grows, so the next wait is longer.
                            try { await _connections.Connect(observer); }
                            catch (Exception) { /* the next pass tries again */ }
                        }
                        // The loop ends only when no cancellations are queued and every connection
                        // that can resume has a ClientId.
                        if (_resumeCancellations.Count == 0 && RecoveryConnections().All(c => c.ClientId != null || !c.CanResumeConnection)) return;
                    }
                    attempt++;
                }
            }
            finally { _reconnecting = false; }
        }

        /// <summary>
        /// Distinct keeps a client that is both a connection and an observer from being recovered
        /// twice.
        /// </summary>
        private RemoteClient[] RecoveryConnections() => _connections.All.Concat<RemoteClient>(_observers).Distinct().ToArray();

        private void WakeReconnect()
        {
            if (!_stayOnline || _leaving) return;
            // Releasing only at count zero keeps at most one wake pending. A release that races
            // another one is ignored.
            if (_reconnectWake.CurrentCount == 0)
                try { _reconnectWake.Release(); } catch (SemaphoreFullException) { }
            ScheduleReconnect();
        }

        private void QueueResumeCancellation(DorvaVia.Core.Protocol.ResumeCancel token)
        {
            _resumeCancellations.Add(token);
            // With the main client registered, the token is sent right away; either way, the woken
            // loop tries again on its next pass.
            if (_client.ClientId != null) _ = FlushResumeCancellationsAsync();
            WakeReconnect();
        }

        private async Task FlushResumeCancellationsAsync()
        {
            if (_client.ClientId == null || _leaving) return;
            foreach (var token in _resumeCancellations.ToArray())
            {
                // Each token gets one second. The first failure or timeout ends this pass, and the
                // loop's next pass tries the rest.
                try { await _client.CancelResumableSessionAsync(token).WaitAsync(TimeSpan.FromSeconds(1)); }
                catch { break; }
            }
        }

        private async Task RestartHostAsync(Slot slot)
        {
            var client = slot.Client;
            // Restart is offered only when the peer reports CanRestart and has a non-empty id.
            if (client.PeerHostInfo is not { CanRestart: true } || client.PeerId is not { Length: > 0 } peerId) return;
            var name = slot.PeerName ?? peerId;
            string? password = null; bool confirmed = false;
            var dialog = new FormDialog(Loc.T("Restart_Title", name),
                Loc.T(client.PeerHostInfo.UnattendedEnabled ? "Restart_Hint" : "Restart_HintNoPassword"),
                Loc.T("Btn_RestartHost"),
                new[] { new FormField { Key = "password", Label = Loc.T("Restart_Password"), Kind = FieldKind.Password,
                    Ltr = true, MaxLength = 64, Value = AccessPasswordBox.Password, Required = false } },
                values => { password = values["password"]; confirmed = true; return Task.FromResult<string?>(null); });
            // The dialog belongs to the window holding this slot's viewer when there is one, so it
            // opens over that window instead of behind it.
            dialog.Owner = (slot.Viewer is { } hostedViewer ? Window.GetWindow(hostedViewer) : null) ?? this;
            // confirmed is set only by the dialog's submit callback, so closing the dialog any
            // other way sends nothing.
            if (dialog.ShowDialog() != true || !confirmed) return;

            await client.SendRestartAsync();
            AddLog(Loc.T("Log_RestartSent", name));
            // The wait runs in the background and is not awaited, so the dialog path returns at
            // once.
            _ = ReconnectAfterRestartAsync(peerId, name, password);
        }

        // After a restart the guest is polled until it is back, then a session is
        // requested again, or the wait is given up after a while.
        private async Task ReconnectAfterRestartAsync(string guestId, string name, string? password)
        {
            // _restarting allows one wait per guest id; the finally block frees it whatever the
            // outcome.
            if (!_restarting.Add(guestId)) return;
            try
            {
                ShowAlert(Loc.T("Restart_Waiting", name));
                DateTime started = DateTime.UtcNow, until = started + RestartGiveUpAfter;
                bool Away() => _leaving || _serverState != ServerState.Online;

                // The first phase waits while this side is away from the server. In the second
                // phase, a loss of connection ends the wait without an alert.
                while (DateTime.UtcNow < until && Away())
                    await Task.Delay(RestartPollEvery);
                bool wentOffline = false;
                while (DateTime.UtcNow < until)
                {
                    await Task.Delay(RestartPollEvery);
                    if (Away()) return;
                    try
                    {
                        // A guest missing from the list counts as offline.
                        var presence = (await _session.Api.GetGuestsAsync()).FirstOrDefault(g => g.Username == guestId)?.Presence ?? "offline";
                        if (presence == "offline") { wentOffline = true; continue; }
                        // Until the guest has been seen offline, online presence is ignored during
                        // RestartShutdownGrace, since the guest may not have shut down yet.
                        if (!wentOffline && DateTime.UtcNow - started < RestartShutdownGrace) continue;
                        // A busy guest, a server that is not online or a pending session all mean
                        // polling goes on until the deadline.
                        if (presence == "busy" || _serverState != ServerState.Online || _pendingSlot != null) continue;
                    }
                    catch (ApiException) { continue; }
                    // An empty password becomes null, so the request is made without one.
                    await RequestSessionAsync(guestId, string.IsNullOrEmpty(password) ? null : password);
                    return;
                }
                ShowAlert(Loc.T("Restart_GaveUp", name));
            }
            finally { _restarting.Remove(guestId); }
        }

        // The chosen recording folder, or the default one when none is set.
        private string RecordFolder => string.IsNullOrWhiteSpace(_settings.RecordFolder) ? ScreenRecorder.DefaultFolder : _settings.RecordFolder;

        private void MainTools_Click(object sender, RoutedEventArgs e) => MainToolsPopup.IsOpen = true;

        private async void SelfRecord_Click(object sender, RoutedEventArgs e)
        {
            MainToolsPopup.IsOpen = false;
            // Nothing starts while the last recording is still being saved; while a recorder
            // exists, the button stops it.
            if (_leaving || !_selfRecordSave.IsCompleted) return;
            if (_selfRecorder != null) { await FinishOwnRecordingAsync(); return; }
            await ShowOwnRecordingAsync(this);
        }

        // Records this PC; a status window that already exists is brought forward instead.
        internal async Task ShowOwnRecordingAsync(Window owner)
        {
            if (_leaving || !_selfRecordSave.IsCompleted) return;
            // Restoring a minimized status window before Activate makes it actually come into
            // view.
            if (_selfRecordWindow is { } existingWindow)
            {
                if (existingWindow.WindowState == WindowState.Minimized)
                    existingWindow.WindowState = WindowState.Normal;
                existingWindow.Activate();
                return;
            }
            try
            {
                var choice = new RecordingSourceDialog(null) { Owner = owner };
                if (choice.ShowDialog() != true || _leaving) return;
                var folder = RecordFolder;
                // Participants are set before the recorder is made, so its first read already has
                // names. The recorder reads the field through Volatile because its callback may
                // run off the UI thread.
                UpdateRecordingParticipants();
                var recorder = _selfRecorder = new SelfScreenRecorder(folder,
                    $"{_session.User.DisplayName}_{DateTime.Now:yyyyMMdd-HHmmss}", _settings.CaptureMethod,
                    choice.MonitorName, choice.MicrophoneId,
                    () => Volatile.Read(ref _selfRecordingParticipants));
                _selfRecordTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _selfRecordTimer.Tick -= SelfRecordTick;     // a second attempt must not tick twice
                _selfRecordTimer.Tick += SelfRecordTick;
                _selfRecordTimer.Start();
                _selfRecordWindow = new RecordingStatusWindow(choice.SourceName, choice.MicrophoneName,
                    () => recorder.Elapsed, () => FinishOwnRecordingAsync());
                _selfRecordWindow.Show();
                SelfRecordButton.Content = ToolsRecordButton.Content = Loc.T("SelfRecord_Stop");
                SetSelfRecordStatus(Loc.T("SelfRecord_Running", folder));
                // The first tick runs now, so the timer text appears without waiting 500 ms.
                SelfRecordTick(null, EventArgs.Empty);
                AddLog(Loc.T("Log_SelfRecordingStarted"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException or System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // Finishing cleans up whatever part was already created, and a null recorder just
                // returns the current save task.
                await FinishOwnRecordingAsync();
                ReportOwnRecordingProblem(Loc.T("Record_CannotStart", ex.Message), owner);
            }
        }

        // The own account first, then everyone in a session here, ordered by slot.
        private void UpdateRecordingParticipants()
        {
            var participant = RecordingOptions.Participant(_session.User.DisplayName, _session.User.Username);
            // Slots with no usable name give an empty string and are dropped; names that differ
            // only in case are kept once.
            var guests = from slot in Sessions orderby slot.Client.Slot
                select RecordingOptions.Participant(slot.PeerName ?? slot.Client.PeerName, slot.Client.PeerId) into name
                where name.Length > 0 select name;
            IEnumerable<string> names = new[] { participant }.Concat(guests);
            if (_serviceTakesOver && _hostedShown.Length > 0) names = names.Append(_hostedShown);
            Volatile.Write(ref _selfRecordingParticipants,
                string.Join("، ", names.Distinct(StringComparer.OrdinalIgnoreCase)));
        }

        // A recorder that reports an error is finished on the next tick.
        private void SelfRecordTick(object? sender, EventArgs e)
        {
            // The recorder is read into a local first, since finishing clears the field.
            var recorder = _selfRecorder; if (recorder == null) return;
            if (recorder.Error != null) { _ = FinishOwnRecordingAsync(); return; }
            UpdateRecordingParticipants();
            SelfRecordTimer.Text = "● " + RecordingStatusWindow.FormatElapsed(recorder.Elapsed);
        }

        private Task FinishOwnRecordingAsync()
        {
            var recorder = _selfRecorder;
            // With no recorder, the pending save is returned, so callers can await it.
            if (recorder is null) return _selfRecordSave;
            _selfRecorder = null;
            _selfRecordTimer?.Stop();
            _selfRecordWindow?.Finish();
            _selfRecordWindow = null;
            SelfRecordTimer.Text = "";
            // Both buttons stay disabled until the save's finally block turns them on again.
            SelfRecordButton.IsEnabled = ToolsRecordButton.IsEnabled = false;
            // Storing the save task in _selfRecordSave is what blocks new starts through its
            // IsCompleted checks.
            return _selfRecordSave = SaveOwnRecordingAsync(recorder);
        }

        private async Task SaveOwnRecordingAsync(SelfScreenRecorder recorder)
        {
            try
            {
                // Stop runs on the thread pool, and the using disposes the recorder when Stop
                // returns or throws.
                var files = await Task.Run(() => { using (recorder) return recorder.Stop(); });
                if (_leaving) return;
                if (recorder.Error is { } taken) { ReportOwnRecordingProblem(Loc.T("Record_Failed", taken)); return; }

                // For example, three files give the many-files text with count 3 and the last
                // file's name; none gives the nothing-saved text.
                var saved = files.Count switch
                {
                    0 => Loc.T("SelfRecord_Nothing"),
                    1 => Loc.T("Record_Saved", Path.GetFileName(files[0])),
                    _ => Loc.T("Record_SavedMany", files.Count, Path.GetFileName(files[files.Count - 1]))
                };
                SetSelfRecordStatus(saved);
                if (files.Count > 0)
                    AddLog(Loc.T("Log_RecordingSaved", string.Join(", ", files)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                if (!_leaving) ReportOwnRecordingProblem(Loc.T("Record_Failed", ex.Message));
            }
            finally
            {
                // Available again whatever happened — the caller's own PC is not something that
                // becomes permanently impossible to record because one save did not work out.
                SelfRecordButton.Content = Loc.T("SelfRecord_Start");
                ToolsRecordButton.Content = Loc.T("Record_SaveLocal");
                SelfRecordButton.IsEnabled = ToolsRecordButton.IsEnabled = !_leaving;
            }
        }

        private void SetSelfRecordStatus(string message)
        {
            // The main panel and the tools popup share one status text.
            SelfRecordStatus.Text = ToolsRecordStatus.Text = message;
            ToolsRecordStatus.Visibility = Visibility.Visible;
        }

        // The message goes onto a visible viewer of the window concerned; otherwise the
        // tools menu is opened so that it is seen.
        private void ReportOwnRecordingProblem(string message, Window? owner = null)
        {
            SetSelfRecordStatus(message);
            AddLog(message);
            // With no owner given, the active window is used.
            owner ??= Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            // A viewer window uses its own view. Otherwise the selected tab's view is used, but
            // only when the viewers page is checked.
            var visible = owner is ViewerWindow window ? window.View
                : NavViewers.IsChecked == true ? _selectedTab?.View : null;
            if (visible is { IsVisible: true }) { visible.ShowRecordingProblem(message); return; }
            // The popup opens only if the status text is hidden and the main window is shown and
            // not minimized.
            if (!SelfRecordStatus.IsVisible && IsVisible && WindowState != WindowState.Minimized)
                MainToolsPopup.IsOpen = true;
        }

        private void SelfRecordOpen_Click(object sender, RoutedEventArgs e)
        {
            MainToolsPopup.IsOpen = false;
            var folder = RecordFolder;
            // A folder that cannot be opened is reported like any other recording problem.
            if (!ExplorerWindow.Open(folder))
                ReportOwnRecordingProblem(Loc.T("DropBox_OpenFailed", folder));
        }

        internal bool RestartAfterServiceUpdate { get; private set; }

        // Guests and supporters are the ones that use the service.
        private bool UsesService => _session.IsGuest || _session.IsSupport;

        /// True when this account's unattended profile is the one already in the service.
        private bool ServiceIsMine()
        {
            // With no service installed, the account cannot be hosted by it. Ids are compared
            // without regard to case.
            if (ServiceManager.Query() == ServiceState.NotInstalled) return false;
            var hosted = ServiceConfig.HostedGuestId();
            return hosted != null && string.Equals(hosted, _session.User.Username, StringComparison.OrdinalIgnoreCase);
        }

        private bool ServiceIsSomeoneElses()
            => ServiceManager.Query() != ServiceState.NotInstalled && ServiceIsSomeoneElses(ServiceConfig.HostedGuestId());

        private bool ServiceIsSomeoneElses(string? hosted)
        {
            // No hosted id counts as someone else's only for a support session. Otherwise the id
            // must differ and either side must be support. For example, guest A beside a hosted
            // non-support guest B gives false.
            if (hosted == null) return _session.IsSupport;
            return !string.Equals(hosted, _session.User.Username, StringComparison.OrdinalIgnoreCase)
                && (_session.IsSupport || ServiceConfig.HostedIsSupport());
        }

        /// True when the service is hosting exactly this guest account right now.
        private bool ServiceHostsThisGuest()
        {
            // The agent process itself and non-guest sessions always get false. With no hosted id,
            // a running service counts as this guest's only if the service folder exists.
            if (!_session.IsGuest || ServiceAgent.IsRunning) return false;
            var state = ServiceManager.Query();
            if (state is not (ServiceState.Running or ServiceState.Changing)) return false;
            var hosted = ServiceConfig.HostedGuestId();
            if (hosted == null) return Directory.Exists(ServiceConfig.Folder);
            return string.Equals(hosted, _session.User.Username, StringComparison.OrdinalIgnoreCase);
        }

        // Writes a changed password into this account's service profile; administrators only.
        private bool UpdateServicePassword(string? password)
        {
            // Returns true when the profile already has this password, without writing; returns
            // false for another account's profile or an IO or access error.
            if (password == null || !UsesService || ServiceAgent.IsRunning || !ServiceManager.IsAdministrator()) return false;
            try
            {
                var config = ServiceConfig.Load();
                if (config == null || !string.Equals(config.GuestId, _session.User.Username, StringComparison.OrdinalIgnoreCase)) return false;
                if (config.GetPassword() == password) return true;
                config.SetPassword(password);
                config.Save();
                AddLog(Loc.T("Log_ServicePasswordUpdated"));
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        }

        // Offers the service update once per version, never from the service agent
        // itself and never from a copy that runs out of the temp folder.
        private void OfferServiceUpdate()
        {
            if (ServiceAgent.IsRunning) return;
            // The same version is never offered twice, and a copy running out of the temp folder
            // is never offered.
            if (_settings.ServiceUpdateOfferVersion == AppVersion.Text) return;
            var running = ProcessInfo.Path;
            if (string.IsNullOrEmpty(running) || running.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase)) return;
            // A completed update needs no offer, unless the installed copy is older than this one.
            if (AppVersion.ParseOrZero(_settings.ServiceUpdateCompletedVersion) >= AppVersion.Current
                && !ServiceManager.RunsOlderCopy(ServiceManager.ProgramPath(), running, AppVersion.Current)) return;
            // The offer is saved before the dialog opens, so closing the dialog does not bring the
            // offer back for this version.
            _settings.ServiceUpdateOfferVersion = AppVersion.Text;
            _settings.Save();
            ShowMaintenanceDialog();
        }

        // Off the UI thread: the check reads the filesystem, back to it after.
        private Task<bool> ServiceHostsThisGuestAsync() => Task.Run(ServiceHostsThisGuest);
    }
}
