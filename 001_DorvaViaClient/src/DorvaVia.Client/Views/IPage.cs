namespace DorvaVia.Client.Views;

/// <summary>A page the main window hosts: it reloads its data when shown or asked to.</summary>
public interface IPage
{
    Task RefreshAsync();
}
