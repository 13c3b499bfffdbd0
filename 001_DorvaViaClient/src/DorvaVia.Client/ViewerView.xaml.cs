using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DorvaVia.Client.Capture;
using DorvaVia.Client.Capture.Video;
using DorvaVia.Client.Compat;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Input;
using DorvaVia.Client.Services;
using DorvaVia.Core.Protocol;
using Clock = DorvaVia.Client.Compat.Clock;
using RemoteButton = DorvaVia.Core.Protocol.MouseButton;

namespace DorvaVia.Client
{
    /// <summary>
    /// One remote picture, shown as a tab inside a host window (<see cref="IViewerHost"/>).
    /// Keyboard and mouse input is forwarded only while this view holds focus and the remote
    /// screen is usable.
    ///
    /// <para>The toolbar holds a Files dropdown and a Tools dropdown, and latency/time/transfer
    /// status lives on a bar kept apart from them.</para>
    /// </summary>
    public partial class ViewerView : UserControl
    {
        private const long MaxQueuedBytes = 192L * 1024 * 1024;
        private long _queuedBytes;
        private int _pictureFaults;

        // TCP carries frames in order, but they do not resize or move the picture by themselves.
        // Unchanged lines and whole unchanged stripes stay out of the wire, so a painted patch may
        // be stacked above one that never left the other PC. Keep the run it belongs to and paint
        // the whole run at once when its final line arrives.
        private const int MaxPendingPatches = 64;

        private readonly RemoteClient _client;

        // A skipped patch leaves a hole in the picture. Ignore patches until a full frame
        // is painted, then redraw from scratch. Pieces of a frame stay together.
        private bool _awaitingFullFrame;
        private readonly ConcurrentQueue<Patch> _patches = new();
        private readonly List<Patch> _pending = [];
        private readonly DispatcherTimer _pendingTimeout = new() { Interval = TimeSpan.FromSeconds(2) };
        private int _frameEpochSeen;
        private int _drainScheduled;
        private WriteableBitmap? _bitmap;

        private readonly HashSet<Key> _held = [];
        private readonly HashSet<int> _heldMouse = [];   // RemoteButton values
        private readonly DispatcherTimer _hideToolbar = new() { Interval = TimeSpan.FromMilliseconds(1800) };
        private readonly DispatcherTimer _hideTransfer = new() { Interval = TimeSpan.FromSeconds(8) };
        private bool _fullscreen;
        private bool _reportedLooking = true;
        private readonly DispatcherTimer _elapsedTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        private DateTime _connectedSinceUtc = DateTime.UtcNow;
        private readonly bool _observeOnly;
        private readonly bool _viewOnly;
        private Window? _hostWindow;
        private readonly List<Action> _unhook = [];
        private H264Receiver? _h264;
        private bool _h264Broken;
        private bool _swapWaiting;
        private RemoteScreenState? _shownScreenState;

        /// <summary>The host's recording choices, or <c>null</c> without one.</summary>
        private RecordingOptions? _recording;

        /// <summary>The recorder writing a local copy, or <c>null</c> when not recording.</summary>
        private ScreenRecorder? _recorder;

        /// <summary>The source choice for a recording that has not begun yet.</summary>
        private RecordingSourceDialog? _recordSetup;

        /// <summary>Shows how long a recording has run, outside the capture window.</summary>
        private RecordingStatusWindow? _recordStatus;

        /// <summary>The file copy Stop is waiting on, which has to finish before the session ends.</summary>
        private Task<IReadOnlyList<string>>? _recordSave;

        private readonly RecordingWatermark _watermark = new();
        private readonly DispatcherTimer _recordTick = new() { Interval = TimeSpan.FromMilliseconds(125) };
        private readonly DispatcherTimer _recordCheck = new() { Interval = TimeSpan.FromSeconds(60) };
        private int _paintVersion;
        private int _recordedVersion = -1;
        private long _recordedPointerKey = -1;
        private long _watermarkSecond = -1;
        private bool _recordBusy;
        private bool _recordChecking;
        private bool _recordClosing;
        private bool _shellFinishingRecording;

        // Recording your own screen is handled by the window showing this viewer's **Record my screen**
        // button. It stays away from here to keep the viewer free of the capture graph.
        private Func<Window, Task>? _recordOwnScreen;

        /// <summary>Where the control computer's pointer is on the shared screen, or <c>null</c> when it is not shown.</summary>
        private (int X, int Y)? _localPointer;
        private int _localPointerVersion;

        public string WindowTitle { get; }
        public string TabTitle { get; }
        public bool IsClosed { get; private set; }
        public IViewerHost? Host { get; set; }
        public event EventHandler? Closed;

        public void Close()
        {
            Host?.CloseHost();
        }

        public void Activate()
        {
            Host?.ActivateHost();
        }

        public Action? TextClipboardActivated { get; set; }
        public Action<InputEvent, bool>? TextClipboardInput { get; set; }

        internal void ActivateTextClipboard()
        {
            if (!_observeOnly && !IsClosed)
                TextClipboardActivated?.Invoke();
        }

        public void Teardown()
        {
            if (IsClosed)
                return;
            IsClosed = true;

            ReleaseHeldKeys();
            _client.FrameReceived -= OnFrame;
            _client.ScreenStateChanged -= OnScreenStateChanged;
            _client.MonitorsChanged -= OnMonitorsChanged;
            _client.PeerHostInfoChanged -= OnHostInfoChanged;
            _client.ViewerScaleChanged -= OnViewerScaleChanged;
            InputLanguageManager.Current.InputLanguageChanged -= OnInputLanguageChanged;
            _fileBrowser?.Close();
            _client.FileRequestDeclined -= OnFileRequestDeclined;

            StopRecordingNow();
            RecordOwnScreen = null;

            _h264?.Dispose();
            while (_patches.TryDequeue(out var queued))
                Discard(queued);
            ClearPending();
            _client.Files.Changed -= OnFileChanged;
            _hideToolbar.Stop();
            _hideTransfer.Stop();
            _elapsedTimer.Stop();
            _dragWatch.Stop();
            foreach (var remove in _unhook)
                remove();
            _unhook.Clear();
            Screen.Source = null;   // let go of the bitmap
            _bitmap = null;

            Closed?.Invoke(this, EventArgs.Empty);
        }

