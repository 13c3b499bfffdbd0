namespace DorvaVia.Core.Protocol;

/// <summary>
/// A side of a session. The host is 0: a browser request from any other side is the viewer's.
/// Viewer, Client and Watching all name the controlling side; of two peers linked for group files,
/// the initiator is the one whose ID sorts first.
/// </summary>
public enum SessionRole
{
    Host = 0,
    Viewer = 1,
    Client = Viewer,
    Watching = Viewer,
    Initiator = Viewer,
    Responder = Host
}

/// <summary>How a frame's rectangle is coded. Below 0x80: the top bit of the codec byte says more follows.</summary>
public enum FrameCodec : byte
{
    Jpeg = 1,
    H264 = 2
}
