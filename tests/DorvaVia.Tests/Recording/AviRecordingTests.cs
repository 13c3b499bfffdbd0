using System.Buffers;
using System.IO;
using System.Text;
using DorvaVia.Client.Capture.Audio;
using DorvaVia.Client.Capture.Video;
using DorvaVia.Client.Services;
using Xunit;

namespace DorvaVia.Tests.Recording;

// The AVI writer and the recorder; left out of the build while the client leaves them out (see the csproj).
public sealed class AviRecordingTests : IDisposable
{
    private const long Second = TimeSpan.TicksPerSecond;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dv-rec-" + Guid.NewGuid().ToString("N"));

    public AviRecordingTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void AviFileHoldsThePictureClockAndTheMicrophoneSound()
    {
        // 0.75 s of sound, then the microphone stops: the file still carries 1 s of sound, the rest silent.
        var pcm = Ramp(RecordingAudio.SampleRate * 3 / 4);
        var audio = new RecordingAudio(0);
        audio.Append(pcm, pcm.Length);
        audio.Complete();
        var path = Path.Combine(_dir, "a.avi");
        using (var writer = new AviFileWriter(path, 64, 48, 8, audio))
        {
            writer.Write(null!, 0, 0);
            writer.Write(null!, 0, Second / 2);
            writer.Finish(Second);
        }

        var file = File.ReadAllBytes(path);
        Assert.Equal(("RIFF", file.Length - 8, "AVI "), (Ascii(file, 0), Int(file, 4), Ascii(file, 8)));
        Assert.Equal((8, 2, 8), (Int(file, 48), Int(file, 56), Int(file, 140)));   // frames, streams, video length
        Assert.Equal(RecordingAudio.SampleRate, Int(file, Find(file, "auds") + 32));

        var (chunks, sound) = Movi(file);
        Assert.Equal(8, chunks.Count(c => c.Id == "00dc"));
        Assert.Equal(pcm, sound.Take(pcm.Length));
        Assert.Equal(RecordingAudio.SampleRate * 2, sound.Length);
        Assert.All(sound.Skip(pcm.Length), b => Assert.Equal(0, b));

        var index = Find(file, "idx1");
        Assert.Equal(chunks.Count * 16, Int(file, index + 4));
        for (var i = 0; i < chunks.Count; i++)
        {
            var entry = index + 8 + i * 16;
            Assert.Equal(chunks[i].Id, Ascii(file, entry));
            Assert.Equal(chunks[i].Id, Ascii(file, Find(file, "movi") + Int(file, entry + 8)));
        }
    }

    [Fact]
    public void FilesOneAfterAnotherShareTheSoundWithoutGapOrRepeat()
    {
        var pcm = Ramp(RecordingAudio.SampleRate);
        var audio = new RecordingAudio(0);
        audio.Append(pcm, pcm.Length);
        audio.Complete();
        var sound = new List<byte>();
        foreach (var (start, end) in new[] { (0L, Second / 2), (Second / 2, Second) })
        {
            var path = Path.Combine(_dir, $"{start}.avi");
            using (var writer = new AviFileWriter(path, 16, 16, 8, audio, start))
            {
                writer.Write(null!, 0, 0);
                writer.Finish(end - start);
            }
            sound.AddRange(Movi(File.ReadAllBytes(path)).Sound);
        }
        Assert.Equal(pcm, sound);
    }

    [Fact]
    public void RecorderNumbersItsFilesAndStartsANewOneForANewSizeOrAFullFile()
    {
        File.WriteAllText(Path.Combine(_dir, "g_1.avi"), "someone else's");
        var writers = new List<FakeWriter>();
        var recorder = new ScreenRecorder(_dir, "g/1", RecordingFormat.Auto,
            (path, width, height, _) => Add(writers, new FakeWriter(path, width, height)), null);

        foreach (var (width, stride) in new[] { (4, 16), (4, 16), (4, 16), (8, 32) })
            recorder.Submit(ArrayPool<byte>.Shared.Rent(64), width, 2, stride);
        var files = recorder.Stop();

        Assert.Equal(new[] { "g_1-2.avi", "g_1-3.avi", "g_1-4.avi" }, files.Select(Path.GetFileName));
        Assert.Equal(new[] { (4, 2), (4, 1), (8, 1) }, writers.Select(w => (w.Width, w.Frames)));
        Assert.All(writers, w => Assert.True(w.Finished));
        Assert.Equal("someone else's", File.ReadAllText(Path.Combine(_dir, "g_1.avi")));
        Assert.Null(recorder.Error);
    }

