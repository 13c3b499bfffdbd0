/*
 * Shows the grant rows for one guest. The constructor keeps a caller-supplied loader and runs it
 * once the window has loaded. LoadAsync awaits the loader, turns each row into a formatted
 * GrantHistoryLine, and fills the table, the empty-state text and the total. A failed API call
 * only changes the state text.
 */
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace DorvaVia.Client;
/// <summary>
/// Read-only window listing the minutes a support has given to one guest.
/// </summary>

public partial class GrantHistoryWindow : Window
{
    private readonly Func<Task<List<GrantRowDto>>> _load;

    public GrantHistoryWindow(string guestName, Func<Task<List<GrantRowDto>>> load)
    {
        InitializeComponent();
        _load = load;
        Title = Format.Digits(Loc.T("GrantHistory_Title", guestName));
        TitleText.Text = Title;
        // Waiting for Loaded means the named controls exist before they are used, and the rows
        // appear after the window does.
        Loaded += async (_, _) => await LoadAsync();
    }

    private void Window_SourceInitialized(object sender, EventArgs e) => DarkTitleBar.Apply(this);

    private async Task LoadAsync()
    {
        StateText.Text = Loc.T("Loading");
        try
        {
            List<GrantRowDto> grants = await _load();
            List.ItemsSource = grants.Select(g => new GrantHistoryLine(
                Format.DateTimeLocal(g.CreatedUtc), g.SupportName, Format.Minutes(g.Minutes), g.Note ?? "")).ToList();
            // With no rows, the table collapses and StateText shows the empty message; otherwise
            // StateText clears "Loading". For example, grants of 30, 30 and 60 minutes give a
            // total of 3 grants and Format.Minutes(120).
            TableCard.Visibility = grants.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            StateText.Text = grants.Count == 0 ? Loc.T("GrantHistory_None") : "";
            TotalText.Text = grants.Count == 0 ? "" : Loc.T("GrantHistory_Total", grants.Count, Format.Minutes(grants.Sum(g => g.Minutes)));
        }
        catch (ApiException ex)
        {
            // A 404 or 405 means the server predates this endpoint, not that the guest has no history.
            StateText.Text = ex.Status is 404 or 405 ? Loc.T("Grants_ApiOutdated") : Loc.Api(ex);
        }
    }
}
