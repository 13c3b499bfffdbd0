using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorvaVia.Client.Capture.Video;
using DorvaVia.Client.Compat;
using DorvaVia.Client.Services;
using DorvaVia.Core.Protocol;
using DorvaVia.Core.Transport;

namespace DorvaVia.Client.Capture;

public sealed class ScreenStreamer : IFrameStreamer
{
    private readonly IConnection _connection;
    private readonly IScreenCapture _capture;
    private readonly HostSettings _settings;
    private readonly Action<string> _log;

    // How often the whole screen is sent again over UDP. A lost datagram is then repaired without waiting for the
    // next change in its area.
    private static readonly TimeSpan UdpKeyFrameInterval = TimeSpan.FromSeconds(5);

    // Over a reliable transport nothing is lost, so the whole screen goes again far less often.
    private static readonly TimeSpan ReliableKeyFrameInterval = TimeSpan.FromSeconds(30);

    // No motion on the screen for this long: the text is still on screen, so it is sharpened where the last picture
    // made it soft. The refinement is only sent while the flow allows a frame to be put in flight.
    private static readonly TimeSpan RefineAfterQuiet = TimeSpan.FromMilliseconds(300);

    // The JPEG quality on screens with changing text. Below this a letter stops being legible.
    private const int MinQuality = 25;

    private const int Tile = TileDiff.Tile;

    // A tile whose picture is this many quality points below the current target is sent again.
    private const int RefineBelow = 10;

    // At most this many rows of tiles are sharpened in one refinement.
    private const int RefineRows = 4;

    // A change covering this share of the screen is real motion — a play, a window being dragged — not reading.
    private const double MotionShare = 0.05;

    private readonly FlowController _flow;

    // Which tiles changed, and the regions around them.
    private readonly TileDiff _tiles = new();

    // The quality each tile of the last sent frame was delivered at. 0 is a tile no rectangle has covered yet.
    private byte[] _sentQuality;
    private int _qualityCols;
    private int _qualityRows;

    // Set when a key frame is requested: the next captured screen is sent whole.
    private int _keyRequested;

    // Each step the loop can be held up in is entered and left on the stream thread; Pulse and the watchdog read the
    // timestamp to notice that a step never returned.
    private const int StepIdle = 0;
    private const int StepCapture = 1;
    private const int StepSend = 2;
    private int _step;
    private long _stepSince;

    // Counted for the pulse's reckoning of what the agent is doing.
    private int _rounds;
    /// <summary>
    /// 0 means the capture is not failing. It is set on the first failure and not moved by later
    /// ones.
    /// </summary>
    private long _failingSince;
    /// <summary>
    /// 0 means no frame is being held back.
    /// </summary>
    private long _heldBackSince;

    public ScreenStreamer(IConnection connection, IScreenCapture capture, HostSettings settings, Action<string> log, uint startIndex = 0)
    {
        _connection = connection;
        _capture = capture;
        _settings = settings;
        _log = log;
        _flow = new FlowController(connection.Kind != TransportKind.Udp, startIndex);
        _sentQuality = Array.Empty<byte>();
        _presence = new ViewerPresence();
        _stepSince = Stopwatch.GetTimestamp();
    }

    public uint SentFrames => _flow.SentCount;

    public void OnAck(uint shown)
    {
        _flow.OnAck(shown, Stopwatch.GetTimestamp());
    }

    public void RequestKeyFrame()
    {
        // This can be called from another thread. The loop consumes the flag with an exchange, so
        // a request arriving during a round is kept for the next.
        Interlocked.Exchange(ref _keyRequested, 1);
    }

    private readonly ViewerPresence _presence;

    // Tells the pacing whether the viewer is out of sight.
    public void SetViewerHidden(bool hidden)
    {
        _presence.Hidden = hidden;
    }

    /// <summary>
    /// What the pulse reports about a stream: how many rounds the loop has made, and a mark naming what held it up when a step has not
    /// returned, the capture has kept failing, or frames have waited for acknowledgements for this long.
    /// </summary>
    public (int Rounds, string? Mark) Pulse
    {
        get
        {
            var step = Volatile.Read(ref _step);
            string? mark = null;
            // Checked in this order: a step that never returned, then a failing capture, then a
            // wait for acknowledgements. Only the first that holds is reported. The 4 s threshold
            // is below the watchdog's 5 s, so the pulse can name a stall before the log does.
            if (step != StepIdle && Clock.ElapsedSince(Volatile.Read(ref _stepSince)) >= StallWorthTelling)
            {
                mark = step == StepCapture ? "capture_hung" : "send_blocked";
            }
            else
            {
                var failing = Volatile.Read(ref _failingSince);
                if (failing != 0 && Clock.ElapsedSince(failing) >= StallWorthTelling)
                {
                    mark = "capture_failed";
                }
                else
                {
                    var held = Volatile.Read(ref _heldBackSince);
                    if (held != 0 && Clock.ElapsedSince(held) >= StallWorthTelling)
                    {
                        mark = "waiting_acks";
                    }
                }
            }

            return (Volatile.Read(ref _rounds), mark);
        }
    }