    [Fact]
    public void AnEmptyFolderMeansTheDefaultOne()
    {
        var existed = Directory.Exists(ScreenRecorder.DefaultFolder);
        var recorder = new ScreenRecorder("", "dv-test-" + Guid.NewGuid().ToString("N"), RecordingFormat.Auto,
            (path, width, height, _) => new FakeWriter(path, width, height), null);
        recorder.Submit(ArrayPool<byte>.Shared.Rent(16), 2, 2, 8);
        var files = recorder.Stop();
        if (!existed) Directory.Delete(ScreenRecorder.DefaultFolder, true);

        Assert.Equal(ScreenRecorder.DefaultFolder, Path.GetDirectoryName(Assert.Single(files)));
    }

    [Fact]
    public async Task AFailedWriteStopsTheRecordingWithItsReasonAndClosesTheFile()
    {
        var writers = new List<FakeWriter>();
        var failed = new TaskCompletionSource<string>();
        var recorder = new ScreenRecorder(_dir, "f", RecordingFormat.Auto,
            (path, width, height, _) => Add(writers, new FakeWriter(path, width, height) { Refuse = "disk full" }), null);
        recorder.Failed += reason => failed.TrySetResult(reason);

        recorder.Submit(ArrayPool<byte>.Shared.Rent(16), 2, 2, 8);
        Assert.Same(failed.Task, await Task.WhenAny(failed.Task, Task.Delay(5000)));
        recorder.Submit(ArrayPool<byte>.Shared.Rent(16), 2, 2, 8);
        var files = recorder.Stop();

        Assert.Equal(("disk full", "disk full"), (await failed.Task, recorder.Error));
        Assert.Equal("f.avi", Path.GetFileName(Assert.Single(files)));
        Assert.True(Assert.Single(writers).Finished);
    }

    private static FakeWriter Add(List<FakeWriter> writers, FakeWriter writer)
    {
        lock (writers) writers.Add(writer);
        return writer;
    }

    private static byte[] Ramp(int samples) => Enumerable.Range(0, samples * 2).Select(i => (byte)(i * 7 + 1)).ToArray();

    private static string Ascii(byte[] file, int at) => Encoding.ASCII.GetString(file, at, 4);

    private static int Int(byte[] file, int at) => BitConverter.ToInt32(file, at);

    private static int Find(byte[] file, string code)
    {
        for (var i = 0; i + 4 <= file.Length; i++)
            if (Ascii(file, i) == code) return i;
        throw new InvalidDataException(code);
    }

    // The chunks of the movi list, and the sound they carry.
    private static (List<(string Id, int Size)> Chunks, byte[] Sound) Movi(byte[] file)
    {
        var chunks = new List<(string, int)>();
        var sound = new List<byte>();
        var movi = Find(file, "movi");
        for (int at = movi + 4, end = movi + Int(file, movi - 4); at < end;)
        {
            var (id, size) = (Ascii(file, at), Int(file, at + 4));
            chunks.Add((id, size));
            if (id == "01wb") sound.AddRange(file.Skip(at + 8).Take(size));
            at += 8 + size + (size & 1);
        }
        return (chunks, sound.ToArray());
    }

    private sealed class FakeWriter(string path, int width, int height) : IVideoFileWriter
    {
        public string Path { get; } = path;
        public int Width { get; } = width;
        public int Height { get; } = height;
        public int Frames { get; private set; }
        public bool Finished { get; private set; }
        public string? Refuse { get; init; }

        // Two pictures fill a file.
        public long BytesWritten => Frames * 600L * 1024 * 1024;

        public void Write(byte[] bgra, int stride, long time)
        {
            if (Refuse != null) throw new IOException(Refuse);
            Frames++;
        }

        public void PumpAudio(long time, bool final) { }

        public void Finish(long endTime) => Finished = true;

        public void Dispose() { }
    }
}
