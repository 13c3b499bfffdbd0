using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Client.Services.Service;
using DorvaVia.Core.Api;
using static DorvaVia.Client.Services.Format;

namespace DorvaVia.Client
{
    public partial class MainWindow : Window
    {
        /// <summary>Hands the current settings to the installed service when it is configured for this guest.</summary>
        private void SyncServiceSettings()
        {
            if (!UsesService || ServiceAgent.IsRunning || !ServiceConfig.Exists)
                return;

            if (!string.Equals(ServiceConfig.Load()?.GuestId, _session.User.Username, StringComparison.OrdinalIgnoreCase))
                return; // the service belongs to a different account

            _settings.SaveTo(ServiceConfig.AgentSettingsPath);
        }

        /// <summary>Writes the settings for the service that hosts this sign-in. Returns null when there is no such
        /// service; otherwise whether the copy was written with administrator rights.</summary>
        private bool? TellServiceNow()
        {
            if (!UsesService || ServiceAgent.IsRunning)
                return null;

            bool mine = _session.IsGuest ? ServiceHostsThisGuest() : ServiceIsMine();
            if (!mine)
                return null; // nothing is installed for this sign-in, or it serves someone else

            return ServiceManager.IsAdministrator() && _settings.SaveTo(ServiceConfig.AgentSettingsPath);
        }

        /// <summary>The notice about a service program older than this one, or null when everything is
        /// as it should be. Only a service that is not another account's is worth offering the update to.</summary>
        private string? ServiceProgramProblem()
        {
            if (!UsesService || ServiceAgent.IsRunning)
                return null;
            if (ServiceManager.Query() == ServiceState.NotInstalled)
                return null; // nothing is installed, so there is nothing for an update to do

            string guest = ServiceConfig.HostedGuestId();
            if (ServiceIsSomeoneElses(guest))
                return null;

            return OlderServiceNotice(ServiceManager.ProgramPath());
        }

        /// <summary>The notice whose text offers to update, or null when the file present is not older than this program.</summary>
        private static string? OlderServiceNotice(string? path)
        {
            if (path == null || !File.Exists(path))
                return null;

            Version? found = ServiceManager.FileVersionOf(path);
            if (found == null || found >= AppVersion.Current)
                return null;

            return Loc.T("Service_OldProgram", Format.Digits(found.ToString(3)), Format.Digits(AppVersion.Current.ToString(3)));
        }

        /// <summary>Takes the unattended-access settings from the agent's settings file when it has changed since
        /// the last read.</summary>
        private void RefreshAgentAccess()
        {
            if (!ServiceAgent.IsRunning)
                return;

            lock (_agentAccessLock)
            {
                var stamp = File.GetLastWriteTimeUtc(ServiceConfig.AgentSettingsPath);
                if (stamp == _agentAccessStamp)
                    return;

                var copy = AppSettings.LoadStrict();
                if (copy == null)
                    return;

                _agentAccessStamp = stamp;
                _settings.UnattendedEnabled = copy.UnattendedEnabled;
                _settings.UnattendedHash = copy.UnattendedHash;
            }
        }