    private void Enter(int step)
    {
        // The stamp is written before the step, and readers read the step before the stamp, so a
        // reader that sees a new step never judges it by the previous step's older time.
        Volatile.Write(ref _stepSince, Stopwatch.GetTimestamp());
        Volatile.Write(ref _step, step);
    }

    // One note per step that did not return. Once is enough — Pulse reports the continuing stall.
    private static readonly TimeSpan StepWorthNoting = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan StallWorthTelling = TimeSpan.FromSeconds(4);

    private async Task WatchAsync(CancellationToken ct)
    {
        long noted = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
                var step = Volatile.Read(ref _step);
                var since = Volatile.Read(ref _stepSince);
                // noted holds the stamp of the step already reported. A changed stamp means that
                // step returned, so recovery is logged once and the next stall can be noted again.
                if (noted != 0 && since != noted)
                {
                    StreamLog.Note("stream-moving", "the stream goes on");
                    noted = 0;
                }

                // Checked every 2 s, so a stalled step is noted between 5 and 7 s after it began,
                // and only once.
                if (step == StepIdle || noted != 0 || Clock.ElapsedSince(since) < StepWorthNoting)
                {
                    continue;
                }

                noted = since;
                var (rttMs, _, kbPerSecond, kbFlight) = _flow.Snapshot();
                StreamLog.Note(
                    step == StepCapture ? "capture-hung" : "send-blocked",
                    step == StepCapture
                        ? $"copying the screen has not come back for {Clock.ElapsedSince(since).TotalSeconds:0} s ({_capture.GetType().Name}); the viewer keeps the last picture"
                        : $"a picture has been waiting to be sent for {Clock.ElapsedSince(since).TotalSeconds:0} s ({_connection.Kind}; in flight {kbFlight:0} KB, last round trip {rttMs:0} ms, {kbPerSecond:0} KB/s): " +
                          "the network or the viewer is not taking data; the viewer keeps the last picture");
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        using var watching = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The watcher is not awaited. Its token is linked so it stops both on cancellation and
        // when StreamAsync throws, and it swallows its own cancellation.
        _ = WatchAsync(watching.Token);
        try
        {
            await StreamAsync(ct);
        }
        finally
        {
            watching.Cancel();
        }
    }