        public ViewerView(RemoteClient client, string peerName, bool observeOnly = false, bool viewOnly = false)
        {
            InitializeComponent();
            HookMenu(FilesMenuButton, SendFileButton, RequestFileButton);
            HookMenu(ToolsMenuButton, SwapButton, LockMouseButton, OwnRecordButton, RecordButton,
                LanguageButton, RestartButton);
            _observeOnly = observeOnly;
            _viewOnly = viewOnly;
            Toolbar.IsVisibleChanged += (_, _) =>
            {
                UpdateClockChip();
                UpdateToolbarHandle();
            };
            WindowTitle = Format.Digits(Loc.T(observeOnly ? "Observe_Title"
                : viewOnly ? "Viewer_PeerTitle" : "Viewer_Title", peerName));
            if (viewOnly)
            {
                SwapButton.Visibility = Visibility.Collapsed;
                LockMouseButton.Visibility = Visibility.Collapsed;
                PauseButton.Visibility = Visibility.Collapsed;
                RecordButton.Visibility = Visibility.Collapsed;
                ViewOnlyText.Visibility = Visibility.Visible;
                Screen.Cursor = Cursors.Arrow;
            }
            TabTitle = observeOnly ? Loc.T("Observe_Label", peerName) : peerName;
            PeerText.Text = TabTitle;
            if (observeOnly)
            {
                // Watching is the whole point: choices that would change the session are withheld
                // rather than left where a click would quietly do nothing.
                ChatButton.Visibility = Visibility.Collapsed;
                SwapButton.Visibility = Visibility.Collapsed;
                SendFileButton.Visibility = Visibility.Collapsed;
                RequestFileButton.Visibility = Visibility.Collapsed;
                LockMouseButton.Visibility = Visibility.Collapsed;
                // **Stop watching** says what the button actually does here, which is letting go
                // and carrying on yourself.
                DisconnectButton.Content = Loc.T("Observe_Stop");
                ScreenHost.AllowDrop = false;
                Screen.Cursor = Cursors.Arrow;
            }
            _client = client;
            _frameEpochSeen = client.FrameEpoch;
            _client.ScreenStateChanged += OnScreenStateChanged;
            _client.FrameReceived += OnFrame;
            _client.Files.Changed += OnFileChanged;
            _client.MonitorsChanged += OnMonitorsChanged;
            _client.PeerHostInfoChanged += OnHostInfoChanged;
            _client.ViewerScaleChanged += OnViewerScaleChanged;
            InputLanguageManager.Current.InputLanguageChanged += OnInputLanguageChanged;
            _client.FileRequestDeclined += OnFileRequestDeclined;
            UpdateMonitors();
            UpdateRestart();
            UpdateScreenState();
            _pendingTimeout.Tick += (_, _) => RequireFreshPicture();
            _hideToolbar.Tick += (_, _) =>
            {
                _hideToolbar.Stop();
                if (_fullscreen && !MenuOpen)
                    Toolbar.Visibility = Visibility.Collapsed;
            };
            _hideTransfer.Tick += (_, _) =>
            {
                _hideTransfer.Stop();
                TransferText.Visibility = Visibility.Collapsed;
            };
            _recordTick.Tick += (_, _) => RecordTick();
            _recordCheck.Tick += async (_, _) => await RecheckRecordingAsync();
            // Losing keyboard focus releases held keys so nothing stays pressed on the remote PC.
            LostKeyboardFocus += (_, e) =>
            {
                if (e.NewFocus is not DependencyObject target || !IsAncestorOf(target))
                    ReleaseHeldKeys();
            };
            IsVisibleChanged += (_, _) =>
            {
                if (!IsVisible)
                    ReleaseHeldKeys();

                ReportLooking();
            };

            // Capture can be lost outside the picture. Release the buttons here only if any are
            // still held; buttons that already came up leave nothing.
            Screen.LostMouseCapture += (_, _) =>
            {
                if (_heldMouse.Count > 0)
                    ReleaseHeldButtons();
            };

            Loaded += (_, _) =>
            {
                _hostWindow = Window.GetWindow(this);
                if (_hostWindow != null)
                {
                    _hostWindow.Deactivated += Window_Deactivated;
                    _hostWindow.StateChanged += HostWindow_StateChanged;
                    _elevatedDrop?.Dispose();
                    _elevatedDrop = ElevatedDrop.Attach(_hostWindow, OnElevatedDrop);
                }

                if (!_observeOnly && !IsClosed)
                    _dragWatch.Start();

                ReportLooking();
            };
            Unloaded += (_, _) =>
            {
                if (_hostWindow != null)
                {
                    _hostWindow.Deactivated -= Window_Deactivated;
                    _hostWindow.StateChanged -= HostWindow_StateChanged;
                }

                _elevatedDrop?.Dispose();
                _elevatedDrop = null;
                _hostWindow = null;
                _dragWatch.Stop();
            };
            _dragWatch.Tick += (_, _) => WatchDrag();
        }

        private void HostWindow_StateChanged(object? sender, EventArgs e)
        {
            ReportLooking();
        }


        /// <summary>
        /// Tells the remote computer whether anyone here is looking at the picture: the view has to
        /// be visible and its window not minimised, or a recording has to be running. Nothing is
        /// sent unless that answer changes, so this may be called wherever it might.
        /// </summary>
        private void ReportLooking()
        {
            if (_observeOnly || IsClosed)
                return;

            var visible = _recorder != null ||
                          (IsVisible && _hostWindow?.WindowState != WindowState.Minimized);
            if (visible == _reportedLooking)
                return;

            _reportedLooking = visible;
            _client.ReportViewVisibleAsync(visible);
        }


        public void StartElapsed(DateTime? startedUtc = null)
        {
            if (_observeOnly || IsClosed)
                return;

            _connectedSinceUtc = startedUtc ?? DateTime.UtcNow;
            _elapsedTimer.Tick -= ElapsedTick;
            _elapsedTimer.Tick += ElapsedTick;
            ElapsedTick(null, EventArgs.Empty);
            _elapsedTimer.Start();
        }

        private void ElapsedTick(object? sender, EventArgs e)
        {
            var elapsed = DateTime.UtcNow - _connectedSinceUtc;
            if (elapsed < TimeSpan.Zero)
                elapsed = TimeSpan.Zero;
            var text = elapsed.TotalHours >= 1
                ? elapsed.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
                : elapsed.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
            ElapsedText.Text = Loc.T("Viewer_Elapsed", text);
            ElapsedText.Visibility = Visibility.Visible;
            UpdateClockChip();
        }

        public void UpdateTimeLeft(string text)
        {
            TimeText.Text = text;
            TimeText.Visibility = Visibility.Visible;
            UpdateClockChip();
        }

        private void UpdateClockChip()
        {
            var parts = new[] { ElapsedText, TimeText }
                .Where(t => t.Visibility == Visibility.Visible && t.Text.Length > 0)
                .Select(t => t.Text);
            ClockChipText.Text = string.Join("   ·   ", parts);
            ClockChip.Visibility = _fullscreen &&
                                   Toolbar.Visibility != Visibility.Visible &&
                                   ClockChipText.Text.Length > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public event Action? RestartClicked;

        /// <summary>
        /// The host's answer arrives a moment after the picture does, so this reaches back here
        /// from whichever thread handed it over and applies it on this viewer's own.
        /// </summary>
        private void OnHostInfoChanged()
        {
            Dispatcher.InvokeAsync(UpdateRestart);
        }

        /// <summary>
        /// Shows **Restart remote** and language switching only when the host says it can do them,
        /// and never for an observing or view-only viewer.
        /// </summary>
        private void UpdateRestart()
        {
            var usable = !_observeOnly && !_viewOnly;
            RestartButton.Visibility = _client.PeerHostInfo?.CanRestart == true && usable
                ? Visibility.Visible
                : Visibility.Collapsed;

            LanguageButton.Visibility = _client.PeerHostInfo?.CanSwitchLanguage == true && usable
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void Restart_Click(object sender, RoutedEventArgs e)
        {
            if (!CanUseRemote)
                return;

            RestartClicked?.Invoke();
        }

        private async void OnInputLanguageChanged(object? sender, InputLanguageEventArgs e)
        {
            if (!CanUseRemote || _observeOnly || _viewOnly || !IsKeyboardFocusWithin || e.NewLanguage == null)
                return;

            try
            {
                await _client.SendSetLanguageAsync(e.NewLanguage.Name);
            }
            catch (Exception exception) when (exception is IOException or SocketException or WebSocketException or ObjectDisposedException)
            {
                // The next frame or input error updates the visible connection state.
            }
        }

        private async void Language_Click(object sender, RoutedEventArgs e)
        {
            if (!CanUseRemote)
                return;

            try
            {
                await _client.SendNextLanguageAsync();
            }
            catch (Exception exception) when (exception is IOException or SocketException or WebSocketException or ObjectDisposedException)
            {
                // The next frame or input error updates the visible connection state.
            }
        }

        // ---- Toolbar menus ------------------------------------------------

        private bool MenuOpen =>
            FilesPopup.IsOpen || ToolsPopup.IsOpen || DestinationScaleButton.ContextMenu?.IsOpen == true;

        private void OnViewerScaleChanged()
        {
            Dispatcher.InvokeAsync(UpdateViewerScale);
        }

        private void UpdateViewerScale()
        {
            DestinationScaleButton.Visibility = !IsClosed && !_observeOnly &&
                                               _client.ViewerScaleTarget != null
                ? Visibility.Visible
                : Visibility.Collapsed;
            DestinationScaleButton.Content =
                $"{Loc.T("Scale_Destination")}  {ViewerScaleMenu.Label(_client.ViewerScale)}";
        }

        private void DestinationScale_Click(object sender, RoutedEventArgs e)
        {
            if (IsClosed || _observeOnly || _client.ViewerScaleTarget is not { } target)
                return;

            var menu = ViewerScaleMenu.For(DestinationScaleButton);
            ViewerScaleMenu.AddLevels(menu, _client.ViewerScale, level =>
            {
                if (!IsClosed)
                    _client.SelectViewerScale(target, level);
            });
            DestinationScaleButton.ContextMenu = menu;
            menu.Closed += delegate
            {
                DestinationScaleButton.ContextMenu = null;
                if (_fullscreen && !IsClosed && Toolbar.Visibility == Visibility.Visible)
                    ShowToolbarBriefly();
            };
            menu.IsOpen = true;
        }

        /// <summary>A menu button shows only while at least one of its items does.</summary>
        private void HookMenu(Button menuButton, params Button[] items)
        {
            var visibility = DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, typeof(Button));

            void Update() => menuButton.Visibility = items.Any(i => i.Visibility == Visibility.Visible)
                ? Visibility.Visible
                : Visibility.Collapsed;

            EventHandler changed = (_, _) => Update();
            foreach (var item in items)
            {
                visibility.AddValueChanged(item, changed);
                _unhook.Add(() => visibility.RemoveValueChanged(item, changed));
            }
            Update();
        }

        // A ribbon button doubles as its own dropdown: the first press opens, a second press of
        // the same button closes (the popup is light-dismiss, which fires once for that press).
        // The stamp holds the moment a popup closed so that second press does not reopen it.
        private void Menu_Click(object sender, RoutedEventArgs e)
        {
            var popup = sender == FileOptions || sender == FilesMenuButton ? FilesPopup : ToolsPopup;
            var other = popup == FilesPopup ? ToolsPopup : FilesPopup;
            other.IsOpen = false;
            if (popup.Tag is DateTime closed && (DateTime.UtcNow - closed).TotalMilliseconds < 250)
                return;
            popup.IsOpen = true;
        }

        /// <summary>Picking a choice inside a popup lowers its button, so the panel must close here too.</summary>
        private void Menu_ItemClick(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is not Button)
                return;

            FilesPopup.IsOpen = false;
            ToolsPopup.IsOpen = false;
        }

