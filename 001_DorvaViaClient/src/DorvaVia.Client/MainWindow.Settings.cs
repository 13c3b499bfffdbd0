using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DorvaVia.Client.Capture;
using DorvaVia.Client.Capture.Video;
using DorvaVia.Client.Compat;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Client.Services.Service;
using DorvaVia.Core;
using DorvaVia.Core.Api;
using DorvaVia.Core.Protocol;
using DorvaVia.Core.Transport;

namespace DorvaVia.Client
{
    /// <summary>Main window.</summary>
    public partial class MainWindow : Window
    {
        // ─── Ratings ──────────────────────────────────────────────────────────

        /// <summary>The ratings switch beside the outcome dialog.</summary>
        private async Task LoadRatingSettingsAsync()
        {
            try
            {
                var system = await _session.Api.GetSystemSettingsAsync();
                _ratingsLoading = true;
                RatingsSwitch.IsChecked = system.RatingsEnabled;
                _ratingsLoading = false;
                RatingsSettingsState.Text = "";
            }
            catch (ApiException ex)
            {
                RatingsSwitch.IsEnabled = false;
                // 404 or 405 means the server predates ratings.
                RatingsSettingsState.Text = ex.Status is 404 or 405
                    ? Loc.T("Ratings_ApiOutdated")
                    : Loc.Api(ex);
                if (ex.Status == 401) OnApiError(ex);
            }
        }

        private async void Ratings_Changed(object sender, RoutedEventArgs e)
        {
            if (_ratingsLoading || !_session.IsAdmin) return;
            var wanted = RatingsSwitch.IsChecked == true;
            try
            {
                await _session.Api.UpdateSystemSettingsAsync(new(RatingsEnabled: wanted));
                RatingsSettingsState.Text = Loc.T("Ratings_Saved");
            }
            catch (ApiException ex)
            {
                _ratingsLoading = true;
                RatingsSwitch.IsChecked = !wanted;
                _ratingsLoading = false;
                RatingsSettingsState.Text = Loc.Api(ex);
            }
        }

        /// <summary>The rating window of the session that ended, if it is still open.</summary>
        private void CloseRatingWindowFor(string peerId)
        {
            var window = _ratingWindow;
            if (window is not null && string.Equals(window.SupportUsername, peerId, StringComparison.OrdinalIgnoreCase))
            {
                window.Close();
            }
        }

        /// <summary>Shows the window for the client that just left, if it asked to. Only one on
        /// the screen at a time: two callers of one client receive the same row, and the second
        /// window would send a rating that has already been sent.</summary>
        private async Task AskForRatingAsync(string supportUsername)
        {
            await _promptGate.WaitAsync();
            try
            {
                PendingRatingDto? pending = null;
                for (var attempt = 0; attempt < 6 && pending is null; attempt++)
                {
                    await Task.Delay(attempt == 0 ? 500 : 700);
                    if (_leaving) return;
                    var lookup = await _session.Api.GetPendingRatingAsync(supportUsername);
                    if (_leaving) return;
                    pending = lookup.Pending;
                    if (pending is null && !lookup.Busy) return;
                }
                if (pending is null) return;

                var window = new RatingWindow(_session.Api, pending);
                _ratingWindow = window;
                try
                {
                    if (window.ShowDialog() == true)
                    {
                        AddLog(Loc.T("Log_RatingSent", pending.SupportName));
                    }
                }
                finally { _ratingWindow = null; }
            }
            catch (ApiException ex) when (ex.Status == 401) { OnApiError(ex); }
            catch (ApiException) { }
            finally { _promptGate.Release(); }
        }

        // ─── Watching ─────────────────────────────────────────────────────────

