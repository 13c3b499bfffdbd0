using DorvaVia.Core.Protocol;

namespace DorvaVia.Client.Services;

// The viewer's side: the picture, its acknowledgements, the cursor, the monitors and the scale.
public sealed partial class RemoteClient
{
    private uint _shown;
    private CursorPacket? _cursor;
    private long _cursorVersion;
    private List<MonitorDto> _monitors = new();
    private int _scaleRevision;
    private bool _observing;

    /// <summary>Raised off the UI thread for every piece of the remote picture.</summary>
    public event Action<FramePacket>? FrameReceived;

    /// <summary>The stream generation: it moves on when a session starts or its link comes back, and pieces of an older one are dropped.</summary>
    public int FrameEpoch { get; private set; }

    public RemoteScreenState ScreenState { get; private set; }
    public event Action? ScreenStateChanged;

    public IReadOnlyList<MonitorDto> HostMonitors => _monitors;

    /// <summary>The host's monitor shown, or -1 for all of them.</summary>
    public int SelectedMonitor { get; private set; } = -1;

    public event Action? MonitorsChanged;

    /// <summary>The size the viewer wants the host's picture in, taken when a session starts.</summary>
    public int? DefaultViewerScale { get; set; }

    /// <summary>The stream whose scale this viewer can choose: the host's, once it says what it can do.</summary>
    public string? ViewerScaleTarget => Role == SessionRole.Viewer && PeerHostInfo is not null ? PeerId : null;

    public int ViewerScale { get; private set; } = 100;
    public event Action? ViewerScaleChanged;

    public event Action<string>? FileRequestDeclined;

    private void StartViewing()
    {
        lock (_gate)
        {
            FrameEpoch++;
            _shown = 0;
        }
        _cursor = null;
        _cursorVersion++;
        SetScreenState(ScreenState is RemoteScreenState.LocalConnectionLost or RemoteScreenState.PeerConnectionLost
            ? RemoteScreenState.Restoring : RemoteScreenState.Waiting);
        if (_observing) return;
        // Only JPEG is asked for: this build has no H.264 decoder.
        int scale = DefaultViewerScale is { } wanted && StreamScale.IsLevel(wanted) ? wanted : ViewerScale;
        ViewerScale = scale;
        _ = TrySendJsonAsync(MessageType.StreamCapabilities, Capabilities(scale));
        ViewerScaleChanged?.Invoke();
    }

    private void StopViewing()
    {
        lock (_gate) FrameEpoch++;
        _monitors = new();
        SelectedMonitor = -1;
        MonitorsChanged?.Invoke();
    }

    private StreamCapabilities Capabilities(int scale) =>
        new(new List<string> { "jpeg" }, new StreamScale(PeerId ?? "", scale, ++_scaleRevision, _sessionId));

    private void SetScreenState(RemoteScreenState state)
    {
        if (ScreenState == state) return;
        ScreenState = state;
        ScreenStateChanged?.Invoke();
    }

    private bool DispatchViewer(Message message)
    {
        switch (message.Type)
        {
            case MessageType.Frame:
                if (!Role.HasValue || Role == SessionRole.Host) return true;
                var packet = FramePacket.Parse(message.Payload);
                if (ScreenState != RemoteScreenState.Live && !IsRecovering) SetScreenState(RemoteScreenState.Live);
                FrameReceived?.Invoke(packet);
                return true;
            case MessageType.CursorInfo:
                _cursor = CursorPacket.Parse(message.Payload);
                Interlocked.Increment(ref _cursorVersion);
                return true;
            case MessageType.MonitorList:
                var list = Read<MonitorList>(message);
                _monitors = list.Monitors;
                SelectedMonitor = list.Selected;
                MonitorsChanged?.Invoke();
                return true;
            case MessageType.FileRequestDeclined:
                FileRequestDeclined?.Invoke(Read<ErrorMessage>(message).Code);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Counts pieces the viewer has painted or dropped, and tells the host how far it has got, which paces the host.
    /// Counts of an older stream generation are not sent.
    /// </summary>
    public Task AcknowledgeFramesAsync(int painted, int epoch)
    {
        uint shown;
        lock (_gate)
        {
            if (epoch != FrameEpoch || painted <= 0) return Task.CompletedTask;
            shown = _shown += (uint)painted;
        }
        return TrySendAsync(new FrameAck(shown).ToMessage());
    }

    /// <summary>A whole run of the picture was painted: the screen shows what the host sends.</summary>
    public void ReportPicturePainted(bool fullRun, int epoch)
    {
        if (epoch == FrameEpoch && (fullRun || ScreenState == RemoteScreenState.Restoring)) SetScreenState(RemoteScreenState.Live);
    }

    /// <summary>The picture could not be decoded or painted; a fresh one is asked for.</summary>
    public void ReportPictureFault(int epoch)
    {
        if (epoch == FrameEpoch) Log?.Invoke(Loc.T("Log_PictureFault"));
    }

    public Task RequestFreshPictureAsync() =>
        Role is { } role && role != SessionRole.Host ? TrySendAsync(Message.Empty(MessageType.KeyFrameRequest)) : Task.CompletedTask;

    public void ReportH264DecodeFailure(string reason) =>
        _ = TrySendJsonAsync(MessageType.HostCommand, new HostCommand(HostCommands.H264Failed, reason));

    /// <summary>Whether the viewer can be seen: a host slows down for a viewer that is out of sight.</summary>
    public Task ReportViewVisibleAsync(bool visible) =>
        Role == SessionRole.Viewer ? TrySendJsonAsync(MessageType.ViewVisibility, new ViewVisibility(visible)) : Task.CompletedTask;

    /// <summary>The host's pointer as last told, and a number that moves on each time it changes.</summary>
    public (CursorPacket? Cursor, long Version) CursorSnapshot() => (_cursor, Interlocked.Read(ref _cursorVersion));

    public async Task SelectMonitorAsync(int index)
    {
        if (Role != SessionRole.Viewer) return;
        if (await TrySendJsonAsync(MessageType.MonitorSelect, new MonitorSelect(index)))
        {
            SelectedMonitor = index;
            MonitorsChanged?.Invoke();
        }
    }

    /// <summary>Asks the host to send its picture at another size: 50, 75 or 100 percent.</summary>
    public void SelectViewerScale(string target, int level)
    {
        if (target != ViewerScaleTarget || !StreamScale.IsLevel(level) || level == ViewerScale) return;
        ViewerScale = level;
        _ = TrySendJsonAsync(MessageType.StreamCapabilities, Capabilities(level));
        ViewerScaleChanged?.Invoke();
    }

    public Task SendInputAsync(InputEvent input) =>
        Role == SessionRole.Viewer && !IsPaused ? TrySendAsync(input.ToMessage()) : Task.CompletedTask;

    /// <summary>Whether the host's own mouse and keyboard are locked by this viewer.</summary>
    public bool HostInputLocked { get; private set; }

    public async Task SetHostInputLockAsync(bool locked)
    {
        if (Role != SessionRole.Viewer) return;
        if (await TrySendJsonAsync(MessageType.InputLock, new InputLock(locked))) HostInputLocked = locked;
    }

    public Task SendSetLanguageAsync(string cultureName) =>
        TrySendJsonAsync(MessageType.HostCommand, new HostCommand(HostCommands.SetLanguage, cultureName));

    public Task SendNextLanguageAsync() =>
        TrySendJsonAsync(MessageType.HostCommand, new HostCommand(HostCommands.NextLanguage));
}
