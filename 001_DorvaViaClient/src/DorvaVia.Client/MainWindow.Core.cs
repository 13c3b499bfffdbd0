using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using DorvaVia.Client.Compat;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Input;
using DorvaVia.Client.Services;
using DorvaVia.Client.Services.Service;
using DorvaVia.Client.Views;
using DorvaVia.Core.Api;
using DorvaVia.Core.Protocol;
using DorvaVia.Core.Transport;

namespace DorvaVia.Client;

/// <summary>The colleague line of the home page: who, how to reach them, and whether they are online.</summary>
public sealed record ColleagueRow(ColleagueDto Dto, string Name, string Detail, System.Windows.Media.Brush PresenceBrush, bool Online);

// The main window's own state, its construction and the wiring that starts every part.
public partial class MainWindow
{
    private const int MaxLogLines = 300;
    private const int QuotaWarningSeconds = 300;
    // Live watching gets a connection of its own; 0 is the main one.
    private const int ObserverSlot = 1000;
    private const uint EsContinuous = 0x80000000;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    private readonly AppSettings _settings;
    private readonly UserSession _session;
    private readonly RemoteClient _client = new();
    private ConnectionSet _connections = null!;
    private readonly ConcurrentDictionary<RemoteClient, Slot> _slots = new();
    private readonly List<RemoteClient> _observers = new();

    private bool _loading = true;
    private bool _leaving, _closing, _tornDown, _stayOnline, _reconnecting, _retryScheduled, _retried;
    private bool _ratingsLoading, _unattendedLoading, _serviceTakesOver, _checkedRelayOnEntry, _mainDialing;
    private TaskCompletionSource<bool>? _welcome;
    private TextClipboardCoordinator? _textClipboard;

    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _pendingTimer = new() { Interval = PendingTimeout };
    private readonly DispatcherTimer _referralTimer = new() { Interval = TimeSpan.FromMinutes(2) };
    private readonly DispatcherTimer _versionTimer = new() { Interval = TimeSpan.FromMinutes(30) };
    private readonly DispatcherTimer _agentSettingsTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _sessionClock = new() { Interval = TimeSpan.FromSeconds(1) };
    private DispatcherTimer? _hostedTimer, _selfRecordTimer;
    private OfflineTimer? _offlineTimer;
    private readonly RecentFileTransfers _recentFiles = new();

    private string? _myId, _heldElsewhere, _pendingTarget;
    private ServerState _serverState;
    private readonly SemaphoreSlim _reconnectWake = new(0, 1);
    private readonly SemaphoreSlim _promptGate = new(1, 1);
    private readonly HashSet<ResumeCancel> _resumeCancellations = new();
    private readonly HashSet<string> _restarting = new(StringComparer.OrdinalIgnoreCase);
    private Slot? _pendingSlot, _pendingVmSlot;
    private Func<Task>? _pendingSend;
    private object? _preparingRequest;
    private SessionVm? _pendingVm;
    private RatingWindow? _ratingWindow;

    private ViewerTab? _selectedTab;
    private readonly List<ViewerTab> _viewerTabs = new();
    private ViewerView? _currentViewer;
    private readonly HashSet<RemoteClient> _autoPaused = new();
    private readonly HashSet<Slot> _fileRequestOpen = new();
    private WindowState _beforeFullscreen;