        /// <summary>Opens the watching session. Returns null on success, or the message that
        /// says why not — the caller decides how to show it.</summary>
        private async Task<string?> WatchSessionAsync(LiveSessionDto live)
        {
            // Its own connection, so live watching never touches the remote-control client.
            var observer = new RemoteClient { Slot = ObserverSlot };
            var started = new TaskCompletionSource<ObserveResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            var refused = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            observer.ObserveStarted += response => started.TrySetResult(response);
            observer.ObserveRefused += code => refused.TrySetResult(code);
            observer.ServerError += code => refused.TrySetResult(code);
            _observers.Add(observer);

            var opened = false;
            try
            {
                await observer.ConnectAsync(_settings.Transport, _settings.ServerHost, _settings.ServerPort, _session.User.DisplayName, _session.Token);
                if (_leaving) return null;                 // the agents are already stopped; offering a viewer now would re-register
                await observer.ObserveAsync(live.GuestId, live.SupportUsername);

                var first = await Task.WhenAny(started.Task, refused.Task, Task.Delay(TimeSpan.FromSeconds(10)));
                if (_leaving) return null;                 // same for a session that was starting when the window closed
                if (first != started.Task)
                {
                    await observer.DisposeAsync();
                    return first == refused.Task
                        ? Loc.Reason(refused.Task.Result)
                        : Loc.T("Observe_Timeout");
                }

                var start = await started.Task;
                var supportName = start.SupportName ?? live.SupportName;
                var guestName = start.GuestName ?? live.GuestName;
                var who = supportName + " ← " + guestName;

                var viewer = new ViewerView(observer, who, observeOnly: true);
                viewer.Closed += async (_, _) =>
                {
                    _observers.Remove(observer);
                    await observer.DisposeAsync();
                };
                observer.SessionEnded += _ => Dispatcher.InvokeAsync(() =>
                {
                    AddLog(Loc.T("Observe_Ended", who));
                    viewer.Close();
                });
                observer.Disconnected += () => Dispatcher.InvokeAsync(() =>
                {
                    if (observer.IsRecovering)
                    {
                        ScheduleReconnect();    // the viewer stays open; the server is down, not the session
                        return;
                    }
                    viewer.Close();
                });
                observer.PauseChanged += paused => Dispatcher.InvokeAsync(() => viewer.SetPaused(paused));
                AddLog(Loc.T("Observe_Started", who));

                viewer.RecordingMessage += AddLog;
                ShowViewerHost(viewer, 0);
                viewer.Recording = MakeRecordingOptions(live.GuestId, guestName, start.SupportId ?? live.SupportUsername, supportName);
                opened = true;
                return null;
            }
            catch (Exception ex)
            {
                // If the user chose OK, the closing recovery agent fails the pending connect too.
                // That expected outcome must not leave a spurious "cannot connect" message behind.
                if (_leaving) return null;
                return Loc.T("Log_ConnectFailed", ex.Message);
            }
            finally
            {
                if (!opened)
                {
                    _observers.Remove(observer);
                    await observer.DisposeAsync();
                }
            }
        }

        // ─── Outcome prompt ───────────────────────────────────────────────────

        private async Task AskForOutcomeAsync(string guestId)
        {
            // Several sessions close together on a caller with lines to several supporters:
            // one at a time, or two of the dialogs overlap and whichever is closed last is
            // the one that gets filed — the other session stays without an outcome forever.
            await _promptGate.WaitAsync();
            try
            {
                PendingOutcomeDto? pending = null;
                for (var attempt = 0; attempt < 6 && pending is null; attempt++)
                {
                    await Task.Delay(attempt == 0 ? 600 : 700);
                    if (_leaving) return;      // a dialog after OK would outlive the agents it asked about
                    var lookup = await _session.Api.GetPendingOutcomeAsync(guestId);
                    if (_leaving) return;
                    pending = lookup.Pending;
                    if (pending is null && !lookup.Busy) return;    // nothing waiting
                }
                if (pending is null) return;

                var question = Loc.T("Outcome_Question", pending.GuestName, Format.Minutes(pending.Minutes));
                var window = new OutcomeWindow(_session.Api, pending.SessionId, question);
                if (window.ShowDialog() == true)
                {
                    AddLog(Loc.T("Log_OutcomeSaved", pending.GuestName, Loc.T("Outcome_" + window.SavedOutcome)));
                }
            }
            catch (ApiException ex) when (ex.Status == 401) { OnApiError(ex); }
            catch (ApiException) { }
            finally { _promptGate.Release(); }
        }

        // ─── Logo ─────────────────────────────────────────────────────────────

