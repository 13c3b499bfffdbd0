using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using DorvaVia.Client.Capture;
using DorvaVia.Client.Capture.Video;
using DorvaVia.Client.Compat;
using DorvaVia.Core.Protocol;

using System.Threading;
namespace DorvaVia.Client.Services
{
    /// <summary>
    /// Records this machine's own screen: one monitor pinned by name, or all of them.
    ///
    /// <para>
    /// A driver failure is not swallowed: within the stall allowance the driver is replaced with
    /// GDI and tried again, after that it is reported, because a recording that silently turned
    /// black would be worse than one that stopped and said so.
    /// </para>
    /// </summary>
    public sealed class SelfScreenRecorder : IDisposable
    {
        /// <summary>
        /// The same allowance decides both when a failing driver is still swapped for GDI and when
        /// a missing picture ends the recording.
        /// </summary>
        private const int CaptureTimeoutMs = 8000;   // a stall this long means the driver is gone, not slow
        /// <summary>
        /// 1000 / 8 = 125 ms per pass.
        /// </summary>
        private static readonly int Interval = 1000 / 8;   // about eight frames a second

        private readonly ScreenRecorder _recorder;
        private readonly Thread _thread;
        private readonly string _monitorName;
        private readonly Func<string> _participants;
        private readonly RecordingWatermark _watermark = new RecordingWatermark();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly object _gate = new object();
        private CaptureMethod _method;
        private bool _stopped;        // only touched under _gate
        private bool _captureExited;  // the worker has left its loop and released the driver
        private string _captureError; // why it left, if not asked to by this class

        /// <summary>
        /// Raised when the recording stops on its own, with the reason.
        /// </summary>
        public event Action<string> Failed;

        public SelfScreenRecorder(string folder, string namePrefix, CaptureMethod method, string monitorName, int? microphoneId, Func<string> participants)
        {
            _method = method;
            _monitorName = monitorName;
            _participants = participants ?? throw new ArgumentNullException(nameof(participants));

            // Resolved here as well as on the worker, so a recorder aimed at a monitor that is
            // not there fails where the caller is, with a sentence about that monitor, rather
            // than surfacing later as a generic fault out of the capture thread.
            ResolveArea(Monitors.Enumerate(), monitorName);

            _recorder = new ScreenRecorder(folder, namePrefix, RecordingFormat.Auto, null, microphoneId);
            // Failures of the underlying recorder leave through this class's own event.
            _recorder.Failed += r => Failed?.Invoke(r);

            _thread = new Thread(Work) { IsBackground = true, Name = "DorvaVia.SelfRecorder" };
            // If the thread cannot start, the caller never gets an object to dispose, so what was
            // created here is released before the exception leaves.
            try { _thread.Start(); }
            catch { _recorder.Dispose(); _stop.Dispose(); throw; }
        }

        public TimeSpan Elapsed { get { return _recorder.Elapsed; } }
        public string Error { get { return Volatile.Read(ref _captureError) ?? _recorder.Error; } }

        /// <summary>
        /// Ends the capture and finalises the recording, returning the paths that were written.
        /// </summary>
        public IReadOnlyList<string> Stop()
        {
            // The flag, not the token, says whether Stop has run: the worker disposes the
            // CancellationTokenSource when it leaves on its own, so a Stop after that point would
            // throw ObjectDisposedException instead of returning the paths already written.
            lock (_gate)
            {
                if (!_stopped)
                {
                    _stopped = true;
                    if (_captureExited) _stop.Dispose();   // it is already gone; nothing else will
                    else _stop.Cancel();
                }
            }

            // A stalled capture can hold the worker for a long time, so the wait for it is
            // bounded and the driver is left to finish on its own.
            if (Thread.CurrentThread != _thread) _thread.Join(TimeSpan.FromSeconds(5));

            // The recording is finalised whether or not the worker left within the five seconds.
            return _recorder.Stop();
        }

        /// <summary>
        /// Dispose is Stop; the _stopped flag keeps the token from being cancelled or disposed a
        /// second time.
        /// </summary>
        public void Dispose() { Stop(); }

        /// <summary>
        /// The area the recorder keeps.
        /// <para>
        /// One monitor pinned by name when there is one; otherwise the rectangle that contains
        /// them all.
        /// </para>
        /// </summary>
        internal static ScreenArea ResolveArea(IReadOnlyList<Core.Protocol.MonitorDto> monitors, string monitorName)
        {
            // The name is matched ignoring case. A pinned monitor that reports no size counts as
            // gone.
            if (monitorName != null)
            {
                var pinned = monitors.FirstOrDefault(m =>
                    string.Equals(m.Name, monitorName, StringComparison.OrdinalIgnoreCase));
                if (pinned == null || pinned.Width <= 0 || pinned.Height <= 0)
                    throw new InvalidOperationException(Loc.T("SelfRecord_MonitorGone"));
                return new ScreenArea(pinned.Left, pinned.Top, pinned.Width, pinned.Height);
            }

            // A monitor can report a zero size between being plugged in and being laid out, so an
            // empty overall rectangle is a recording waiting to be failed, not one that can start.
            if (monitors.Count == 0) throw new InvalidOperationException(Loc.T("SelfRecord_NoPicture"));

            // For example, monitors at (0,0,1920x1080) and (-1280,0,1280x1024) give left -1280,
            // top 0, width 1920 - (-1280) = 3200, and height 1080.
            int left = monitors.Min(m => m.Left);
            int top = monitors.Min(m => m.Top);
            int width = monitors.Max(m => m.Left + m.Width) - left;
            int height = monitors.Max(m => m.Top + m.Height) - top;
            if (width <= 0 || height <= 0) throw new InvalidOperationException(Loc.T("SelfRecord_NoPicture"));

            return new ScreenArea(left, top, width, height);
        }

