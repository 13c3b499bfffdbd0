namespace DorvaVia.Core.Api;

/// <summary>Whether the guest may start support recording.</summary>
public sealed record RecordingPermissionDto(bool Allowed);

/// <summary>Request body for starting a recording.</summary>
public sealed record RecordingStartRequest(string GuestId);