    private async Task StreamAsync(CancellationToken ct)
    {
        CapturedFrame? previous = null;
        var scale = new CaptureScale(_capture);
        long lastKeyFrame = 0;
        var keyFrameInterval = _connection.Kind == TransportKind.Udp ? UdpKeyFrameInterval : ReliableKeyFrameInterval;

        // Starts at the setting; lowered while the link holds frames back and raised again once it keeps up.
        var quality = _settings.JpegQuality;
        var lastLowered = 0L;
        var lastRaised = 0L;

        // When the link last held a frame back outside a refinement.
        var calmSince = Stopwatch.GetTimestamp();

        // When the last change big enough to count as motion was sent; refinement waits for the screen to be quiet
        // after it.
        var lastMotion = Stopwatch.GetTimestamp();
        bool refining = false;

        var stats = new Stats();
        var start = Stopwatch.StartNew();
        while (!ct.IsCancellationRequested)
        {
            var loopStart = start.Elapsed;
            // Fps is floored at 1 to avoid dividing by zero. 20 fps gives 50 ms before Pace
            // adjusts it.
            var interval = _presence.Pace(TimeSpan.FromSeconds(1.0 / Math.Max(1, _settings.Fps)));
            // A lowered setting takes effect on the very next round.
            quality = Math.Min(quality, _settings.JpegQuality);
            stats.Report(start.Elapsed, quality, _flow, _log);

            // Asks for a copy only once a frame may be put in flight.
            var now = Stopwatch.GetTimestamp();
            if (!_flow.CanSend(now))
            {
                // The encoder runs at most a frame ahead of the network: a fresh screen is not copied while a full
                // JPEG is already waiting behind what the network has not accepted. UDP has no link whose delivery
                // lags the last frame, so its frames are never held back.
                stats.Throttled++;
                // Lowered by 8 at most every 200 ms, never below MinQuality. From 80 that is 72,
                // 64 … 32, then 25, in about 1.4 s. A refinement is sent at the full setting on
                // purpose, so a backlog it causes does not lower the live quality.
                if (_flow.Active && !refining && Clock.ElapsedSince(lastLowered, now) > TimeSpan.FromMilliseconds(200))
                {
                    quality = Math.Max(MinQuality, quality - 8);
                    lastLowered = now;
                }

                if (!refining)
                {
                    calmSince = now;
                }

                // The first moment a frame waits, so the pulse can say how long it did. Kept apart from the copy
                // and the send: a slow wait is the network or the viewer not taking data, not a call that never
                // returned.
                if (Volatile.Read(ref _heldBackSince) == 0)
                {
                    Volatile.Write(ref _heldBackSince, now);
                }

                await _flow.WaitForAckAsync(interval, ct);
                continue;
            }

            Volatile.Write(ref _heldBackSince, 0);

            // A link that comfortably fits every frame is not kept at a compression that smears text.
            if (_flow.Active && Clock.ElapsedSince(calmSince, now) > TimeSpan.FromMilliseconds(1000)
                             && Clock.ElapsedSince(lastRaised, now) > TimeSpan.FromMilliseconds(300))
            {
                quality = Math.Min(_settings.JpegQuality, quality + 4);
                lastRaised = now;
            }

            // The copy is marked as a step, so the watchdog and the pulse can tell a capture that never returns.
            Enter(StepCapture);
            // The wait is the interval truncated to whole milliseconds.
            CapturedFrame? frame = _capture.CaptureFrame((int)interval.TotalMilliseconds);
            Enter(StepIdle);
            Interlocked.Increment(ref _rounds);
            // Only a null from GdiScreenCapture counts as a failure. From any other capture, a
            // null clears the mark just as a frame does.
            if (frame is null && _capture is GdiScreenCapture)
            {
                if (Volatile.Read(ref _failingSince) == 0)
                {
                    Volatile.Write(ref _failingSince, Stopwatch.GetTimestamp());
                }
            }
            else
            {
                Volatile.Write(ref _failingSince, 0);
            }

            var afterCapture = start.Elapsed;

            // The frame to send, scaled as the settings ask.
            bool keyRequested = Interlocked.Exchange(ref _keyRequested, 0) != 0;
            CapturedFrame? sent = scale.Next(frame, previous, _settings.ScalePercent, keyRequested);

            // A request that found no screen frame to fit waits for the next one, whatever has since been sent.
            if (keyRequested && sent is null)
            {
                // The flag is set again, so the next round tries once more to send a whole screen.
                RequestKeyFrame();
            }

            if (sent is not null)
            {
                // The first screen sent checks that the JPEG writer works.
                if (previous is null)
                {
                    JpegCheck.JpegWorks(sent, _log);
                }

                // The whole screen is sent when there is no previous screen to be unchanged from, when the size changes
                // (the viewer's window must be resized for the new picture), and periodically so a viewer that joined
                // after the last change receives a picture that is complete rather than only the changed part of one.
                bool keyFrame = keyRequested || Clock.ElapsedSince(lastKeyFrame) > keyFrameInterval;

                // A null from FindChanges sends nothing this round, and previous stays as it was.
                List<RectInt>? regions =
                    previous is null || sent.Width != previous.Width || sent.Height != previous.Height || keyFrame
                        ? new List<RectInt>(1) { new(0, 0, sent.Width, sent.Height) }
                        : _tiles.FindChanges(previous.Bgra, sent);

                if (regions is not null)
                {
                    // The picture is whole when the region is the whole screen.
                    if (regions is not null && regions.Count == 1)
                    {
                        var only = regions[0];
                        if (only.X == 0 && only.Y == 0 && only.Width == sent.Width && only.Height == sent.Height)
                        {
                            // A change set that happens to cover the whole screen also restarts
                            // the key-frame timer.
                            lastKeyFrame = Stopwatch.GetTimestamp();
                        }
                    }

                    // A change this large is motion: the text over it is refined again when it stops.
                    if (regions.Sum(r => (long)r.Width * r.Height) > sent.Width * (long)sent.Height * MotionShare)
                    {
                        lastMotion = Stopwatch.GetTimestamp();
                    }

                    // Only the tiles that changed are put on the wire, each region as its own JPEG.
                    var (bytesOut, encodeTime, sendTime) = await SendRectsAsync(sent, regions, quality, start, ct);

                    // The previous frame is given back to the scaler unless the new frame is the same object.
                    if (!ReferenceEquals(previous, sent))
                    {
                        // previous is null on the first frame. Scale returns the same object at
                        // 100% or more, so the frame being kept is never released.
                        scale.ReleasePrevious(previous);
                    }

                    previous = sent;
                    // A live frame ends the refinement, so throttling can lower quality again.
                    refining = false;

                    // Without acknowledgements, the send time tells how the link keeps up.
                    if (!_flow.Active)
                    {
                        quality = Adapt(quality, sendTime, interval);
                    }

                    stats.Add(bytesOut, afterCapture - loopStart, encodeTime, sendTime);
                }
            }

            // Once the screen has stopped changing, whatever the last picture made soft is sharpened: the tiles that
            // were not at the target are sent again.
            if (previous is not null && Clock.ElapsedSince(lastMotion) > RefineAfterQuiet && _flow.CanSend(Stopwatch.GetTimestamp()))
            {
                var blurred = FindBlurred(_settings.JpegQuality, previous.Width, previous.Height);
                if (blurred is not null)
                {
                    var (bytesOut, encodeTime, sendTime) = await SendRectsAsync(previous, blurred, _settings.JpegQuality, start, ct);
                    refining = true;
                    stats.Add(bytesOut, TimeSpan.Zero, encodeTime, sendTime);
                }
            }

            // The interval bounds the capture rate; the send takes what it takes.
            var remaining = interval - (start.Elapsed - loopStart);
            if (remaining > TimeSpan.Zero)
            {
                await _presence.WaitAsync(remaining, ct);
            }
        }
    }

