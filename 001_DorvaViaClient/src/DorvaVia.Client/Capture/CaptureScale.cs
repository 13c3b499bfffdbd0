namespace DorvaVia.Client.Capture;

/// <summary>
/// Turns what the capture delivered into the frame the stream sends: scaled as the settings ask, and always a copy of
/// its own, because the stream keeps the last frame to diff against while the capture reuses its buffers.
/// </summary>
internal sealed class CaptureScale
{
    private readonly IScreenCapture _capture;
    private readonly Stack<byte[]> _spare = new();

    // The scale the last frame was made at.
    private int _percent = 100;

    public CaptureScale(IScreenCapture capture)
    {
        _capture = capture;
    }

    /// <summary>
    /// The frame to send, or null when there is none. With no new picture a key frame repeats the previous one, if it
    /// was made at the scale now asked for.
    /// </summary>
    public CapturedFrame? Next(CapturedFrame? frame, CapturedFrame? previous, int percent, bool keyRequested)
    {
        percent = Math.Min(100, percent);
        if (frame is null)
        {
            return keyRequested && previous is not null && percent == _percent ? previous : null;
        }

        try
        {
            _percent = percent;
            return percent < 100 ? ScreenStreamer.Scale(frame, percent) : Copy(frame);
        }
        finally
        {
            _capture.Recycle(frame);
        }
    }

    /// <summary>The frame the stream no longer diffs against: its buffer takes the next copy.</summary>
    public void ReleasePrevious(CapturedFrame? previous)
    {
        if (previous is not null && _spare.Count < 2)
        {
            _spare.Push(previous.Bgra);
        }
    }

    private CapturedFrame Copy(CapturedFrame frame)
    {
        int length = frame.Stride * frame.Height;
        var pixels = _spare.Count > 0 ? _spare.Pop() : null;
        if (pixels is null || pixels.Length != length)
        {
            pixels = new byte[length];
        }

        Buffer.BlockCopy(frame.Bgra, 0, pixels, 0, length);
        return new CapturedFrame(frame.Width, frame.Height, frame.Stride, pixels);
    }
}
