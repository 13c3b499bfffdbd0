namespace DorvaVia.Client.Capture.Video;

/// <summary>Whether a host may stream H.264. No encoder ships with this build, so a host streams JPEG whatever this says.</summary>
public enum H264Mode
{
    Off,
    Software,
    Auto
}