    private readonly UacGuard _uac = new(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", null);
    private readonly AccessGate _gate = new();
    private readonly Dictionary<string, ApproveWindow> _approveDialogs = new();

    private SelfScreenRecorder? _selfRecorder;
    private Task _selfRecordSave = Task.CompletedTask;
    private RecordingStatusWindow? _selfRecordWindow;
    private string _selfRecordingParticipants = "";
    private string _hostedShown = "";
    private readonly Stopwatch _waitingForService = new();
    private readonly object _agentAccessLock = new();
    private DateTime _agentAccessStamp, _agentSettingsStamp;
    private FrameworkElement[] _pages = Array.Empty<FrameworkElement>();

    /// <summary>The window closed because the user signed out or was signed out; App shows the sign-in again.</summary>
    public bool LoggedOut { get; private set; }
    public string? LogoutNotice { get; private set; }
    public string? LogoutBlockedMessage { get; private set; }

    public MainWindow(AppSettings settings, UserSession session)
    {
        _settings = settings;
        _session = session;
        InitializeComponent();
        _pages = new FrameworkElement[]
        {
            HomePage, ViewersPage, GuestListPage, AdminsPage, CompaniesPage, SupportUsersPage, ReportsPage, ManagementPage,
            SessionHistoryPage, LiveSessionsPage, ChatsPage, ReferralsPage, OfflineWorkPage, AuditPage, ClientErrorsPage,
            UpdatesPage, FilesPage, GuestReportPage, SettingsPage
        };
        UserNameText.Text = session.User.DisplayName;
        _saveTimer.Tick += SaveTimer_Tick;
        _pendingTimer.Tick += PendingTimer_Tick;
        _sessionClock.Tick += (_, _) => { foreach (var vm in SessionsPanel.Items.OfType<SessionVm>()) vm.Tick(); };
        _sessionClock.Start();
        SourceInitialized += (_, _) => DarkTitleBar.Apply(this);

        SetUpConnections();
        LoadSettingsIntoUi();
        ApplySettings();
        ShowRecentView();
        _loading = false;

        ShowNavigation();
        InitializePages();
        HookPower();
        HookUac();
        ApplyUac();
        HookDropBoxVisibility();
        StartAgentSettingsWatch();
        RefreshServiceCard();
        OutcomeCatalog.Changed += OnOutcomeCatalogChanged;
        ShowOutcomeSettingsCard();
        _ = OutcomeCatalog.RefreshAsync(_session.Api);
        DirectRoute.Changed += OnDirectRoute;
        InputInjector.MouseTakenBack += OnMouseTakenBack;
        Closed += (_, _) =>
        {
            OutcomeCatalog.Changed -= OnOutcomeCatalogChanged;
            DirectRoute.Changed -= OnDirectRoute;
            InputInjector.MouseTakenBack -= OnMouseTakenBack;
            _sessionClock.Stop();
        };
        StartColleagues();
        if (_session.IsAdmin)
        {
            RatingsSettingsCard.Visibility = Visibility.Visible;
            _ = LoadRatingSettingsAsync();
        }
        AnnounceHostInfo();
        RefreshRecent();
        Loaded += OnLoaded;
    }

    // The service's agent announces its own; the window hosts with what a signed-in user can offer.
    private void AnnounceHostInfo()
    {
        if (!ServiceAgent.IsRunning)
            RemoteClient.LocalHostInfo = new HostInfo(ServiceMode: false, CanRestart: _session.IsGuest,
                UnattendedEnabled: _settings.UnattendedEnabled, CanSwitchLanguage: true);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (await ServiceHostsThisGuestAsync())
        {
            ShowServiceTakeOver();
        }
        else
        {
            StayOnline = true;
            await ConnectToServerAsync(startup: true);
        }
        if (_leaving) return;
        await StartUpdatesAsync();
        if (_leaving) return;
        await OfferGuestSetupAsync();
        if (!_leaving) OfferServiceUpdate();
    }

    // --- pages and navigation ---

    /// <summary>Shows only the pages this role may use.</summary>
    private void ShowNavigation()
    {
        bool staff = !_session.IsGuest;
        void Show(UIElement nav, bool allowed) => nav.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
        Show(NavGuests, staff);
        Show(NavAdmins, _session.IsSuperAdmin);
        Show(NavCompanies, _session.IsManager);
        Show(NavSupportUsers, _session.IsManager);
        Show(NavReports, staff);
        Show(NavManagement, _session.IsManager);
        Show(NavSessions, staff);
        Show(NavLive, _session.IsAdmin);
        Show(NavChats, true);
        Show(NavReferrals, staff);
        Show(NavOffline, staff);
        Show(NavAudit, _session.IsAdmin);
        Show(NavErrors, _session.IsSuperAdmin);
        Show(NavUpdates, true);
        Show(NavFiles, true);
        Show(NavGuestReport, _session.IsGuest);
    }

    private void InitializePages()
    {
        if (_session.IsSupport) _offlineTimer = new OfflineTimer(_settings, _session.User.Username, QueueSave);
        GuestListPage.Initialize(_session, ConnectToGuest, OnApiError);
        AdminsPage.Initialize(_session, OnApiError);
        CompaniesPage.Initialize(_session, OnApiError);
        SupportUsersPage.Initialize(_session, OnApiError);
        ReportsPage.Initialize(_session, OnApiError);
        ManagementPage.Initialize(_session, OnApiError, _settings, QueueSave);
        SessionHistoryPage.Initialize(_session, OnApiError);
        LiveSessionsPage.Initialize(_session, WatchSessionAsync, OnApiError);
        ChatsPage.Initialize(_session, OnApiError);
        ReferralsPage.Initialize(_session, OnApiError, ShowReferralCount);
        OfflineWorkPage.Initialize(_session, OnApiError, _offlineTimer);
        AuditPage.Initialize(_session, OnApiError);
        ClientErrorsPage.Initialize(_session, OnApiError);
        UpdatesPage.Initialize(_session, OnApiError);
        FilesPage.Initialize(_session);
        GuestReportPage.Initialize(_session, OnApiError);
        if (!_session.IsGuest)
        {
            // The referrals badge stays current while the page is elsewhere.
            _referralTimer.Tick += async (_, _) => await RefreshPageAsync(ReferralsPage);
            _referralTimer.Start();
            _ = RefreshPageAsync(ReferralsPage);
        }
    }

    private void ShowReferralCount(int open)
    {
        ReferralsBadge.Text = Format.Digits(open.ToString());
        ReferralsBadge.Visibility = open > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Nav_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading || sender is not FrameworkElement { Tag: string name }) return;
        FrameworkElement? shown = null;
        foreach (var page in _pages)
        {
            bool on = page.Name == name;
            page.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (on) shown = page;
        }
        ApplyAutoPause();
        if (shown == ViewersPage) FocusSelectedViewer();
        if (shown is IPage shownPage) await RefreshPageAsync(shownPage);
    }