        private void Work()
        {
            IScreenCapture driver = null;
            CapturedFrame frame = null;   // the driver's own buffer; not ours to keep
            ScreenArea? area = null;
            CursorPacket? last = null;
            // Starting at now gives the first driver the full allowance before a missing frame
            // counts as a stall.
            long lastFrameTicks = Clock.TickCount64;
            // When no new frame arrived and the pointer has not moved, the last frame is handed
            // to the recorder again at most once a second.
            long lastCursorSecond = -1;

            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    long started = Clock.TickCount64;
                    // Read on every pass so a change of layout is seen. If the pinned monitor is
                    // gone, this throws out of the loop and is reported through Failed.
                    ScreenArea current = ResolveArea(Monitors.Enumerate(), _monitorName);

                    // A change of desktop resolution restarts the driver's own mapping. The old
                    // frame is dropped before the new driver exists, so Recycle cannot run against
                    // a driver that is already gone.
                    if (area != current)
                    {
                        driver?.Dispose();
                        driver = null;
                        frame = null;
                        area = current;
                        // Restarting the clock gives the new driver the whole allowance again.
                        lastFrameTicks = started;
                    }

                    CapturedFrame result;
                    try
                    {
                        if (driver == null)
                            driver = ScreenCaptureFactory.Create(_monitorName == null ? CaptureMethod.Gdi : _method, current);

                        // Interval is how long the driver may wait. A null result means no new
                        // frame arrived in that time.
                        result = driver.CaptureFrame(Interval);
                    }
                    catch (OutOfMemoryException) { throw; }
                    catch (Exception ex) when (started - lastFrameTicks < CaptureTimeoutMs)
                    {
                        // Within the stall allowance a failing driver is replaced with GDI and
                        // tried again.
                        _method = CaptureMethod.Gdi;
                        driver?.Dispose();
                        driver = null;
                        frame = null;
                        // Waiting on the token's handle lets Stop cut the pause short.
                        _stop.Token.WaitHandle.WaitOne(250);
                        continue;
                    }

                    if (result != null)
                    {
                        // A driver that hands back the same buffer is reusing it, so only a
                        // different one means the previous buffer is finished with and can go
                        // back.
                        if (frame != null && !ReferenceEquals(result, frame)) driver.Recycle(frame);
                        frame = result;
                        lastFrameTicks = started;
                    }
                    else if (driver is GdiScreenCapture || frame == null)
                    {
                        // GDI delivers a frame on every call, so a missing one means the capture
                        // has stalled. A driver that has never produced anything gets the same
                        // allowance before the recording is given up.
                        if (started - lastFrameTicks >= CaptureTimeoutMs)
                            throw new InvalidOperationException(Loc.T("SelfRecord_NoPicture"));
                    }

                    // When the pointer cannot be read, cursor is null and no pointer is drawn.
                    CursorPacket? cursor = CursorReader.TryRead(current, 100, out CursorPacket read) ? read : null;
                    DateTime now = DateTime.Now;
                    // Whole seconds of local time. This changes once a second and drives the
                    // once-a-second resubmission of an unchanged frame.
                    long second = now.Ticks / TimeSpan.TicksPerSecond;

                    if (frame != null)
                    {
                        // Nullable comparison: two nulls compare equal, so a pointer that stays
                        // unreadable does not count as moving.
                        bool cursorMoved = cursor != last;
                        if (result != null || cursorMoved || second != lastCursorSecond)
                        {
                            Submit(frame, cursor, now);
                            last = cursor;
                            lastCursorSecond = second;
                        }
                    }

                    // Throttled to the frame interval.
                    int wait = Interval - (int)(Clock.TickCount64 - started);
                    // For example, a pass that took 40 ms waits another 85. A pass longer than
                    // Interval does not wait at all.
                    if (wait > 0) _stop.Token.WaitHandle.WaitOne(wait);
                }
            }
            catch (Exception ex)
            {
                // Paired with the Volatile.Read in Error, which may run on another thread.
                Volatile.Write(ref _captureError, ex.Message);
                Failed?.Invoke(ex.Message);
            }
            finally
            {
                // The driver is disposed on the thread that created it, however the loop ended.
                driver?.Dispose();
                // Under the gate, with Stop: the CancellationTokenSource is disposed by whichever
                // of the two arrives second.
                lock (_gate)
                {
                    _captureExited = true;
                    if (_stopped) _stop.Dispose();
                }
            }
        }

        /// <summary>
        /// Hands one frame to the recorder, with the pointer and the watermark drawn in first.
        /// <para>
        /// They are drawn into a pooled buffer this class fills rather than into the driver's own.
        /// </para>
        /// </summary>
        private void Submit(CapturedFrame frame, CursorPacket? cursor, DateTime now)
        {
            // checked makes an overflowing size throw instead of copying too little.
            int length = checked(frame.Stride * frame.Height);
            // Rent can return a larger array. The true length travels as stride times height.
            byte[] buffer = ArrayPool<byte>.Shared.Rent(length);
            try
            {
                Buffer.BlockCopy(frame.Bgra, 0, buffer, 0, length);
                if (cursor is CursorPacket pointer)
                    CursorSprites.Draw(buffer, frame.Width, frame.Height, frame.Stride, pointer);
                _watermark.Draw(buffer, frame.Width, frame.Height, frame.Stride, now, _participants());
            }
            catch
            {
                // The buffer goes back to the pool only when drawing fails. On success it is
                // passed on to _recorder.Submit and not returned here.
                ArrayPool<byte>.Shared.Return(buffer);
                throw;
            }

            _recorder.Submit(buffer, frame.Width, frame.Height, frame.Stride);
        }
    }
}
