namespace DorvaVia.Core.Protocol;

/// <summary>
/// The first byte of every message. One value per payload that travels; the
/// numbers are shared with the relay, so a value is never reused.
/// </summary>
public enum MessageType : byte
{
    // The link to the relay.
    Hello = 1,
    Welcome = 2,
    Error = 3,
    /// <summary>Eight bytes the other end sends back as <see cref="Pong"/>: the peer in a session, else the relay.</summary>
    Ping = 4,
    Pong = 5,

    // Session control (JSON payloads).
    ConnectRequest = 10,
    ConnectResponse = 11,
    ConnectCancel = 12,
    SessionStarted = 13,
    SessionEnded = 14,
    SessionRecovery = 15,
    ResumeCancel = 16,
    ObserveRequest = 17,
    ObserveResponse = 18,
    RoleChanged = 19,
    SwapRequest = 20,
    SwapResponse = 21,
    SessionPause = 22,
    QuotaLeft = 23,
    LinkQuality = 24,
    Chat = 25,

    // The picture.
    Frame = 40,
    FrameAck = 41,
    KeyFrameRequest = 42,
    CursorInfo = 43,
    MonitorList = 44,
    MonitorSelect = 45,
    StreamCapabilities = 46,
    ViewVisibility = 47,
    HostInfo = 48,
    HostCommand = 49,

    // Input and the clipboard.
    Input = 60,
    InputLock = 61,
    TextClipboard = 62,

    // Files.
    FileOffer = 70,
    FileAnswer = 71,
    FileData = 72,
    FileEnd = 73,
    FileCancel = 74,
    FileRequest = 75,
    FileBrowser = 76,
    FileRequestDeclined = 77,

    // Group traffic, relayed by its envelope.
    GroupJoin = 90,
    GroupPeer = 91,
    GroupFile = 92,
    GroupClip = 93,
    GroupOffer = 94,
    GroupMembers = 95
}