    private async Task RefreshPageAsync(IPage page)
    {
        try { await page.RefreshAsync(); }
        catch (ApiException ex) { OnApiError(ex); }
    }

    // --- the log and the alert bar ---

    private void AddLog(string line)
    {
        LogList.Items.Insert(0, DateTime.Now.ToString("HH:mm:ss") + "  " + line);
        while (LogList.Items.Count > MaxLogLines) LogList.Items.RemoveAt(LogList.Items.Count - 1);
    }

    private void ShowAlert(string text)
    {
        AlertText.Text = text;
        AlertBar.Visibility = Visibility.Visible;
    }

    private void HideAlert() => AlertBar.Visibility = Visibility.Collapsed;

    private void AlertClose_Click(object sender, RoutedEventArgs e) => HideAlert();

    // --- the account ---

    /// <summary>What a page cannot answer itself: a lost sign-in goes back to the sign-in, a version the server no longer takes is sent back.</summary>
    private void OnApiError(ApiException ex)
    {
        if (_leaving) return;
        if (ex.Status == 401) RequestLogout("unauthorized");
        else if (ex.Code == "update_required") _ = HandleUpdateRequiredAsync();
        else ShowAlert(Loc.Api(ex));
    }

    /// <summary>Signs out: the window closes and App shows the sign-in with the reason.</summary>
    private void RequestLogout(string code, string? blockedMessage = null)
    {
        if (_leaving) return;
        LoggedOut = true;
        LogoutNotice = Loc.Reason(code);
        LogoutBlockedMessage = blockedMessage;
        Close();
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        LoggedOut = true;
        Close();
    }

    // --- the main relay link ---

    /// <summary>The main link is being dialled right now.</summary>
    private bool MainRelayDialInProgress => _mainDialing;

