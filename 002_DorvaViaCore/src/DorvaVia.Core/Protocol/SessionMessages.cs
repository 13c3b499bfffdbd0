/*
 * Defines immutable records for session protocol messages: an observe request and its response,
 * notices of session start, recovery and end, a resume cancellation, and an error code. Omitted
 * optional fields default to null, zero or false, and being records, instances compare by value.
 */
using System.Text.Json.Serialization;

namespace DorvaVia.Core.Protocol;

public sealed record ObserveRequest(string TargetId, string? WithId = null);

public sealed record ObserveResponse(bool Started, string? Reason = null, string? SupportId = null,
    string? SupportName = null, string? GuestId = null, string? GuestName = null);

public sealed record SessionStarted(string? PeerId, string? PeerName, SessionRole Role, int? MaxSeconds = null,
    bool Peer = false, bool Resumed = false, string? SessionId = null, int RecoveryVersion = 0, bool Paused = false);

public sealed record SessionRecovery(string State, string? SessionId = null, int RemainingSeconds = 0,
    string? Reason = null, int RecoveryVersion = 0);

public sealed record ResumeCancel(string ResumeToken, string? SessionId = null);

public sealed record SessionEnded(string Reason, string? SessionId = null);
public sealed record ErrorMessage(string Code);