        private void Menu_Closed(object? sender, EventArgs e)
        {
            if (sender is Popup popup)
                popup.Tag = DateTime.UtcNow;

            if (_fullscreen && !MenuOpen && Toolbar.Visibility == Visibility.Visible)
                ShowToolbarBriefly();
        }

        // ---- Multiple remote monitors -------------------------------------

        private void OnMonitorsChanged()
        {
            Dispatcher.InvokeAsync(UpdateMonitors);
        }

        private void UpdateMonitors()
        {
            var monitors = _client.HostMonitors;
            MonitorButton.Visibility = monitors.Count > 1 && !_observeOnly ? Visibility.Visible : Visibility.Collapsed;
            var selected = _client.SelectedMonitor;
            MonitorText.Text = selected == -1
                ? Loc.T("Monitor_All")
                : Loc.T("Monitor_Number", selected + 1);
        }

        private void Monitor_Click(object sender, RoutedEventArgs e)
        {
            if (!CanUseRemote)
                return;

            var menu = new ContextMenu { PlacementTarget = MonitorButton, Placement = PlacementMode.Bottom };
            var selected = _client.SelectedMonitor;
            foreach (var remote in _client.HostMonitors)
            {
                var index = remote.Index;
                var item = new MenuItem
                {
                    Header = Format.Digits(Loc.T("Monitor_Item",
                        remote.Index + 1, remote.Width, remote.Height,
                        remote.IsPrimary ? Loc.T("Monitor_Primary") : "")),
                    IsCheckable = true,
                    IsChecked = selected == index
                };
                item.Click += async (_, _) =>
                {
                    if (CanUseRemote)
                        await _client.SelectMonitorAsync(index);
                };
                menu.Items.Add(item);
            }

            var all = new MenuItem
            {
                Header = Loc.T("Monitor_All"),
                IsCheckable = true,
                IsChecked = selected == -1
            };
            all.Click += async (_, _) =>
            {
                if (CanUseRemote)
                    await _client.SelectMonitorAsync(-1);
            };
            menu.Items.Add(new Separator());
            menu.Items.Add(all);

            menu.IsOpen = true;
        }

        // ---- Chat ----------------------------------------------------------

        public event Action? ChatRequested;
        public event Action? SwapClicked;

        /// <summary>Whether this viewer is closing because of a swap.</summary>
        public bool ClosingForSwap { get; set; }

        private void Chat_Click(object sender, RoutedEventArgs e)
        {
            // Reading the conversation marks it read — the dot exists to say there is something
            // here you have not looked at yet, and opening it is the looking.
            UnreadDot.Visibility = Visibility.Collapsed;
            ChatRequested?.Invoke();
        }

        private void Swap_Click(object sender, RoutedEventArgs e)
        {
            if (!CanUseRemote)
                return;

            SwapClicked?.Invoke();
        }

