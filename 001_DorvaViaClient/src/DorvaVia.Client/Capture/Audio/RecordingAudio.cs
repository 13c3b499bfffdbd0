using System;
using System.Threading;

namespace DorvaVia.Client.Capture.Audio;

/// <summary>
/// The microphone's sound between its thread and the file writer: 44.1 kHz mono 16-bit PCM, sample 0
/// taken at <c>startTicks</c> of the recording's clock. Samples are dropped once the writer has read past them.
/// </summary>
internal sealed class RecordingAudio
{
    public const int SampleRate = 44100;

    private readonly object _gate = new();
    private readonly long _startTicks;
    private byte[] _data = new byte[SampleRate * 2];
    private int _count;      // bytes held
    private long _first;     // the sample at _data[0]
    private bool _complete;

    public RecordingAudio(long startTicks) => _startTicks = startTicks;

    /// <summary>Adds what the microphone delivered.</summary>
    public void Append(byte[] pcm, int bytes)
    {
        lock (_gate)
        {
            if (_count + bytes > _data.Length)
                Array.Resize(ref _data, Math.Max(_data.Length * 2, _count + bytes));
            Buffer.BlockCopy(pcm, 0, _data, _count, bytes);
            _count += bytes;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>No more sound comes: the microphone stopped or failed.</summary>
    public void Complete()
    {
        lock (_gate)
        {
            _complete = true;
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>The sample that belongs to a time of the recording's clock (100 ns units).</summary>
    public long SampleAt(long time) => time <= _startTicks ? 0 : (time - _startTicks) * SampleRate / TimeSpan.TicksPerSecond;

    /// <summary>Waits until the sound reaches <paramref name="sample"/> or no more comes.</summary>
    public void WaitFor(long sample)
    {
        lock (_gate)
            while (!_complete && _first + _count / 2 < sample)
                Monitor.Wait(_gate);
    }

    /// <summary>
    /// Copies up to <paramref name="count"/> samples from sample <paramref name="at"/> and returns how many.
    /// The final read fills what never arrived with silence, so the sound lasts as long as the picture.
    /// </summary>
    public int Read(long at, byte[] pcm, int count, bool final)
    {
        lock (_gate)
        {
            var drop = (int)Math.Min(Math.Max(0, at - _first), _count / 2) * 2;
            if (drop > 0)
            {
                Buffer.BlockCopy(_data, drop, _data, 0, _count - drop);
                _count -= drop;
                _first += drop / 2;
            }
            var skip = (int)Math.Min(Math.Max(0, _first - at), count);   // already dropped: silence
            var read = (int)Math.Max(0, Math.Min(count - skip, _first + _count / 2 - (at + skip)));
            Array.Clear(pcm, 0, skip * 2);
            if (read > 0) Buffer.BlockCopy(_data, (int)(at + skip - _first) * 2, pcm, skip * 2, read * 2);
            read += skip;
            if (!final || read == count) return read;
            Array.Clear(pcm, read * 2, (count - read) * 2);
            return count;
        }
    }
}