        private void Logo_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://vendor.example") { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // No browser registered, or shell disabled — nothing useful to do about it here.
            }
        }

        // ─── Settings page ────────────────────────────────────────────────────

        private void LoadSettingsIntoUi()
        {
            QualitySlider.Value = _settings.Quality;
            FpsSlider.Value = _settings.Fps;
            H264Switch.IsChecked = _settings.UseH264;
            ViewerTabSwitch.IsChecked = _settings.ViewerInTab;
            AutoPauseSwitch.IsChecked = _settings.AutoPauseTabs;
            SplashSoundSwitch.IsChecked = _settings.SplashSoundFor(_session.User.Username);
            KeepAwakeSwitch.IsChecked = _settings.KeepAwake;
            RelaxUacSwitch.IsChecked = _settings.RelaxUac;
            ShowReceiveFolder();
            ShowRecordFolder();
            ShowUnattended();
            (_settings.Transport switch
            {
                TransportKind.WebSocket => TransportWebSocket,
                TransportKind.Udp => TransportUdp,
                _ => TransportTcp
            }).IsChecked = true;
            (_settings.CaptureMethod == CaptureMethod.Gdi ? CaptureGdi : CaptureDxgi).IsChecked = true;
            (_settings.Theme switch
            {
                AppTheme.Light => ThemeLight,
                AppTheme.Dark => ThemeDark,
                _ => ThemeSystem
            }).IsChecked = true;
        }

        private void Settings_Changed(object sender, EventArgs e)
        {
            if (_loading) return;
            _settings.Quality = (int)QualitySlider.Value;
            _settings.Fps = (int)FpsSlider.Value;
            _settings.UseH264 = H264Switch.IsChecked == true;
            ApplySettings();
            QueueSave();
        }

        // ── Unattended access ──

        /// <summary>Shown as soon as the settings page opens, before the service speaks.</summary>
        private void ShowUnattended()
        {
            _unattendedLoading = true;
            UnattendedSwitch.IsChecked = _settings.UnattendedEnabled;
            _unattendedLoading = false;
            UnattendedPanel.Visibility = _settings.UnattendedEnabled ? Visibility.Visible : Visibility.Collapsed;
            UnattendedState.Text = _settings.UnattendedEnabled ? Loc.T("Unattended_SavedState") : "";
        }

        private void Unattended_Toggled(object sender, RoutedEventArgs e)
        {
            if (_unattendedLoading || _loading) return;

            if (UnattendedSwitch.IsChecked == true)
            {
                UnattendedPanel.Visibility = Visibility.Visible;
                // A fresh password the moment it is switched on: the field is never empty when
                // Save becomes possible, and the switch alone has changed nothing yet.
                if (string.IsNullOrEmpty(UnattendedPasswordBox.Text)) UnattendedPasswordBox.Text = GenerateAccessPassword();
                UnattendedState.Text = Loc.T("Unattended_NotSavedYet");
            }
            else
            {
                _settings.UnattendedEnabled = false;
                _settings.UnattendedHash = "";
                UnattendedPasswordBox.Text = "";
                UnattendedPanel.Visibility = Visibility.Collapsed;
                UnattendedState.Text = "";
                AddLog(Loc.T("Log_UnattendedOff"));
                _settings.Save();           // written at once, not after the usual second
                AnnounceHostInfo();
                TellServiceNow();
                QueueSave();
            }
        }

        /// <summary>Eight digits. Easy to read out over a phone.</summary>
        private static string GenerateAccessPassword()
            => RandomCompat.GetInt32(10000000, 100000000).ToString(CultureInfo.InvariantCulture);

        private void UnattendedGenerate_Click(object sender, RoutedEventArgs e)
        {
            UnattendedPasswordBox.Text = GenerateAccessPassword();
            UnattendedState.Text = Loc.T("Unattended_NotSavedYet");
        }

        private void UnattendedSave_Click(object sender, RoutedEventArgs e)
        {
            var pass = UnattendedPasswordBox.Text.Trim();
            if (pass.Length < 4)
            {
                UnattendedState.Text = Loc.T("Unattended_TooShort");
                return;
            }

            _settings.UnattendedHash = AccessGate.Hash(IdText.Normalize(pass));
            _settings.UnattendedEnabled = true;
            AddLog(Loc.T("Log_UnattendedOn"));
            _settings.Save();           // at once, not after the usual second
            AnnounceHostInfo();

            var told = TellServiceNow();
            var status = Loc.T("Unattended_Saved", pass);
            if (told == true) status += "\n" + Loc.T("Unattended_ServiceTold");
            else if (told == false)
            {
                // Saved for the next start, but a service that is running keeps what it started with:
                // the unattended window has to say so, rather than promise something that is true the next day.
                status += "\n" + Loc.T("Unattended_ServiceNotTold");
                AddLog(Loc.T("Unattended_ServiceNotTold"));
            }

            var programProblem = ServiceProgramProblem();
            if (programProblem is not null)
            {
                status += "\n" + programProblem;
                AddLog(programProblem);
            }

            UnattendedState.Text = status;
            QueueSave();
        }

        // ── Receive folder ──

        private void ShowReceiveFolder()
        {
            ShareFolderPath.Text = _settings.BrowserShare(_session.User.Username) ?? FileTransferService.ReceiveFolder;
            var chosen = !string.IsNullOrWhiteSpace(_settings.ReceiveFolder);
            ReceiveFolderBox.Text = chosen ? _settings.ReceiveFolder! : FileTransferService.ReceiveFolder;
            ReceiveFolderResetButton.Visibility = chosen ? Visibility.Visible : Visibility.Collapsed;
            ReceiveFolderMark.Text = chosen ? "" : Loc.T("Value_DefaultFolderMark");
        }

        private void ReceiveFolder_Change_Click(object sender, RoutedEventArgs e)
        {
            var start = ReceiveFolderBox.Text;
            var dialog = new OpenFolderDialog
            {
                Title = Loc.T("FileDialog_PickFolder"),
                InitialDirectory = Directory.Exists(start) ? start : ""
            };
            if (dialog.ShowDialog(this) != true || string.IsNullOrWhiteSpace(dialog.FolderName)) return;

            _settings.ReceiveFolder = dialog.FolderName;
            ShowReceiveFolder();
            UpdateDropBox();
            QueueSave();
        }

        private void ReceiveFolder_Reset_Click(object sender, RoutedEventArgs e)
        {
            _settings.ReceiveFolder = "";
            ShowReceiveFolder();
            UpdateDropBox();
            QueueSave();
        }

        // ── Outcome ──

        private void OnOutcomeCatalogChanged()
            => Dispatcher.Invoke(ShowOutcomeSettingsCard);

        private void ShowOutcomeSettingsCard()
        {
            OutcomeSettingsCard.Visibility = (_session.IsSupport || _session.IsAdmin)
                                             && OutcomeCatalog.CanEdit
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OutcomeGroups_Click(object sender, RoutedEventArgs e)
            => new OutcomeCategoriesWindow(_session.Api) { Owner = this }.ShowDialog();

        // ── Screen recording ──

        private void ShowRecordFolder()
        {
            var chosen = !string.IsNullOrWhiteSpace(_settings.RecordFolder);
            RecordFolderBox.Text = chosen ? _settings.RecordFolder! : ScreenRecorder.DefaultFolder;
            RecordFolderResetButton.Visibility = chosen ? Visibility.Visible : Visibility.Collapsed;
            RecordFolderMark.Text = chosen ? "" : Loc.T("Value_DefaultFolderMark");
        }

        private void RecordFolder_Change_Click(object sender, RoutedEventArgs e)
        {
            var start = RecordFolderBox.Text;
            var dialog = new OpenFolderDialog
            {
                Title = Loc.T("FileDialog_PickFolder"),
                InitialDirectory = Directory.Exists(start) ? start : ""
            };
            if (dialog.ShowDialog(this) != true || string.IsNullOrWhiteSpace(dialog.FolderName)) return;

            _settings.RecordFolder = dialog.FolderName;
            ShowRecordFolder();
            QueueSave();
        }

        private void RecordFolder_Reset_Click(object sender, RoutedEventArgs e)
        {
            _settings.RecordFolder = "";
            ShowRecordFolder();
            QueueSave();
        }

        /// <summary>The recording options of a session between a supporter and a guest.</summary>
        private RecordingOptions MakeRecordingOptions(string guestId, string guestName, string supportId, string supportName)
        {
            return new RecordingOptions
            {
                Prefix = guestId,
                Participants = RecordingOptions.Participant(supportName, supportId) + "  ·  "
                             + RecordingOptions.Participant(guestName, guestId),
                Folder = () => RecordFolder,
                Authorize = () => RecordingConsent.Prompt(_session.User),
                StillAllowed = async () => (await _session.Api.GetRecordingPermissionAsync()).Allowed
            };
        }

        /// <summary>Puts the recording toolbar on a live viewer, if the account allows it.</summary>
        private async Task EnableRecordingAsync(ViewerView viewer, string guestId, string guestName)
        {
            if (!_session.IsSupport && !_session.IsAdmin) return;

            bool allowed;
            try { allowed = (await _session.Api.GetRecordingPermissionAsync()).Allowed; }
            catch { allowed = false; }               // a server without the answer simply gets no recordings

            if (!allowed || viewer.IsClosed) return;
            viewer.Recording = MakeRecordingOptions(guestId, guestName, _session.User.Username, _session.User.DisplayName);
        }

        // ─── The little segmented choosers ────────────────────────────────────

        private void Segment_Checked(object sender, RoutedEventArgs e)
        {
            // Ignored while LoadSettingsIntoUi is checking the radio that is already chosen:
            // if re-reading an unchanged setting rewrote the file, opening the page would cost
            // a write every time.
            if (_loading || sender is not RadioButton { Tag: string tag }) return;
            if (sender == TransportTcp || sender == TransportWebSocket || sender == TransportUdp)
            {
                _settings.SelectTransport(EnumCompat.Parse<TransportKind>(tag));
            }
            else if (sender == ThemeSystem || sender == ThemeLight || sender == ThemeDark)
            {
                _settings.Theme = EnumCompat.Parse<AppTheme>(tag);
                ThemeManager.Apply(_settings.Theme);
                UpdateDropBox();
            }
            else
            {
                _settings.CaptureMethod = EnumCompat.Parse<CaptureMethod>(tag);
            }
            ApplySettings();
            QueueSave();
        }

        /// <summary>Opens the scale picker under the scale button: one line per watching connection,
        /// and the levels for the next connections.</summary>
        private void ScaleMenu_Click(object sender, RoutedEventArgs e)
        {
            if (!_session.CanConnect) return;
            var menu = ViewerScaleMenu.For(MainScaleButton);

            // A watching label is per destination: each one scales what it receives on its own.
            foreach (var slot in _slots.Values.OrderBy(s => s.Client.Slot))
            {
                if (slot.Client.Role != SessionRole.Watching || slot.Viewer is null) continue;
                var target = slot.Client.ViewerScaleTarget;
                var line = new MenuItem
                {
                    Header = slot.PeerName + " (" + slot.Client.PeerId + ")",
                    IsEnabled = target is not null
                };
                if (target is not null) ViewerScaleMenu.AddLevels(line, slot.Client.ViewerScale, level => slot.Client.SelectViewerScale(target, level));
                menu.Items.Add(line);
            }

            ItemsControl home = menu;
            if (menu.Items.Count > 0)         // only worth a section heading when there is more than one section
            {
                menu.Items.Add(new Separator());
                home = new MenuItem { Header = Loc.T("Scale_NextConnections") };
                menu.Items.Add(home);
            }

            ViewerScaleMenu.AddLevels(home, _settings.ScalePercent, level =>
            {
                _settings.ScalePercent = level;
                ApplySettings();
                QueueSave();
            });

            menu.IsOpen = true;
        }

        /// <summary>Shows the scale button only where switching the scale can take effect.</summary>
        private void RefreshScaleAvailability()
        {
            var ready = _slots.Values.Where(s => s.Vm is not null);
            // A client still being connected has no decoder yet, and a managed target can only be scaled
            // on its own view — the toolbar shows once its client is mounted. Since one client serves
            // several sessions, "mounted" alone would leave it up when the selected target is managed:
            // it must also be watching — the state that mounts a viewer.
            var available = _session.CanConnect
                && !ServiceAgent.IsRunning
                && (!ready.Any() || ready.Any(s => s.Vm.Viewing));
            MainScaleButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>One place where "the settings changed" turns into "the running connections change".</summary>
        private void ApplySettings()
        {
            foreach (var client in _connections.All)
            {
                ApplyHostSettings(client);
            }

            QualityValue.Text = Loc.T("Unit_Percent", _settings.Quality);
            MainScaleButton.Content = Loc.T("Scale_Destination");
            RefreshScaleAvailability();
            FpsValue.Text = Loc.T("Unit_Fps", _settings.Fps);

            TransportDesc.Text = Loc.T("Transport_" + _settings.Transport + "_Desc");
            CaptureDesc.Text = Loc.T("Capture_" + _settings.CaptureMethod + "_Desc");
            ThemeDesc.Text = Loc.T("Theme_" + _settings.Theme + "_Desc");
        }

        // ─── Persistence (quietly, a moment after the last change) ────────────

        private void QueueSave()
        {
            _saveTimer.Stop();      // a streak of changes (dragging a slider) writes once
            _saveTimer.Start();
        }


        // ─── Server & pending request ─────────────────────────────────────────

        /// <summary>Every state the sidebar server card can show.</summary>
        private enum ServerState
        {
            Offline,
            Connecting,
            Online,
            /// <summary>Held on behalf of the service.</summary>
            Hosted,
            ServiceWaiting,
            ServiceUnconfirmed
        }

        private void SetServerState(ServerState state)
        {
            _serverState = state;
            (var dot, var text, var action) = state switch
            {
                ServerState.Online => (
                    (Brush)FindResource("SuccessBrush"),
                    Loc.T("Server_Online"),
                    Loc.T("Server_Disconnect")),
                ServerState.Connecting => (
                    (Brush)FindResource("WarningBrush"),
                    Loc.T("Server_Connecting"),
                    Loc.T("Server_Disconnect")),
                ServerState.Hosted => (
                    (Brush)FindResource("SuccessBrush"),
                    Loc.T("Server_Hosted"),
                    ""),
                ServerState.ServiceWaiting => (
                    (Brush)FindResource("WarningBrush"),
                    Loc.T("Server_ServiceWaiting"),
                    ""),
                ServerState.ServiceUnconfirmed => (
                    (Brush)FindResource("WarningBrush"),
                    Loc.T("Server_ServiceUnconfirmed"),
                    Loc.T("Server_ConnectInWindow")),
                _ => (
                    (Brush)FindResource("TextFaintBrush"),
                    Loc.T("Server_Offline"),
                    Loc.T("Server_Connect")),
            };

            ServerDot.Fill = dot;
            ServerStatusText.Text = text;
            ServerButton.Content = action;
            ServerButton.Style = (Style)FindResource(state == ServerState.Offline ? "PrimaryButton" : "ButtonBase");
            // A hosted or service-waiting line is held by the service: there is no switch to throw here.
            ServerButton.Visibility = state is ServerState.Hosted or ServerState.ServiceWaiting
                ? Visibility.Collapsed : Visibility.Visible;
            RefreshServerButton.IsEnabled = state != ServerState.Connecting;
            UpdateConnectControls();
            NeedServerHint.Visibility = state is ServerState.Online or ServerState.Hosted
                ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Connecting needs an online server and no request already under way.</summary>
        private void UpdateConnectControls()
        {
            var idle = _pendingTarget is null && _preparingRequest is null;
            ConnectButton.IsEnabled = _serverState == ServerState.Online && idle;
            TargetIdBox.IsEnabled = idle;
            TargetPickButton.IsEnabled = idle;
        }

        private void StartPending(string target, Slot slot)
        {
            ShowPendingRow(target, slot);
            _pendingSlot = slot;
            _pendingTarget = target;
            PendingText.Text = Loc.T("Request_Pending", Format.Id(target));
            PendingBar.Visibility = Visibility.Visible;
            HomePage.ScrollToTop();
            _pendingTimer.Stop();
            _pendingTimer.Start();
            UpdateConnectControls();
        }

        private async void CancelRequest_Click(object sender, RoutedEventArgs e)
        {
            var waiting = _pendingSlot;
            if (waiting is null) return;

            var target = _pendingTarget ?? "";
            ClearPending();
            try
            {
                await waiting.Client.CancelRequestAsync();
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException or WebSocketException)
            {
                // The line is already gone; the request goes with it.
            }
            AddLog(Loc.T("Log_RequestCancelled", Format.Id(target)));
            if (waiting.Client.Role is null)
            {
                _ = _connections.ReleaseAsync(waiting.Client);
            }
        }

        private void ClearPending()
        {
            _pendingSend = null;
            _retryScheduled = _retried = false;
            _pendingTimer.Stop();
            RemovePendingRow();
            _pendingTarget = null;
            _pendingSlot = null;
            _preparingRequest = null;
            PendingBar.Visibility = Visibility.Collapsed;
            UpdateConnectControls();
        }
    }
}