    // A UDP send blocks until the datagram is out, so its duration shows how the link keeps up: a frame that goes immediately means there was room behind it.
    private int Adapt(int quality, TimeSpan sendTime, TimeSpan interval)
    {
        // Example: with a 50 ms interval, a send over 75 ms lowers quality by 10, and one under 20
        // ms raises it by 2.
        if (sendTime > Clock.Times(interval, 1.5))
        {
            return Math.Max(MinQuality, quality - RefineBelow);
        }

        if (sendTime < Clock.Times(interval, 0.4))
        {
            return Math.Min(_settings.JpegQuality, quality + 2);
        }

        return quality;
    }

    private async Task<(long Bytes, TimeSpan Encode, TimeSpan Send)> SendRectsAsync(
        CapturedFrame frame, IReadOnlyList<RectInt> rects, int quality, Stopwatch clock, CancellationToken ct)
    {
        long bytes = 0;
        var encode = TimeSpan.Zero;
        var send = TimeSpan.Zero;
        for (int i = 0; i < rects.Count; i++)
        {
            var r = rects[i];
            var t0 = clock.Elapsed;

            var jpeg = JpegEncoder.Encode(Crop(frame, r), quality);
            // Every rectangle but the last is marked as followed by more.
            var message = new FramePacket(frame.Width, frame.Height, FrameCodec.Jpeg, r.X, r.Y, r.Width, r.Height, jpeg, MoreFollows: i < rects.Count - 1).ToMessage();

            var t1 = clock.Elapsed;
            // The bytes are counted as in flight before the send starts, so the flow already holds
            // them while SendAsync blocks. The flow gets the whole payload; the returned total
            // counts only JPEG bytes.
            _flow.OnSent(message.Payload.Length, Stopwatch.GetTimestamp());
            Enter(StepSend);
            await _connection.SendAsync(message, ct);
            Enter(StepIdle);
            // Marked only once the send has returned. A cancelled send throws first, so its tiles
            // keep their old quality.
            MarkQuality(frame.Width, frame.Height, r, quality);

            encode += t1 - t0;
            send += clock.Elapsed - t1;
            bytes += jpeg.Length;
        }

        return (bytes, encode, send);
    }

    private void MarkQuality(int width, int height, RectInt r, int quality)
    {
        // Rounded up, so a partial tile at the right or bottom edge still gets its own column or
        // row.
        int cols = (width + Tile - 1) / Tile;
        int rows = (height + Tile - 1) / Tile;
        // A new size starts a fresh grid at 0, so every tile counts as never covered.
        if (cols != _qualityCols || rows != _qualityRows)
        {
            _qualityCols = cols;
            _qualityRows = rows;
            _sentQuality = new byte[cols * rows];
        }

        // The last column and row are found from the last pixel inside the rectangle. A rectangle
        // must be at least 1×1 and lie within the frame.
        int c0 = r.X / Tile, c1 = (r.X + r.Width - 1) / Tile;
        int r0 = r.Y / Tile, r1 = (r.Y + r.Height - 1) / Tile;
        for (int row = r0; row <= r1; row++)
        {
            for (int col = c0; col <= c1; col++)
            {
                _sentQuality[row * cols + col] = (byte)quality;
            }
        }
    }

