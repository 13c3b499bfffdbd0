/*
 * Records 16-bit mono PCM from a WinMM input device into a RecordingAudio. The constructor opens
 * the device with an event callback, queues eight native buffers and starts a background thread.
 * That thread wakes on the event, copies each finished buffer into Audio and queues the buffer
 * again. On stop or after an error, the thread resets the device, collects what is left, completes
 * Audio and frees the native memory. Dispose stops and joins the thread, and a failure is reported
 * through Error rather than thrown.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using DorvaVia.Client.Capture.Audio;

namespace DorvaVia.Client.Capture.Video
{
    internal sealed class RecordingMicrophone : IDisposable
    {
        private const int BufferSize = 8820; // 100 ms of 16-bit mono at 44.1 kHz
        private const uint CallbackEvent = 0x50000;
        private const uint HeaderDone = 1;
        private const uint NoError = 0;
        private static readonly int HeaderSize = Marshal.SizeOf<WaveIn.Header>();
        private static readonly int RecordedOffset = (int)Marshal.OffsetOf<WaveIn.Header>(nameof(WaveIn.Header.BytesRecorded));
        /// <summary>
        /// Each entry is one HGlobal block: a WaveIn.Header followed by its BufferSize data area.
        /// </summary>
        private readonly nint[] _buffers = new nint[8];
        /// <summary>
        /// Marks which headers were prepared, so release unprepares only those.
        /// </summary>
        private readonly bool[] _prepared = new bool[8];
        private readonly System.Threading.Thread _thread;
        private nint _handle;
        /// <summary>
        /// The ring position where Drain resumes looking for a finished buffer.
        /// </summary>
        private int _next;
        private volatile bool _stopping;
        private volatile string _error;
        private readonly System.Threading.AutoResetEvent _ready = new(false);
        /// <summary>
        /// A staging copy for one buffer; only the worker thread uses it, through Drain.
        /// </summary>
        private readonly byte[] _pcm = new byte[BufferSize];
        private readonly object _disposeGate = new();
        public RecordingAudio Audio { get; }
        public string Error { get { return _error; } }

        public RecordingMicrophone(int deviceId, Stopwatch clock)
        {
            // An Id of -1 is allowed and is passed to waveInOpen as its unsigned value.
            if (deviceId < -1) throw new ArgumentOutOfRangeException(nameof(deviceId));
            _thread = new System.Threading.Thread(Work) { IsBackground = true, Name = "DorvaVia.Microphone" };
            try
            {
                var format = new WaveIn.Format { Tag = 1, Channels = 1, SamplesPerSecond = RecordingAudio.SampleRate, BytesPerSecond = 88200, BlockAlign = 2, Bits = 16 };
                // The driver signals _ready each time it reports a buffer, and Work waits on that
                // event.
                Check(WaveIn.waveInOpen(out _handle, (uint)deviceId, ref format, _ready.SafeWaitHandle.DangerousGetHandle(),
                    IntPtr.Zero, CallbackEvent));
                for (var i = 0; i < _buffers.Length; i++)
                {
                    var h = _buffers[i] = Marshal.AllocHGlobal(HeaderSize + BufferSize);
                    Marshal.StructureToPtr(new WaveIn.Header { Data = IntPtr.Add(h, HeaderSize), BufferLength = BufferSize }, h, false);
                    Check(WaveIn.waveInPrepareHeader(_handle, h, HeaderSize));
                    // Set right after a successful prepare, so that if waveInAddBuffer then fails,
                    // this header is still unprepared.
                    _prepared[i] = true;
                    Check(WaveIn.waveInAddBuffer(_handle, h, HeaderSize));
                }
                // The caller's clock is already running, so the audio starts at its current time.
                Audio = new RecordingAudio(clock.Elapsed.Ticks);
                // Recording starts only after Audio exists, so the first buffer always has
                // somewhere to go.
                Check(WaveIn.waveInStart(_handle));
                // The thread starts last; if any earlier step throws, the catch cleans up without
                // it.
                _thread.Start();
            }
            catch
            {
                // Reset returns any buffers the driver still holds before they are unprepared and
                // freed.
                if (_handle != IntPtr.Zero) WaveIn.waveInReset(_handle);
                ReleaseNative();
                _ready.Dispose();
                throw;
            }
        }

        private void Work()
        {
            try
            {
                var lastDelivery = Compat.Clock.TickCount64;
                while (!_stopping)
                {
                    // Bounded wait so a disappeared driver cannot leave the recording hanging:
                    // a healthy device delivers ~100 ms buffers, so 4 s of nothing is a dead handle.
                    _ready.WaitOne(250);
                    if (_stopping) break;
                    // Any appended audio restarts the silence timer; 4000 ms with no audio ends
                    // the recording with an error.
                    if (Drain(true)) lastDelivery = Compat.Clock.TickCount64;
                    else if (Compat.Clock.TickCount64 - lastDelivery > 4000) throw new InvalidOperationException("The selected microphone stopped delivering audio.");
                }
            }
            catch (Exception ex) { _error = ex.Message; }
            finally
            {
                try
                {
                    // Reset returns every pending buffer, and Drain(false) then collects their
                    // audio without queuing them again.
                    Check(WaveIn.waveInReset(_handle));
                    Drain(false);
                }
                catch (Exception ex)
                {
                    // Never mask an earlier stop reason.
                    if (_error == null) _error = ex.Message;
                }
                finally
                {
                    // Runs even when the reset or the final drain failed, so Audio is always
                    // completed and the native memory released.
                    Audio.Complete();
                    ReleaseNative();
                }
            }
        }

        private bool Drain(bool requeue)
        {
            var appended = false;
            for (var pass = 0; pass < _buffers.Length; pass++)
            {
                var handle = _buffers[_next];
                var header = Marshal.PtrToStructure<WaveIn.Header>(handle);
                // Stops at the first buffer the driver has not finished, and makes at most one
                // full turn of the ring per call.
                if ((header.Flags & HeaderDone) == 0) break;
                if (header.BytesRecorded > 0)
                {
                    // A byte count larger than the buffer is rejected before the copy uses it.
                    if ((uint)header.BytesRecorded > BufferSize) throw new InvalidOperationException("Invalid microphone buffer.");
                    Marshal.Copy(header.Data, _pcm, 0, header.BytesRecorded);
                    Audio.Append(_pcm, header.BytesRecorded);
                    // A re-added header must not report the old byte count.
                    Marshal.WriteInt32(handle, RecordedOffset, 0);
                    appended = true;
                }
                // During recording, each buffer goes straight back to the driver. It is passed
                // over in the ring even when it is not requeued.
                if (requeue) Check(WaveIn.waveInAddBuffer(_handle, handle, HeaderSize));
                _next = (_next + 1) % _buffers.Length;
            }
            // Tells Work whether any audio arrived, for the silence timeout.
            return appended;
        }

        private void ReleaseNative()
        {
            for (var i = 0; i < _buffers.Length; i++)
            {
                var h = _buffers[i];
                if (h != IntPtr.Zero)
                {
                    // A prepared header whose unprepare fails is left allocated rather than freed.
                    if (!_prepared[i] || WaveIn.waveInUnprepareHeader(_handle, h, HeaderSize) == NoError) Marshal.FreeHGlobal(h);
                }
            }
            if (_handle != IntPtr.Zero) WaveIn.waveInClose(_handle);
        }

        /// <summary>
        /// Turns a nonzero WinMM result into an exception that carries the code and the driver's
        /// error text.
        /// </summary>
        private static void Check(uint result)
        {
            if (result == NoError) return;
            var text = new StringBuilder(256);
            WaveIn.waveInGetErrorTextW(result, text, (uint)text.Capacity);
            throw new InvalidOperationException($"Microphone ({result}): {text}");
        }

        public void Dispose()
        {
            lock (_disposeGate)
            {
                // A second call to Dispose returns here.
                if (_stopping) return;
                _stopping = true;
                // Wakes the worker immediately instead of after its 250 ms wait.
                _ready.Set();
                _thread.Join();
                // Disposed only after Join, because the worker waits on this event until it exits.
                _ready.Dispose();
            }
        }
    }
}
