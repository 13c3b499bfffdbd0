namespace DorvaVia.Client.Capture;

/// <summary>What <see cref="ScreenStreamer"/> offers the session that owns it.</summary>
public interface IFrameStreamer
{
    /// <summary>The number of the last frame put on the wire.</summary>
    uint SentFrames { get; }

    /// <summary>The viewer has shown frames up to <paramref name="shown"/> (a FrameAck).</summary>
    void OnAck(uint shown);

    /// <summary>The next picture goes whole.</summary>
    void RequestKeyFrame();

    /// <summary>The viewer cannot see the picture: frames slow to one a second.</summary>
    void SetViewerHidden(bool hidden);

    /// <summary>Rounds made, and what holds the stream up when something does.</summary>
    (int Rounds, string? Mark) Pulse { get; }

    /// <summary>Captures and sends until <paramref name="ct"/> is cancelled.</summary>
    Task RunAsync(CancellationToken ct);
}
