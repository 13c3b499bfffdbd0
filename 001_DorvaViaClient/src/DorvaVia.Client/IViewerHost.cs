namespace DorvaVia.Client;

/// <summary>What holds a viewer: its own window or a tab of the main window.</summary>
public interface IViewerHost
{
    void ActivateHost();
    void CloseHost();
    void ApplyFullscreen(bool on);
}