        /// <summary>Whether messages arrived while this viewer was not in front.</summary>
        public void SetUnread(bool unread)
        {
            UnreadDot.Visibility = unread ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Whether a swap has been asked for and is waiting for an answer; the swap button stays off meanwhile.</summary>
        public void SetSwapWaiting(bool waiting)
        {
            _swapWaiting = waiting;
            SwapButton.IsEnabled = CanUseRemote && !waiting;
            SwapButton.ToolTip = Loc.T(waiting ? "Swap_Waiting" : "Tip_Swap");
        }

        // ---- Fullscreen ----------------------------------------------------

        private void Fullscreen_Click(object sender, RoutedEventArgs e)
        {
            ToggleFullscreen();
        }

        public void ToggleFullscreen() => SetFullscreen(!_fullscreen);

        public bool IsFullscreen => _fullscreen;

        private void SetFullscreen(bool on)
        {
            if (on == _fullscreen)
                return;
            _fullscreen = on;
            Host?.ApplyFullscreen(on);
            UpdateClockChip();

            if (on)
            {
                // The picture takes both rows and the bar lies over its top edge, hidden at rest.
                Grid.SetRow(ScreenHost, 0);
                Grid.SetRowSpan(ScreenHost, 2);
                Grid.SetRowSpan(Toolbar, 2);
                Toolbar.VerticalAlignment = VerticalAlignment.Top;
                Toolbar.Visibility = Visibility.Collapsed;
            }
            else
            {
                _hideToolbar.Stop();
                Grid.SetRow(ScreenHost, 1);
                Grid.SetRowSpan(ScreenHost, 1);
                Grid.SetRowSpan(Toolbar, 1);
                Toolbar.VerticalAlignment = VerticalAlignment.Stretch;
                Toolbar.Visibility = Visibility.Visible;
            }

            UpdateToolbarHandle();
            FullscreenText.Text = Loc.T(on ? "Viewer_ExitFullscreen" : "Viewer_Fullscreen");
            FullscreenIcon.Text = on ? "\uE73F" : "\uE740";
        }

        private void RevealToolbar_Click(object sender, RoutedEventArgs e)
        {
            ShowToolbarBriefly();
        }

        private void UpdateToolbarHandle()
        {
            RevealToolbar.Visibility = _fullscreen && Toolbar.Visibility != Visibility.Visible
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void ShowToolbarBriefly()
        {
            Toolbar.Visibility = Visibility.Visible;
            _hideToolbar.Stop();
            _hideToolbar.Start();
        }

        private void View_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            PointerMoved(e.GetPosition(this).Y);
        }

        /// <summary>
        /// While the bar shows in full screen, it hides a moment after the pointer leaves it,
        /// unless a menu is open.
        /// </summary>
        /// <param name="y">Pointer distance below the top of the viewer.</param>
        internal void PointerMoved(double y)
        {
            if (!_fullscreen)
                return;

            if (Toolbar.Visibility == Visibility.Visible)
            {
                _hideToolbar.Stop();

                // An open menu keeps the bar in place.
                if (y > Toolbar.ActualHeight + 8 && !MenuOpen)
                    _hideToolbar.Start();
            }
        }

        private void OnFrame(FramePacket packet)
        {
            var epoch = _client.FrameEpoch;
            if (packet.Codec == FrameCodec.H264)
            {
                OnH264Frame(packet, epoch);
                return;
            }

            // Decoded patches must not pile up while the UI thread is busy; wait here until the
            // painter has caught up.
            WaitForPainter();

            byte[]? pixels = null;
            try
            {
                var full = JpegEncoder.Decode(packet.Data);
                var converted = new FormatConvertedBitmap(full, PixelFormats.Bgr32, null, 0);
                var stride = converted.PixelWidth * 4;
                pixels = System.Buffers.ArrayPool<byte>.Shared.Rent(stride * converted.PixelHeight);
                converted.CopyPixels(pixels, stride, 0);

                var frame = new Patch(
                    packet.Width, packet.Height,
                    new Int32Rect(packet.X, packet.Y, converted.PixelWidth, converted.PixelHeight),
                    pixels, Last: !packet.MoreFollows, Pooled: true,
                    FullFrame: !packet.MoreFollows && packet.X == 0 && packet.Y == 0
                               && converted.PixelWidth == packet.Width
                               && converted.PixelHeight == packet.Height,
                    Epoch: epoch);
                pixels = null;
                EnqueuePatch(frame);
            }
            catch (Exception ex)
            {
                if (pixels != null)
                    System.Buffers.ArrayPool<byte>.Shared.Return(pixels);
                PictureFault("decode", ex);
                EnqueuePatch(new Patch(0, 0, Int32Rect.Empty, Array.Empty<byte>(), Last: true, Fault: true, Epoch: epoch));
            }
        }

        private void EnqueuePatch(Patch patch)
        {
            Interlocked.Add(ref _queuedBytes, patch.Bytes);
            if (IsClosed)
            {
                Discard(patch);
                return;
            }

            _patches.Enqueue(patch);
            SchedulePaint();
        }

        private void SchedulePaint()
        {
            if (Interlocked.Exchange(ref _drainScheduled, 1) != 0)
                return;

            // Painting runs at Input priority.
            _ = Dispatcher.InvokeAsync(DrainPatches, DispatcherPriority.Input);
        }

        private void WaitForPainter()
        {
            if (Dispatcher.CheckAccess())
                return;
            while (Interlocked.Read(ref _queuedBytes) > MaxQueuedBytes && !IsClosed)
                Thread.Sleep(15);
        }

        private void Discard(Patch patch)
        {
            ReleasePatch(patch);
            if (patch.Frames > 0)
                Acknowledge(patch.Frames, patch.Epoch);
        }

        private void ReleasePatch(Patch patch)
        {
            Interlocked.Add(ref _queuedBytes, -patch.Bytes);
            if (patch.Pooled)
                System.Buffers.ArrayPool<byte>.Shared.Return(patch.Pixels);
        }

        private void ClearPending()
        {
            _pendingTimeout.Stop();
            foreach (var waiting in _pending)
                Discard(waiting);
            _pending.Clear();
        }

        private void RequireFreshPicture(int? epoch = null)
        {
            var attemptedEpoch = epoch ?? (_pending.Count > 0 ? _pending[0].Epoch : _client.FrameEpoch);
            ClearPending();
            if (IsClosed || attemptedEpoch != _client.FrameEpoch)
                return;
            _awaitingFullFrame = true;
            // Report the fault and ask the host for one fresh whole frame.
            _client.ReportPictureFault(attemptedEpoch);
            _client.RequestFreshPictureAsync();
        }

        private void PictureFault(string where, Exception e)
        {
            // A broken picture arrives on every frame once it starts; keep a handful of examples
            // so the report says what went wrong, rather than burying it under the same line.
            if (Interlocked.Increment(ref _pictureFaults) <= 3)
                CrashLog.Write($"viewer {where}", e, false);
            if (e is OutOfMemoryException)
                GC.Collect();
        }

        // One H.264 packet can put out several pictures. Count how many came out, and hand the
        // frame-pressure counter one count for the packet rather than one for each picture.
        private int _unitPictures;
        private int _unitEpoch;

        private void OnH264Frame(FramePacket packet, int epoch)
        {
            if (_h264Broken)
            {
                // Still gives the host's frame-pressure counter back its credit.
                Acknowledge(1, epoch);
                return;
            }

            WaitForPainter();
            _unitPictures = 0;
            _unitEpoch = epoch;
            try
            {
                if (_h264 == null)
                {
                    var receiver = H264Receiver.TryCreate()
                                   ?? throw new InvalidOperationException("No H.264 decoder on this PC.");
                    receiver.Picture += (pixels, width, height) =>
                        EnqueuePatch(new Patch(width, height, new Int32Rect(0, 0, width, height), pixels,
                            Last: true, Pooled: true, Frames: _unitPictures++ == 0 ? 1 : 0,
                            FullFrame: true, Epoch: _unitEpoch));
                    _h264 = receiver;
                }
                _h264.Decode(packet.Data, packet.Width, packet.Height);

                // Nothing came out (SPS/PPS only, or a partial picture). No picture was later
                // painted, so give the credit back here rather than stalling the host.
                if (_unitPictures == 0)
                    Acknowledge(1, epoch);
            }
            catch (Exception ex)
            {
                _h264Broken = true;
                // The decoder stays off for this viewer; the host is told why.
                if (ex is OutOfMemoryException)
                    GC.Collect();
                if (!_observeOnly)
                    _client.ReportH264DecodeFailure(ex.Message);
                if (_unitPictures == 0)
                    Acknowledge(1, epoch);
            }
        }

        private void DrainPatches()
        {
            try
            {
                PaintAvailable();
            }
            finally
            {
                Interlocked.Exchange(ref _drainScheduled, 0);
                if (!_patches.IsEmpty)
                    SchedulePaint();
            }
        }

        private void PaintAvailable()
        {
            // Yield after a few milliseconds so input and other dispatcher work can run;
            // the remainder stays queued and SchedulePaint picks it up again.
            var stopwatch = Stopwatch.StartNew();
            var first = true;
            while ((first || stopwatch.ElapsedMilliseconds < 8) && _patches.TryDequeue(out var patch))
            {
                first = false;
                if (IsClosed || patch.Epoch != _client.FrameEpoch)
                {
                    Discard(patch);
                    continue;
                }

                // A stream of unchanged patches is still healthy even though none is a full frame.
                // Realign only when a new connection generation appears.
                if (_frameEpochSeen != patch.Epoch)
                {
                    _frameEpochSeen = patch.Epoch;
                    _awaitingFullFrame = true;
                    ClearPending();
                }

                if (patch.Fault)
                {
                    Discard(patch);
                    RequireFreshPicture(patch.Epoch);
                    continue;
                }
                if (_awaitingFullFrame && !patch.FullFrame)
                {
                    Discard(patch);
                    continue;
                }
                if (patch.FullFrame)
                    ClearPending();

                // The first piece of an unfinished run starts its timeout.
                if (_pending.Count == 0 && !patch.Last)
                    _pendingTimeout.Start();

                _pending.Add(patch);

                if (!patch.Last)
                {
                    // A run that grows too long without ending is dropped.
                    if (_pending.Count >= MaxPendingPatches)
                        RequireFreshPicture(patch.Epoch);
                    continue;
                }
                _pendingTimeout.Stop();

                // The whole run is in hand, so paint it here in one pass — a partial frame
                // need never appear on screen. Every piece is still counted and released,
                // so the host's queue bookkeeping stays right even after a failure.
                var failed = false;
                var parts = 0;
                var painted = false;
                var fullRunPainted = false;
                foreach (var part in _pending)
                {
                    parts += part.Frames;
                    try
                    {
                        if (!failed)
                        {
                            Paint(part);
                            painted = true;
                            fullRunPainted |= part.FullFrame;
                        }
                    }
                    catch (Exception failure)
                    {
                        PictureFault("paint", failure);
                        failed = true;
                    }
                    finally
                    {
                        ReleasePatch(part);
                    }
                }

                _pending.Clear();
                if (failed)
                {
                    RequireFreshPicture(patch.Epoch);
                }
                else
                {
                    // This run is whole ("last" always terminates one), so the picture is
                    // complete exactly now.
                    if (patch.FullFrame)
                        _awaitingFullFrame = false;
                    if (painted)
                    {
                        // The recorder copies the picture only after it has changed.
                        _paintVersion++;
                        _client.ReportPicturePainted(fullRunPainted, patch.Epoch);
                    }
                }
                if (parts > 0)
                    Acknowledge(parts, patch.Epoch);
            }
        }

        /// <summary>
        /// Blit one patch at its offset — this is the whole of the composing work.
        /// Runs on this viewer's own dispatcher, one call per patch.
        /// </summary>
        private void Paint(Patch piece)
        {
            if (IsClosed)
                return;
            if (_bitmap is null || _bitmap.PixelWidth != piece.Width || _bitmap.PixelHeight != piece.Height)
            {
                _bitmap = new WriteableBitmap(piece.Width, piece.Height, 96, 96,
                    PixelFormats.Bgr32, null);
                Screen.Source = _bitmap;
                WaitingText.Visibility = Visibility.Collapsed;
            }

            _bitmap.WritePixels(piece.Rect, piece.Pixels, piece.Rect.Width * 4, 0);
        }

        private bool CanUseRemote => !IsClosed && !_client.IsRecovering && _client.ScreenState == RemoteScreenState.Live;

        private void OnScreenStateChanged()
        {
            Dispatcher.InvokeAsync(UpdateScreenState);
        }

        private void UpdateScreenState()
        {
            if (IsClosed)
                return;

            UpdateViewerScale();
            var state = _client.ScreenState;
            var canUse = CanUseRemote;
            // The first state shown does not drop frames; a real change after the viewer has
            // shown a state gets the full freeze treatment.
            if (!canUse && _shownScreenState != state)
            {
                ReleaseHeldKeys();
                if (_shownScreenState != null)
                {
                    _awaitingFullFrame = true;
                    while (_patches.TryDequeue(out var queued))
                        Discard(queued);
                    ClearPending();
                }
            }
            _shownScreenState = state;

            // Reconnecting or missing capture is not a held-over picture. Reveal the explanation
            // instead of leaving a tiny, easily missed status label over a blank capture image.
            WaitingText.Visibility = Visibility.Collapsed;
            ScreenStatusOverlay.Visibility = canUse ? Visibility.Collapsed : Visibility.Visible;
            ScreenStatusText.Text = Loc.T(state switch
            {
                RemoteScreenState.LocalConnectionLost => "Viewer_ScreenOwnLinkLost",
                RemoteScreenState.PeerConnectionLost => "Viewer_ScreenPeerLinkLost",
                RemoteScreenState.Restoring => "Viewer_ScreenRestoring",
                RemoteScreenState.CaptureUnavailable => "Viewer_ScreenUnavailable",
                RemoteScreenState.Stalled => "Viewer_ScreenStalled",
                _ => "Viewer_Waiting"
            });
            ScreenStatusHint.Text = Loc.T(state == RemoteScreenState.Waiting
                ? "Viewer_ScreenWaitingHint"
                : "Viewer_ScreenRecoveryHint");
            Screen.IsHitTestVisible = canUse;
            ScreenHost.AllowDrop = canUse && !_observeOnly;
            FilesMenuButton.IsEnabled = SendFileButton.IsEnabled = RequestFileButton.IsEnabled = canUse;
            SwapButton.IsEnabled = canUse && !_swapWaiting;
            LockMouseButton.IsEnabled = canUse;
            MonitorButton.IsEnabled = PauseButton.IsEnabled = canUse;
            LanguageButton.IsEnabled = RestartButton.IsEnabled = canUse;

            if (!canUse)
            {
                ToolsPopup.IsOpen = FilesPopup.IsOpen = false;
                DropOverlay.Visibility = Visibility.Collapsed;
            }
        }

        public void SetLink(int ownLevel, int ownRttMs, int peerLevel, int peerRttMs)
        {
            LinkPanel.Visibility = _observeOnly ? Visibility.Collapsed : Visibility.Visible;
            OwnBars.Level = ownLevel;
            PeerBars.Level = peerLevel;
            LinkPanel.ToolTip = Loc.T("Link_Tip", ownRttMs, peerRttMs);
        }

        public event Action? PauseClicked;

        /// <summary>Whether the other participant currently allows a pause. This viewer owns only voluntary pause.</summary>
        public bool CanPause
        {
            set => PauseButton.Visibility = value && !_observeOnly && !_viewOnly ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            if (!CanUseRemote)
                return;

            PauseClicked?.Invoke();
        }

        /// <summary>A steady blink that costs nothing while the picture is flowing.</summary>
        private static void Blink(UIElement element, bool on)
        {
            element.BeginAnimation(UIElement.OpacityProperty, on
                ? new DoubleAnimation(1, 0.25, TimeSpan.FromMilliseconds(550))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever
                }
                : null);
        }

