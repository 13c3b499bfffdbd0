using System.IO;
using System.Net;
using DorvaVia.Client.Services;
using DorvaVia.Core.Protocol;
using DorvaVia.Core.Transport;
using DorvaVia.Tests.Core;
using Xunit;

namespace DorvaVia.Tests.Session;

/// <summary>
/// A relay as small as the clients need: it welcomes each connection with an ID, routes requests by ID, pairs the
/// two sides when the host accepts, and passes every other message of a session to the peer.
/// </summary>
internal sealed class LoopbackRelay : IAsyncDisposable
{
    private sealed class Peer(IConnection connection)
    {
        public IConnection Connection { get; } = connection;
        public string Id = "", Name = "";
        public Peer? Partner, AskedHost;
    }

    private readonly TcpConnectionListener _listener;
    private readonly Dictionary<string, Peer> _peers = new();
    private readonly CancellationTokenSource _stop = new();
    private int _next = 100;

    public LoopbackRelay()
    {
        Port = LoopbackHttp.FreePort();
        _listener = new TcpConnectionListener(IPAddress.Loopback, Port);
        _ = Task.Run(AcceptAsync);
    }

    public int Port { get; }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            IConnection connection;
            try { connection = await _listener.AcceptAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = Task.Run(() => ServeAsync(new Peer(connection)));
        }
    }

    private static Task Send<T>(Peer to, MessageType type, T value) => to.Connection.SendAsync(Message.FromJson(type, value)).AsTask();

    private async Task ServeAsync(Peer me)
    {
        while (await me.Connection.ReceiveAsync() is { } message)
        {
            Peer? other;
            switch (message.Type)
            {
                case MessageType.Hello:
                    me.Name = message.ReadJson<Hello>()!.Name;
                    lock (_peers) _peers[me.Id = (++_next).ToString()] = me;
                    await Send(me, MessageType.Welcome, new Welcome(me.Id));
                    break;
                case MessageType.ConnectRequest:
                    var request = message.ReadJson<ConnectRequest>()!;
                    lock (_peers) _peers.TryGetValue(request.TargetId, out other);
                    if (other is null) { await Send(me, MessageType.ConnectResponse, new ConnectResponse(me.Id, false, "target_offline")); break; }
                    me.AskedHost = other;
                    await Send(other, MessageType.ConnectRequest, request with { FromId = me.Id, FromName = me.Name });
                    break;
                case MessageType.ConnectResponse:
                    var response = message.ReadJson<ConnectResponse>()!;
                    lock (_peers) _peers.TryGetValue(response.ViewerId, out other);
                    if (other is null) break;
                    other.AskedHost = null;
                    if (!response.Accepted) { await Send(other, MessageType.ConnectResponse, response); break; }
                    (me.Partner, other.Partner) = (other, me);
                    string session = Guid.NewGuid().ToString("N");
                    await Send(me, MessageType.SessionStarted, new SessionStarted(other.Id, other.Name, SessionRole.Host, SessionId: session));
                    await Send(other, MessageType.SessionStarted, new SessionStarted(me.Id, me.Name, SessionRole.Viewer, SessionId: session));
                    break;
                case MessageType.ConnectCancel:
                    if (me.AskedHost is { } asked) await Send(asked, MessageType.ConnectCancel, new ConnectCancel(me.Id));
                    break;
                case MessageType.SessionEnded:
                    if (Unpair(me) is { } left) await left.Connection.SendAsync(message);
                    break;
                default:
                    if (me.Partner is { } partner) await partner.Connection.SendAsync(message);
                    break;
            }
        }
        if (Unpair(me) is { } gone) await Send(gone, MessageType.SessionEnded, new SessionEnded(SessionEndReasons.PeerLeft));
    }

    private static Peer? Unpair(Peer me)
    {
        var partner = me.Partner;
        if (partner is not null) partner.Partner = null;
        me.Partner = null;
        return partner;
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        await _listener.DisposeAsync();
    }
}