        private void StartAgentSettingsWatch()
        {
            if (!ServiceAgent.IsRunning)
                return;

            _agentSettingsStamp = File.GetLastWriteTimeUtc(ServiceConfig.AgentSettingsPath);
            var refreshStamp = File.GetLastWriteTimeUtc(ServiceConfig.RefreshRequestPath);
            ServiceConfig.TakeEndRequest(); // a leftover of the run before this one
            ServiceConfig.WriteSessions(Array.Empty<string>());
            ServiceConfig.PublishRelayStatus(_session.User.Username, false);
            ServiceConfig.PublishRelayHold(_session.User.Username, null);
            ServerState? previousStatus = null;
            var ensureCooldown = new System.Diagnostics.Stopwatch();
            // While support is held here, a settings change retries the connection once per held episode.
            bool retriedWhileSupportHeld = false;
            DateTime heartbeatUtc = DateTime.MinValue;
            string published = "";
            DateTime publishedUtc = DateTime.MinValue;
            _agentSettingsTimer.Tick += (_, _) =>
            {
                bool connected = _client.IsConnected && _client.ClientId != null && !_client.IsRecovering;
                bool recovering = _session.IsGuest && MainRelayDialInProgress && _heldElsewhere == null;
                var status = connected ? ServerState.Hosted : recovering ? ServerState.Connecting : ServerState.Offline;
                if (_heldElsewhere != "support_here")
                    retriedWhileSupportHeld = false;
                if (previousStatus != status ||
                    (status != ServerState.Offline && DateTime.UtcNow - heartbeatUtc >= TimeSpan.FromSeconds(4)))
                {
                    if (status == ServerState.Connecting)
                        ServiceConfig.PublishRelayConnecting(_session.User.Username);
                    else
                        ServiceConfig.PublishRelayStatus(_session.User.Username, connected);
                    previousStatus = status;
                    heartbeatUtc = DateTime.UtcNow;
                }

                if (_session.IsGuest && ServiceConfig.TakeRelayEnsure(_session.User.Username) &&
                    !_leaving && _stayOnline && !MainRelayDialInProgress && !_client.IsConnected &&
                    _heldElsewhere == null && !Sessions.Any() && !RecoveryConnections().Any(c => c.IsRecovering))
                {
                    // Wake the reconnect at most once per relay status lifetime.
                    if (!ensureCooldown.IsRunning || ensureCooldown.Elapsed >= ServiceConfig.RelayStatusLifetime)
                    {
                        ensureCooldown.Restart();
                        WakeReconnect();
                    }
                }

                if (ServiceConfig.TakeEndRequest())
                {
                    var running = Sessions.ToList();
                    ServiceConfig.Log($"agent: the guest asked for the sessions to be ended ({running.Count} running)");
                    foreach (var slot in running)
                        _ = slot.Client.EndSessionAsync();
                }

                var names = Sessions.Select(slot => slot.PeerName ?? slot.Client.PeerName ?? "?").ToList();
                var text = string.Join("\n", names);
                // Re-stamp the roster now and then as well, so a client's name that turns up a beat after the
                // session opens still reaches the helper.
                if (text != published || (names.Count > 0 && DateTime.UtcNow - publishedUtc > TimeSpan.FromSeconds(10)))
                {
                    published = text;
                    publishedUtc = DateTime.UtcNow;
                    ServiceConfig.WriteSessions(names);
                }

                var changed = File.GetLastWriteTimeUtc(ServiceConfig.RefreshRequestPath);
                if (changed != refreshStamp)
                {
                    refreshStamp = changed;
                    ServiceConfig.Log("agent: the guest asked for the link to be refreshed");
                    RefreshRelayLinkAsync();
                }

                var stamp = File.GetLastWriteTimeUtc(ServiceConfig.AgentSettingsPath);
                if (stamp == _agentSettingsStamp)
                    return;

                var copy = AppSettings.LoadStrict();
                if (copy == null)
                    return; // midway through being written - reading the rest of it could only serve it up half renewed

                _agentSettingsStamp = stamp;
                if (_heldElsewhere == "support_here" && !retriedWhileSupportHeld && !_client.IsConnected)
                {
                    retriedWhileSupportHeld = true;
                    WakeReconnect();
                }
                lock (_agentAccessLock)
                {
                    _agentAccessStamp = stamp;
                    _settings.UnattendedEnabled = copy.UnattendedEnabled;
                    _settings.UnattendedHash = copy.UnattendedHash;
                }
                _settings.ReceiveFolder = copy.ReceiveFolder;
                var browserShare = _settings.BrowserShare(_session.User.Username);
                _settings.SharedFileFolders = copy.SharedFileFolders;
                if (browserShare != _settings.BrowserShare(_session.User.Username))
                {
                    foreach (var slot in _slots.Values)
                        slot.Client.RevokeHostedBrowser();
                }
                _settings.Quality = copy.Quality;
                _settings.Fps = copy.Fps;
                _settings.UseH264 = copy.UseH264;
                foreach (var c in _connections.All)
                    ApplyHostSettings(c);
                _settings.KeepAwake = copy.KeepAwake;
                UpdateKeepAwake();

                // The host info follows the settings, so a change announces it again.
                ServiceAgent.AnnounceHostInfo(_settings.UnattendedEnabled);
                ServiceConfig.Log("agent: settings reloaded (connect without asking: " + (_settings.UnattendedEnabled ? "on" : "off") + ")");
            };
            _agentSettingsTimer.Start();
        }

