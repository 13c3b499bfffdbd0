using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace DorvaVia.Client.Capture;

/// <summary>
/// Holds the host roughly one round trip ahead of what the viewer has drawn.
///
/// Capture is paced against acknowledged delivery rather than against a clock. Each frame
/// carries its own number, every ack names the number the viewer is showing, and every frame
/// at or before that number counts as delivered.
///
/// The window is the best recent delivery rate times the smallest recent round trip plus a
/// queue allowance, with a small gain on top so the window can grow when the link has more
/// to give.
/// </summary>
internal sealed class FlowController
{
    private const int InitialWindow = 256 * 1024;

    private const int MinWindow = 64 * 1024;

    /// <summary>
    /// Added to the round trip when sizing the window, so a little queueing is allowed for.
    /// </summary>
    private const double QueueAllowanceMs = 100;

    /// <summary>
    /// Above measured delivery rather than at it, so the window can grow rather than stay
    /// at what has been seen so far.
    /// </summary>
    private const double ProbeGain = 1.10;

    /// <summary>
    /// How long delivery-rate samples are kept. The estimate is the maximum over this window.
    /// </summary>
    private const double RateWindowMs = 8_000;

    /// <summary>
    /// How long the smallest round trip is held before a newer, larger sample replaces it.
    /// </summary>
    private const double MinRttWindowMs = 10_000;

    /// <summary>
    /// How long to wait for the first acknowledgement before pacing is given up for the
    /// session.
    /// </summary>
    private const double NoAckTimeoutMs = 2_000;

    /// <summary>
    /// How long nothing may be acknowledged for before pacing stops holding frames back.
    /// </summary>
    private const double AckSilenceMs = 3_000;

    /// <summary>
    /// How long the oldest frame may go unacknowledged before it is taken as lost and the
    /// window is reset.
    /// </summary>
    private const double StuckMs = 6_000;

    /// <summary>
    /// How many resets are tried before pacing is abandoned for the rest of the session.
    /// </summary>
    private const int MaxResyncs = 3;

    private readonly object _lock = new();

    /// <summary>
    /// Kept in send order, so the oldest frame is always at the front where acks remove from.
    /// </summary>
    private readonly Queue<Entry> _inFlight = new();

    private readonly Queue<(long At, double Rate)> _rates = new();

    /// <summary>
    /// With a maximum count of 1, any number of acks between waits collapse into one wakeup.
    /// </summary>
    private readonly SemaphoreSlim _ackSignal = new(0, 1);

    private uint _sent;

    private long _inFlightBytes;

    private long _delivered;

    private long _deliveredAt;

    private long _firstSentAt;

    private long _lastAckAt;

    private bool _acksSeen;

    private bool _disabled;

    private double _minRttMs = double.PositiveInfinity;

    private double _bandwidth;

    private long _minRttAt;

    private double _lastRttMs;

    private uint _lastShown;

    private uint _ackOffset;

    private int _resyncs;

    public FlowController(bool enabled, uint startIndex = 0)
    {
        _disabled = !enabled;
        // Frame numbers continue from startIndex, so the first frame sent is startIndex + 1.
        _sent = startIndex;
    }

    /// <summary>
    /// The number of the last frame recorded as sent.
    /// </summary>
    public uint SentCount
    {
        get
        {
            lock (_lock)
            {
                return _sent;
            }
        }
    }

    /// <summary>
    /// Whether the window is actually being used: acknowledgements have been seen and pacing
    /// has not been given up.
    /// </summary>
    public bool Active
    {
        get
        {
            lock (_lock)
            {
                return _acksSeen && !_disabled;
            }
        }
    }

    public (double Rtt, double MinRtt, double BandwidthKBps, double InFlightKb) Snapshot()
    {
        lock (_lock)
        {
            return (_lastRttMs,
                double.IsInfinity(_minRttMs) ? 0 : _minRttMs,
                _bandwidth / 1024,
                _inFlightBytes / 1024.0);
        }
    }

    /// <summary>
    /// Whether pacing allows the next frame at <paramref name="now"/>, a
    /// <see cref="Stopwatch"/> timestamp.
    /// </summary>
    public bool CanSend(long now)
    {
        lock (_lock)
        {
            // With nothing in flight there is nothing to wait on.
            if (_disabled || _inFlight.Count == 0)
            {
                return true;
            }

            if (!_acksSeen)
            {
                if (Ms(_firstSentAt, now) > NoAckTimeoutMs)
                {
                    _disabled = true;
                    return true;
                }

                return _inFlightBytes < InitialWindow;
            }

            // The oldest frame has waited too long: take everything in flight as lost and
            // start over.
            if (Ms(_inFlight.Peek().SentAt, now) > StuckMs)
            {
                Resync();
                return true;
            }

            // Acknowledgements have stopped coming, so do not hold frames back on them.
            if (Ms(_lastAckAt, now) > AckSilenceMs)
            {
                return true;
            }

            // For example, a bandwidth of 1048576 B/s and a minimum round trip of 50 ms give 1.1 *
            // 1048576 * 150 / 1000, about 173000 bytes.
            return _inFlightBytes < Window();
        }
    }

