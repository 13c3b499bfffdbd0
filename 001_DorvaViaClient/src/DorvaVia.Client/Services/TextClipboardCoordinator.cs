/*
 * Keeps the local text clipboard in step with one remote session at a time, for clients that may
 * act as either Client or Host. Each attached RemoteClient gets a Route holding its session,
 * readiness, pending acknowledgements and publish bookkeeping, and one route at a time is the
 * active one. Local clipboard changes and some inputs trigger RefreshAsync, which may first send a
 * select and then sends the clipboard text, each waiting for an acknowledgement. Incoming text is
 * written to the desktop and then acknowledged. A shared _generation counter, bumped whenever the
 * active route changes or is invalidated, lets every awaited step detect that its work is stale
 * and stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Client.Services;

public sealed class TextClipboardCoordinator : IDisposable
{
    /// <summary>
    /// Per-client state. Apart from Client, Sync and the handler delegates, its fields are read and
    /// written under the coordinator's _gate. A generation field of -1 means nothing has been
    /// selected, received or published for the current session.
    /// </summary>
    private sealed class Route
    {
        public Route(RemoteClient client)
        {
            Client = client;
        }

        public RemoteClient Client { get; }
        public string? Session;
        public bool Ready;
        public Action? StateChanged;
        public Action<TextClipboardMessage>? Received;
        public Action<InputEvent>? InputReceived;
        /// <summary>
        /// Lets only one RefreshAsync run per route at a time, so select and text sends for one
        /// route never interleave.
        /// </summary>
        public readonly SemaphoreSlim Sync = new(1, 1);
        /// <summary>
        /// Request id to waiter: completed with true by a matching ack, or with false by
        /// Invalidate.
        /// </summary>
        public readonly Dictionary<string, TaskCompletionSource<bool>> Receipts = new();
        /// <summary>
        /// Chain of forwarded inputs. Each new input continues the previous one, so inputs reach
        /// the peer in the order SendInput received them.
        /// </summary>
        public Task InputTail = Task.CompletedTask;
        /// <summary>
        /// The mouse move still waiting to be forwarded. Later moves overwrite its Value instead of
        /// queuing another send.
        /// </summary>
        public PendingMove? LastMove;
        /// <summary>
        /// RefreshRunning and RefreshAgain fold refresh requests that arrive during a running
        /// refresh into a single rerun.
        /// </summary>
        public bool RefreshRunning;
        public bool RefreshAgain;
        public long SelectedGeneration = -1;
        public long ReceivedGeneration = -1;
        public long PublishedGeneration = -1;
        /// <summary>
        /// Desktop sequence captured when this route became active. Clipboard content that is still
        /// at this sequence is not pushed unless a paste or a fresh foreground change asks for it.
        /// </summary>
        public uint SelectionSequence;
        public uint? PublishedSequence;
    }

    /// <summary>
    /// A mutable box, so the queued forward reads whichever move arrived last.
    /// </summary>
    private sealed class PendingMove
    {
        public PendingMove(InputEvent value) => Value = value;
        public InputEvent Value;
    }

    private enum RefreshReason { ClipboardChange, MouseDown, Paste }

    private readonly object _gate = new();
    private readonly ITextClipboardDesktop _desktop;
    private readonly Dictionary<RemoteClient, Route> _routes = new();
    private Route? _active;
    /// <summary>
    /// Async work captures this value and abandons its work through Current once it has changed.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Desktop sequence seen at the most recent Changed notification.
    /// </summary>
    private uint? _lastChange;
    private bool _disposed;
    /// <summary>
    /// Bounds the send and the ack wait separately, so one SendWithReceiptAsync can take up to
    /// about four seconds.
    /// </summary>
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(2);

    public event Action? Failed;

    public TextClipboardCoordinator(ITextClipboardDesktop desktop)
    {
        _desktop = desktop;
        _desktop.Changed += ClipboardChanged;
    }

    /// <summary>
    /// A duplicate or post-dispose attach is ignored. The handlers are stored on the route so that
    /// Detach can unsubscribe the same delegate instances. The final StateChanged call picks up the
    /// client's state as it is now.
    /// </summary>
    public void Attach(RemoteClient client)
    {
        Route route;
        lock (_gate)
        {
            if (_disposed || _routes.ContainsKey(client)) return;
            _routes.Add(client, route = new Route(client));
        }
        route.StateChanged = () => StateChanged(route);
        route.Received = message => Received(route, message);
        route.InputReceived = _ => SelectHost(route);
        client.TextClipboardStateChanged += route.StateChanged;
        client.TextClipboardReceived += route.Received;
        client.RemoteInputReceived += route.InputReceived;
        StateChanged(route);
    }

    /// <summary>
    /// Invalidating fails any pending receipts at once. Bumping the generation when this route was
    /// active makes in-flight refreshes and writes stop at their next Current check.
    /// </summary>
    public void Detach(RemoteClient client)
    {
        Route route;
        lock (_gate)
        {
            if (!_routes.TryGetValue(client, out route)) return;
            _routes.Remove(client);
            Invalidate(route);
            if (ReferenceEquals(_active, route))
            {
                _active = null;
                _generation++;
            }
        }
        client.TextClipboardStateChanged -= route.StateChanged;
        client.TextClipboardReceived -= route.Received;
        client.RemoteInputReceived -= route.InputReceived;
    }

    /// <summary>
    /// The client's properties are read before taking the lock. A new session, or a route going
    /// from ready to not ready, discards all per-session bookkeeping.
    /// </summary>
    private void StateChanged(Route route)
    {
        var session = route.Client.TextClipboardSession;
        var ready = route.Client.TextClipboardReady;
        var role = route.Client.Role;
        bool refresh;
        lock (_gate)
        {
            if (!Attached(route)) return;
            if (route.Session != session ||
                (route.Ready && !ready))
            {
                Invalidate(route);
                if (ReferenceEquals(_active, route))
                    _generation++;
            }
            route.Session = session;
            route.Ready = ready;
            // A route that has lost its session or role can no longer be active.
            if (session is null || role is null)
            {
                if (ReferenceEquals(_active, route))
                {
                    _active = null;
                    _generation++;
                }
            }
            // Only an active Client-role route pushes on becoming ready. A Host waits until the
            // peer selects it.
            refresh = ready && role == SessionRole.Client &&
                ReferenceEquals(_active, route);
        }
        if (refresh) QueueRefresh(route);
    }

    /// <summary>
    /// Callers hold _gate. Completing receipts with false makes waiting sends return false at once
    /// instead of running into the timeout.
    /// </summary>
    private static void Invalidate(Route route)
    {
        route.LastMove = null;
        route.Ready = false;
        route.Session = null;
        route.SelectedGeneration = route.ReceivedGeneration =
            route.PublishedGeneration = -1;
        route.PublishedSequence = null;
        foreach (var receipt in route.Receipts.Values)
            receipt.TrySetResult(false);
        route.Receipts.Clear();
    }

    /// <summary>
    /// Only Client-role routes can be activated here. Re-activating the route that is already
    /// active returns early, so repeated inputs do not bump the generation.
    /// </summary>
    public void Activate(RemoteClient client)
    {
        if (client.Role != SessionRole.Client) return;
        Route route;
        lock (_gate)
        {
            if (_disposed || !_routes.TryGetValue(client, out route) || ReferenceEquals(_active, route)) return;
            _active = route;
            _generation++;
            route.SelectionSequence = _desktop.Sequence;
        }
        QueueRefresh(route);
    }

    /// <summary>
    /// On the Host side, a route becomes active when its peer sends input or a select. It does not
    /// start a refresh itself.
    /// </summary>
    private void SelectHost(Route route)
    {
        if (route.Client.Role != SessionRole.Host) return;
        lock (_gate)
        {
            if (!Attached(route)) return;
            if (!ReferenceEquals(_active, route))
            {
                _active = route;
                _generation++;
                route.SelectionSequence = _desktop.Sequence;
            }
        }
    }

    private bool Attached(Route route)
        => !_disposed && _routes.TryGetValue(route.Client, out var current) &&
           ReferenceEquals(current, route);

    /// <summary>
    /// The staleness test run after every await: same attached route, still ready, same session,
    /// still active, and no generation change.
    /// </summary>
    private bool Current(Route route, string session, long generation)
        => Attached(route) && route.Ready && route.Session == session &&
           ReferenceEquals(_active, route) && _generation == generation;

    private void ClipboardChanged()
    {
        Route? route;
        lock (_gate)
        {
            _lastChange = _desktop.Sequence;
            route = _active;
        }
        if (route is not null) QueueRefresh(route);
    }

    /// <summary>
    /// At most one background refresh runs per route. Example: three Changed events during a
    /// running refresh only set RefreshAgain, and the finally block then starts exactly one more
    /// refresh.
    /// </summary>
    private void QueueRefresh(Route route)
    {
        string session;
        long generation;
        lock (_gate)
        {
            if (!Attached(route) || !route.Ready ||
                route.Session is null || !ReferenceEquals(_active, route)) return;
            if (route.RefreshRunning)
            {
                route.RefreshAgain = true;
                return;
            }
            route.RefreshRunning = true;
            route.RefreshAgain = false;
            session = route.Session;
            generation = _generation;
        }
        _ = Task.Run(async () =>
        {
            try { await RefreshAsync(route, session, generation, RefreshReason.ClipboardChange); }
            finally
            {
                lock (_gate)
                {
                    route.RefreshRunning = false;
                    // The lock is re-entrant, so QueueRefresh can take _gate again from inside
                    // this block.
                    if (route.RefreshAgain) QueueRefresh(route);
                }
            }
        });
    }

    /// <summary>
    /// Returns false when the work went stale or a send failed, and true when the clipboard was
    /// sent or nothing needed sending. A Client-role route first makes sure the peer has selected
    /// it, then decides whether the current clipboard sequence still needs publishing, reads it,
    /// and sends it with a receipt.
    /// </summary>
    private async Task<bool> RefreshAsync(
        Route route, string session, long generation, RefreshReason reason)
    {
        bool paste = reason == RefreshReason.Paste;
        await route.Sync.WaitAsync();
        try
        {
            lock (_gate) if (!Current(route, session, generation)) return false;
            if (route.Client.Role == SessionRole.Client)
            {
                bool select;
                // The select is sent once per generation, and again before every paste.
                lock (_gate) select = paste || route.SelectedGeneration != generation;
                if (select && !await SendWithReceiptAsync(route, session, generation,
                    request => route.Client.SendTextClipboardSelectAsync(request, session)))
                    return false;
                lock (_gate)
                    if (Current(route, session, generation))
                        route.SelectedGeneration = generation;
            }
            lock (_gate)
            {
                if (!Current(route, session, generation)) return false;
                var sequence = _desktop.Sequence;
                // True when the clipboard changed at the last Changed notification and has not
                // changed since, for a mouse-down refresh. This lets it bypass the
                // SelectionSequence skip below.
                var foreground = reason == RefreshReason.MouseDown &&
                    _lastChange == sequence;
                // This sequence was already published. A paste additionally requires that it was
                // published in the current generation.
                if (route.PublishedSequence == sequence &&
                    (!paste || route.PublishedGeneration == generation))
                    return true;
                if (!paste && sequence == route.SelectionSequence && !foreground)
                    return true;
            }
            // The clipboard is read outside the lock, so every decision is checked again against
            // Current once the read returns.
            var snapshot = await _desktop.ReadAsync();
            lock (_gate)
            {
                if (!Current(route, session, generation) || snapshot.Failed) return false;
                if (snapshot.Text is null) return true;
                // Text this session wrote is recorded as published under its ReceivedGeneration,
                // so it is not echoed back. A paste only takes this shortcut if the write happened
                // in the current generation; otherwise it falls through and resends the text.
                if (snapshot.Owned && snapshot.SourceSession == session)
                {
                    if (!paste || route.ReceivedGeneration == generation)
                    {
                        route.PublishedSequence = snapshot.Sequence;
                        route.PublishedGeneration = route.ReceivedGeneration;
                        return true;
                    }
                }
                // Owned text is never re-sent from a plain change notification. A paste or
                // mouse-down can still send it.
                if (snapshot.Owned && reason == RefreshReason.ClipboardChange) return true;
                if (!paste && route.PublishedSequence == snapshot.Sequence) return true;
            }
            if (!TextClipboardProtocol.IsValidText(snapshot.Text)) return false;
            if (!await SendWithReceiptAsync(route, session, generation,
                request => route.Client.SendTextClipboardAsync(snapshot.Text, request, session)))
                return false;
            lock (_gate)
            {
                if (!Current(route, session, generation)) return false;
                route.PublishedSequence = snapshot.Sequence;
                route.PublishedGeneration = generation;
            }
            return true;
        }
        finally { route.Sync.Release(); }
    }

    /// <summary>
    /// The receipt is registered before sending, so an ack that arrives early is still matched. The
    /// result is true only if the send returns true within the timeout and the ack then arrives
    /// within another timeout. The finally block always unregisters the request.
    /// </summary>
    private async Task<bool> SendWithReceiptAsync(
        Route route, string session, long generation, Func<string, Task<bool>> send)
    {
        var request = Guid.NewGuid().ToString("N");
        // Continuations run asynchronously, so completing a receipt inside _gate does not resume
        // the awaiting code while the lock is held.
        var receipt = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            if (!Current(route, session, generation)) return false;
            route.Receipts.Add(request, receipt);
        }
        try
        {
            var sending = send(request);
            if (await Task.WhenAny(sending, Task.Delay(ReplyTimeout)) != sending ||
                !await sending) return false;
            return await Task.WhenAny(receipt.Task, Task.Delay(ReplyTimeout)) == receipt.Task && await receipt.Task;
        }
        finally
        {
            lock (_gate) route.Receipts.Remove(request);
        }
    }

    /// <summary>
    /// An "ack" completes the matching receipt. A "select" makes a Host route active and
    /// acknowledges it. A "text" is written to the desktop and acknowledged only if the route is
    /// still current for the session and generation captured here.
    /// </summary>
    private void Received(Route route, TextClipboardMessage message)
    {
        if (message.Kind == "ack")
        {
            lock (_gate)
                if (Attached(route) && message.PeerSession == route.Session &&
                    message.Request is not null &&
                    route.Receipts.TryGetValue(message.Request, out var receipt))
                    receipt.TrySetResult(true);
            return;
        }
        if (message.Kind == "select")
        {
            SelectHost(route);
            string? session;
            lock (_gate)
                session = Attached(route) && route.Ready && ReferenceEquals(_active, route)
                    ? route.Session : null;
            // Acknowledges only when this route is active and ready and the message names its
            // session.
            if (session is not null && message.PeerSession == session && message.Request is not null)
                _ = route.Client.SendTextClipboardAckAsync(message.Request, session);
            return;
        }
        if (message.Kind != "text" ||
            message.Text is null || message.Request is null) return;
        string? expected;
        long generation;
        lock (_gate)
        {
            expected = route.Session;
            generation = _generation;
            if (expected is null || !Current(route, expected, generation) ||
                message.PeerSession != expected) return;
        }
        _ = WriteAndAcknowledgeAsync();

        async Task WriteAndAcknowledgeAsync()
        {
            if (!await _desktop.WriteAsync(
                    message.Text, () => { lock (_gate) return Current(route, expected, generation); }, expected))
                return;
            lock (_gate)
            {
                if (!Current(route, expected, generation)) return;
                // Recorded before the ack, so a later refresh recognises this text as the peer's
                // own.
                route.ReceivedGeneration = generation;
            }
            await route.Client.SendTextClipboardAckAsync(message.Request, expected);
        }
    }

    /// <summary>
    /// Pointer and other non-key inputs activate the client first. Clients without a route or
    /// session get a plain SendInputAsync. Otherwise inputs are queued in order on InputTail, mouse
    /// moves are coalesced, and a refresh may run before forwarding: always for a paste, and for a
    /// mouse-down when the clipboard has just changed and that sequence is not yet published.
    /// </summary>
    public void SendInput(RemoteClient client, InputEvent input, bool preparePaste = false)
    {
        if (input.Kind is not (InputKind.Key or InputKind.KeyUp or InputKind.Text)) Activate(client);
        bool fallback = false;
        lock (_gate)
        {
            string? session;
            if (!AttachedClient(client, out var route) ||
                (session = route.Session) is null)
            {
                fallback = true;
            }
            else
            {
                if (input.Kind == InputKind.MouseMove && route.LastMove is { } pending)
                {
                    pending.Value = input;
                    return;
                }
                // Any non-move input clears LastMove, so the next move starts a new pending entry.
                var move = route.LastMove = input.Kind == InputKind.MouseMove ? new PendingMove(input) : null;
                var generation = _generation;
                var sequence = _desktop.Sequence;
                var refresh = preparePaste ||
                    (input.Kind == InputKind.MouseDown && _lastChange == sequence &&
                     route.PublishedSequence != sequence);
                // Unwrap makes the tail complete only when ForwardAsync does, which keeps the next
                // input waiting behind this one.
                route.InputTail = route.InputTail.ContinueWith(_ => ForwardAsync(), CancellationToken.None,
                    TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
                async Task ForwardAsync()
                {
                    bool current;
                    lock (_gate)
                    {
                        if (!Attached(route) || route.Session != session) return;
                        if (move is not null)
                        {
                            // A queued move sends the latest coalesced position, and clears
                            // LastMove only if no newer move has replaced it.
                            input = move.Value;
                            if (ReferenceEquals(route.LastMove, move)) route.LastMove = null;
                        }
                        var active = ReferenceEquals(_active, route) && generation == _generation;
                        // A paste that lost activation is dropped silently.
                        if (preparePaste && !active) return;
                        current = route.Ready && active;
                    }
                    if (refresh && current)
                    {
                        var refreshTask = RefreshAsync(
                            route, session, generation, preparePaste ? RefreshReason.Paste : RefreshReason.MouseDown);
                        if (preparePaste)
                        {
                            // A failed paste refresh raises Failed and drops the input.
                            if (!await refreshTask) { Failed?.Invoke(); return; }
                        }
                        else await Task.WhenAny(refreshTask, Task.Delay(250));
                    }
                    // Checked again after the await. A paste also requires that the route is still
                    // active in the same generation.
                    lock (_gate)
                        if (!Attached(route) || route.Session != session ||
                            (preparePaste && (!ReferenceEquals(_active, route) || generation != _generation)))
                            return;
                    await client.SendTextClipboardInputAsync(input, session);
                }
            }
        }
        // Sent outside the lock.
        if (fallback) _ = client.SendInputAsync(input);
    }

    private bool AttachedClient(RemoteClient client, out Route route)
    {
        route = null!;
        return !_disposed && _routes.TryGetValue(client, out route!);
    }

    /// <summary>
    /// Changed is unsubscribed first so no new refreshes are queued. Each client is detached
    /// outside the lock because Detach takes it. Bumping the generation at the end makes in-flight
    /// work fail its Current checks.
    /// </summary>
    public void Dispose()
    {
        RemoteClient[] clients;
        lock (_gate)
        {
            if (_disposed) return;
            clients = _routes.Keys.ToArray();
        }
        _desktop.Changed -= ClipboardChanged;
        foreach (var client in clients) Detach(client);
        lock (_gate)
        {
            _disposed = true;
            _active = null;
            _generation++;
        }
        _desktop.Dispose();
    }
}