        /// <summary>The service is serving this guest: the window idles, shows the sessions it hosts, and can make
        /// it stop.</summary>
        private void ShowServiceTakeOver()
        {
            if (_leaving || ServiceAgent.IsRunning || !_session.IsGuest)
                return;

            SyncServiceSettings();
            if (!_serviceTakesOver)
                _waitingForService.Restart();
            _serviceTakesOver = true;
            _welcome = null;
            StayOnline = false;
            MyIdText.Text = Format.Id(_session.User.Username);
            var state = HostedRelayState();
            SetServerState(state);
            if (!_checkedRelayOnEntry)
            {
                _checkedRelayOnEntry = true;
                // Once per entry: when the service hosts this guest, has no sessions and no hold, yet is not
                // online, ask it to make sure the relay is up.
                string wanted = _session.User.Username;
                if (_serverState != ServerState.Hosted &&
                    ServiceConfig.ReadSessions().Length == 0 &&
                    ServiceConfig.ReadRelayHold(wanted) == null &&
                    string.Equals(ServiceConfig.HostedGuestId(), wanted, StringComparison.OrdinalIgnoreCase))
                {
                    ServiceConfig.RequestRelayEnsure(wanted);
                }
            }

            StartHostedWatch();
        }

        private void StartHostedWatch()
        {
            if (_hostedTimer == null)
            {
                _hostedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _hostedTimer.Tick += (_, _) => ShowHostedSessions();
            }
            _hostedTimer.Start();
            ShowHostedSessions();
        }