    private List<RectInt>? FindBlurred(int target, int width, int height)
    {
        int cols = (width + Tile - 1) / Tile;
        int rows = (height + Tile - 1) / Tile;
        // The grid was made for another size, so nothing is refined until a frame of this size has
        // been marked.
        if (cols != _qualityCols || rows != _qualityRows)
        {
            return null;
        }

        // Example: target 80 gives floor 70. A tile at 69 is sent again; one at 70 is not. Tiles
        // never covered hold 0 and fall below any floor over 0.
        int floor = target - RefineBelow;
        var dirty = _tiles.Clear(cols, rows);
        int blurred = 0;
        // Only rows that contain a blurred tile count toward RefineRows. The rest are picked up in
        // later rounds, once these rows are marked at the target.
        for (int row = 0; row < rows && blurred < RefineRows; row++)
        {
            bool found = false;
            for (int col = 0; col < cols; col++)
            {
                if (_sentQuality[row * cols + col] < floor)
                {
                    dirty[row * cols + col] = true;
                    found = true;
                }
            }

            if (found)
            {
                blurred++;
            }
        }

        return blurred == 0 ? null : _tiles.GroupTiles(cols, rows, width, height);
    }

    /// <summary>
    /// Resizes a captured frame, for clients whose display scaling stretches a small picture to native size anyway and for hosts whose CPU or link cannot carry the full screen.
    /// </summary>
    internal static CapturedFrame Scale(CapturedFrame frame, int percent)
    {
        if (percent >= 100)
        {
            return frame;
        }

        // The percent is floored at 10. At 50%, 1920×1080 becomes 960×540. Bgr32 ignores the
        // fourth byte.
        double factor = Math.Max(10, percent) / 100.0;
        var source = System.Windows.Media.Imaging.BitmapSource.Create(frame.Width, frame.Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgr32, null, frame.Bgra, frame.Stride);
        var resized = new System.Windows.Media.Imaging.TransformedBitmap(source, new System.Windows.Media.ScaleTransform(factor, factor));
        int stride = resized.PixelWidth * 4;
        var pixels = new byte[stride * resized.PixelHeight];
        resized.CopyPixels(pixels, stride, 0);
        return new CapturedFrame(resized.PixelWidth, resized.PixelHeight, stride, pixels);
    }

    private static CapturedFrame Crop(CapturedFrame frame, RectInt r)
    {
        // A full-size rectangle returns the frame itself without copying. That only matches when
        // the rectangle starts at 0,0.
        if (r.Width == frame.Width && r.Height == frame.Height)
        {
            return frame;
        }

        int stride = r.Width * 4;
        var pixels = new byte[stride * r.Height];
        for (int row = 0; row < r.Height; row++)
        {
            Buffer.BlockCopy(frame.Bgra, (r.Y + row) * frame.Stride + r.X * 4, pixels, row * stride, stride);
        }

        return new CapturedFrame(r.Width, r.Height, stride, pixels);
    }

    private sealed class Stats
    {
        private static readonly TimeSpan Period = TimeSpan.FromSeconds(3);
        private TimeSpan _windowStart;
        private int _frames;
        private long _bytes;
        private TimeSpan _capture, _encode, _send;
        public int Throttled;

        public void Add(long bytes, TimeSpan capture, TimeSpan encode, TimeSpan send)
        {
            _frames++;
            _bytes += bytes;
            _capture += capture;
            _encode += encode;
            _send += send;
        }

        public void Report(TimeSpan now, int quality, FlowController flow, Action<string> log)
        {
            // _windowStart starts at zero, so the first report comes after 3 s. Counters reset
            // even when no frame was sent.
            var elapsed = now - _windowStart;
            if (elapsed < Period)
            {
                return;
            }

            if (_frames > 0)
            {
                log(Loc.T("Log_Stream", _frames / elapsed.TotalSeconds, _bytes / 1024.0 / elapsed.TotalSeconds, _bytes / 1024.0 / _frames,
                    _capture.TotalMilliseconds / _frames, _encode.TotalMilliseconds / _frames, _send.TotalMilliseconds / _frames, quality));
            }

            if (flow.Active)
            {
                var (rttMs, minRttMs, kbPerSecond, kbFlight) = flow.Snapshot();
                log(Loc.T("Log_StreamFlow", rttMs, kbFlight, minRttMs, kbPerSecond, Throttled));
            }

            _windowStart = now;
            _frames = 0;
            _bytes = 0;
            Throttled = 0;
            _capture = _encode = _send = TimeSpan.Zero;
        }
    }
}
