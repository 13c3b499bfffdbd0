namespace DorvaVia.Core.Protocol;

/// <summary>
/// "HostCommand" request payload: a host-side command with an
/// optional argument.
/// </summary>
public sealed record HostCommand(
    string Command,
    string? Argument = null);
