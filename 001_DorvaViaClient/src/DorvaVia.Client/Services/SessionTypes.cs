namespace DorvaVia.Client.Services;

/// <summary>What a viewer can show of the remote screen right now.</summary>
public enum RemoteScreenState
{
    /// <summary>The session has started and no picture has come yet.</summary>
    Waiting,
    Live,
    /// <summary>This computer's link to the relay dropped; the session waits to be resumed.</summary>
    LocalConnectionLost,
    /// <summary>The other side's link dropped; the relay holds the session for it.</summary>
    PeerConnectionLost,
    /// <summary>The link is back and the first picture is on its way.</summary>
    Restoring,
    /// <summary>The host cannot copy its screen.</summary>
    CaptureUnavailable,
    /// <summary>The host's stream has stopped moving.</summary>
    Stalled
}

/// <summary>The kind of line a session row shows, which picks its colour and icon.</summary>
public enum SessionKind
{
    Pending,
    Waiting,
    Viewing,
    Hosting,
    Sending,
    Receiving,
    Paused,
    FileDone,
    FileFailed
}
