namespace DorvaVia.Core.Protocol;

/// <summary>
/// "RoleChanged" payload: the host's notice that the session's role
/// changed. PeerId/PeerName identify who holds the new role.
/// </summary>
public sealed record RoleChanged(
    SessionRole Role,
    string? PeerId,
    string? PeerName);
