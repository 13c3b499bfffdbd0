/*
 * Drives the per-session user interface, where each Slot pairs a RemoteClient with its session
 * row, viewer, chat window, quota toast and timers. Client events such as chat lines, swap
 * proposals and results, link quality, pause changes, quota updates, file transfers, file requests
 * and input locks arrive through handlers that update the row, the viewer and the activity log
 * together. A viewer that closes ends its session unless a role swap closed it. Guest devices are
 * offered a one-time setup that can install the background service and relax UAC. Version
 * reporting and periodic update checks also run here. Viewers are hosted in their own windows or
 * in tabs, and every activation, selection or visibility change calls ApplyAutoPause again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DorvaVia.Client.Compat;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Client.Services.Service;
using DorvaVia.Core.Api;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Client
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Tears down everything tied to a slot once its session ends. The session row is removed
        /// from SessionsPanel before RefreshScaleAvailability runs. The viewer is closed last, and
        /// the Closed handler attached in OpenViewer then clears slot.Viewer.
        /// </summary>
        private void EndSessionUi(Slot slot)
        {
            slot.Countdown.Stop();
            slot.HasQuota = false;
            slot.Toast?.Close();
            slot.TransferHide.Stop();
            SetSwapWaiting(slot, false);
            SessionVm vm = slot.Vm;
            if (vm != null)
            {
                SessionsPanel.Items.Remove(vm);
                slot.Vm = null;
            }
            RefreshScaleAvailability();
            slot.LastFile = null;
            slot.FileChipExpired = false;
            slot.Viewer?.Close();
        }

        /// <summary>
        /// Clears the unread marker on both the row and the viewer, then creates a chat window or
        /// brings back the existing one. activate decides whether the window takes focus.
        /// OnChatLine passes false so that an incoming message does not steal focus.
        /// </summary>
        private void OpenChat(Slot slot, bool activate)
        {
            SessionVm vm = slot.Vm;
            if (vm != null)
            {
                vm.Unread = false;
                vm.Changed();
            }
            slot.Viewer?.SetUnread(false);
            if (slot.Chat == null)
            {
                ChatWindow chat = new ChatWindow(slot.Client, _session)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    ShowActivated = activate
                };
                slot.Chat = chat;
                // Cascades chat windows by 28 px per open chat. The new window is already stored
                // in slot.Chat, so the count includes it, which is why one is subtracted. With two
                // chats open the offset is 28, placing this window 52 px in from the right and
                // bottom edges.
                int offset = 28 * Math.Max(0, _slots.Values.Count(s => s.Chat != null) - 1);
                Rect area = WorkArea.Primary;
                // Math.Max keeps the top-left corner inside the primary work area even when the
                // window is larger than the space left.
                chat.Left = Math.Max(area.Left, area.Right - chat.Width - 24d - offset);
                chat.Top = Math.Max(area.Top, area.Bottom - chat.Height - 24d - offset);
                // The slot is only cleared if it still points at this window, so closing an older
                // window cannot detach a newer one.
                chat.Closed += (sender, args) =>
                {
                    if (slot.Chat == chat)
                    {
                        slot.Chat = null;
                    }
                };
                chat.Show();
                return;
            }
            if (slot.Chat.WindowState == WindowState.Minimized)
            {
                slot.Chat.WindowState = WindowState.Normal;
            }
            if (activate)
            {
                slot.Chat.Activate();
            }
        }

        /// <summary>
        /// Lines we sent ourselves are ignored. For an incoming line, a chat is opened in the
        /// background if none exists. The unread flag is raised whenever the chat is not the active
        /// window, which includes a window that was just opened without activation.
        /// </summary>
        private void OnChatLine(Slot slot, ChatLine line)
        {
            if (line.Mine)
            {
                return;
            }
            AddLog(Loc.T("Log_ChatReceived", line.From));
            if (slot.Chat == null)
            {
                OpenChat(slot, false);
            }
            ChatWindow chat = slot.Chat;
            if (chat == null || !chat.IsActive)
            {
                SessionVm vm = slot.Vm;
                if (vm != null)
                {
                    vm.Unread = true;
                    vm.Changed();
                }
                slot.Viewer?.SetUnread(true);
            }
        }

        /// <summary>
        /// Does nothing until the session has a role, or while a proposal is already pending. The
        /// waiting flag is set before the await, so repeat clicks during the request return early.
        /// </summary>
        private async Task ProposeSwapAsync(Slot slot)
        {
            if (!slot.Client.Role.HasValue || slot.SwapWaiting)
            {
                return;
            }
            HideAlert();
            SetSwapWaiting(slot, true);
            await slot.Client.RequestSwapAsync();
            AddLog(Loc.T("Swap_Waiting"));
        }

        /// <summary>
        /// Keeps the slot flag, the viewer's swap button state and the status text in step.
        /// </summary>
        private void SetSwapWaiting(Slot slot, bool waiting)
        {
            slot.SwapWaiting = waiting;
            slot.Viewer?.SetSwapWaiting(waiting);
            UpdateStatus(slot);
        }

        /// <summary>
        /// WPF ShowDialog runs a nested message loop, so a second proposal can arrive while the
        /// dialog is showing. SwapDialogOpen drops that proposal instead of stacking another modal
        /// dialog. The finally block makes sure the flag is reset even if building or showing the
        /// dialog throws.
        /// </summary>
        private void OnSwapProposed(Slot slot)
        {
            if (slot.SwapDialogOpen)
            {
                return;
            }
            slot.SwapDialogOpen = true;
            try
            {
                string peer = slot.Client.PeerName ?? slot.PeerName ?? "?";
                // The prompt text depends on our current role. The peer name falls back from the
                // client, to the slot, and then to "?".
                string text = Loc.T(slot.Client.Role == SessionRole.Host ? "Swap_AskedToHost" : "Swap_AskedToViewer", peer);
                // A dialog closed without a choice returns null, and GetValueOrDefault turns that
                // into a decline.
                bool accepted = ApproveWindow.Custom(Loc.T("Swap_DialogTitle"), text).ShowDialog().GetValueOrDefault();
                slot.Client.RespondToSwapAsync(accepted);
            }
            finally
            {
                slot.SwapDialogOpen = false;
            }
        }

        /// <summary>
        /// Applies a completed role swap. Viewing follows the new role. CanShow matches Viewing,
        /// and CanPause additionally needs _session.CanConnect. Becoming the viewer opens a viewer
        /// window; becoming the host closes the existing one.
        /// </summary>
        private void OnRolesSwapped(Slot slot, RoleChanged changed)
        {
            SetSwapWaiting(slot, false);
            HideAlert();
            slot.PeerName = changed.PeerName;
            SessionVm vm = slot.Vm;
            if (vm != null)
            {
                vm.PeerName = changed.PeerName;
                vm.PeerId = Format.Id(changed.PeerId);
                vm.Viewing = changed.Role == SessionRole.Viewer;
                RefreshScaleAvailability();
                vm.CanShow = vm.Viewing;
                vm.CanPause = vm.Viewing && _session.CanConnect;
                UpdateStatus(slot);
            }
            slot.Chat?.UpdatePeer();
            if (changed.Role == SessionRole.Viewer)
            {
                // Only the peer id, the peer name and the role carry values here. The remaining
                // arguments are null, false or zero.
                OpenViewer(slot, new SessionStarted(changed.PeerId, changed.PeerName, SessionRole.Viewer, null, false, false, null, 0, false));
                return;
            }
            ViewerView viewer = slot.Viewer;
            if (viewer != null)
            {
                // ClosingForSwap must be set before Close, so that the Closed handler from
                // OpenViewer skips EndSessionAsync and the session survives the swap.
                viewer.ClosingForSwap = true;
                viewer.Close();
            }
        }

        /// <summary>
        /// Copies own and peer link levels and round-trip times from the client into the row
        /// tooltip and the viewer. It is skipped until the session has a role.
        /// </summary>
        private void ShowLink(Slot slot)
        {
            RemoteClient client = slot.Client;
            if (!client.Role.HasValue)
            {
                return;
            }
            SessionVm vm = slot.Vm;
            if (vm != null)
            {
                vm.OwnLevel = client.LinkLevel;
                vm.PeerLevel = client.PeerLinkLevel;
                vm.LinkTip = Loc.T("Link_Tip", client.RttMs, client.PeerRttMs);
                vm.HasLink = true;
                vm.Changed();
            }
            slot.Viewer?.SetLink(client.LinkLevel, client.RttMs, client.PeerLinkLevel, client.PeerRttMs);
        }

        /// <summary>
        /// The countdown is re-rendered without decrementing, so the banner switches between its
        /// paused and running texts at once. After a resume, if this client is in _autoPaused,
        /// ApplyAutoPause runs again.
        /// </summary>
        private void OnPauseChanged(Slot slot, bool paused)
        {
            slot.Viewer?.SetPaused(paused);
            UpdateStatus(slot);
            AddLog(Loc.T(paused ? "Log_Paused" : "Log_Resumed"));
            if (slot.SecondsLeft > 0)
            {
                TickCountdown(slot, false);
            }
            if (!paused && _autoPaused.Contains(slot.Client))
            {
                ApplyAutoPause();
            }
        }

        /// <summary>
        /// The server's remaining seconds replace the local count. Updates are ignored before a
        /// role is known or once the row has been removed. The Countdown timer is only started when
        /// time remains and it is not already running.
        /// </summary>
        private void OnQuotaLeft(Slot slot, int seconds)
        {
            if (!slot.Client.Role.HasValue || slot.Vm == null)
            {
                return;
            }
            slot.HasQuota = true;
            slot.SecondsLeft = seconds;
            TickCountdown(slot, false);
            if (seconds > 0 && !slot.Countdown.IsEnabled)
            {
                slot.Countdown.Start();
            }
        }

        /// <summary>
        /// With decrement false, the method only re-renders. While the client is paused or
        /// recovering, no time is taken off, and the count never drops below zero. The clock uses
        /// h:mm:ss from one hour upward and mm:ss below that. For example, 3725 s shows "1:02:05"
        /// and 125 s shows "02:05".
        /// </summary>
        private void TickCountdown(Slot slot, bool decrement = true)
        {
            if (!slot.HasQuota)
            {
                return;
            }
            if (decrement && !slot.Client.IsPaused && !slot.Client.IsRecovering)
            {
                slot.SecondsLeft = Math.Max(0, slot.SecondsLeft - 1);
            }
            TimeSpan left = TimeSpan.FromSeconds(slot.SecondsLeft);
            string clock = left.TotalHours >= 1d
                ? left.ToString("h\\:mm\\:ss", CultureInfo.InvariantCulture)
                : left.ToString("mm\\:ss", CultureInfo.InvariantCulture);
            // Chooses the text key by priority: recovery first, then paused, then running.
            string text = Loc.T(slot.Client.IsRecovering ? "Recovery_QuotaPaused" : slot.Client.IsPaused ? "Banner_TimeLeftPaused" : "Banner_TimeLeft", clock);
            SessionVm vm = slot.Vm;
            if (vm != null)
            {
                vm.TimeText = text;
                vm.Changed();
            }
            slot.Viewer?.UpdateTimeLeft(text);
            // At zero the timer stops, but the banner keeps showing 00:00.
            if (slot.SecondsLeft == 0)
            {
                slot.Countdown.Stop();
            }
            // The warning fires at most once per slot while QuotaWarned stays set. It only fires
            // when 1 to QuotaWarningSeconds seconds remain, so an update that jumps straight to
            // zero never warns.
            if (!slot.QuotaWarned)
            {
                if (slot.SecondsLeft > 0 && slot.SecondsLeft <= QuotaWarningSeconds)
                {
                    WarnQuota(slot);
                }
            }
        }

        /// <summary>
        /// Seconds are converted to fractional minutes, so 90 s passes 1.5 to Format.Minutes. When
        /// more than one session row exists, the peer name is added so the user knows which session
        /// is running out. Any earlier toast is replaced. As with chat, the Closed handler only
        /// clears the slot if the toast is still the current one.
        /// </summary>
        private void WarnQuota(Slot slot)
        {
            slot.QuotaWarned = true;
            string text = Loc.T("Quota_Warning", Format.Minutes(slot.SecondsLeft / 60d));
            if (_slots.Values.Count(s => s.Vm != null) > 1)
            {
                string peer = slot.PeerName;
                if (peer != null)
                {
                    text = Loc.T("Quota_Warning_Peer", peer, text);
                }
            }
            AddLog(text);
            slot.Toast?.Close();
            QuotaToast toast = slot.Toast = new QuotaToast(text);
            toast.Closed += (sender, args) =>
            {
                if (slot.Toast == toast)
                {
                    slot.Toast = null;
                }
            };
            toast.Show();
        }

        /// <summary>
        /// Builds the viewer for a session and wires recent files, the text clipboard, chat, swap,
        /// restart and recording messages. Pause is only offered when the session can connect and
        /// this is not a peer session.
        /// </summary>
        private void OpenViewer(Slot slot, SessionStarted started)
        {
            RemoteClient client = slot.Client;
            ViewerView viewer = slot.Viewer = new ViewerView(client, started.PeerName, false, client.IsPeerSession);
            viewer.ViewerRecentFiles.ItemsSource = slot.RecentFiles.Rows;
            viewer.ViewerRecentFiles.DismissRequested += DismissRecentFile;
            // TextClipboardActivated reads _textClipboard on every call. The input delegate below
            // captures the coordinator once, so it is only set if a coordinator exists when the
            // viewer is created.
            viewer.TextClipboardActivated = () => _textClipboard?.Activate(client);
            TextClipboardCoordinator clipboard = _textClipboard;
            if (clipboard != null)
            {
                viewer.TextClipboardInput = (input, paste) => clipboard.SendInput(client, input, paste);
            }
            viewer.ChatRequested += () => OpenChat(slot, true);
            viewer.SwapClicked += async () => await ProposeSwapAsync(slot);
            viewer.RestartClicked += async () => await RestartHostAsync(slot);
            viewer.SetSwapWaiting(slot.SwapWaiting);
            viewer.RecordingMessage += AddLog;
            if (_session.CanConnect && !client.IsPeerSession)
            {
                viewer.PauseClicked += async () => await TogglePauseAsync(client);
                viewer.CanPause = true;
            }
            viewer.SetPaused(client.IsPaused);
            // Elapsed time counts from the row's start time, or from null if the row is gone.
            viewer.StartElapsed(slot.Vm?.StartedUtc);
            if (_session.CanConnect && !client.IsPeerSession)
            {
                // Without a maximum, the unlimited text is set once here. Limited sessions get
                // their text later through OnQuotaLeft and TickCountdown.
                if (!started.MaxSeconds.HasValue)
                {
                    string text = Loc.T("Banner_TimeLeftUnlimited");
                    viewer.UpdateTimeLeft(text);
                    SessionVm vm = slot.Vm;
                    if (vm != null)
                    {
                        vm.TimeText = text;
                        vm.Changed();
                    }
                }
            }
            // Closing the viewer ends the remote session unless a swap closed it. The identity
            // check leaves a replacement viewer in place.
            viewer.Closed += async (sender, args) =>
            {
                if (slot.Viewer == viewer)
                {
                    slot.Viewer = null;
                }
                if (!viewer.ClosingForSwap)
                {
                    await client.EndSessionAsync();
                }
            };
            // slot.Viewer is already assigned, so the count includes this viewer. With one viewer
            // open, cascade is 1 and the window is placed 96 px right of and 76 px below the work
            // area's top-left corner.
            ShowViewerHost(viewer, _slots.Values.Count(s => s.Viewer != null));
            if (!client.IsPeerSession)
            {
                EnableRecordingAsync(viewer, started.PeerId, started.PeerName);
            }
        }

        /// <summary>
        /// Handles each state change of a transfer. Completed incoming files on peer slots that are
        /// newer than _dropListCutoff are counted for the drop list. Every update goes into the
        /// slot's list without a peer name and into the shared list with one.
        /// </summary>
        private void OnFileChanged(Slot slot, FileTransferInfo info)
        {
            string peer = slot.PeerName ?? slot.Client.PeerName ?? "?";
            if (slot.Peer && info.Order > _dropListCutoff && info.State == FileTransferState.Completed && !info.Outgoing)
            {
                _dropReceivedFiles++;
            }
            slot.RecentFiles.Record(info, null);
            _recentFiles.Record(info, peer);
            RefreshDropFileList();
            // A newly queued transfer does not take over LastFile while the previous one is still
            // running, so the status chip keeps following the active transfer.
            if (info.State == FileTransferState.Queued)
            {
                FileTransferInfo last = slot.LastFile;
                if (last != null && !FileStatus.IsFinal(last))
                {
                    return;
                }
            }
            slot.LastFile = info;
            slot.FileChipExpired = false;
            UpdateStatus(slot);
            slot.TransferHide.Stop();
            string size = FileStatus.Size(info.Size);
            if (info.State == FileTransferState.Queued && info.Outgoing)
            {
                AddLog(Loc.T("Log_FileOffered", info.Name, size, peer));
            }
            else if (info.State == FileTransferState.Active && !info.Outgoing && info.Done == 0L)
            {
                AddLog(Loc.T("Log_FileIncoming", info.Name, size, peer));
            }
            // Everything below runs only for final states: failure reporting, the hide timer for
            // the status chip, a history entry under the trimmed, lower-cased username with the
            // state name in lower case, and a closing log line.
            if (!FileStatus.IsFinal(info))
            {
                return;
            }
            ReportFailedTransfer(info, false);
            slot.TransferHide.Start();
            FileHistory.Add(new FileHistoryEntry(
                DateTime.UtcNow,
                _session.User.Username.Trim().ToLowerInvariant(),
                info.Outgoing,
                info.Name,
                info.Size,
                peer,
                info.State.ToString().ToLowerInvariant(),
                info.Detail,
                false));
            FilesPage.NotifyChanged();
            string line;
            switch (info.State)
            {
                case FileTransferState.Completed:
                    if (info.Outgoing)
                    {
                        line = Loc.T("Log_FileSentTo", info.Name, size, peer);
                    }
                    else
                    {
                        line = Loc.T("Log_FileSavedFrom", info.Name, size, peer, info.Detail ?? "");
                    }
                    break;
                case FileTransferState.Declined:
                    line = Loc.T(info.Outgoing ? "Log_FileDeclinedByPeer" : "Log_FileDeclinedByMe", info.Name, size, peer);
                    break;
                case FileTransferState.Cancelled:
                    line = Loc.T("Log_FileCancelled", info.Name, size, peer);
                    break;
                // The default branch covers Failed and any other final state, and logs the failure
                // reason through FileStatus.FailReason.
                default:
                    line = Loc.T("Log_FileFailed", info.Name, size, peer, FileStatus.FailReason(info.Detail));
                    break;
            }
            AddLog(line);
        }

        /// <summary>
        /// Records only failed transfers. The message names the reason, with "unknown" when Detail
        /// is empty, plus the direction, the route, the percentage reached and the size in whole
        /// KB. For example, 1,536,000 bytes gives 1500 KB by integer division.
        /// </summary>
        private static void ReportFailedTransfer(FileTransferInfo info, bool viaBox)
        {
            if (info.State != FileTransferState.Failed)
            {
                return;
            }
            string reason = string.IsNullOrEmpty(info.Detail) ? "unknown" : info.Detail;
            string route = viaBox ? "quick file box" : "plain file";
            string direction = info.Outgoing ? "sending" : "receiving";
            ErrorReporter.Record(
                "handled",
                "file-transfer " + reason + ", " + direction + ", " + route,
                new IOException(
                    string.Format("A file transfer failed: {0} ({1}, {2}), after {3}% of {4} KB",
                        reason, direction, route, FileStatus.Percent(info), info.Size / 1024L)
                    + (ServiceAgent.IsRunning ? ", in the Windows service's agent" : "")),
                false);
        }

        /// <summary>
        /// Handles a peer asking us for files. The request is declined automatically when running
        /// as the service agent, or when a dialog for this slot is already open, since HashSet.Add
        /// returns false for a duplicate. A cancelled dialog also declines. The slot is removed
        /// from the set only on the path that entered the try block.
        /// </summary>
        private void OnFileRequested(Slot slot, string hint)
        {
            string peer = slot.PeerName ?? slot.Client.PeerName ?? "?";
            AddLog(Loc.T("Log_FileRequested", peer));
            if (ServiceAgent.IsRunning || !_fileRequestOpen.Add(slot))
            {
                slot.Client.DeclineFileRequestAsync("declined");
                return;
            }
            try
            {
                string title = Loc.T("Dialog_FileRequested", peer)
                    + (string.IsNullOrWhiteSpace(hint) ? "" : " " + Loc.T("Dialog_FileRequestedHint", hint));
                Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Multiselect = true,
                    CheckFileExists = true,
                    Title = title
                };
                // The dialog is owned by this window. Every selected file is sent with
                // FilePicker.SendAll.
                if (dialog.ShowDialog(this).GetValueOrDefault())
                {
                    FilePicker.SendAll(slot.Client, dialog.FileNames);
                    return;
                }
                AddLog(Loc.T("Log_FileRequestDeclined", peer));
                slot.Client.DeclineFileRequestAsync("declined");
            }
            finally
            {
                _fileRequestOpen.Remove(slot);
            }
        }

        /// <summary>
        /// A lock is both logged and shown as an alert naming the peer. An unlock is only logged.
        /// </summary>
        private void OnInputLockChanged(Slot slot, bool locked)
        {
            string peer = slot.PeerName ?? slot.Client.PeerName ?? "?";
            if (locked)
            {
                AddLog(Loc.T("Log_MouseLocked", peer));
                ShowAlert(Loc.T("Alert_MouseLocked", peer));
                return;
            }
            AddLog(Loc.T("Log_MouseUnlocked"));
        }

        /// <summary>
        /// Returns true only after the service is installed and control is handed over. Every
        /// prerequisite must hold: a password was given, the session is a guest, we are not already
        /// the agent, the user never declined the service, we run as administrator, and the service
        /// is not installed. An install error is logged and yields false.
        /// </summary>
        private async Task<bool> AutoInstallServiceAsync(string password)
        {
            if (password == null || !_session.IsGuest || ServiceAgent.IsRunning)
            {
                return false;
            }
            if (DeviceState.Load().ServiceDeclinedUtc.HasValue)
            {
                return false;
            }
            if (!ServiceManager.IsAdministrator() || ServiceManager.Query() != ServiceState.NotInstalled)
            {
                return false;
            }
            string error = await InstallServiceAsync(password);
            if (error != null)
            {
                AddLog(Loc.T("Log_ServiceAutoFailed", error));
                return false;
            }
            await HandOverToServiceAsync();
            ShowAlert(Loc.T("Service_AutoInstalled"));
            return true;
        }

        /// <summary>
        /// Shows the guest setup once per device. GuestSetupAskedUtc is saved after the dialog
        /// closes, whatever the user chose. The service and password fields appear only when the
        /// service is not installed, and the UAC switch only when UAC is not yet relaxed.
        /// </summary>
        private async Task OfferGuestSetupAsync()
        {
            DeviceState state = DeviceState.Load();
            if (!_session.IsGuest || ServiceAgent.IsRunning || state.GuestSetupAskedUtc.HasValue)
            {
                return;
            }
            if (!ServiceManager.IsAdministrator())
            {
                return;
            }
            bool offerService = ServiceManager.Query() == ServiceState.NotInstalled;
            bool offerUac = !_settings.RelaxUac;
            if (!offerService && !offerUac)
            {
                return;
            }
            List<FormField> fields = new List<FormField>();
            if (offerService)
            {
                fields.Add(new FormField
                {
                    Key = "service",
                    Label = Loc.T("Setup_ServiceLabel"),
                    Kind = FieldKind.Switch
                });
            }
            if (offerService)
            {
                fields.Add(new FormField
                {
                    Key = "password",
                    Label = Loc.T("Setup_PasswordLabel"),
                    Kind = FieldKind.Password,
                    Ltr = true,
                    MaxLength = 128,
                    Required = false
                });
            }
            if (offerUac)
            {
                fields.Add(new FormField
                {
                    Key = "uac",
                    Label = Loc.T("Setup_UacLabel"),
                    Kind = FieldKind.Switch
                });
            }
            bool installedService = false;
            // The callback returns an error text, or null on success. installedService is set
            // inside it, and the hand-over waits until after the dialog has closed.
            new FormDialog(Loc.T("Setup_Title"), Loc.T("Setup_Hint"), Loc.T("Setup_Apply"), fields, async values =>
            {
                // Switch values are compared with the string "true". Missing keys count as off,
                // and a switch that was never offered is ignored.
                bool wantService = offerService && values.GetValueOrDefault("service") == "true";
                bool wantUac = offerUac && values.GetValueOrDefault("uac") == "true";
                if (wantService)
                {
                    string password = values.GetValueOrDefault("password") ?? "";
                    // An empty or missing password is rejected before any install is attempted.
                    if (password.Length == 0)
                    {
                        return Loc.T("Setup_NeedPassword");
                    }
                    string error = await InstallServiceAsync(password);
                    if (error != null)
                    {
                        return error;
                    }
                    installedService = true;
                }
                if (wantUac)
                {
                    _settings.RelaxUac = true;
                    ApplyUac();
                    SetRelaxUacSwitch(true);
                }
                return null;
            })
            {
                Owner = this
            }.ShowDialog();
            state.GuestSetupAskedUtc = DateTime.UtcNow;
            state.Save();
            if (installedService)
            {
                await HandOverToServiceAsync();
            }
        }

        /// <summary>
        /// Puts UAC back with _uac.Restore when the main window closes.
        /// </summary>
        private void HookUac()
        {
            Closed += (sender, args) => _uac.Restore();
        }

        /// <summary>
        /// For non-guests, or when relaxing is off, the method only restores UAC, and only if a
        /// change is pending. Otherwise it relaxes UAC. Error codes map to localized "Uac_Err_"
        /// keys.
        /// </summary>
        private void ApplyUac()
        {
            if (!_session.IsGuest || !_settings.RelaxUac)
            {
                if (!_uac.IsPending)
                {
                    return;
                }
                string restoreError = _uac.Restore();
                AddLog(Loc.T(restoreError == null ? "Log_UacRestored" : "Log_UacRestoreFailed",
                    restoreError == null ? "" : Loc.T("Uac_Err_" + restoreError)));
                return;
            }
            string error = _uac.Relax();
            AddLog(error == null
                ? Loc.T("Log_UacRelaxed")
                : Loc.T("Log_UacFailed", Loc.T("Uac_Err_" + error)));
        }

        /// <summary>
        /// _loading makes the handler ignore changes made through SetRelaxUacSwitch. Turning the
        /// switch on needs administrator rights and a confirmation. Failing either one reverts the
        /// switch without saving. Turning it off needs neither.
        /// </summary>
        private void RelaxUac_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading)
            {
                return;
            }
            bool relax = RelaxUacSwitch.IsChecked.GetValueOrDefault();
            if (relax)
            {
                if (!ServiceManager.IsAdministrator())
                {
                    ShowAlert(Loc.T("Uac_NeedAdmin"));
                    SetRelaxUacSwitch(false);
                    return;
                }
                if (!ApproveWindow.Custom(Loc.T("Uac_ConfirmTitle"), Loc.T("Uac_ConfirmText")).ShowDialog().GetValueOrDefault())
                {
                    SetRelaxUacSwitch(false);
                    return;
                }
            }
            _settings.RelaxUac = relax;
            ApplyUac();
            QueueSave();
        }

        /// <summary>
        /// Raises _loading around the change so that RelaxUac_Changed ignores this programmatic
        /// toggle.
        /// </summary>
        private void SetRelaxUacSwitch(bool on)
        {
            _loading = true;
            RelaxUacSwitch.IsChecked = on;
            _loading = false;
        }

        /// <summary>
        /// Skipped inside the service agent. When a previous version is recorded and the current
        /// one is newer, the update is logged and reported. An ApiException is swallowed so startup
        /// continues. _leaving is checked again after each await before the version timer and
        /// release notes start.
        /// </summary>
        private async Task StartUpdatesAsync()
        {
            if (ServiceAgent.IsRunning)
            {
                return;
            }
            // ParseOrZero handles a missing or unparsable value. An empty previous version counts
            // as a first run and nothing is reported.
            Version lastRun = AppVersion.ParseOrZero(_settings.LastRunVersion);
            string previous = _settings.LastRunVersion;
            if (!string.IsNullOrEmpty(previous) && AppVersion.Current > lastRun)
            {
                AddLog(Loc.T("Log_UpdatedFromTo", Format.Digits(previous), Format.Digits(AppVersion.Text)));
                try
                {
                    await _session.Api.ReportUpdatedAsync(previous, AppVersion.Text, default);
                }
                catch (ApiException)
                {
                }
            }
            if (_leaving)
            {
                return;
            }
            if (_settings.LastRunVersion != AppVersion.Text)
            {
                _settings.LastRunVersion = AppVersion.Text;
                QueueSave();
            }
            _versionTimer.Tick += async (sender, args) => await CheckVersionWhileRunningAsync();
            _versionTimer.Start();
            Closed += (sender, args) => _versionTimer.Stop();
            if (!_leaving)
            {
                await ReleaseNotesWindow.ShowPendingAsync(this, _session.Api);
            }
        }

        /// <summary>
        /// The timed check is skipped while leaving, for super admins, or while any session exists.
        /// A blocked result logs the user out.
        /// </summary>
        private async Task CheckVersionWhileRunningAsync()
        {
            if (_leaving || _session.IsSuperAdmin || Sessions.Any())
            {
                return;
            }
            UpdateCheckDto check = await VersionGate.CheckAsync(_session.Api);
            if (check != null && check.Blocked)
            {
                SendBackLockedOut(check);
            }
        }

        /// <summary>
        /// Unlike the timed check, this logs out with whatever message VersionGate gives for the
        /// check result, without looking at Blocked.
        /// </summary>
        private async Task HandleUpdateRequiredAsync()
        {
            if (_leaving)
            {
                return;
            }
            SendBackLockedOut(await VersionGate.CheckAsync(_session.Api));
        }

        private void SendBackLockedOut(UpdateCheckDto check)
        {
            RequestLogout("update_required", VersionGate.MessageFor(check));
        }

        /// <summary>
        /// Non-guest users with ViewerInTab get a tab. Everyone else gets a separate window whose
        /// activation and state changes update the current viewer, the clipboard, auto-pause and
        /// drop box visibility. Cascaded windows step 36 px from a 60, 40 origin, so cascade 2
        /// lands 132 px right and 112 px down.
        /// </summary>
        private void ShowViewerHost(ViewerView view, int cascade = 0)
        {
            view.RecordOwnScreen = ShowOwnRecordingAsync;
            if (_settings.ViewerInTab && !_session.IsGuest)
            {
                AddViewerTab(view);
                return;
            }
            ViewerWindow window = new ViewerWindow(view);
            window.Activated += (sender, args) =>
            {
                _currentViewer = view;
                view.ActivateTextClipboard();
                ApplyAutoPause();
            };
            window.StateChanged += (sender, args) =>
            {
                ApplyAutoPause();
                RefreshDropBoxVisibility();
            };
            window.Closed += (sender, args) => RefreshDropBoxVisibility();
            if (cascade > 0)
            {
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                Rect area = WorkArea.Primary;
                window.Left = Math.Max(area.Left, area.Left + 60d + 36 * cascade);
                window.Top = Math.Max(area.Top, area.Top + 40d + 36 * cascade);
            }
            window.Show();
        }

        /// <summary>
        /// Collects every viewer, both those in open ViewerWindow instances and those in tabs.
        /// </summary>
        private ViewerView[] AllViewers()
        {
            List<ViewerView> viewers = new List<ViewerView>();
            viewers.AddRange(Application.Current.Windows.OfType<ViewerWindow>().Select(w => w.View));
            viewers.AddRange(_viewerTabs.Select(t => t.View));
            return viewers.ToArray();
        }

        /// <summary>
        /// Links the view to its tab, re-runs auto-pause whenever the view's visibility changes,
        /// adds its header and content, reveals the viewer navigation and selects the new tab.
        /// </summary>
        private void AddViewerTab(ViewerView view)
        {
            ViewerTab tab = new ViewerTab(this, view);
            view.Host = tab;
            view.IsVisibleChanged += (sender, args) => ApplyAutoPause();
            _viewerTabs.Add(tab);
            ViewerTabs.Children.Add(tab.Header);
            ViewerHost.Children.Add(view);
            NavViewers.Visibility = Visibility.Visible;
            SelectViewerTab(tab);
        }

        /// <summary>
        /// Shows the tab, switches navigation to the viewers page if it is not already checked, and
        /// then focuses the selected viewer.
        /// </summary>
        private void SelectViewerTab(ViewerTab tab)
        {
            ShowTab(tab);
            if (!NavViewers.IsChecked.GetValueOrDefault())
            {
                NavViewers.IsChecked = true;
            }
            FocusSelectedViewer();
        }

        /// <summary>
        /// Marks only the given tab as selected. The current viewer and the text clipboard change
        /// only while the main window is active. ApplyAutoPause runs in every case.
        /// </summary>
        private void ShowTab(ViewerTab tab)
        {
            _selectedTab = tab;
            foreach (ViewerTab other in _viewerTabs)
            {
                other.SetSelected(other == tab);
            }
            if (IsActive)
            {
                _currentViewer = tab.View;
            }
            if (IsActive)
            {
                tab.View.ActivateTextClipboard();
            }
            ApplyAutoPause();
        }
    }
}
