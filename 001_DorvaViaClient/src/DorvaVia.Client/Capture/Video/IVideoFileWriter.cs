using System;

namespace DorvaVia.Client.Capture.Video;

/// <summary>One file of a recording. Times are in 100 ns units from the start of the file.</summary>
public interface IVideoFileWriter : IDisposable
{
    string Path { get; }
    long BytesWritten { get; }

    /// <summary>Adds a BGRA picture (top-down) shown from <paramref name="time"/> on; null repeats the last one.</summary>
    void Write(byte[] bgra, int stride, long time);

    /// <summary>Writes the sound recorded up to <paramref name="time"/>; the final call waits for all of it.</summary>
    void PumpAudio(long time, bool final);

    /// <summary>Ends the file at <paramref name="endTime"/> and closes it.</summary>
    void Finish(long endTime);
}