    /// <summary>Dials the main link and waits for the relay's welcome; a failure is logged and, while staying online, retried.</summary>
    private async Task ConnectToServerAsync(bool startup = false, bool reconnect = false)
    {
        if (_mainDialing || _leaving || _client.IsConnected) return;
        _mainDialing = true;
        var welcome = _welcome = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!reconnect) SetServerState(ServerState.Connecting);
        WebSocketConnection.RelayHost = _settings.ServerHost;
        try
        {
            await _connections.Connect!(_client).WaitAsync(ConnectTimeout);
            if (await Task.WhenAny(welcome.Task, Task.Delay(ConnectTimeout)) != welcome.Task)
                throw new TimeoutException(Loc.T("Log_NoWelcome"));
        }
        catch (Exception ex) when (ex is IOException or SocketException or WebSocketException or TimeoutException
            or ObjectDisposedException or NotSupportedException or AuthenticationException or ArgumentException)
        {
            if (_leaving) return;
            AddLog(Loc.T("Log_ConnectFailed", ex.Message));
            if (_client.IsConnected) await _client.DisconnectAsync();
            if (_serverState == ServerState.Connecting) SetServerState(ServerState.Offline);
            if (startup || reconnect) ScheduleReconnect();
        }
        finally
        {
            _mainDialing = false;
            if (ReferenceEquals(_welcome, welcome)) _welcome = null;
        }
    }

    /// <summary>Drops the main link and dials it again, for a link that looks up but may not be.</summary>
    private async Task RefreshRelayLinkAsync()
    {
        if (_leaving || _mainDialing || Sessions.Any()) return;
        if (_client.IsConnected) await _client.DisconnectAsync();
        await ConnectToServerAsync(reconnect: true);
    }

    private async void ServerButton_Click(object sender, RoutedEventArgs e)
    {
        switch (_serverState)
        {
            case ServerState.ServiceUnconfirmed:
                await OfferWindowConnectionAsync();
                break;
            case ServerState.Online or ServerState.Connecting:
                StayOnline = false;
                await _client.DisconnectAsync();
                SetServerState(ServerState.Offline);
                break;
            default:
                StayOnline = true;
                await ConnectToServerAsync();
                break;
        }
    }

    private async void RefreshServer_Click(object sender, RoutedEventArgs e)
    {
        if (_serviceTakesOver) ServiceConfig.RequestRefresh();
        else await RefreshRelayLinkAsync();
    }

    /// <summary>Leaving: the main link closes, and the agent takes its status out of the service's files.</summary>
    private async Task SignOutServiceAsync()
    {
        await _client.DisconnectAsync();
        if (!ServiceAgent.IsRunning) return;
        ServiceConfig.PublishRelayStatus(_session.User.Username, false);
        ServiceConfig.PublishRelayHold(_session.User.Username, null);
        ServiceConfig.WriteSessions(Array.Empty<string>());
    }

    private void LogDirectRoute(string? adapter, bool worked) =>
        AddLog(adapter is null ? Loc.T("Log_DirectRouteOff") : Loc.T(worked ? "Log_DirectRoute" : "Log_DirectRouteFailed", adapter));

    // --- the home page ---

    private void RefreshRecent() => RecentList.ItemsSource = _settings.RecentDevices.ToList();

    // The list lays itself out as tiles while that choice is checked.
    private void ShowRecentView() => (_settings.RecentView == "tiles" ? RecentViewTiles : RecentViewList).IsChecked = true;

    private void RecentView_Checked(object sender, RoutedEventArgs e)
    {
        if (!_loading && sender is FrameworkElement { Tag: string mode }) OnRecentViewChanged(mode);
    }

    private void RecentConnect_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: RecentDevice device }) ConnectToGuest(device.Id);
    }

    private void TargetPick_Click(object sender, RoutedEventArgs e)
    {
        if (GuestCompanyPickerDialog.Pick(_session, this) is { } guest) TargetIdBox.Text = guest.Username;
    }

    // The buttons of a session's card.
    private static SessionVm? CardOf(object sender) => (sender as FrameworkElement)?.DataContext as SessionVm;
    private void SessionChat_Click(object sender, RoutedEventArgs e) => CardOf(sender)?.RaiseChat();
    private void SessionSwap_Click(object sender, RoutedEventArgs e) => CardOf(sender)?.RaiseSwap();
    private void SessionSendFile_Click(object sender, RoutedEventArgs e) => CardOf(sender)?.RaiseSendFile();
    private void SessionEnd_Click(object sender, RoutedEventArgs e) => CardOf(sender)?.RaiseEnd();
    private void SessionShow_Click(object sender, RoutedEventArgs e) => CardOf(sender)?.RaiseShow();
    private void SessionPause_Click(object sender, RoutedEventArgs e) => CardOf(sender)?.RaisePause();

    // --- the settings the partials only read ---

    private void ViewerTab_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.ViewerInTab = ViewerTabSwitch.IsChecked == true;
        QueueSave();
    }

    private void AutoPause_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.AutoPauseTabs = AutoPauseSwitch.IsChecked == true;
        ApplyAutoPause();
        QueueSave();
    }

    private void SplashSound_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.SetSplashSound(_session.User.Username, SplashSoundSwitch.IsChecked == true);
        QueueSave();
    }

    // --- pausing and the viewers ---

    private async Task TogglePauseAsync(RemoteClient client)
    {
        _autoPaused.Remove(client);
        await client.SetPausedAsync(!client.IsPaused);
    }

    /// <summary>With auto-pause on, a session whose viewer nobody can see is paused, and resumed when it shows again.</summary>
    private void ApplyAutoPause()
    {
        foreach (var slot in _slots.Values)
        {
            var client = slot.Client;
            if (client.Role != SessionRole.Viewer || client.IsPeerSession || !_session.CanConnect || slot.Viewer is not { } viewer) continue;
            bool hidden = _settings.AutoPauseTabs && !Shown(viewer);
            if (hidden && !client.IsPaused)
            {
                _autoPaused.Add(client);
                _ = client.SetPausedAsync(true);
            }
            else if (!hidden && _autoPaused.Remove(client) && client.IsPaused)
            {
                _ = client.SetPausedAsync(false);
            }
        }

        static bool Shown(ViewerView viewer) =>
            viewer.IsVisible && Window.GetWindow(viewer) is { WindowState: not WindowState.Minimized, IsVisible: true };
    }

    private void FocusSelectedViewer()
    {
        if (_selectedTab?.View is { } view) view.Focus();
    }

    private void CloseViewerTab(ViewerTab tab)
    {
        if (!_viewerTabs.Remove(tab)) return;
        tab.View.StopRecordingNow();
        ViewerTabs.Children.Remove(tab.Header);
        ViewerHost.Children.Remove(tab.View);
        if (ReferenceEquals(_selectedTab, tab))
        {
            _selectedTab = null;
            if (WindowStyle == WindowStyle.None) SetViewerFullscreen(false);
        }
        tab.View.Teardown();
        if (_viewerTabs.Count > 0)
        {
            SelectViewerTab(_viewerTabs[_viewerTabs.Count - 1]);
        }
        else
        {
            NavViewers.Visibility = Visibility.Collapsed;
            if (NavViewers.IsChecked == true) NavHome.IsChecked = true;
        }
    }

    private void CloseAllViewerTabs()
    {
        foreach (var tab in _viewerTabs.ToList()) CloseViewerTab(tab);
    }

    /// <summary>A viewer in a tab goes full screen with the whole window: no navigation, no tabs.</summary>
    private void SetViewerFullscreen(bool on)
    {
        var navigation = (FrameworkElement)NavHome.Parent;
        if (on)
        {
            _beforeFullscreen = WindowState;
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            Topmost = true;
        }
        else
        {
            Topmost = false;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            WindowState = _beforeFullscreen;
        }
        navigation.Visibility = ViewerTabs.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
    }

    private sealed partial class Slot
    {
        /// <summary>In a session or being asked for one: ending it is part of leaving.</summary>
        public bool BusyClient => Client.Role.HasValue;
    }
}
