namespace DorvaVia.Client.Services.Service;

/// <summary>What sc.exe says of the background host service.</summary>
public enum ServiceState
{
    NotInstalled,
    Stopped,
    Running,
    /// <summary>Starting, stopping or pausing: on its way to another state.</summary>
    Changing
}
