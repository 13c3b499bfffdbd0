using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client;

/// <summary>
/// Admin: the minutes each support has granted (budget, given, left, in the period) and the grants themselves.
/// </summary>
public partial class GrantsReportWindow : Window
{
    private readonly UserSession _session;
    private string _range = "30";
    private bool _suppress = true;
    private int _version;

    public GrantsReportWindow(UserSession session)
    {
        InitializeComponent();
        _session = session;
        Title = TitleText.Text = Loc.T("Grants_Report_Title");
        Loaded += async (_, _) =>
        {
            await LoadSupportsAsync();
            await RefreshAsync();
        };
    }

    private void Window_SourceInitialized(object? sender, EventArgs e) => DarkTitleBar.Apply(this);

    private async Task LoadSupportsAsync()
    {
        var choices = new List<Choice> { new("", Loc.T("Report_AllSupports")) };
        try
        {
            var supports = await _session.Api.GetSupportUsersAsync();
            choices.AddRange(supports!.Select(u => new Choice(u.Id.ToString(CultureInfo.InvariantCulture), u.DisplayName)));
        }
        // The filter then offers "all" only; the report itself says what went wrong.
        catch (ApiException) { }
        SupportBox.ItemsSource = choices;
        SupportBox.SelectedValuePath = nameof(Choice.Key);
        SupportBox.SelectedValue = "";
        _suppress = false;
    }

    private DateTimeOffset? From()
    {
        var today = DateTime.Today;
        return _range switch
        {
            "today" => new DateTimeOffset(today),
            "7" => new DateTimeOffset(today.AddDays(-6)),
            "30" => new DateTimeOffset(today.AddDays(-29)),
            _ => null,
        };
    }

    private async Task RefreshAsync()
    {
        int version = ++_version;
        ErrorBar.Visibility = Visibility.Collapsed;
        StateText.Text = Loc.T("Loading");
        try
        {
            int? support = int.TryParse(SupportBox.SelectedValue as string, out int id) ? id : null;
            var report = (await _session.Api.GetGrantsReportAsync(From(), null, support))!;
            if (version != _version) return;
            Supports.ItemsSource = report.Supports.Select(GrantsReportLines.Summary).ToList();
            Grants.ItemsSource = report.Grants.Select(GrantsReportLines.Grant).ToList();
            TruncatedText.Visibility = report.Truncated ? Visibility.Visible : Visibility.Collapsed;
            StateText.Text = report.Grants.Count == 0 ? Loc.T("Grants_Report_None") : "";
        }
        catch (ApiException ex)
        {
            if (version != _version) return;
            StateText.Text = "";
            ErrorText.Text = ex.Status is 404 or 405 ? Loc.T("Grants_ApiOutdated") : Loc.Api(ex);
            ErrorBar.Visibility = Visibility.Visible;
        }
    }

    private async void Range_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton { Tag: string tag }) return;
        _range = tag;
        if (IsLoaded && !_suppress) await RefreshAsync();
    }

    private async void Support_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_suppress) await RefreshAsync();
    }
}

/// <summary>The report's rows as the window shows them.</summary>
internal static class GrantsReportLines
{
    /// <summary>No budget means the support may grant without limit.</summary>
    internal static GrantSummaryLine Summary(GrantSummaryRow r) => new(
        Who(r.SupportName, r.SupportUsername),
        r.Budget is { } budget ? Format.Minutes(budget) : Loc.T("Value_Unlimited"),
        Format.Minutes(r.Granted),
        r.Budget is null ? Loc.T("Value_Unlimited") : Format.Minutes(r.Remaining ?? 0),
        r.PeriodCount == 0 ? "—" : Loc.T("GrantHistory_Total", r.PeriodCount, Format.Minutes(r.PeriodMinutes)));

    internal static GrantLine Grant(GrantRowDto g) => new(
        Format.DateTimeLocal(g.CreatedUtc),
        Who(g.SupportName, g.SupportUsername),
        (g.GuestName ?? "") + " (" + Format.Id(g.GuestId) + ")",
        Format.Minutes(g.Minutes),
        g.Note ?? "");

    private static string Who(string? name, string? username) =>
        string.IsNullOrEmpty(name) ? username ?? "" : string.IsNullOrEmpty(username) ? name! : name + " (" + username + ")";
}