        private void ShowHostedSessions()
        {
            if (_serviceTakesOver)
            {
                var state = HostedRelayState();
                if (state != _serverState)
                    SetServerState(state);
            }

            if (_serviceTakesOver && _serverState == ServerState.ServiceUnconfirmed)
            {
                var hold = ServiceConfig.ReadRelayHold(_session.User.Username);
                ServerStatusText.Text = hold != null ? Loc.Reason(hold) : Loc.T("Server_ServiceUnconfirmed");
            }

            // The file goes away once the service lets go of the guest, so the empty answer is a real one.
            string[] names = _serviceTakesOver ? ServiceConfig.ReadSessions() : Array.Empty<string>();
            var text = string.Join("، ", names);
            if (text == _hostedShown)
                return;
            if (names.Length > 0 && _hostedShown.Length == 0)
                AddLog(Loc.T("Log_HostedSession", text));
            _hostedShown = text;
            HostedSessionText.Text = Loc.T("Hosted_Session", text);
            HostedSessionBar.Visibility = names.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private ServerState HostedRelayState()
        {
            if (ServiceConfig.RelayOnline(_session.User.Username))
            {
                _waitingForService.Reset();
                return ServerState.Hosted;
            }

            // Keep waiting for a status lifetime, and up to the opening grace while the helper reports a dial in
            // progress and no hold.
            _waitingForService.Start();
            var wait = _waitingForService.Elapsed;
            return wait < ServiceConfig.RelayStatusLifetime || ServiceConfig.ReadSessions().Length > 0
                ? ServerState.ServiceWaiting
                : wait < ServiceConfig.RelayOpeningGrace && ServiceConfig.ReadRelayHold(_session.User.Username) == null && ServiceConfig.RelayConnecting(_session.User.Username)
                    ? ServerState.ServiceWaiting
                    : ServerState.ServiceUnconfirmed;
        }

        private async Task OfferWindowConnectionAsync()
        {
            if (!CanConnectFromHostedWindow())
                return;
            var answer = MessageBox.Show(this, Loc.T("Server_ConnectInWindowConfirm"),
                Loc.T("Server_ConnectInWindow"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No,
                MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            if (answer != MessageBoxResult.Yes)
                return;
            await ConnectFromHostedWindowAsync();
        }

        private bool CanConnectFromHostedWindow() =>
            !_leaving && _serviceTakesOver && _session.IsGuest && !ServiceAgent.IsRunning &&
            HostedRelayState() == ServerState.ServiceUnconfirmed;

        private async Task ConnectFromHostedWindowAsync()
        {
            if (!CanConnectFromHostedWindow())
                return;
            _hostedTimer?.Stop();
            _serviceTakesOver = false;
            HideAlert();
            ShowHostedSessions();
            _client.Unattended = true; // no prompt waits at the computer - exactly as when the service serves
            ServerButton.IsEnabled = false;
            RefreshServerButton.IsEnabled = false;
            try
            {
                await ConnectToServerAsync(false);
            }
            finally
            {
                ServerButton.IsEnabled = true;
                RefreshServerButton.IsEnabled = _serverState != ServerState.Connecting;
            }

            if (_leaving || _serviceTakesOver)
                return;
            if (_client.ClientId != null)
                StayOnline = true;
            else
                ShowServiceTakeOver(); // the window could not connect either; the service gets another wave
        }

        /// <summary>Asks the service to end the sessions it hosts for this guest.</summary>
        private void HostedEnd_Click(object sender, RoutedEventArgs e)
        {
            if (ServiceConfig.RequestEndSessions())
            {
                AddLog(Loc.T("Log_HostedEndAsked"));
                return;
            }
            ShowAlert(Loc.T("Hosted_EndFailed"));
        }

        /// <summary>What a guest who stops here wants ended at once, so its sessions do not carry on into another
        /// sign-in. A guest who updates here signs in again at once, and a session kept alive for it is the point.</summary>
        private void EndHostedSessionsOnLeave()
        {
            _hostedTimer?.Stop();
            if (!_serviceTakesOver || ServiceAgent.IsRunning)
                return;
            if (RestartAfterServiceUpdate)
                return;

            ServiceConfig.RequestEndSessions();
        }

        private void RefreshServiceCard()
        {
            MainServiceButton.Visibility = ServiceAgent.IsRunning ? Visibility.Collapsed : Visibility.Visible;
            ServiceCard.Visibility = UsesService && !ServiceAgent.IsRunning ? Visibility.Visible : Visibility.Collapsed;
            ServiceInstallButton.Visibility = ServiceCard.Visibility;
            if (ServiceCard.Visibility != Visibility.Visible)
                return;

            var state = ServiceManager.Query();
            var programPath = state != ServiceState.NotInstalled ? ServiceManager.ProgramPath() : null;
            var installed = state != ServiceState.NotInstalled;
            // The guest the installed service hosts.
            var hostedGuest = installed ? ServiceConfig.HostedGuestId() : null;

            if (installed && ServiceIsSomeoneElses(hostedGuest))
            {
                // The service hosts another account: offer nothing here that would act on it.
                ServiceStateText.Text = Loc.T("Service_OtherAccount", hostedGuest ?? "?");
                ServiceNoteText.Text = "";
                ServiceNoteText.Visibility = Visibility.Collapsed;
                ServiceInstallButton.Visibility = Visibility.Collapsed;
                ServiceRemoveButton.Visibility = Visibility.Collapsed;
                return;
            }

            ServiceInstallButton.Visibility = Visibility.Visible;

            var support = _session.IsSupport;
            ServiceStateText.Text = state switch
            {
                ServiceState.Running => Loc.T("Service_State_Running"),
                ServiceState.Stopped => Loc.T("Service_State_Stopped"),
                ServiceState.Changing => Loc.T("Service_State_Changing"),
                _ => Loc.T("Service_State_None"),
            };

            ServiceInstallButton.Content = Loc.T(installed ? "Service_Update" : "Service_Install");
            ServiceRemoveButton.Visibility = installed ? Visibility.Visible : Visibility.Collapsed;

            var notes = new List<string>();
            if (!ServiceManager.IsAdministrator())
                notes.Add(Loc.T("Service_NeedAdmin"));
            if (!_settings.UnattendedEnabled)
                notes.Add(Loc.T(support ? "Service_NeedUnattended_Support" : "Service_NeedUnattended"));
            else if (installed)
                notes.Add(Loc.T("Service_UpdateAfterChange"));
            var olderProgram = OlderServiceNotice(programPath);
            if (olderProgram != null)
                notes.Add(olderProgram);
            ServiceNoteText.Text = string.Join("\n", notes);
            ServiceNoteText.Visibility = notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void ServiceInstall_Click(object sender, RoutedEventArgs e)
        {
            // Refreshed at the moment of the click, so what the dialog offers is what the service really is.
            RefreshServiceCard();

            if (sender == MainServiceButton)
            {
                // The main window's button offers the maintenance update.
                if (!_leaving && MainServiceButton.IsVisible)
                    ShowMaintenanceDialog();
                return;
            }
            if (_leaving || ServiceInstallButton.Visibility != Visibility.Visible)
                return;
            if (!ServiceManager.IsAdministrator())
            {
                ShowAlert(Loc.T("Service_NeedAdmin"));
                return;
            }

            // An installed service is updated; a newly installed one takes over the hosting.
            var updating = ServiceRemoveButton.Visibility == Visibility.Visible;
            if (ShowServiceInstallDialog(updating, null) && !updating)
                await HandOverToServiceAsync();
        }

        private void ShowMaintenanceDialog()
        {
            var installed = ServiceManager.Query() != ServiceState.NotInstalled;
            if (installed && !ServiceManager.IsAdministrator())
            {
                ShowAlert(Loc.T("Service_NeedAdmin"));
                return;
            }

            var body = installed ? Loc.T("Maintenance_UpdateInstalled") : Loc.T("Maintenance_UpdateAbsent");
            bool busy = false;
            var dialog = new FormDialog(Loc.T("Service_Update"), body, Loc.T("Service_Update"), Array.Empty<FormField>(), async (_) =>
            {
                busy = true;
                try
                {
                    if (installed)
                    {
                        var failure = await Task.Run(ServiceManager.UpdateInstalled);
                        if (failure != null)
                            return Loc.T("Service_Failed", failure);
                    }
                    _settings.ServiceUpdateCompletedVersion = AppVersion.Text;
                    _settings.Save();
                    return null;
                }
                finally
                {
                    busy = false;
                }
            })
            {
                Owner = this
            };
            dialog.Closing += (_, e) =>
            {
                if (busy && !_leaving)
                    e.Cancel = true;
            };
            if (dialog.ShowDialog() != true || _leaving)
                return;

            RestartAfterServiceUpdate = true;
            Close();
        }

        /// <summary>Asks for the password when none is given and installs or updates the service; after an update
        /// the window closes so the program restarts.</summary>
        private bool ShowServiceInstallDialog(bool updating, string? password)
        {
            var title = Loc.T(updating ? "Service_Update" : "Service_Install");
            var body = Loc.T(updating ? "Service_OfferUpdate" : (_session.IsSupport ? "Service_Install_Hint_Support" : "Service_Install_Hint"));
            var fields = new List<FormField>();
            if (password == null)
                fields.Add(new FormField { Key = "password", Label = Loc.T(_session.IsSupport ? "Field_Password" : "Field_GuestPassword"), Kind = FieldKind.Password, Ltr = true, MaxLength = 128 });
            bool applying = false;
            var dialog = new FormDialog(title, body, title, fields, async (values) =>
            {
                applying = true;
                try
                {
                    return await InstallServiceAsync(password ?? values["password"]);
                }
                finally
                {
                    applying = false;
                }
            })
            {
                Owner = this
            };
            dialog.Closing += (_, e) =>
            {
                if (applying && !_leaving)
                    e.Cancel = true;
            };
            if (dialog.ShowDialog() != true || _leaving)
                return false;
            if (updating)
            {
                RestartAfterServiceUpdate = true;
                Close();
            }
            return true;
        }

        /// <summary>Logs in again (the password is not kept), writes the file the helper reads and registers it.</summary>
        private async Task<string?> InstallServiceAsync(string password)
        {
            try
            {
                using var api = new ApiClient(_settings.ApiBaseUrl);
                await api.LoginAsync(_session.User.Username, password, device: RemoteClient.LoginDevice); // the same machine as this session
                // A service that hosts another account is not replaced from here.
                if (!UsesService || ServiceAgent.IsRunning || ServiceIsSomeoneElses())
                    return Loc.T("Service_OtherAccount", ServiceConfig.HostedGuestId() ?? "?");

                var config = new ServiceConfig
                {
                    GuestId = _session.User.Username,
                    ForSupport = _session.IsSupport,
                    ApiBaseUrl = _settings.ApiBaseUrl,
                    ServerHost = _settings.ServerHost,
                    ServerPort = _settings.ServerPort,
                    Transport = _settings.Transport
                };
                config.SetPassword(password);

                var failure = await Task.Run(() => ServiceManager.Install(config, _settings));
                if (failure != null)
                    return Loc.T("Service_Failed", failure);

                _settings.ServiceUpdateCompletedVersion = AppVersion.Text;
                _settings.Save();
                return null;
            }
            catch (ApiException apiException)
            {
                return Loc.Api(apiException);
            }
        }

        private async Task HandOverToServiceAsync()
        {
            AddLog(Loc.T("Log_ServiceInstalled"));
            RefreshServiceCard();
            if (_session.IsSupport)
                return;

            await _client.DisconnectAsync();
            ShowServiceTakeOver();
        }

        private async void ServiceRemove_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new FormDialog(Loc.T("Service_Remove_Title"), Loc.T("Service_Remove_Hint"), Loc.T("Service_Remove"), Array.Empty<FormField>(), async (_) =>
            {
                var failure = await Task.Run(ServiceManager.Uninstall);
                return failure == null ? null : Loc.T("Service_Failed", failure);
            }) { Owner = this };
            if (dialog.ShowDialog() != true)
                return;

            AddLog(Loc.T("Log_ServiceRemoved"));
            RefreshServiceCard();

            if (_session.IsGuest)
            {
                // Record when the guest declined the service.
                var state = DeviceState.Load();
                state.ServiceDeclinedUtc = DateTime.UtcNow;
                state.Save();
            }

            if (_serviceTakesOver)
            {
                _serviceTakesOver = false;
                ShowHostedSessions();
                HideAlert();
                StayOnline = true;
                await ConnectToServerAsync(startup: true);
            }
        }

        private void SetUpConnections()
        {
            _client.Slot = 0;
            _client.Agent = ServiceAgent.ForSupport;
            _client.Unattended = ServiceAgent.IsRunning && !_client.Agent;
            _client.MultiHost = (_session.IsGuest || _session.IsSupport) && !_client.Agent;
            // A guest gets up to three connections, everyone else up to six.
            _connections = new ConnectionSet(_client, _session.IsGuest ? 3 : 6);
            _connections.Create = number =>
            {
                var client = new RemoteClient { Slot = number };
                ApplyHostSettings(client);
                CreateSlot(client);
                return client;
            };
            _connections.Connect = client => client.ConnectAsync(_settings.Transport, _settings.ServerHost,
                _settings.ServerPort, _session.User.DisplayName, _session.Token);
            _connections.Removed += client => Dispatcher.InvokeAsync(() => RemoveSlot(client));

            if (_session.IsGuest || _session.IsSupport)
            {
                if (!_client.Agent) _client.HostConnection = () => Dispatcher.InvokeAsync(_connections.AcquireAsync).Task.Unwrap();
            }

            SetUpGroupFiles();

            _textClipboard = new TextClipboardCoordinator(new WindowsTextClipboardDesktop());
            _textClipboard.Failed += () => Dispatcher.InvokeAsync(() => ShowAlert(Loc.T("TextClipboard_Failed")));

            CreateSlot(_client);
        }
    }
}
