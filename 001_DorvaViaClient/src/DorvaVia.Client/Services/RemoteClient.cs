using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using DorvaVia.Core.Protocol;
using DorvaVia.Core.Transport;

namespace DorvaVia.Client.Services;

/// <summary>
/// One connection to the relay and the session it carries: the hello and welcome, requests and their
/// approval, and every message of a session in either role.
/// <para>
/// What the relay does with the messages: it answers <see cref="Hello"/> with <see cref="Welcome"/>; routes a
/// <see cref="ConnectRequest"/> to the target's main connection (filling in FromId and FromName) and its
/// <see cref="ConnectCancel"/> after it; pairs the connection that accepts with a <see cref="ConnectResponse"/>
/// with the viewer and sends both <see cref="SessionStarted"/>, or hands a refusal back to the viewer; passes
/// every other message of a session to the peer; sends <see cref="SessionEnded"/> with "peer_left" when the
/// peer goes; answers a <see cref="MessageType.Ping"/> itself outside a session; and turns the peer of a
/// <see cref="GroupEnvelope"/> from the addressee into the sender.
/// </para>
/// </summary>
public sealed partial class RemoteClient : IAsyncDisposable
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);

    private readonly object _gate = new();
    private IConnection? _connection;
    private CancellationTokenSource? _linkStop;
    private long _lastHeard;
    private bool _leaving;
    private (TransportKind Kind, string Host, int Port, string Name, string? Token) _dial;
    private string? _resumeToken;
    private DateTime _resumeUntil;
    private string? _sessionId;
    private string? _pendingTarget;
    private string? _requestingViewer;
    private TaskCompletionSource<bool>? _approval;

    public RemoteClient()
    {
        Files = new FileTransferService(message => SendAsync(message), () => Role);
    }

    /// <summary>What this computer can do as a host, told to every viewer.</summary>
    public static HostInfo? LocalHostInfo { get; set; }

    /// <summary>The name this computer signs in and says hello with.</summary>
    public static string LoginDevice { get; } = Environment.MachineName;

    /// <summary>0 for the main connection, which holds the account's ID; the others carry extra sessions.</summary>
    public int Slot { get; set; }

    /// <summary>The Windows service's agent for a support account.</summary>
    public bool Agent { get; set; }

    /// <summary>Nobody sits at this computer to approve a request.</summary>
    public bool Unattended { get; set; }

    /// <summary>Another viewer may connect while one is being hosted, over a connection of its own.</summary>
    public bool MultiHost { get; set; }

    /// <summary>Another connection, ready for the relay, to host a second viewer on.</summary>
    public Func<Task<RemoteClient?>>? HostConnection { get; set; }

    /// <summary>The capture and encoding settings used when this computer is the host.</summary>
    public HostSettings Settings { get; } = new();

    public FileTransferService Files { get; }

    public bool IsConnected => _connection is not null;
    public string? ClientId { get; private set; }
    public bool IsRecovering { get; private set; }
    public bool CanResumeConnection => _resumeToken is not null && Role.HasValue && DateTime.UtcNow < _resumeUntil;

    // --- the session ---
    public SessionRole? Role { get; private set; }
    public string? PeerId { get; private set; }
    public string? PeerName { get; private set; }
    public bool IsPeerSession { get; private set; }
    public bool IsPaused { get; private set; }
    public HostInfo? PeerHostInfo { get; private set; }

    /// <summary>Files cannot travel over UDP, which may lose a piece.</summary>
    public bool CanTransferFiles => _connection?.Kind is not TransportKind.Udp;

    public event Action<string>? IdAssigned;
    public event Action? Disconnected;
    public event Action<string>? ServerError;
    public event Action<string>? Log;
    public event Action<bool>? RecoveryChanged;
    public event Action<ResumeCancel>? ResumeCancellationNeeded;
    public event Action<ResumeCancel>? ResumeCancellationAcknowledged;

    /// <summary>Asked on a request that carries no usable access password: whether the user lets the viewer in.</summary>
    public Func<ConnectRequest, Task<bool>>? ApproveRequest { get; set; }

    /// <summary>Decides on the access password a request carries, before anyone is asked.</summary>
    public Func<string?, AccessDecision>? CheckAccessPassword { get; set; }

    public event Action<string>? RequestWithdrawn;
    public event Action<string>? RequestRefused;
    public event Action<SessionStarted>? SessionStarted;
    public event Action<string?>? SessionEnded;
    public event Action<ObserveResponse>? ObserveStarted;
    public event Action<string>? ObserveRefused;
    public event Action? PeerHostInfoChanged;
    public event Action<bool>? PauseChanged;
    public event Action<int>? QuotaLeftChanged;
    public event Action? SwapRequested;
    public event Action<string>? SwapRefused;
    public event Action<RoleChanged>? RolesSwapped;

    // --- the link ---

    public async Task ConnectAsync(TransportKind kind, string host, int port, string displayName, string? token)
    {
        bool resume = CanResumeConnection;
        var connection = await TransportFactory.ConnectAsync(kind, host, port);
        var stop = new CancellationTokenSource();
        lock (_gate)
        {
            _dial = (kind, host, port, displayName, token);
            _connection = connection;
            _linkStop = stop;
            _leaving = false;
            ClientId = null;
            _lastHeard = DateTime.UtcNow.Ticks;
        }
        _ = Task.Run(() => ReceiveLoopAsync(connection, stop.Token));
        await connection.SendAsync(Message.FromJson(MessageType.Hello, new Hello(displayName, token, Slot, MultiHost,
            GroupFiles: true, Agent, LoginDevice, Unattended, Resumable: true, resume ? _resumeToken : null)));
    }

    /// <summary>Closes the link on purpose: nothing is resumed.</summary>
    public async Task DisconnectAsync()
    {
        IConnection? connection;
        lock (_gate)
        {
            _leaving = true;
            _resumeToken = null;
            connection = _connection;
        }
        if (connection is not null) await CloseLinkAsync(connection);
    }

    /// <summary>Ends the session, if any, and closes the link.</summary>
    public async Task StopAsync()
    {
        if (Role.HasValue) await EndSessionAsync();
        await DisconnectAsync();
    }

    /// <summary>Lets go of what this client holds besides its link: the host pipeline and the transfers.</summary>
    public Task DisposeOwned()
    {
        EndHosting();
        Files.CancelAll();
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        await DisposeOwned();
    }

    /// <summary>After a change of network: a link that no longer answers is dropped, so it can be resumed over the new one.</summary>
    public Task ProbeConnectionAsync() => _connection is { } connection ? ProbeAsync(connection) : Task.CompletedTask;

    /// <summary>After the computer wakes: the link is checked at once rather than when its sockets time out.</summary>
    public Task RecoverConnectionAsync() => ProbeConnectionAsync();

    /// <summary>Tells the relay that a session held for resuming will not be resumed.</summary>
    public Task CancelResumableSessionAsync(ResumeCancel cancel) =>
        SendAsync(Message.FromJson(MessageType.ResumeCancel, cancel));

    private async Task ProbeAsync(IConnection connection)
    {
        long sent = DateTime.UtcNow.Ticks;
        if (!await TrySendAsync(PingMessage(sent))) return;
        await Task.Delay(ProbeTimeout);
        if (ReferenceEquals(_connection, connection) && Interlocked.Read(ref _lastHeard) < sent)
        {
            Log?.Invoke(Loc.T("Log_LinkProbeFailed"));
            await CloseLinkAsync(connection);
        }
    }

    private async Task ReceiveLoopAsync(IConnection connection, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var message = await connection.ReceiveAsync(ct);
                if (message is null) break;
                Interlocked.Exchange(ref _lastHeard, DateTime.UtcNow.Ticks);
                try { Dispatch(message.Value); }
                catch (Exception ex) when (ex is JsonException or InvalidDataException or ArgumentException or NotSupportedException)
                {
                    CrashLog.Write("relay message " + message.Value.Type, ex, false);
                }
            }
        }
        catch (Exception ex) when (IsLinkFault(ex) || ex is OperationCanceledException) { }
        OnLinkLost(connection);
    }

    private async Task CloseLinkAsync(IConnection connection)
    {
        CancellationTokenSource? stop;
        lock (_gate) stop = ReferenceEquals(_connection, connection) ? _linkStop : null;
        stop?.Cancel();
        try { await connection.DisposeAsync(); }
        catch (Exception ex) when (IsLinkFault(ex)) { }
    }

    private void OnLinkLost(IConnection connection)
    {
        bool leaving, recover;
        lock (_gate)
        {
            if (!ReferenceEquals(_connection, connection)) return;
            _connection = null;
            _linkStop?.Dispose();
            _linkStop = null;
            ClientId = null;
            leaving = _leaving;
            recover = !leaving && CanResumeConnection;
        }
        _ = connection.DisposeAsync();
        if (recover)
        {
            IsRecovering = true;
            StopHosting();
            SetScreenState(RemoteScreenState.LocalConnectionLost);
            RecoveryChanged?.Invoke(true);
            _ = GiveUpRecoveryAsync(_sessionId);
        }
        else if (Role.HasValue)
        {
            EndSessionLocally(leaving ? null : "connection_lost");
        }
        Disconnected?.Invoke();
    }

    /// <summary>A session the relay no longer holds ends here too, once its time to be resumed has passed.</summary>
    private async Task GiveUpRecoveryAsync(string? session)
    {
        while (_resumeUntil - DateTime.UtcNow is { Ticks: > 0 } left) await Task.Delay(left);
        if (!IsRecovering || IsConnected || _sessionId != session) return;
        IsRecovering = false;
        EndSessionLocally("connection_lost");
    }

    private static bool IsLinkFault(Exception ex) =>
        ex is IOException or ObjectDisposedException or SocketException or WebSocketException or InvalidOperationException;

    private async Task SendAsync(Message message)
    {
        var connection = _connection ?? throw new IOException("Not connected to the relay.");
        await connection.SendAsync(message);
    }

    private async Task<bool> TrySendAsync(Message message)
    {
        try
        {
            await SendAsync(message);
            return true;
        }
        catch (Exception ex) when (IsLinkFault(ex))
        {
            return false;
        }
    }

    private Task<bool> TrySendJsonAsync<T>(MessageType type, T value) => TrySendAsync(Message.FromJson(type, value));

    // --- what arrives ---

    private void Dispatch(Message message)
    {
        switch (message.Type)
        {
            case MessageType.Welcome:
                OnWelcome(Read<Welcome>(message));
                break;
            case MessageType.Error:
                ServerError?.Invoke(Read<ErrorMessage>(message).Code);
                break;
            case MessageType.Ping:
                _ = TrySendAsync(new Message(MessageType.Pong, message.Payload.ToArray()));
                break;
            case MessageType.Pong:
                OnPong(message.Payload);
                break;
            case MessageType.ConnectRequest:
                _ = OnConnectRequestAsync(Read<ConnectRequest>(message));
                break;
            case MessageType.ConnectCancel:
                OnConnectCancel(Read<ConnectCancel>(message));
                break;
            case MessageType.ConnectResponse:
                OnConnectResponse(Read<ConnectResponse>(message));
                break;
            case MessageType.SessionStarted:
                OnSessionStarted(Read<SessionStarted>(message));
                break;
            case MessageType.SessionEnded:
                EndSessionLocally(Read<SessionEnded>(message).Reason);
                break;
            case MessageType.SessionRecovery:
                OnSessionRecovery(Read<SessionRecovery>(message));
                break;
            case MessageType.ResumeCancel:
                ResumeCancellationAcknowledged?.Invoke(Read<ResumeCancel>(message));
                break;
            case MessageType.ObserveResponse:
                OnObserveResponse(Read<ObserveResponse>(message));
                break;
            case MessageType.SessionPause:
                OnPause(Read<SessionPause>(message).Paused);
                break;
            case MessageType.QuotaLeft:
                QuotaLeftChanged?.Invoke(Read<QuotaLeft>(message).Seconds);
                break;
            case MessageType.LinkQuality:
                OnPeerLink(Read<LinkQuality>(message));
                break;
            case MessageType.SwapRequest:
                if (Role.HasValue) SwapRequested?.Invoke();
                break;
            case MessageType.SwapResponse:
                _ = OnSwapResponseAsync(Read<SwapResponse>(message));
                break;
            case MessageType.RoleChanged:
                OnRoleChanged(Read<RoleChanged>(message));
                break;
            case MessageType.HostInfo:
                PeerHostInfo = Read<HostInfo>(message);
                PeerHostInfoChanged?.Invoke();
                break;
            case MessageType.Chat:
                OnChat(Read<ChatMessage>(message));
                break;
            default:
                if (!DispatchViewer(message) && !DispatchHost(message) && !DispatchChannels(message))
                    Log?.Invoke(Loc.T("Log_UnknownMessage", (int)message.Type));
                break;
        }
    }

    private static T Read<T>(Message message) =>
        message.ReadJson<T>() ?? throw new JsonException($"An empty {typeof(T).Name}.");

    private void OnWelcome(Welcome welcome)
    {
        ClientId = welcome.ClientId;
        bool wasRecovering = IsRecovering;
        if (welcome.ResumeToken is not null)
        {
            _resumeToken = welcome.ResumeToken;
            _resumeUntil = DateTime.UtcNow.AddSeconds(welcome.ResumeSeconds);
        }
        if (wasRecovering)
        {
            IsRecovering = false;
            if (welcome.Resumed)
            {
                ResumeStreams();
                RecoveryChanged?.Invoke(false);
            }
            else
            {
                // The relay let the session go while this side was away.
                EndSessionLocally("connection_lost");
            }
        }
        IdAssigned?.Invoke(welcome.ClientId);
    }

    // --- requests ---

    /// <summary>Asks the relay for a session with another ID, with the access password when one was typed.</summary>
    public async Task RequestSessionAsync(string target, string? accessPassword)
    {
        string id = Core.Api.IdText.Normalize(target).Trim();
        _pendingTarget = id;
        await SendAsync(Message.FromJson(MessageType.ConnectRequest,
            new ConnectRequest(id, ClientId, _dial.Name, string.IsNullOrEmpty(accessPassword) ? null : accessPassword)));
    }

    /// <summary>Withdraws the request still waiting for the other side's answer.</summary>
    public async Task CancelRequestAsync()
    {
        if (_pendingTarget is null) return;
        _pendingTarget = null;
        await TrySendJsonAsync(MessageType.ConnectCancel, new ConnectCancel(ClientId));
    }

    private void OnConnectResponse(ConnectResponse response)
    {
        if (response.Accepted) return;   // the relay starts the session
        _pendingTarget = null;
        RequestRefused?.Invoke(response.Reason ?? "declined");
    }

    private async Task OnConnectRequestAsync(ConnectRequest request)
    {
        string viewer = request.FromId ?? "";
        RemoteClient answering = this;
        if (Role.HasValue || _requestingViewer is not null)
        {
            // Busy: a second viewer is hosted over a connection of its own, where that is allowed.
            var extra = MultiHost && !request.PeerView && HostConnection is { } more ? await more() : null;
            if (extra is null)
            {
                await Refuse("target_busy");
                return;
            }
            answering = extra;
        }

        var decision = CheckAccessPassword?.Invoke(request.AccessPassword);
        bool accepted;
        string? reason = null;
        if (decision == AccessDecision.Allowed)
        {
            accepted = true;
        }
        else if (decision == AccessDecision.Locked)
        {
            accepted = false;
            reason = "access_locked";
        }
        else if (request.AccessPassword is not null && decision == AccessDecision.Refused)
        {
            accepted = false;
            reason = "bad_password";
        }
        else if (ApproveRequest is null || Unattended)
        {
            accepted = false;
            reason = "nobody_here";
        }
        else
        {
            _requestingViewer = viewer;
            var approval = _approval = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                var asked = ApproveRequest(request);
                accepted = await await Task.WhenAny(asked, approval.Task);
                if (approval.Task.IsCompleted) return;   // withdrawn: nobody waits for an answer
            }
            finally
            {
                _requestingViewer = null;
                _approval = null;
            }
            reason = accepted ? null : "declined";
        }

        if (!accepted)
        {
            await Refuse(reason!);
            return;
        }
        if (!await answering.TrySendJsonAsync(MessageType.ConnectResponse, new ConnectResponse(viewer, true)))
            await Refuse("target_reconnecting");

        Task Refuse(string code) => TrySendJsonAsync(MessageType.ConnectResponse, new ConnectResponse(viewer, false, code));
    }

    private void OnConnectCancel(ConnectCancel cancel)
    {
        string viewer = cancel.ViewerId ?? "";
        if (_requestingViewer == viewer) _approval?.TrySetResult(false);
        RequestWithdrawn?.Invoke(viewer);
    }

    /// <summary>Asks the relay to show a session under way to this admin, without taking part in it.</summary>
    public Task ObserveAsync(string guestId, string supportUsername) =>
        SendAsync(Message.FromJson(MessageType.ObserveRequest, new ObserveRequest(guestId, supportUsername)));

    private void OnObserveResponse(ObserveResponse response)
    {
        if (!response.Started)
        {
            ObserveRefused?.Invoke(response.Reason ?? "observe_refused");
            return;
        }
        Role = SessionRole.Watching;
        _observing = true;
        PeerId = response.GuestId;
        PeerName = response.GuestName;
        StartViewing();
        ObserveStarted?.Invoke(response);
    }

    // --- the session ---

    private void OnSessionStarted(SessionStarted started)
    {
        _pendingTarget = null;
        bool resumed = started.Resumed && Role.HasValue;
        Role = started.Role;
        PeerId = started.PeerId;
        PeerName = started.PeerName;
        IsPeerSession = started.Peer;
        _sessionId = started.SessionId ?? Guid.NewGuid().ToString("N");
        if (!resumed)
        {
            IsPaused = started.Paused;
            lock (_chatLog) _chatLog.Clear();
            Files.Reset(started.Role);
            ResetChannels();
        }
        if (started.Role == SessionRole.Host) StartHosting();
        else StartViewing();
        StartLinkWatch();
        SessionStarted?.Invoke(started);
    }

    /// <summary>Ends the session for both sides.</summary>
    public async Task EndSessionAsync()
    {
        if (!Role.HasValue) return;
        bool byGuest = Role == SessionRole.Host;
        string reason = SessionEndReasons.Ended;
        if (!await TrySendJsonAsync(MessageType.SessionEnded, new SessionEnded(reason, _sessionId)) && _resumeToken is not null)
            ResumeCancellationNeeded?.Invoke(new ResumeCancel(_resumeToken, _sessionId));
        EndSessionLocally(SessionEndReasons.Recorded(reason, byGuest));
    }

    private void EndSessionLocally(string? reason)
    {
        if (!Role.HasValue) return;
        EndHosting();
        StopViewing();
        Files.CancelAll();
        Role = null;
        IsPaused = false;
        IsPeerSession = false;
        IsRecovering = false;
        HostInputLocked = false;
        _observing = false;
        PeerHostInfo = null;
        _sessionId = null;
        ResetChannels();
        SessionEnded?.Invoke(reason);
    }

    private void OnSessionRecovery(SessionRecovery recovery)
    {
        // The relay holds the session while the other side's link is down, and says when it is back.
        bool waiting = recovery.State == "waiting";
        if (Role == SessionRole.Viewer)
            SetScreenState(waiting ? RemoteScreenState.PeerConnectionLost : RemoteScreenState.Restoring);
        if (!waiting) ResumeStreams();
        if (recovery.RemainingSeconds > 0) QuotaLeftChanged?.Invoke(recovery.RemainingSeconds);
        RecoveryChanged?.Invoke(waiting);
    }

    /// <summary>Pauses or resumes the session: the host stops sending its screen and taking input meanwhile.</summary>
    public async Task SetPausedAsync(bool paused)
    {
        if (!Role.HasValue || IsPaused == paused) return;
        if (await TrySendJsonAsync(MessageType.SessionPause, new SessionPause(paused))) OnPause(paused);
    }

    private void OnPause(bool paused)
    {
        if (IsPaused == paused) return;
        IsPaused = paused;
        PauseHosting(paused);
        PauseChanged?.Invoke(paused);
    }

    // --- swapping sides ---

    public Task RequestSwapAsync() => Role.HasValue ? TrySendAsync(Message.Empty(MessageType.SwapRequest)) : Task.CompletedTask;

    /// <summary>Answers the other side's request to swap. Whoever is host when the answer is yes makes the change.</summary>
    public async Task RespondToSwapAsync(bool accepted)
    {
        if (!Role.HasValue) return;
        await TrySendJsonAsync(MessageType.SwapResponse, new SwapResponse(accepted, accepted ? null : "swap_declined"));
        if (accepted && Role == SessionRole.Host) await SwapAsHostAsync();
    }

    private async Task OnSwapResponseAsync(SwapResponse response)
    {
        if (!response.Accepted) SwapRefused?.Invoke(response.Reason ?? "swap_declined");
        else if (Role == SessionRole.Host) await SwapAsHostAsync();
    }

    private async Task SwapAsHostAsync()
    {
        if (!await TrySendJsonAsync(MessageType.RoleChanged, new RoleChanged(SessionRole.Host, ClientId, _dial.Name))) return;
        OnRoleChanged(new RoleChanged(SessionRole.Viewer, PeerId, PeerName));
    }

    private void OnRoleChanged(RoleChanged changed)
    {
        if (!Role.HasValue) return;
        EndHosting();
        StopViewing();
        Role = changed.Role;
        if (changed.PeerId is not null) PeerId = changed.PeerId;
        if (changed.PeerName is not null) PeerName = changed.PeerName;
        Files.Reset(changed.Role);
        ResetChannels();
        if (changed.Role == SessionRole.Host) StartHosting();
        else StartViewing();
        RolesSwapped?.Invoke(changed);
    }

    /// <summary>Asks the host to restart its computer; it comes back as an unattended host where it can.</summary>
    public Task SendRestartAsync() => TrySendJsonAsync(MessageType.HostCommand, new HostCommand(HostCommands.Restart));

    // --- link quality ---

    public int LinkLevel { get; private set; }
    public int RttMs { get; private set; }
    public int PeerLinkLevel { get; private set; }
    public int PeerRttMs { get; private set; }
    public event Action? LinkChanged;

    private CancellationTokenSource? _linkWatch;

    private static Message PingMessage(long ticks) => new(MessageType.Ping, BitConverter.GetBytes(ticks));

    /// <summary>Measures the round trip to the peer every few seconds, and tells the peer what this side sees.</summary>
    private void StartLinkWatch()
    {
        _linkWatch?.Cancel();
        var watch = _linkWatch = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!watch.IsCancellationRequested && Role.HasValue)
            {
                await TrySendAsync(PingMessage(DateTime.UtcNow.Ticks));
                try { await Task.Delay(TimeSpan.FromSeconds(3), watch.Token); }
                catch (OperationCanceledException) { return; }
                var (rounds, stall) = HostPulse();
                await TrySendJsonAsync(MessageType.LinkQuality, new LinkQuality(LinkLevel, RttMs, rounds, stall));
            }
        });
    }

    private void OnPong(ReadOnlyMemory<byte> payload)
    {
        if (payload.Length < 8) return;
        long sent = BitConverter.ToInt64(payload.ToArray(), 0);
        RttMs = (int)Math.Max(0, (DateTime.UtcNow.Ticks - sent) / TimeSpan.TicksPerMillisecond);
        LinkLevel = Level(RttMs);
        LinkChanged?.Invoke();
    }

    /// <summary>Four bars for a quick link, none for one that hardly moves.</summary>
    internal static int Level(int rttMs) => rttMs switch
    {
        < 100 => 4,
        < 200 => 3,
        < 400 => 2,
        < 1000 => 1,
        _ => 0
    };

    private void OnPeerLink(LinkQuality quality)
    {
        PeerLinkLevel = quality.Level;
        PeerRttMs = quality.RttMs;
        if (Role == SessionRole.Viewer && ScreenState is RemoteScreenState.Live or RemoteScreenState.Stalled or RemoteScreenState.CaptureUnavailable)
            SetScreenState(quality.Stall switch
            {
                "capture_failed" => RemoteScreenState.CaptureUnavailable,
                "capture_hung" or "send_blocked" => RemoteScreenState.Stalled,
                _ => RemoteScreenState.Live
            });
        LinkChanged?.Invoke();
    }

    // --- chat ---

    private readonly List<ChatLine> _chatLog = new();

    public IReadOnlyList<ChatLine> ChatLog
    {
        get { lock (_chatLog) return _chatLog.ToArray(); }
    }

    public event Action<ChatLine>? ChatLineAdded;

    public async Task<bool> SendChatAsync(string text)
    {
        if (!Role.HasValue || string.IsNullOrWhiteSpace(text)) return false;
        var now = DateTime.UtcNow;
        if (!await TrySendJsonAsync(MessageType.Chat, new ChatMessage(text, ClientId, _dial.Name, now))) return false;
        AddChat(new ChatLine(true, _dial.Name, text, now));
        return true;
    }

    private void OnChat(ChatMessage message)
    {
        if (!Role.HasValue) return;
        AddChat(new ChatLine(false, message.FromName ?? PeerName ?? "?", message.Text, message.SentUtc ?? DateTime.UtcNow));
    }

    private void AddChat(ChatLine line)
    {
        lock (_chatLog) _chatLog.Add(line);
        ChatLineAdded?.Invoke(line);
    }
}

/// <summary>The commands a viewer sends its host.</summary>
internal static class HostCommands
{
    public const string Restart = "restart";
    public const string SetLanguage = "set_language";
    public const string NextLanguage = "next_language";
    public const string H264Failed = "h264_failed";
}
