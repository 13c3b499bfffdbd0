/*
 * Shows one company's per-guest usage in a window. Once the window has loaded, the usage is
 * fetched through the session's API and handed to a panel placed in the host. Progress and errors
 * go to a status line. The fetched usage is kept in a field so the export button writes the same
 * data as one table to a file the user picks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client;

/// <summary>
/// The usage summary of one company per guest, with an export of the table.
/// </summary>
public partial class CompanyUsageWindow : Window
{
    private readonly UserSession _session;
    private readonly CompanyDto _company;
    private CompanyUsageDto? _usage;

    public CompanyUsageWindow(UserSession session, CompanyDto company)
    {
        InitializeComponent();
        _session = session;
        _company = company;
        Title = TitleText.Text = Loc.T("CompUsage_Title", company.Name);
        // The fetch starts from the Loaded event, not from the constructor.
        Loaded += async (_, _) => await LoadAsync();
    }

    private void Window_SourceInitialized(object? sender, EventArgs e) =>
        DarkTitleBar.Apply(this);

    private async System.Threading.Tasks.Task LoadAsync()
    {
        StateText.Text = Loc.T("Loading");
        try
        {
            _usage = await _session.Api.GetCompanyUsageAsync(_company.Id);
            var panel = new Views.CompanyUsagePanel();
            panel.Show(_usage);
            Host.Content = panel;
            StateText.Text = "";
        }
        catch (ApiException ex)
        {
            // A 404 or 405 status gets an outdated-API message instead of the generic API error
            // text.
            StateText.Text = ex.Status is 404 or 405
                ? Loc.T("CompUsage_ApiOutdated") : Loc.Api(ex);
        }
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        // _usage stays null until a load succeeds, so this also stops export after a failed or
        // unfinished first load.
        if (_usage is not { Guests.Count: > 0 })
        {
            StateText.Text = Loc.T("Export_Nothing");
            return;
        }
        var path = TableExport.AskPath("DorvaVia-company-usage");
        // A null path ends the export without changing the status text.
        if (path is null)
        {
            return;
        }
        try
        {
            await TableExport.SaveAsync(path, [Views.CompanyUsagePanel.Table(_usage.Name, _usage)]);
            StateText.Text = Loc.T("CompUsage_Exported", _usage.Guests.Count, path);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            StateText.Text = Loc.T("Report_ExportFailed", ex.Message);
        }
    }
}