        public void SetPaused(bool paused)
        {
            // Two cues, neither of them covering the remote screen: a badge and a thin strip.
            PausedBadge.Visibility = PausedStrip.Visibility = paused ? Visibility.Visible : Visibility.Collapsed;
            Blink(PausedBadge, paused);
            Blink(PausedStrip, paused);
            PauseText.Text = Loc.T(paused ? "Viewer_Resume" : "Viewer_Pause");
            PauseButton.ToolTip = Loc.T(paused ? "Tip_Resume" : "Tip_Pause");
            PauseIcon.Text = paused ? "\uE768" : "\uE769";   // Play : Pause
        }

        // ---- Recording -----------------------------------------------------

        /// <summary>Sent to the host for its audit — what was recorded.</summary>
        public event Action<string>? RecordingMessage;

        /// <summary>
        /// The host's recording choices. Absent without one, so a deployment that never approved
        /// recording has nothing to offer here.
        /// </summary>
        public RecordingOptions? Recording
        {
            get => _recording;
            set
            {
                _recording = value;
                RecordButton.Visibility = value != null && !_viewOnly ? Visibility.Visible : Visibility.Collapsed;
                if (value == null)
                {
                    _recordSetup?.Close();
                    if (_recorder != null)
                        _ = StopRecordingAsync(Loc.T("Record_Withdrawn"));
                }
            }
        }

        public bool IsRecording => _recorder != null;

