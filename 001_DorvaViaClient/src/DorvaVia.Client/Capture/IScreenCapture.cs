namespace DorvaVia.Client.Capture;

/// <summary>Copies one area of the screen, frame by frame.</summary>
public interface IScreenCapture : IDisposable
{
    /// <summary>
    /// The next picture, waiting up to <paramref name="timeoutMs"/> for the screen to change; null when nothing new came
    /// (or, for GDI, when the copy failed). The frame's buffer belongs to the capture until it is given back with
    /// <see cref="Recycle"/>.
    /// </summary>
    CapturedFrame? CaptureFrame(int timeoutMs);

    /// <summary>Gives a frame's buffer back for a later copy.</summary>
    void Recycle(CapturedFrame frame);
}
