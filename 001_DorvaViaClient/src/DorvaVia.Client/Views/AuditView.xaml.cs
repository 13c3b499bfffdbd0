/*
 * Shows an audit log page that loads entries from the API, filtered by time range, actor, action
 * and search text, and can export the loaded entries to a table file. Initialize must run first:
 * it stores the session and error callback, fills the action list and ends the suppression that
 * keeps setup from triggering a load. The refresh button, filter changes, range buttons and a
 * debounced search box all lead to RefreshAsync. RefreshAsync keeps the rows from its latest
 * successful load, and Export_Click works only from those rows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Views;

/// <summary>
/// Display-ready row: every field is already a formatted or localized string, and missing values
/// become empty strings.
/// </summary>
public sealed record AuditLine(string Time, string Actor, string Role,
    string Action, string Target, string Detail, string Ip);

public partial class AuditView : UserControl, IPage
{
    private DorvaVia.Client.Services.UserSession? _session;
    private System.Action<ApiException> _apiError = _ => { };
    /// <summary>
    /// Raised by each refresh; a response whose number is no longer current is dropped, so a slow
    /// earlier request cannot overwrite a newer one.
    /// </summary>
    private int _version;
    /// <summary>
    /// Each key press restarts this timer, so a search runs once, 400 ms after the last key.
    /// </summary>
    private readonly DispatcherTimer _searchTimer = new() { Interval = System.TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// Holds the Tag of the selected range button; the default "7" means the last seven days.
    /// </summary>
    private string _range = "7";
    /// <summary>
    /// Stays true until Initialize has filled and preselected the action list, so that setup does
    /// not fire a load through Filter_Changed.
    /// </summary>
    private bool _suppress = true;
    /// <summary>
    /// Rows from the last successful load; Export_Click reads these, not the list on screen.
    /// </summary>
    private List<AuditRowDto> _rows = new();

    public AuditView()
    {
        InitializeComponent();
        // The timer stops itself before refreshing, so it fires one refresh and not one every 400
        // ms.
        _searchTimer.Tick += async (_, _) => { _searchTimer.Stop(); await RefreshAsync(); };
    }

    public void Initialize(UserSession session, System.Action<ApiException> apiError)
    {
        _session = session;
        _apiError = apiError;
        // The empty key stands for all actions; RefreshAsync sends null for it, which applies no
        // action filter.
        var actions = new List<Choice> { new("", Loc.T("Audit_AllActions")) };
        actions.AddRange(Actions.Select(a => new Choice(a, Loc.T("Audit_" + a))));
        ActionBox.ItemsSource = actions;
        ActionBox.SelectedValuePath = "Key";
        ActionBox.SelectedValue = "";
        _suppress = false;
    }

    /// <summary>
    /// Bounds start at local midnight converted to UTC; a null end leaves the range open. For
    /// example, "7" starts at midnight six days ago, so today plus the six days before it. An
    /// unknown tag gives no bounds.
    /// </summary>
    private (System.DateTimeOffset? From, System.DateTimeOffset? To) Period()
    {
        var today = System.DateTime.Today;
        return _range switch
        {
            "today" => (new System.DateTimeOffset(today.ToUniversalTime()), null),
            "yesterday" => (new System.DateTimeOffset(today.AddDays(-1).ToUniversalTime()),
                            new System.DateTimeOffset(today.ToUniversalTime())),
            "7" => (new System.DateTimeOffset(today.AddDays(-6).ToUniversalTime()), null),
            "30" => (new System.DateTimeOffset(today.AddDays(-29).ToUniversalTime()), null),
            _ => (null, null)
        };
    }

    public async Task RefreshAsync()
    {
        if (_session is null) return;
        var version = ++_version;
        ErrorBar.Visibility = Visibility.Collapsed;
        StateText.Text = Loc.T("Loading");
        try
        {
            var (from, to) = Period();
            var result = await _session.Api.GetAuditAsync(from, to,
                ActorBox.Text, ActionBox.SelectedValue as string is { Length: > 0 } a ? a : null,
                SearchBox.Text, limit: 500);
            // A newer refresh began while this one awaited, so its result is discarded.
            if (version != _version) return;
            _rows = result.Rows;
            List.ItemsSource = _rows.Select(r => new AuditLine(
                Format.DateTimeLocal(r.TimeUtc), r.Actor,
                r.ActorRole is { Length: > 0 } role && Loc.Has("Role_" + role) ? Loc.T("Role_" + role) : r.ActorRole ?? "",
                Loc.Has("Audit_" + r.Action) ? Loc.T("Audit_" + r.Action) : r.Action,
                r.Target ?? "", r.Detail ?? "", r.Ip ?? "")).ToList();
            StateText.Text = _rows.Count == 0 ? Loc.T("Audit_None") : "";
            TruncatedText.Text = Loc.T("Audit_Truncated", result.Limit);
            // The server reports when it cut the result at the limit, which here is requested as
            // 500.
            TruncatedText.Visibility = result.Truncated ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (ApiException ex)
        {
            StateText.Text = "";
            // A 401 is also passed to the host's callback, and the error bar is still shown.
            if (ex.Status == 401) _apiError(ex);
            // A 404 or 405 gets the Audit_ApiOutdated message instead of the generic API error
            // text.
            ErrorText.Text = ex.Status is 404 or 405 ? Loc.T("Audit_ApiOutdated") : Loc.Api(ex);
            ErrorBar.Visibility = Visibility.Visible;
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_suppress && IsLoaded) await RefreshAsync();
    }

    private async void Range_Checked(object sender, RoutedEventArgs e)
    {
        // Only radio buttons with a string Tag set the range; the value is stored even before
        // loading, so the first refresh uses it.
        if (sender is not RadioButton { Tag: string r }) return;
        _range = r;
        if (IsLoaded && _session is not null) await RefreshAsync();
    }

    private void Search_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        ErrorBar.Visibility = Visibility.Collapsed;
        if (_rows.Count == 0)
        {
            StateText.Text = Loc.T("Export_Nothing");
            return;
        }
        // A null path means the save dialog was dismissed.
        var path = TableExport.AskPath("DorvaVia-audit");
        if (path is null) return;
        var sheet = new ExportTable(Loc.T("Nav_Audit"),
            Loc.T("Exp_Time"), Loc.T("Exp_Actor"), Loc.T("Exp_Role"), Loc.T("Exp_Action"),
            Loc.T("Exp_Target"), Loc.T("Exp_Detail"), Loc.T("Exp_Ip"));
        foreach (var r in _rows)
            sheet.Add(System.DateTime.SpecifyKind(r.TimeUtc, System.DateTimeKind.Utc), r.Actor,
                r.ActorRole is { Length: > 0 } role && Loc.Has("Role_" + role) ? Loc.T("Role_" + role) : r.ActorRole,
                Loc.Has("Audit_" + r.Action) ? Loc.T("Audit_" + r.Action) : r.Action,
                r.Target, r.Detail, r.Ip);
        try
        {
            await TableExport.SaveAsync(path, sheet);
            StateText.Text = Loc.T("Offline_Exported", _rows.Count, path);
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            ErrorText.Text = Loc.T("Report_ExportFailed", ex.Message);
            ErrorBar.Visibility = Visibility.Visible;
        }
    }

    private static readonly string[] Actions =
    {
        "login", "offline_work_created", "offline_work_updated", "offline_work_deleted",
        "staff_device", "rating_excluded", "rating_shared_network", "login_locked_out", "password_changed",
        "guest_created", "guest_updated", "guest_deleted", "guest_password_reset",
        "support_created", "support_updated", "support_deleted", "support_password_reset",
        "guest_quota_changed", "guest_access_changed", "guest_company_changed",
        "company_created", "company_updated", "company_deleted", "company_members_changed",
        "minutes_granted", "settings_changed", "outcome_categories_changed", "peer_view_started", "client_updated",
        "recording_started", "observe_started", "referral_created", "referral_deleted"
    };
}