        /// <summary>Asks the window showing this viewer to record your own screen.</summary>
        internal Func<Window, Task>? RecordOwnScreen
        {
            set
            {
                _recordOwnScreen = value;
                OwnRecordButton.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private async void RecordOwn_Click(object sender, RoutedEventArgs e)
        {
            ToolsPopup.IsOpen = false;
            if (IsClosed || _recordOwnScreen == null || Window.GetWindow(this) is not { } owner)
                return;
            await _recordOwnScreen(owner);
        }

        private async void Record_Click(object sender, RoutedEventArgs e)
        {
            // Two clicks of a live viewer must never start two recordings.
            if (_recordClosing || _recordBusy || _recordSave != null || _viewOnly || _recording == null)
                return;

            _recordBusy = true;
            RecordButton.IsEnabled = false;
            try
            {
                if (_recorder != null)
                    await StopRecordingAsync(null);
                else
                    await StartRecordingAsync();
            }
            catch (Exception failure)
            {
                if (_recorder != null)
                    await StopRecordingAsync(Loc.T("Record_Failed", failure.Message));
                else
                    ShowRecordMessage(Loc.T("Record_CannotStart", failure.Message));
            }
            finally
            {
                _recordBusy = false;
                RecordButton.IsEnabled = !_recordClosing && _recordSave == null;
            }
        }

        private async Task StartRecordingAsync()
        {
            var options = _recording;
            if (options == null)
                return;

            var sourceName = Loc.T("Record_SessionSource", TabTitle);
            var detailedSource = !_observeOnly && _client.HostMonitors.Count > 1
                ? $"{sourceName} · {MonitorText.Text}"
                : sourceName;
            var setup = new RecordingSourceDialog(detailedSource) { Owner = Window.GetWindow(this) };
            _recordSetup = setup;
            try
            {
                if (setup.ShowDialog() != true)
                    return;
            }
            finally
            {
                _recordSetup = null;
            }
            if (_recordClosing || !ReferenceEquals(_recording, options))
                return;

            var denied = await options.Authorize();
            if (_recordClosing || !ReferenceEquals(_recording, options))
                return;

            if (denied != null)
            {
                // The prompt was refused, or the permission lapsed while it was open — re-checked after
                // the prompt, because a prompt held open until it lapses would otherwise still record.
                ShowRecordMessage(denied);
                return;
            }

            var folder = options.Folder();
            var recording = new ScreenRecorder(folder, $"{options.Prefix}_{DateTime.Now:yyyyMMdd-HHmmss}",
                RecordingFormat.Auto, null, setup.MicrophoneId);
            _recorder = recording;
            recording.Failed += reason => Dispatcher.BeginInvoke(async () =>
            {
                if (ReferenceEquals(_recorder, recording))
                    await StopRecordingAsync(Loc.T("Record_Failed", reason));
            });
            _recordedVersion = -1;
            _recordedPointerKey = -1;
            _watermarkSecond = -1;

            if (recording.Error is { } setupError)
            {
                await StopRecordingAsync(Loc.T("Record_Failed", setupError));
                return;
            }

            _recordStatus = new RecordingStatusWindow(
                sourceName, setup.MicrophoneName, () => recording.Elapsed, () =>
                {
                    if (ReferenceEquals(_recorder, recording))
                        _ = StopRecordingAsync(null);
                });
            _recordStatus.Show();
            RecordTick();   // the badge and the first frame go out at once
            if (!ReferenceEquals(_recorder, recording))
                return;   // the source failed while its window was opening; none of this is running
            _recordTick.Start();
            _recordCheck.Start();   // withdrawing the policy while recording must stop the capture
            SetRecordingUi(true);
            RecordingMessage?.Invoke(Loc.T("Log_RecordingStarted", PeerText.Text));
            ShowRecordMessage(Loc.T("Record_Started"), folder);
        }

        private void DetachRecorder()
        {
            _recorder = null;
            _recordTick.Stop();
            _recordCheck.Stop();
            _recordStatus?.Finish();
            _recordStatus = null;
            SetRecordingUi(false);
            RecordButton.IsEnabled = false;   // the file is being written out
        }

        /// <summary>
        /// Stops the recording and reports the saved files. <paramref name="message"/> says why it
        /// stopped, or is <c>null</c> for an ordinary stop.
        /// </summary>
        private async Task StopRecordingAsync(string? message)
        {
            if (_recorder is not { } recording)
            {
                // A Stop that already detached the recorder is still writing its file. Waiting for that
                // copy is what lets the session wait for it before closing the capture graph.
                if (_recordSave is { } saving)
                    await saving;
                return;
            }
            DetachRecorder();
            try
            {
                _recordSave = Task.Run(recording.Stop);
                ReportSaved(await _recordSave, recording.Error, message);
            }
            catch (Exception e)
            {
                ReportSaved([], e.Message, message);
            }
            finally
            {
                _recordSave = null;
                // The file is written; the button is usable again unless a click or closing is still in progress.
                RecordButton.IsEnabled = !_recordBusy && !_recordClosing;
            }
        }

        private void EndRecordingSetup()
        {
            if (_recordClosing)
                return;

            _recordClosing = true;
            _recordSetup?.Close();
        }

        /// <summary>
        /// Ending the session is a decision, not an accident: the capture graph and video file both
        /// belong to this viewer, so a normal stop waits for the file to finish. Only an unrecoverable
        /// viewer failure takes <see cref="StopRecordingNow"/>'s route.
        /// </summary>
        public Task FinishRecordingAsync()
        {
            _shellFinishingRecording = true;
            EndRecordingSetup();
            return StopRecordingAsync(null);
        }

        /// <summary>
        /// The viewer itself is being torn down: a running recording is stopped here and now, and a
        /// save still in progress is waited for.
        /// </summary>
        public void StopRecordingNow()
        {
            EndRecordingSetup();
            if (_recorder is not { } recording)
            {
                if (!_shellFinishingRecording)
                {
                    try
                    {
                        _recordSave?.GetAwaiter().GetResult();
                    }
                    catch
                    {
                        // The session is already ending; a failed save has nobody left to tell.
                    }
                }
                return;
            }
            DetachRecorder();
            try
            {
                ReportSaved(recording.Stop(), recording.Error, null);
            }
            catch (Exception e)
            {
                ReportSaved([], e.Message, null);
            }
        }

        private void ReportSaved(IReadOnlyList<string> files, string? error, string? message)
        {
            if (error != null)
            {
                var failure = Loc.T("Record_Failed", error);
                RecordingMessage?.Invoke(failure);
                ShowRecordMessage(failure, string.Join(Environment.NewLine, files));
                return;
            }
            if (files.Count == 0)
            {
                // A capture that never painted a frame leaves no files at all — say that, rather
                // than reporting success for a recording that holds nothing.
                ShowRecordMessage(message ?? Loc.T("SelfRecord_Nothing"));
                return;
            }

            var names = files.Select(Path.GetFileName).ToArray();
            var savedOne = files.Count == 1
                ? Loc.T("Record_Saved", names[0]!)
                : Loc.T("Record_SavedMany", files.Count, names[names.Length - 1]!);

            var detail = string.Join(Environment.NewLine, files);
            RecordingMessage?.Invoke(Loc.T("Log_RecordingSaved", string.Join(", ", files)));
            ShowRecordMessage(message == null ? savedOne : $"{message} {savedOne}", detail);
        }

        /// <summary>The numbers a reader is otherwise left to work out for themselves: how long, and who.</summary>
        private void RecordTick()
        {
            if (_recorder is not { } recorder || _recording is not { } options)
                return;

            var elapsed = recorder.Elapsed;
            RecordBadgeText.Text = $"{Loc.T("Record_Badge")} {(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}";

            // Burnt into the copy only — switching participants changes the watermark, never what
            // is shown here. A frame rate slower than this timer redraws the same frame, so the
            // painted version rules out the expensive copy before anything is drawn; the pointer
            // and the second on the clock are the two things that change a settled picture.
            if (_bitmap is not { } bitmap)
                return;

            var now = DateTime.Now;
            var second = now.Ticks / TimeSpan.TicksPerSecond;
            var (pointer, pointerKey) = RecordedPointer();
            if (_paintVersion == _recordedVersion && pointerKey == _recordedPointerKey && second == _watermarkSecond)
                return;

            var width = bitmap.PixelWidth;
            var height = bitmap.PixelHeight;
            var pixels = System.Buffers.ArrayPool<byte>.Shared.Rent(width * height * 4);
            try
            {
                bitmap.CopyPixels(pixels, width * 4, 0);
                if (pointer is { } spot)
                    CursorSprites.Draw(pixels, width, height, width * 4, spot);
                _watermark.Draw(pixels, width, height, width * 4, now, options.Participants);
            }
            catch (Exception e)
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(pixels);
                _ = StopRecordingAsync(Loc.T("Record_Failed", e.Message));
                return;
            }
            recorder.Submit(pixels, width, height, width * 4);
            _recordedVersion = _paintVersion;
            _recordedPointerKey = pointerKey;
            _watermarkSecond = second;
        }

        /// <summary>
        /// Where the pointer is *on the picture* to go into the copy — not where it is on this
        /// screen, which is outside the capture's length and breadth entirely.
        /// </summary>
        private (CursorPacket? Pointer, long Key) RecordedPointer()
        {
            var (cursor, cursorVersion) = _client.CursorSnapshot();
            if (cursor != null || _observeOnly)
                return (cursor, cursorVersion);

            return (_localPointer is { } point
                ? new CursorPacket(point.X, point.Y, 0, true, 100)
                : null, ((long)1 << 40) + _localPointerVersion);
        }

        /// <summary>Asks the host whether recording is still allowed, without asking while a check is already running.</summary>
        private async Task RecheckRecordingAsync()
        {
            if (_recorder == null || _recording is not { } options || _recordChecking)
                return;
            _recordChecking = true;
            try
            {
                if (await options.StillAllowed() == false && ReferenceEquals(_recording, options))
                    Recording = null;
            }
            catch
            {
                // An answer that did not come changes nothing; the next check asks again.
            }
            finally
            {
                _recordChecking = false;
            }
        }

        private void SetRecordingUi(bool on)
        {
            RecordText.Text = Loc.T(on ? "Viewer_RecordStop" : "Viewer_Record");
            RecordButton.ToolTip = Loc.T(on ? "Tip_RecordStop" : "Tip_Record");
            // Only the colour changes while recording.
            if (on)
                RecordIcon.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            else
                RecordIcon.ClearValue(TextBlock.ForegroundProperty);
            RecordBadge.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (on)
                RecordBadgeText.Text = $"{Loc.T("Record_Badge")} 00:00";
            ReportLooking();   // a recording needs the picture even while nobody looks at it
        }

        /// <summary>Shows a recording problem reported from elsewhere, bringing the toolbar back in full screen.</summary>
        internal void ShowRecordingProblem(string message)
        {
            if (_fullscreen)
                ShowToolbarBriefly();
            ShowRecordMessage(message);
        }

        private void ShowRecordMessage(string text, string? detail = null)
        {
            TransferText.Text = text;
            TransferText.ToolTip = detail == null ? text : text + Environment.NewLine + detail;
            TransferText.Visibility = Visibility.Visible;
            _hideTransfer.Stop();
            _hideTransfer.Start();
        }

        // ---- Keyboard & mouse -> remote input -----------------------------

        private void Screen_MouseMove(object sender, MouseEventArgs e)
        {
            if (!CanUseRemote)
                return;
            var toEdge = _heldMouse.Count > 0;
            if (Normalize(e.GetPosition(Screen), toEdge) is not { } point)
                return;
            _localPointer = point;
            _localPointerVersion++;
            Send(new InputEvent(InputKind.MouseMove, point.X, point.Y, 0));
        }

        private void Screen_MouseLeave(object sender, MouseEventArgs e)
        {
            _localPointer = null;
            _localPointerVersion++;
        }

        private void Screen_MouseButton(object sender, MouseButtonEventArgs e)
        {
            if (!CanUseRemote)
            {
                e.Handled = true;
                if (e.ButtonState == MouseButtonState.Released)
                    ReleaseHeldButtons();
                return;
            }
            var down = e.ButtonState == MouseButtonState.Pressed;
            var toEdge = !down && _heldMouse.Count > 0;
            var point = Normalize(e.GetPosition(Screen), toEdge);
            if (down && point is null)
                return;
            if (down)
            {
                if (!IsKeyboardFocused)
                    Focus();
                ActivateTextClipboard();
            }
            var button = e.ChangedButton switch
            {
                System.Windows.Input.MouseButton.Middle => RemoteButton.Middle,
                System.Windows.Input.MouseButton.Right => RemoteButton.Right,
                _ => RemoteButton.Left
            };
            SendPointerAction(down ? InputKind.MouseDown : InputKind.MouseUp, (int)button, point);
            if (down)
                Screen.CaptureMouse();
            else if (_heldMouse.Count == 0 && Screen.IsMouseCaptured)
                Screen.ReleaseMouseCapture();
        }

        private void Screen_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (CanUseRemote && Normalize(e.GetPosition(Screen)) is { } point)
                SendPointerAction(InputKind.MouseWheel, e.Delta, point);
        }

