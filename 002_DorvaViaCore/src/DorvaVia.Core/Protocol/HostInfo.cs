namespace DorvaVia.Core.Protocol;

/// <summary>
/// "HostInfo" payload: what the host can do.
/// </summary>
public sealed record HostInfo(
    bool ServiceMode,
    bool CanRestart,
    bool UnattendedEnabled,
    bool CanSwitchLanguage = false,
    bool CanSetLanguage = false,
    bool SteadyPictures = false,
    bool StreamPulse = false);