    /// <summary>
    /// Takes every frame in flight as lost. The acknowledgement offset is moved on so that
    /// what the viewer shows next lines up with the frames sent from here on.
    ///
    /// After <see cref="MaxResyncs"/> attempts pacing is abandoned outright.
    /// </summary>
    private void Resync()
    {
        // For example, with 100 sent and 90 last shown, the offset grows by 10, so a later ack of
        // 91 is read as 101, the next frame sent.
        _ackOffset += _sent - _lastShown;
        _lastShown = _sent;

        _inFlight.Clear();
        _inFlightBytes = 0;
        _resyncs++;

        if (_resyncs >= MaxResyncs)
        {
            _disabled = true;
        }
    }

    /// <summary>
    /// Records a frame of <paramref name="bytes"/> as sent at <paramref name="now"/>,
    /// numbered after the one before it.
    /// </summary>
    public void OnSent(int bytes, long now)
    {
        lock (_lock)
        {
            // Counted even with pacing off, so SentCount stays true.
            _sent++;

            if (_disabled)
            {
                return;
            }

            if (_firstSentAt == 0)
            {
                _firstSentAt = now;
            }

            if (_inFlight.Count == 0)
            {
                // Nothing was outstanding, so the window was idle rather than waiting, and
                // rating this frame against deliveries from before the idle (or the start)
                // would count that wait as a stretch of the connection.
                _deliveredAt = now;
            }

            // Records how much had been delivered, and when, at the moment of sending. The rate on
            // delivery is the bytes delivered since then over the time since then.
            _inFlight.Enqueue(new Entry(_sent, bytes, now, _delivered, _deliveredAt));
            _inFlightBytes += bytes;
        }
    }

    /// <summary>
    /// Records what the viewer is showing. Every frame at or before it is taken as delivered.
    /// </summary>
    public void OnAck(uint shown, long now)
    {
        lock (_lock)
        {
            if (_disabled)
            {
                return;
            }

            // Numbers wrap at 2^32. Casting the difference to int treats anything up to 2^31 - 1
            // ahead as newer: last shown 4294967295 and shown 2 differ by 3.
            shown += _ackOffset;

            // _lastShown never moves back on a late or repeated ack.
            if ((int)(shown - _lastShown) > 0)
            {
                _lastShown = shown;
            }

            var newlyDelivered = false;

            // Acks are cumulative: one ack for frame n clears every frame up to and including n.
            while (_inFlight.Count > 0 && (int)(shown - _inFlight.Peek().Index) >= 0)
            {
                var entry = _inFlight.Dequeue();
                _inFlightBytes -= entry.Bytes;
                _delivered += entry.Bytes;
                _deliveredAt = now;
                newlyDelivered = true;

                // Over the span this frame was actually in flight for, rather than between the
                // most recent deliveries.
                var seconds = Ms(entry.DeliveredTimeAtSend, now) / 1000.0;
                // Spans under a millisecond are skipped, since they would give wildly large rates.
                // For example, 300 KB over 0.25 s gives 1.2 MB/s.
                if (seconds > 0.001)
                {
                    AddRate(now, (_delivered - entry.DeliveredAtSend) / seconds);
                }

                _lastRttMs = Ms(entry.SentAt, now);

                // The minimum is replaced by a larger sample only once it is over 10 s old, so a
                // lasting change in path shows up.
                if (_lastRttMs <= _minRttMs || Ms(_minRttAt, now) > MinRttWindowMs)
                {
                    _minRttMs = _lastRttMs;
                    _minRttAt = now;
                }
            }

            // An ack that clears nothing new does not count as a sign of life for the silence and
            // first-ack checks.
            if (!newlyDelivered)
            {
                return;
            }

            _acksSeen = true;
            _lastAckAt = now;
        }

        // Outside the lock, and tolerant of a signal already waiting.
        if (_ackSignal.CurrentCount == 0)
        {
            try
            {
                _ackSignal.Release();
            }
            catch (SemaphoreFullException)
            {
            }
        }
    }

    /// <summary>
    /// Waits for the next acknowledgement or the timeout, whichever comes first, so a driver that is
    /// paused for a full window is woken by the thing it is waiting for rather than by a guess.
    /// </summary>
    public Task WaitForAckAsync(TimeSpan timeout, CancellationToken ct) =>
        _ackSignal.WaitAsync(timeout, ct);

    /// <summary>
    /// Delivery rate times the round trip plus the queue allowance, never below
    /// <see cref="MinWindow"/>.
    /// </summary>
    private double Window() =>
        Math.Max(MinWindow, ProbeGain * _bandwidth * (_minRttMs + QueueAllowanceMs) / 1000.0);

    private void AddRate(long now, double rate)
    {
        _rates.Enqueue((now, rate));

        // The sample just added has an age of 0 and is never removed, so the queue cannot empty
        // here.
        while (Ms(_rates.Peek().At, now) > RateWindowMs)
        {
            _rates.Dequeue();
        }

        double best = 0;

        foreach (var (_, candidate) in _rates)
        {
            if (candidate > best)
            {
                best = candidate;
            }
        }

        // The maximum rather than the average, so that short dips do not shrink the window.
        _bandwidth = best;
    }

    /// <summary>
    /// For example, at a frequency of 10000000, a gap of 25000000 ticks is 2500 ms.
    /// </summary>
    private static double Ms(long from, long to) =>
        (to - from) * 1000.0 / Stopwatch.Frequency;

    private readonly record struct Entry(uint Index, int Bytes, long SentAt,
        long DeliveredAtSend, long DeliveredTimeAtSend);
}