public class RemoteClientTests
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

    private static async Task<T> Within<T>(Task<T> task) =>
        await Task.WhenAny(task, Task.Delay(Patience)) == task ? await task : throw new TimeoutException();

    private static TaskCompletionSource<T> Signal<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static async Task<(RemoteClient Client, string Id)> ConnectAsync(LoopbackRelay relay, string name)
    {
        var client = new RemoteClient();
        var id = Signal<string>();
        client.IdAssigned += value => id.TrySetResult(value);
        await client.ConnectAsync(TransportKind.Tcp, "127.0.0.1", relay.Port, name, null);
        return (client, await Within(id.Task));
    }

    /// <summary>Asks for a session and waits until both sides have it, or the request is refused.</summary>
    private static async Task<string?> StartSessionAsync(RemoteClient viewer, RemoteClient host, string hostId, string? password = null)
    {
        var hostStarted = Signal<bool>();
        var viewerStarted = Signal<bool>();
        var refused = Signal<string>();
        host.SessionStarted += _ => hostStarted.TrySetResult(true);
        viewer.SessionStarted += _ => viewerStarted.TrySetResult(true);
        viewer.RequestRefused += code => refused.TrySetResult(code);
        await viewer.RequestSessionAsync(hostId, password);
        var started = Task.WhenAll(hostStarted.Task, viewerStarted.Task);
        var first = await Task.WhenAny(started, refused.Task, Task.Delay(Patience));
        return first == refused.Task ? refused.Task.Result : first == started ? null : throw new TimeoutException();
    }

    [Fact]
    public async Task ASessionCarriesChatFilesAndClipboardUntilItEnds()
    {
        await using var relay = new LoopbackRelay();
        var (host, hostId) = await ConnectAsync(relay, "Guest");
        var (viewer, _) = await ConnectAsync(relay, "Support");
        ConnectRequest? asked = null;
        host.ApproveRequest = request => { asked = request; return Task.FromResult(true); };
        var hostReady = Signal<bool>();
        var viewerReady = Signal<bool>();
        host.TextClipboardStateChanged += () => { if (host.TextClipboardReady) hostReady.TrySetResult(true); };
        viewer.TextClipboardStateChanged += () => { if (viewer.TextClipboardReady) viewerReady.TrySetResult(true); };

        Assert.Null(await StartSessionAsync(viewer, host, hostId));
        Assert.Equal(("Support", SessionRole.Viewer, SessionRole.Host), (asked!.FromName, viewer.Role!.Value, host.Role!.Value));

        var chat = Signal<ChatLine>();
        host.ChatLineAdded += line => chat.TrySetResult(line);
        Assert.True(await viewer.SendChatAsync("سلام"));
        var line = await Within(chat.Task);
        Assert.Equal(("Support", "سلام", false), (line.From, line.Text, line.Mine));

        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string source = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllBytes(source, Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray());
        host.Files.DefaultFolder = () => folder;
        var arrived = Signal<FileTransferInfo>();
        host.Files.Changed += info => { if (FileStatus.IsFinal(info)) arrived.TrySetResult(info); };
        await viewer.SendFilesAsync(new[] { source });
        var file = await Within(arrived.Task);
        Assert.Equal(FileTransferState.Completed, file.State);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(file.Detail!));

        await Within(Task.WhenAll(hostReady.Task, viewerReady.Task));
        var clip = Signal<TextClipboardMessage>();
        host.TextClipboardReceived += message => clip.TrySetResult(message);
        string request = Guid.NewGuid().ToString("N");
        Assert.True(await viewer.SendTextClipboardAsync("متن", request, viewer.TextClipboardSession!));
        var received = await Within(clip.Task);
        Assert.Equal(("متن", request, host.TextClipboardSession), (received.Text, received.Request, received.PeerSession));

        var hostEnded = Signal<string?>();
        host.SessionEnded += reason => hostEnded.TrySetResult(reason);
        await viewer.EndSessionAsync();
        Assert.Equal(SessionEndReasons.Ended, await Within(hostEnded.Task));
        Assert.Null(viewer.Role);
        Assert.Equal(hostId, viewer.PeerId);   // still known to ask for the ended session's rating
        Assert.Null(host.Role);
        await viewer.DisposeAsync();
        await host.DisposeAsync();
    }

    [Fact]
    public async Task RequestsAreRefusedByTheUserOrAWrongAccessPassword()
    {
        await using var relay = new LoopbackRelay();
        var (host, hostId) = await ConnectAsync(relay, "Guest");
        var (viewer, _) = await ConnectAsync(relay, "Support");
        string? typed = "unset";
        host.CheckAccessPassword = password => { typed = password; return password == "12345678" ? AccessDecision.Allowed : password is null ? AccessDecision.NoPassword : AccessDecision.Refused; };
        bool asked = false;
        host.ApproveRequest = _ => { asked = true; return Task.FromResult(false); };

        Assert.Equal("declined", await StartSessionAsync(viewer, host, hostId));
        Assert.True(asked);
        asked = false;
        Assert.Equal("bad_password", await StartSessionAsync(viewer, host, hostId, "1111"));
        Assert.False(asked);
        Assert.Null(await StartSessionAsync(viewer, host, hostId, "12345678"));
        Assert.Equal(("12345678", false), (typed, asked));
        await viewer.DisposeAsync();
        await host.DisposeAsync();
    }

    [Fact]
    public async Task ASessionResumedAndDroppedAgainIsHeldUntilItsNewDeadline()
    {
        int port = LoopbackHttp.FreePort();
        await using var relay = new TcpConnectionListener(IPAddress.Loopback, port);
        var viewer = new RemoteClient();
        var started = Signal<bool>();
        using var recovery = new SemaphoreSlim(0);
        string? ended = "none";
        viewer.SessionStarted += _ => started.TrySetResult(true);
        viewer.SessionEnded += reason => ended = reason;
        viewer.RecoveryChanged += _ => recovery.Release();
        async Task<IConnection> LinkAsync(Welcome welcome)
        {
            var accepting = relay.AcceptAsync().AsTask();
            await viewer.ConnectAsync(TransportKind.Tcp, "127.0.0.1", port, "Support", null);
            var link = await Within(accepting);
            await link.ReceiveAsync();
            await link.SendAsync(Message.FromJson(MessageType.Welcome, welcome));
            return link;
        }

        var first = await LinkAsync(new Welcome("101", "resume", ResumeSeconds: 2));
        await first.SendAsync(Message.FromJson(MessageType.SessionStarted, new SessionStarted("102", "Guest", SessionRole.Viewer, SessionId: "s")));
        await Within(started.Task);
        await first.DisposeAsync();
        Assert.True(await recovery.WaitAsync(Patience));
        var second = await LinkAsync(new Welcome("101", "resume", ResumeSeconds: 10, Resumed: true));
        Assert.True(await recovery.WaitAsync(Patience));
        await second.DisposeAsync();
        Assert.True(await recovery.WaitAsync(Patience));
        await Task.Delay(TimeSpan.FromSeconds(2.5));   // past the first link's deadline
        Assert.Equal(("none", SessionRole.Viewer, true), (ended, viewer.Role, viewer.IsRecovering));
        await viewer.DisposeAsync();
    }

    [Fact]
    public async Task AHostStillAskingAboutOneRequestRefusesTheNextAsBusy()
    {
        await using var relay = new LoopbackRelay();
        var (host, hostId) = await ConnectAsync(relay, "Guest");
        var (first, _) = await ConnectAsync(relay, "Support");
        var (second, _) = await ConnectAsync(relay, "Other");
        var asked = Signal<bool>();
        var answer = Signal<bool>();
        host.ApproveRequest = _ => { asked.TrySetResult(true); return answer.Task; };
        await first.RequestSessionAsync(hostId, null);
        await Within(asked.Task);
        Assert.Equal("target_busy", await StartSessionAsync(second, host, hostId));
        answer.TrySetResult(false);
        await first.DisposeAsync();
        await second.DisposeAsync();
        await host.DisposeAsync();
    }
}