        private void SendPointerAction(InputKind kind, int data, (int X, int Y)? position)
        {
            if (position is { } point)
                Send(new InputEvent(InputKind.MouseMove, point.X, point.Y, 0));
            Send(new InputEvent(kind, 0, 0, data));
        }

        private void View_PreviewKey(object sender, KeyEventArgs e)
        {
            // F11 is a viewer action, while Escape only leaves fullscreen. Both stay in the viewer
            // instead of reaching DorvaVia or forwarding as remote input.
            var key = KeyTranslator.Effective(e);
            var keyDown = e.RoutedEvent == Keyboard.PreviewKeyDownEvent;
            if (key == Key.F11)
            {
                if (keyDown && !e.IsRepeat)
                    ToggleFullscreen();
                e.Handled = true;
                return;
            }
            if (key == Key.Escape && _fullscreen)
            {
                if (keyDown && !e.IsRepeat)
                    SetFullscreen(false);
                e.Handled = true;
                return;
            }

            if (!CanUseRemote)
            {
                e.Handled = true;
                return;
            }

            if (keyDown)
                ActivateTextClipboard();

            if (keyDown && KeyTranslator.ForKey(key, Keyboard.Modifiers, true) is { } input)
            {
                _held.Add(key);
                Send(input, !e.IsRepeat && ((key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
                    || (key == Key.Insert && Keyboard.Modifiers == ModifierKeys.Shift)));
                e.Handled = true;
                return;
            }

            if (!keyDown && _held.Remove(key))
            {
                Send(new InputEvent(InputKind.KeyUp, 0, 0, KeyInterop.VirtualKeyFromKey(key)));
                e.Handled = true;
            }
        }

        private void View_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            foreach (var input in KeyTranslator.ForText(e.Text))
                Send(input);
            e.Handled = true;
        }

        private void Window_Deactivated(object? sender, EventArgs e)
        {
            ReleaseHeldKeys();
        }

        private void ReleaseHeldKeys()
        {
            foreach (var key in _held)
                Send(new InputEvent(InputKind.KeyUp, 0, 0, KeyInterop.VirtualKeyFromKey(key)));
            _held.Clear();
            ReleaseHeldButtons();
        }

        /// <summary>
        /// Releases whichever mouse buttons are still held and lets go of the mouse capture.
        /// Every release reaches the wire even when the remote screen is not usable, and
        /// calling this with nothing held is harmless.
        /// </summary>
        private void ReleaseHeldButtons()
        {
            foreach (var button in _heldMouse.ToArray())
                Send(new InputEvent(InputKind.MouseUp, 0, 0, button));
            _heldMouse.Clear();

            if (Screen.IsMouseCaptured)
                Screen.ReleaseMouseCapture();
        }

        private async void LockMouse_Click(object sender, RoutedEventArgs e)
        {
            if (_observeOnly || !CanUseRemote)
                return;

            var lockIt = !_client.HostInputLocked;
            try
            {
                await _client.SetHostInputLockAsync(lockIt);
            }
            catch (Exception exception) when (exception is IOException or SocketException or WebSocketException or ObjectDisposedException)
            {
                // The next input event will report a lost control connection; do not flip the label.
                return;
            }
            LockMouseIcon.Text = lockIt ? "\uE785" : "\uE72E";   // Lock : Unlock
            LockMouseText.Text = Loc.T(lockIt ? "Viewer_UnlockMouse" : "Viewer_LockMouse");
        }

        private FileBrowserWindow? _fileBrowser;

        /// <summary>Opens the remote file browser, or brings the one already open to the front.</summary>
        private void OpenFileBrowser_Click(object sender, RoutedEventArgs e)
        {
            if (_observeOnly || !CanUseRemote)
                return;
            if (_client.BrowserSession is not { } token)
            {
                // Without a browser session, say whether the host needs an update or files
                // cannot travel at all.
                ShowTransferNote(_client.CanTransferFiles
                    ? Loc.T("Browser_UpgradeRequired")
                    : Loc.T("FileFail_udp"));
                return;
            }
            if (_fileBrowser is { } open)
            {
                // One browser, one place to read and remove from: opening it again lands in the
                // one already on screen, wherever it was put away to.
                open.Activate();
                return;
            }

            var browser = new FileBrowserWindow(_client, token) { Owner = Window.GetWindow(this) };
            _fileBrowser = browser;
            browser.Transfers.ItemsSource = ViewerRecentFiles.ItemsSource;
            browser.Transfers.DismissRequested += order => ViewerRecentFiles.RequestDismiss(order);
            browser.Closed += (_, _) => _fileBrowser = null;
            browser.Show();
        }

        private void RequestFile_Click(object sender, RoutedEventArgs e)
        {
            if (_observeOnly || !CanUseRemote)
                return;
            if (!_client.CanTransferFiles)
            {
                ShowTransferNote(Loc.T("FileFail_udp"));
                return;
            }

            var form = new FormDialog(Loc.T("Dialog_RequestFile"), Loc.T("Dialog_RequestFile_Hint"),
                Loc.T("Btn_RequestFile"),
                [new FormField { Key = "hint", Label = Loc.T("Field_RequestFileHint"), MaxLength = 200, Required = false }],
                async values =>
                {
                    if (!CanUseRemote)
                        return Loc.T("Viewer_ScreenRestoring");
                    try
                    {
                        await _client.RequestFileAsync(values["hint"]);
                        return null;
                    }
                    catch (Exception exception) when (exception is IOException or SocketException or WebSocketException or ObjectDisposedException)
                    {
                        return exception.Message;
                    }
                })
            {
                Owner = Window.GetWindow(this)
            };

            if (form.ShowDialog() == true)
                ShowTransferNote(Loc.T("File_RequestSent"));
        }

        private void OnFileRequestDeclined(string reason)
        {
            Dispatcher.BeginInvoke(() =>
            {
                var note = reason == "declined"
                    ? Loc.T("File_RequestDeclined")
                    : Loc.T("File_RequestFailed", FileStatus.FailReason(reason));
                ShowTransferNote(note);
            });
        }

        private void ShowTransferNote(string text)
        {
            TransferText.Text = text;
            TransferText.Visibility = Visibility.Visible;
            _hideTransfer.Stop();
            _hideTransfer.Start();
        }

        private void SendFile_Click(object sender, RoutedEventArgs e)
        {
            if (!CanUseRemote)
                return;
            FilePicker.PickAndSend(_client, Window.GetWindow(this));
        }

        private void Screen_DragOver(object sender, DragEventArgs e)
        {
            if (_observeOnly || !CanUseRemote)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            var hasFiles = e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effects = hasFiles ? DragDropEffects.Copy : DragDropEffects.None;
            DropOverlay.Visibility = hasFiles ? Visibility.Visible : Visibility.Collapsed;
            e.Handled = true;
        }

        private void Screen_DragLeave(object sender, DragEventArgs e)
        {
            DropOverlay.Visibility = Visibility.Collapsed;
        }

        private void Screen_Drop(object sender, DragEventArgs e)
        {
            DropOverlay.Visibility = Visibility.Collapsed;
            e.Handled = true;
            if (_observeOnly || !CanUseRemote)
                return;
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
                return;

            _lastDrop = Clock.TickCount64;
            DropFiles(paths);
        }

