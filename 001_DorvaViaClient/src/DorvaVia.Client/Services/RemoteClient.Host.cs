using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using DorvaVia.Client.Capture;
using DorvaVia.Client.Input;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Client.Services;

// The host's side: copying the screen, streaming it, the pointer, and replaying the viewer's input.
public sealed partial class RemoteClient
{
    private static readonly TimeSpan CursorEvery = TimeSpan.FromMilliseconds(50);

    private readonly object _hostGate = new();
    private CancellationTokenSource? _hostStop;
    private IFrameStreamer? _streamer;
    private uint _sentFrames;
    private int _hostMonitor = -1;
    private ScreenArea? _area;
    private bool _viewerHidden;
    private bool _captureFailed;
    private InputInjector? _injector;

    /// <summary>Raised on the host for each input event the viewer sends, before it is replayed.</summary>
    public event Action<InputEvent>? RemoteInputReceived;

    /// <summary>Raised on the host when the viewer locks or unlocks this computer's own mouse and keyboard.</summary>
    public event Action<bool>? InputLockChanged;

    private void StartHosting()
    {
        _ = TrySendJsonAsync(MessageType.HostInfo, LocalHostInfo ?? new HostInfo(false, false, false));
        try { _injector ??= NewInjector(); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or TypeLoadException or FileNotFoundException)
        {
            Log?.Invoke(Loc.T("Log_InputUnavailable"));
        }
        RestartStream();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private InputInjector NewInjector() => new(() => _area);

    /// <summary>(Re)starts the stream on the chosen monitor, numbering its frames on from the last stream's.</summary>
    private void RestartStream()
    {
        CancellationTokenSource stop;
        lock (_hostGate)
        {
            _hostStop?.Cancel();
            if (_streamer is { } old) _sentFrames = old.SentFrames;
            _streamer = null;
            stop = _hostStop = new CancellationTokenSource();
        }
        if (IsPaused || _connection is not { } connection) return;
        _ = Task.Run(async () =>
        {
            try { await StreamAsync(connection, stop.Token); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _captureFailed = true;
                CrashLog.Write("host stream", ex, false);
                Log?.Invoke(Loc.T("Log_CaptureFailed", ex.Message));
            }
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private async Task StreamAsync(Core.Transport.IConnection connection, CancellationToken ct)
    {
        var monitors = Monitors.Enumerate();
        if (_hostMonitor >= monitors.Count) _hostMonitor = -1;
        await TrySendJsonAsync(MessageType.MonitorList, new MonitorList(monitors.ToList(), _hostMonitor));
        var area = Area(monitors, _hostMonitor);
        _area = area;
        using var capture = ScreenCaptureFactory.Create(Settings.CaptureMethod, area);
        var streamer = new ScreenStreamer(connection, capture, Settings, line => Log?.Invoke(line), _sentFrames);
        lock (_hostGate)
        {
            if (ct.IsCancellationRequested) return;
            _streamer = streamer;
        }
        streamer.SetViewerHidden(_viewerHidden);
        _captureFailed = false;
        var cursor = Task.Run(() => CursorLoopAsync(connection, area, ct));
        try { await streamer.RunAsync(ct); }
        catch (OperationCanceledException) { }
        await cursor;
    }

    private static ScreenArea Area(IReadOnlyList<MonitorDto> monitors, int index)
    {
        if (index >= 0) return new ScreenArea(monitors[index].Left, monitors[index].Top, monitors[index].Width, monitors[index].Height);
        int left = monitors.Min(m => m.Left), top = monitors.Min(m => m.Top);
        return new ScreenArea(left, top, monitors.Max(m => m.Left + m.Width) - left, monitors.Max(m => m.Top + m.Height) - top);
    }

    /// <summary>Sends the pointer whenever it moves or changes shape.</summary>
    private async Task CursorLoopAsync(Core.Transport.IConnection connection, ScreenArea area, CancellationToken ct)
    {
        CursorPacket? last = null;
        while (!ct.IsCancellationRequested)
        {
            if (CursorReader.TryRead(area, Settings.ScalePercent, out var packet) && packet != last)
            {
                last = packet;
                try { await connection.SendAsync(packet.ToMessage(), ct); }
                catch (Exception ex) when (IsLinkFault(ex) || ex is OperationCanceledException) { return; }
            }
            try { await Task.Delay(CursorEvery, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private void StopHosting()
    {
        lock (_hostGate)
        {
            _hostStop?.Cancel();
            _hostStop = null;
            if (_streamer is { } old) _sentFrames = old.SentFrames;
            _streamer = null;
        }
        if (_injector is { } injector) UnlockInput(injector);
    }

    /// <summary>The session is over for this side: held keys and buttons are let go and the input hooks removed.</summary>
    private void EndHosting()
    {
        StopHosting();
        (_sentFrames, _viewerHidden) = (0, false);   // the next hosted session starts counting and visible anew
        var injector = Interlocked.Exchange(ref _injector, null);
        if (injector is not null) DisposeInjector(injector);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void DisposeInjector(InputInjector injector) => injector.Dispose();

    private void PauseHosting(bool paused)
    {
        if (Role != SessionRole.Host) return;
        if (paused) StopHosting();
        else RestartStream();
    }

    /// <summary>A new stream after the link or the peer came back: its frames are counted from the start again, as the viewer's are.</summary>
    private void ResumeStreams()
    {
        if (Role == SessionRole.Host)
        {
            _sentFrames = 0;
            lock (_hostGate) _streamer = null;
            RestartStream();
        }
        else if (Role.HasValue)
        {
            StartViewing();
        }
    }

    /// <summary>What the host's stream says of itself, for the viewer: how many rounds it has made and what holds it up.</summary>
    private (int? Rounds, string? Stall) HostPulse()
    {
        if (Role != SessionRole.Host) return (null, null);
        if (_captureFailed) return (null, "capture_failed");
        var streamer = _streamer;
        if (streamer is null) return (null, null);
        return streamer.Pulse;
    }

    /// <summary>A fresh whole picture, for a host whose own window changed state in front of what it shares.</summary>
    public void RefreshHostedDesktop() => _streamer?.RequestKeyFrame();

    private bool DispatchHost(Message message)
    {
        if (message.Type is not (MessageType.FrameAck or MessageType.KeyFrameRequest or MessageType.MonitorSelect
            or MessageType.StreamCapabilities or MessageType.ViewVisibility or MessageType.Input or MessageType.InputLock
            or MessageType.HostCommand))
            return false;
        if (Role != SessionRole.Host) return true;
        switch (message.Type)
        {
            case MessageType.FrameAck:
                _streamer?.OnAck(FrameAck.Parse(message.Payload).Shown);
                break;
            case MessageType.KeyFrameRequest:
                _streamer?.RequestKeyFrame();
                break;
            case MessageType.MonitorSelect:
                _hostMonitor = Read<MonitorSelect>(message).Index;
                RestartStream();
                break;
            case MessageType.StreamCapabilities:
                if (Read<StreamCapabilities>(message).Scale is { } scale && StreamScale.IsLevel(scale.Percent))
                {
                    Settings.ScalePercent = scale.Percent;
                    _streamer?.RequestKeyFrame();
                }
                break;
            case MessageType.ViewVisibility:
                _viewerHidden = !Read<ViewVisibility>(message).Visible;
                _streamer?.SetViewerHidden(_viewerHidden);
                break;
            case MessageType.Input:
                var input = InputEvent.Parse(message.Payload);
                if (IsPaused) break;
                RemoteInputReceived?.Invoke(input);
                if (_injector is { } replay) Replay(replay, input);
                break;
            case MessageType.InputLock:
                bool locked = Read<InputLock>(message).Locked;
                if (_injector is { } injector) LockInput(injector, locked);
                InputLockChanged?.Invoke(locked);
                break;
            case MessageType.HostCommand:
                RunCommand(Read<HostCommand>(message));
                break;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Replay(InputInjector injector, InputEvent input) => injector.Apply(input);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void LockInput(InputInjector injector, bool locked) => injector.SetLocked(locked);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void UnlockInput(InputInjector injector)
    {
        if (injector.Locked) injector.SetLocked(false);
    }

    private void RunCommand(HostCommand command)
    {
        switch (command.Command)
        {
            case HostCommands.Restart when LocalHostInfo?.CanRestart == true:
                Log?.Invoke(Loc.T("Log_RestartRequested", PeerName ?? PeerId ?? ""));
                try { Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 5") { UseShellExecute = false, CreateNoWindow = true }); }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                    CrashLog.Write("restart", ex, false);
                }
                break;
            case HostCommands.SetLanguage when command.Argument is { } culture:
                _injector?.SetLanguage(culture);
                break;
            case HostCommands.NextLanguage:
                _injector?.NextLanguage();
                break;
            case HostCommands.H264Failed:
                StreamLog.Note("h264-failed", "the viewer cannot decode H.264: " + command.Argument);
                break;
        }
    }
}
