using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DorvaVia.Client.Capture.Video;

namespace DorvaVia.Client.Services;

/// <summary>The file type of a recording. Auto is AVI (MJPEG with PCM sound), the only writer there is.</summary>
public enum RecordingFormat { Auto, Avi }

/// <summary>
/// Writes the pictures handed to it, with the microphone's sound, to files in a folder. A new file begins
/// when the picture changes size or the file nears the size AVI 1.0 players read. Encoding and writing run
/// on a thread of its own, so <see cref="Submit"/> never waits for the disk.
/// </summary>
public sealed class ScreenRecorder : IDisposable
{
    private const int Fps = 8;
    private const long SegmentBytes = 1000L * 1024 * 1024;
    private const int MaxQueued = 4;

    private readonly string _folder;
    private readonly string _name;
    private readonly Func<string, int, int, long, IVideoFileWriter> _open;
    private readonly RecordingMicrophone? _microphone;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Thread _thread;
    private readonly object _gate = new();
    private readonly Queue<(byte[] Pixels, int Width, int Height, int Stride, long Time)> _queue = new();
    private readonly List<string> _files = new();
    private IVideoFileWriter? _writer;
    private int _width, _height, _part;
    private long _segmentStart, _endTime;
    private bool _stopping;
    private string? _error;

    /// <summary>Raised once, off the caller's thread, when the recording stops on its own, with the reason.</summary>
    public event Action<string>? Failed;

    /// <summary>
    /// An empty folder means the default one. <paramref name="openSegment"/> opens one file (path, width,
    /// height, start time); null writes AVI. A <paramref name="microphoneId"/> of null records no sound.
    /// </summary>
    public ScreenRecorder(string folder, string namePrefix, RecordingFormat format,
        Func<string, int, int, long, IVideoFileWriter>? openSegment, int? microphoneId)
    {
        _folder = string.IsNullOrWhiteSpace(folder) ? DefaultFolder : folder;
        Directory.CreateDirectory(_folder);
        var invalid = Path.GetInvalidFileNameChars();
        _name = new string(namePrefix.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        _open = openSegment ?? OpenAvi;
        if (microphoneId is int device)
        {
            // A recording asked to have sound that cannot get it says so at once instead of running silent.
            try { _microphone = new RecordingMicrophone(device, _clock); }
            catch (InvalidOperationException ex) { _error = ex.Message; }
        }
        _thread = new Thread(Work) { IsBackground = true, Name = "DorvaVia.Recorder" };
        _thread.Start();
    }

    /// <summary>My Videos\DorvaVia.</summary>
    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "DorvaVia");

    public TimeSpan Elapsed => _clock.Elapsed;

    public string? Error => Volatile.Read(ref _error);

    /// <summary>Takes over a buffer from <see cref="ArrayPool{T}.Shared"/> holding one BGRA picture.</summary>
    public void Submit(byte[] pixels, int width, int height, int stride)
    {
        lock (_gate)
        {
            if (!_stopping && _error == null)
            {
                // The writer fell behind: the oldest picture goes, the clock keeps the timing.
                if (_queue.Count == MaxQueued) ArrayPool<byte>.Shared.Return(_queue.Dequeue().Pixels);
                _queue.Enqueue((pixels, width, height, stride, _clock.Elapsed.Ticks));
                Monitor.Pulse(_gate);
                return;
            }
        }
        ArrayPool<byte>.Shared.Return(pixels);
    }

    /// <summary>Writes what is queued, closes the last file and returns every file written.</summary>
    public IReadOnlyList<string> Stop()
    {
        lock (_gate)
        {
            if (!_stopping)
            {
                _stopping = true;
                _clock.Stop();
                _endTime = _clock.Elapsed.Ticks;
                Monitor.Pulse(_gate);
            }
        }
        if (Thread.CurrentThread != _thread) _thread.Join();
        _microphone?.Dispose();
        lock (_gate) return _files.ToArray();
    }

    public void Dispose() => Stop();

    private void Work()
    {
        try
        {
            while (true)
            {
                (byte[] Pixels, int Width, int Height, int Stride, long Time) frame;
                lock (_gate)
                {
                    if (_queue.Count == 0 && !_stopping) Monitor.Wait(_gate, 500);
                    if (_error != null || _queue.Count == 0 && _stopping) break;
                    frame = _queue.Count > 0 ? _queue.Dequeue() : default;
                }
                if (_microphone?.Error is { } sound) throw new InvalidOperationException(sound);
                if (frame.Pixels == null)
                {
                    _writer?.PumpAudio(_clock.Elapsed.Ticks - _segmentStart, false);
                    continue;
                }
                try { Write(frame.Pixels, frame.Width, frame.Height, frame.Stride, frame.Time); }
                finally { ArrayPool<byte>.Shared.Return(frame.Pixels); }
            }
            Close(_endTime);
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
            try { Close(_clock.Elapsed.Ticks); }
            catch (Exception) { _writer?.Dispose(); }   // the first reason is the one reported
        }
        finally
        {
            lock (_gate)
                while (_queue.Count > 0) ArrayPool<byte>.Shared.Return(_queue.Dequeue().Pixels);
        }
    }

    private void Write(byte[] pixels, int width, int height, int stride, long time)
    {
        if (_writer != null && (width != _width || height != _height || _writer.BytesWritten >= SegmentBytes))
            Close(time);
        if (_writer == null)
        {
            string path;
            do
            {
                _part++;
                path = Path.Combine(_folder, _part == 1 ? _name + ".avi" : $"{_name}-{_part}.avi");
            } while (File.Exists(path));
            _writer = _open(path, width, height, time);
            (_width, _height, _segmentStart) = (width, height, time);
            lock (_gate) _files.Add(path);
        }
        _writer.Write(pixels, stride, time - _segmentStart);
    }

    private IVideoFileWriter OpenAvi(string path, int width, int height, long start) =>
        new AviFileWriter(path, width, height, Fps, _microphone?.Audio, start);

    private void Close(long time)
    {
        var writer = _writer;
        if (writer == null) return;
        _writer = null;
        try { writer.Finish(Math.Max(0, time - _segmentStart)); }
        finally { writer.Dispose(); }
    }

    private void Fail(string reason)
    {
        if (Interlocked.CompareExchange(ref _error, reason, null) == null)
            Failed?.Invoke(reason);
    }
}