        /// <summary>
        /// A drag let go from a program this one has no rights to. There is no drag to react to
        /// from here — the source has already ended it — so the event the helper caught is what
        /// can be accepted, and only its own client area: an ordinary drop on the picture never
        /// goes through a helper at all and is handled exactly as it always was.
        /// </summary>
        private bool OnElevatedDrop(IReadOnlyList<string> paths, System.Windows.Point screen)
        {
            if (_observeOnly || !CanUseRemote || !IsVisible || PresentationSource.FromVisual(ScreenHost) == null)
                return false;

            var point = ScreenHost.PointFromScreen(screen);
            if (point.X < 0 || point.Y < 0 || point.X >= ScreenHost.ActualWidth || point.Y >= ScreenHost.ActualHeight)
                return false;

            _lastDrop = Clock.TickCount64;
            DropOverlay.Visibility = Visibility.Collapsed;
            DropFiles(paths);
            return true;
        }

        // ---- Drags that nothing accepted ----------------------------------
        //
        // Something dragged over this window and let go may deliver nothing, with no hint left to
        // say why. Such a drag is not always visible to this process while it happens, so it is
        // watched from outside: whether a mouse button is still held, whether the source says it
        // is carrying something, and where a released button finds this window. The poll is
        // coarse on purpose.

        private readonly DispatcherTimer _dragWatch = new() { Interval = TimeSpan.FromMilliseconds(120) };
        private long _carriedOver;     // last time the held-down drag was seen floating over this picture
        private long _letGo;           // when a drag that had been seen over this picture was let go
        private long _letGoCarry;      // when it was last seen carried, so an unrelated drop right after still counts
        private long _lastDrop;        // when *this* process last took files off a drag, whatever the path
        private string? _carriedBy;    // the program seen carrying the drag

        /// <summary>
        /// Polled while the view is loaded: notices a drag let go over the picture that delivered
        /// no files, tells the user, and records it.
        /// </summary>
        private void WatchDrag()
        {
            if (!CanUseRemote)
                return;

            var down = OleDrag.ButtonDown;
            if (!down && _carriedOver == 0 && _letGo == 0)
                return;   // nothing to watch for

            var now = Clock.TickCount64;
            // The source's state can only be read while a button is down.

            var state = down ? OleDrag.Now() : default;
            if (down && state.Known && state.Carrying)
            {
                var over = PointerOnPicture();
                if (over)
                    (_carriedOver, _carriedBy) = (now, state.Source);
                else
                    _carriedOver = 0;

                if (_elevatedDrop != null)
                    DropOverlay.Visibility = over && _client.CanTransferFiles ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                if (_elevatedDrop != null)
                    DropOverlay.Visibility = Visibility.Collapsed;

                if (down)
                    _carriedOver = 0;   // mid-drag but the source is elsewhere: a selection, not a carry
                else if (_carriedOver != 0)
                {
                    if (now - _carriedOver <= 400 && PointerOnPicture())
                        (_letGo, _letGoCarry) = (now, _carriedOver);
                    _carriedOver = 0;
                }
            }

            if (_letGo == 0 || now - _letGo < 600)
                return;

            var delivered = _lastDrop >= _letGoCarry;
            _letGo = 0;
            if (delivered)
                return;

            // Say that nothing arrived, naming an open dialog when one has switched this window off.
            var modal = PresentationSource.FromVisual(this) is HwndSource h && !IsWindowEnabled(h.Handle);
            ShowTransferNote(Loc.T(modal ? "Drop_DialogOpen" : "Drop_NothingArrived"));

            // Recorded as a handled event rather than as an exception, because no exception exists:
            // the failure is the absence of a drop.
            ErrorReporter.Record("handled",
                "file-drop on the viewer, nothing arrived from " + (_carriedBy ?? "an unknown program"),
                new IOException($"Something was let go on the remote screen and no files were delivered: " +
                                $"carried by {_carriedBy ?? "?"}, window switched off by a dialog {modal}, " +
                                $"elevated {ElevatedDrop.Needed}, files can travel {_client.CanTransferFiles}"),
                false);
        }

        /// <summary>Whether the mouse itself is over the remote screen, not just over this window.</summary>
        private bool PointerOnPicture()
        {
            if (IsClosed || !IsVisible || PresentationSource.FromVisual(ScreenHost) is not HwndSource source)
                return false;
            if (!GetCursorPos(out var cursor))
                return false;

            var point = ScreenHost.PointFromScreen(new System.Windows.Point(cursor.X, cursor.Y));
            if (point.X < 0 || point.Y < 0 || point.X >= ScreenHost.ActualWidth || point.Y >= ScreenHost.ActualHeight)
                return false;

            var window = WindowFromPoint(cursor);
            return window == source.Handle || GetAncestor(window, GA_ROOT) == source.Handle;
        }

        private const uint GA_ROOT = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct CursorPoint { public int X, Y; }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out CursorPoint point);

        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(CursorPoint point);

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr window, uint flags);

        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr window);

        private IDisposable? _elevatedDrop;

        private void DropFiles(IReadOnlyList<string> paths)
        {
            if (!CanUseRemote)
                return;
            if (!_client.CanTransferFiles)
            {
                ShowTransferNote(Loc.T("FileFail_udp"));
                return;
            }
            if (!FilePicker.SendAll(_client, paths))
            {
                ShowTransferNote(Loc.T("File_OnlyFolders"));
                return;
            }
            ToolsPopup.IsOpen = false;
            FilesPopup.IsOpen = true;
        }

        private void OnFileChanged(FileTransferInfo info)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Nothing to say while a transfer is only queued.
                if (info.State == FileTransferState.Queued)
                    return;

                TransferText.Text = FileStatus.Describe(info);
                TransferText.Visibility = Visibility.Visible;
                _hideTransfer.Stop();
            });
        }

        /// <summary>
        /// Maps a position inside the picture to absolute 0..65535 coordinates of the whole virtual desktop,
        /// which is what <c>SendInput</c> expects. Returns <c>null</c> for a position on the black letterbox
        /// around the picture rather than clamping it onto an edge row, which would leave the cursor stuck
        /// there — unless the pointer is actually being held, in which case it has to keep moving.
        /// </summary>
        private (int X, int Y)? Normalize(Point position, bool toEdge = false)
        {
            if (Screen.Source is not { } source || Screen.ActualWidth == 0 || Screen.ActualHeight == 0)
                return null;

            var scale = Math.Min(Screen.ActualWidth / source.Width, Screen.ActualHeight / source.Height);
            var drawnWidth = source.Width * scale;
            var drawnHeight = source.Height * scale;
            var x = (position.X - (Screen.ActualWidth - drawnWidth) / 2) / drawnWidth;
            var y = (position.Y - (Screen.ActualHeight - drawnHeight) / 2) / drawnHeight;
            if (toEdge)
            {
                // The release belongs where the pointer was let go, which may be just past the
                // picture; it is clamped onto the edge so a held button is still let go.
                x = Math.Min(1, Math.Max(0, x));
                y = Math.Min(1, Math.Max(0, y));
            }
            else if (x < 0 || x > 1 || y < 0 || y > 1)
                return null;

            return ((int)(x * 65535), (int)(y * 65535));
        }

        private void Send(InputEvent input, bool preparePaste = false)
        {
            if (_observeOnly || !CanUseRemote && input.Kind is not (InputKind.MouseUp or InputKind.KeyUp))
                return;   // observing, or the remote screen is not usable: only releases still go out

            // Track held buttons so a lost capture or focus can let them go.
            if (input.Kind == InputKind.MouseDown)
                _heldMouse.Add(input.Data);
            else if (input.Kind == InputKind.MouseUp)
                _heldMouse.Remove(input.Data);

            if (TextClipboardInput is { } textInput)
            {
                textInput(input, preparePaste);
                return;
            }
            _ = _client.SendInputAsync(input);
        }

        private void Acknowledge(int painted, int epoch)
        {
            if (!_observeOnly)
                _ = _client.AcknowledgeFramesAsync(painted, epoch);
        }

        /// <summary>One decoded piece of a remote picture, waiting to be painted.</summary>
        private sealed record Patch(int Width, int Height, Int32Rect Rect, byte[] Pixels, bool Last,
            bool Pooled = false, int Frames = 1, bool FullFrame = false, bool Fault = false, int Epoch = 0)
        {
            public long Bytes => (long)Rect.Width * Rect.Height * 4;
        }
    }
}
