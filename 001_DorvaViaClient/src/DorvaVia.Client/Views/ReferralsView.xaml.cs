/*
 * Runs the guest referrals page: it loads a filtered list and a report from the API, shows counts,
 * rows and per-assignee, per-guest and per-day tables, and offers create, edit, start, finish,
 * cancel, reopen, delete and export. Initialize must run first, because RefreshAsync does nothing
 * while there is no session. Every filter change, debounced search and successful dialog ends in
 * RefreshAsync. RefreshAsync shares _version, _items and _report with the handlers: _version drops
 * stale responses, and the other two keep the last successful load for export and the badge.
 * _suppress mutes the filter handler while code swaps combo box sources.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Views;

/// <summary>
/// Guest referrals. A manager hands a guest to one support user, who starts it and finishes it with a result.
/// Besides the list, the page shows counts and a report per assignee, guest and day.
/// </summary>
public partial class ReferralsView : UserControl, IPage
{
    /// <summary>
    /// A search runs 350 ms after the last key press, because each key restarts the timer.
    /// </summary>
    private static readonly TimeSpan SearchDelay = TimeSpan.FromMilliseconds(350);

    /// <summary>
    /// No-op callbacks, so a call made before Initialize never invokes null.
    /// </summary>
    private Action<ApiException> _apiError = _ => { };
    private Action<int> _countChanged = _ => { };
    private UserSession? _session;
    /// <summary>
    /// True while code sets ItemsSource or SelectedValue, so Filter_Changed ignores those changes
    /// instead of starting a refresh.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// Raised by each refresh and captured by it. If refresh 1 and then refresh 2 start, and
    /// refresh 1 finishes last, it sees 1 != 2 and discards its results.
    /// </summary>
    private int _version;
    /// <summary>
    /// The last successfully loaded report. Export_Click reads it to add its three extra sheets,
    /// and it stays null until the first load succeeds.
    /// </summary>
    private ReferralReport? _report;

    public ReferralsView()
    {
        InitializeComponent();
        _searchTimer.Tick += async (_, _) =>
        {
            // Stopping first makes the timer fire once per pause rather than on every interval.
            _searchTimer.Stop();
            await RefreshAsync();
        };
    }

    /// <summary>
    /// Captions, the New button and the assignee filter depend on the role, and the status list is
    /// built here.
    /// </summary>
    public void Initialize(UserSession session, Action<ApiException> apiError, Action<int> countChanged)
    {
        _session = session;
        _apiError = apiError;
        _countChanged = countChanged;
        var manager = session.IsManager;
        TitleText.Text = Loc.T(manager ? "Ref_Title" : "Ref_Title_Mine");
        // Admin is checked before senior, so a session with both flags gets the admin subtitle.
        SubtitleText.Text = Loc.T(session.IsAdmin ? "Ref_Subtitle_Admin" : session.IsSenior ? "Ref_Subtitle_Senior" : "Ref_Subtitle_Support");
        ListTitle.Text = Loc.T(manager ? "Ref_List" : "Ref_List_Mine");
        PeopleHeader.Text = Loc.T(manager ? "Ref_Col_Assignee" : "Ref_Col_From");
        NewButton.Visibility = manager ? Visibility.Visible : Visibility.Collapsed;
        AssigneeFilter.Visibility = manager ? Visibility.Visible : Visibility.Collapsed;
        // Filling and selecting the status list would otherwise raise Filter_Changed during setup.
        _suppress = true;
        StatusBox.ItemsSource = new List<Choice>
        {
            new("", Loc.T("Ref_Status_All")),
            new("open", Loc.T("Ref_Status_open")),
            new("in_progress", Loc.T("Ref_Status_in_progress")),
            new("done", Loc.T("Ref_Status_done")),
            new("cancelled", Loc.T("Ref_Status_cancelled")),
        };
        StatusBox.SelectedValuePath = "Key";
        StatusBox.SelectedValue = "";
        _suppress = false;
    }

    private Window? Owner => Window.GetWindow(this);

    private readonly DispatcherTimer _searchTimer = new() { Interval = SearchDelay };
    /// <summary>
    /// Tag of the checked range button. Only the default "all" lets ReportOwnCount update the
    /// badge.
    /// </summary>
    private string _range = "all";
    private List<ReferralDto> _items = [];
    private List<ReferralAssigneeDto> _assignees = [];

    /// <summary>
    /// The range as UTC instants of local midnights. <c>all</c> asks from the year 2000 on.
    /// </summary>
    private (DateTimeOffset? From, DateTimeOffset? To) Period()
    {
        var today = DateTime.Today;
        return _range switch
        {
            "today" => (new DateTimeOffset(today.ToUniversalTime()), null),
            "yesterday" => (new DateTimeOffset(today.AddDays(-1).ToUniversalTime()), new DateTimeOffset(today.ToUniversalTime())),
            "7" => (new DateTimeOffset(today.AddDays(-6).ToUniversalTime()), null),
            "30" => (new DateTimeOffset(today.AddDays(-29).ToUniversalTime()), null),
            _ => (new DateTimeOffset(new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)), null),
        };
    }

    /// <summary>
    /// The "all assignees" entry has key "", which fails to parse and yields null, meaning no
    /// filter. Before the roster loads, SelectedValue is null and gives the same result.
    /// </summary>
    private int? SelectedAssignee() => int.TryParse(AssigneeBox.SelectedValue as string, out var id) ? id : null;

    /// <summary>
    /// The empty "all" key becomes null, so no status is sent.
    /// </summary>
    private string? SelectedStatus() => StatusBox.SelectedValue is string { Length: > 0 } s ? s : null;

    public async Task RefreshAsync()
    {
        if (_session is null)
        {
            return;
        }
        var version = ++_version;
        ErrorBar.Visibility = Visibility.Collapsed;
        StateText.Text = Loc.T("Loading");
        try
        {
            // Only managers have the assignee filter, so only they fetch the roster.
            if (_session.IsManager)
            {
                await LoadAssigneesAsync();
            }
            var (from, to) = Period();
            // Non-managers never send an assignee, matching their hidden filter box.
            var assignee = _session.IsManager ? SelectedAssignee() : null;
            // The local UTC offset in minutes, for the report's daily buckets.
            var offset = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;
            // Both requests start before either is awaited, so they run at the same time. If
            // either fails, the await rethrows into the catch below.
            var list = _session.Api.GetReferralsAsync(from, to, SelectedStatus(), assignee, null, SearchBox.Text);
            // The report receives the period and assignee but not the status or search text. Its
            // counts therefore cover all statuses, whatever the list shows.
            var report = _session.Api.GetReferralReportAsync(from, to, assignee, offset);
            await Task.WhenAll(list, report);
            // A newer refresh has started, so these results are dropped and the newer ones are
            // left in place.
            if (version != _version)
            {
                return;
            }
            _items = list.Result.Items;
            // Set only on success, so a failed refresh leaves the previous report available for
            // export.
            var stats = _report = report.Result;
            StatTotal.Text = stats.Total.ToString(CultureInfo.InvariantCulture);
            StatOpen.Text = stats.Open.ToString(CultureInfo.InvariantCulture);
            StatProgress.Text = stats.InProgress.ToString(CultureInfo.InvariantCulture);
            StatDone.Text = stats.Done.ToString(CultureInfo.InvariantCulture);
            StatAverage.Text = ReferralStats.Minutes(stats.AverageCompletionMinutes);
            List.ItemsSource = _items.Select(ToLine).ToList();
            Assignees.ItemsSource = ReferralStats.Assignees(stats);
            Guests.ItemsSource = ReferralStats.Guests(stats);
            Days.ItemsSource = ReferralStats.Days(stats);
            // The truncation notice names the server's limit and shows only when the list was cut.
            TruncatedText.Text = Loc.T("Ref_Truncated", list.Result.Limit);
            TruncatedText.Visibility = list.Result.Truncated ? Visibility.Visible : Visibility.Collapsed;
            StateText.Text = _items.Count == 0 ? Loc.T(_session.IsManager ? "Ref_None" : "Ref_None_Mine") : "";
            ReportOwnCount();
        }
        catch (ApiException ex)
        {
            // Stale failures are dropped just like stale results.
            if (version != _version)
            {
                return;
            }
            StateText.Text = "";
            // A 401 is also passed to the session callback, yet the error bar is still filled
            // below.
            if (ex.Status == 401)
            {
                _apiError(ex);
            }
            // 404 and 405 get the fixed Ref_ApiOutdated text instead of the API's message.
            ErrorText.Text = ex.Status is 404 or 405 ? Loc.T("Ref_ApiOutdated") : Loc.Api(ex);
            ErrorBar.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// The badge counts what is left to do: referrals assigned to me that are open or in progress.
    /// </summary>
    private void ReportOwnCount()
    {
        // The badge of one person from a page filtered by another is no count at all.
        if (SelectedStatus() is not null || SearchBox.Text.Length > 0 || _range != "all")
        {
            return;
        }
        // A manager viewing one assignee's referrals has a list that no longer holds their own
        // full set.
        if (_session!.IsManager && SelectedAssignee() is not null)
        {
            return;
        }
        // Counts only the loaded items, so a truncated list gives a count no higher than the
        // loaded rows.
        var me = _session.User.Id;
        _countChanged(_items.Count(r => r.AssignedToUserId == me
                                        && r.Status is "open" or "in_progress"));
    }

    /// <summary>Loaded once per page: after that the assignee filter keeps its choice.</summary>
    private async Task LoadAssigneesAsync()
    {
        // Cached after the first successful fetch. An empty roster is fetched again on every
        // refresh.
        if (AssigneeBox.ItemsSource is not null && _assignees.Count > 0)
        {
            return;
        }
        // A failure here propagates to RefreshAsync's catch, and that refresh loads nothing.
        _assignees = await _session!.Api.GetReferralAssigneesAsync();
        _suppress = true;
        var choices = new List<Choice> { new("", Loc.T("Ref_Filter_AllAssignees")) };
        // Ids are written as invariant strings so SelectedAssignee and int.Parse read them back
        // unchanged.
        choices.AddRange(_assignees.Select(a => new Choice(a.Id.ToString(CultureInfo.InvariantCulture), a.DisplayName)));
        AssigneeBox.ItemsSource = choices;
        AssigneeBox.SelectedValuePath = "Key";
        AssigneeBox.SelectedValue = "";
        _suppress = false;
    }

    /// <summary>
    /// Builds one display row. The trailing visibilities depend on role and status: the assignee
    /// gets one shown only while the status is open and one while it is open or in progress. A
    /// manager gets one always, one while open or in progress, and one once the referral is
    /// neither.
    /// </summary>
    private ReferralLine ToLine(ReferralDto r)
    {
        var manager = _session!.IsManager;
        var mine = r.AssignedToUserId == _session.User.Id;
        var open = r.Status is "open" or "in_progress";
        // Any other status, such as cancelled, falls to the dim brushes.
        var (foreground, background) = r.Status switch
        {
            "open" => ("WarningBrush", "WarningSoftBrush"),
            "in_progress" => ("AccentTextBrush", "AccentSoftBrush"),
            "done" => ("SuccessBrush", "SuccessSoftBrush"),
            _ => ("TextDimBrush", "CardAltBrush"),
        };
        // The tooltip parts are joined by blank lines, and description and result appear only when
        // non-empty.
        var tip = new List<string> { r.Title, r.GuestName + " (" + Format.Id(r.GuestId) + ")" };
        if (!string.IsNullOrEmpty(r.Description))
        {
            tip.Add(r.Description);
        }
        tip.Add(Loc.T("Ref_Tip_From", r.CreatedByName));
        if (!string.IsNullOrEmpty(r.Result))
        {
            tip.Add(Loc.T("Ref_Tip_Result", r.Result));
        }
        return new ReferralLine(
            r,
            r.Title,
            r.GuestName + " (" + Format.Id(r.GuestId) + ")",
            manager ? r.AssignedToName : r.CreatedByName,
            manager ? Loc.T("Ref_From", r.CreatedByName) : "",
            Loc.T("Ref_Status_" + r.Status),
            (Brush)FindResource(foreground),
            (Brush)FindResource(background),
            Format.DateTimeLocal(r.CreatedUtc),
            r.Result ?? "",
            string.Join("\n\n", tip),
            mine && r.Status == "open" ? Visibility.Visible : Visibility.Collapsed,
            mine && open ? Visibility.Visible : Visibility.Collapsed,
            manager ? Visibility.Visible : Visibility.Collapsed,
            manager && open ? Visibility.Visible : Visibility.Collapsed,
            manager && !open ? Visibility.Visible : Visibility.Collapsed);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised before the control is loaded are ignored.
        if (!_suppress && IsLoaded)
        {
            await RefreshAsync();
        }
    }

    private async void Range_Checked(object sender, RoutedEventArgs e)
    {
        // The Tag holds a range key read by Period's switch.
        if (sender is RadioButton { Tag: string tag })
        {
            _range = tag;
            // A button checked before Initialize only records the range, because no session exists
            // to query.
            if (IsLoaded && _session is not null)
            {
                await RefreshAsync();
            }
        }
    }

    /// <summary>
    /// Debounced: the search runs once typing pauses.
    /// </summary>
    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        // Restarting on every key moves the search back until typing pauses.
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private async void PickGuest_Click(object sender, RoutedEventArgs e)
    {
        var guest = GuestCompanyPickerDialog.Pick(_session!, Owner!);
        if (guest is null)
        {
            return;
        }
        // Cancels a pending debounced search so it does not fire a second refresh.
        _searchTimer.Stop();
        // Setting Text raises no KeyDown, so the refresh is called directly.
        SearchBox.Text = guest.Username;
        await RefreshAsync();
    }

    /// <summary>The message as the technician reads it; a dead session falls back to sign-in.</summary>
    private void Fail(ApiException e)
    {
        if (e.Status == 401)
        {
            _apiError(e);
        }
        ErrorText.Text = Loc.Api(e);
        ErrorBar.Visibility = Visibility.Visible;
    }

    /// <summary>The support roster: the referral goes to exactly one of them.</summary>
    private List<Choice> AssigneeChoices() =>
        [.. _assignees.Select(a => new Choice(a.Id.ToString(CultureInfo.InvariantCulture), Loc.T("Ref_AssigneeChoice", a.DisplayName, a.OpenCount)))];

    /// <summary>A new referral: guest, assignee, title and an optional description.</summary>
    private async void New_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Fetched fresh so the roster and open counts are current. The filter box is not
            // rebuilt from this, because LoadAssigneesAsync returns early once its list is set.
            _assignees = await _session!.Api.GetReferralAssigneesAsync();
        }
        catch (ApiException ex)
        {
            Fail(ex);
            return;
        }
        // Nobody to hand it to: that is one sentence on this page, not a dialog.
        if (_assignees.Count == 0)
        {
            ErrorText.Text = Loc.T("Ref_NoAssignees");
            ErrorBar.Visibility = Visibility.Visible;
            return;
        }
        // The callback yields null once the server accepts, or the localized error otherwise. The
        // page refreshes only when ShowDialog returns true.
        var dialog = new FormDialog(
            Loc.T("Ref_New_Title"),
            Loc.T("Ref_New_Hint"),
            Loc.T("Btn_Create"),
            [
                new FormField
                {
                    Key = "guest", Label = Loc.T("Ref_Field_Guest"), Ltr = true, MaxLength = 64,
                    // The picker fills in the guest's username.
                    Pick = form => GuestCompanyPickerDialog.Pick(_session!, form)?.Username,
                },
                new FormField
                {
                    Key = "assignee", Label = Loc.T("Ref_Field_Assignee"), Kind = FieldKind.Choice,
                    Choices = AssigneeChoices(), Value = _assignees[0].Id.ToString(CultureInfo.InvariantCulture),
                },
                new FormField { Key = "title", Label = Loc.T("Ref_Field_Title"), MaxLength = 100 },
                new FormField { Key = "description", Label = Loc.T("Ref_Field_Description"), Multiline = true, Required = false, MaxLength = 1000 },
            ],
            async values =>
            {
                try
                {
                    await _session!.Api.CreateReferralAsync(new CreateReferralRequest(
                        values["guest"], int.Parse(values["assignee"], CultureInfo.InvariantCulture),
                        values["title"], values["description"]));
                    return null;
                }
                catch (ApiException ex)
                {
                    return Loc.Api(ex);
                }
            })
        { Owner = Owner };
        if (dialog.ShowDialog() == true)
        {
            await RefreshAsync();
        }
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: ReferralLine { Dto: var referral } })
        {
            return;
        }
        try
        {
            _assignees = await _session!.Api.GetReferralAssigneesAsync();
        }
        catch (ApiException ex)
        {
            Fail(ex);
            return;
        }
        var dialog = new FormDialog(
            Loc.T("Ref_Edit_Title"),
            Loc.T("Ref_Edit_Hint", referral.GuestName),
            Loc.T("Btn_Save"),
            // The guest stays: another guest is another referral, not an edit of this one.
            [
                new FormField
                {
                    Key = "assignee", Label = Loc.T("Ref_Field_Assignee"), Kind = FieldKind.Choice,
                    Choices = AssigneeChoices(), Value = referral.AssignedToUserId.ToString(CultureInfo.InvariantCulture),
                },
                new FormField { Key = "title", Label = Loc.T("Ref_Field_Title"), MaxLength = 100, Value = referral.Title },
                new FormField { Key = "description", Label = Loc.T("Ref_Field_Description"), Multiline = true, Required = false, MaxLength = 1000, Value = referral.Description ?? "" },
            ],
            async values =>
            {
                try
                {
                    var assignee = int.Parse(values["assignee"], CultureInfo.InvariantCulture);
                    await _session!.Api.UpdateReferralAsync(referral.Id, new UpdateReferralRequest(
                        values["title"], values["description"],
                        assignee == referral.AssignedToUserId ? null : assignee));
                    return null;
                }
                catch (ApiException ex)
                {
                    return Loc.Api(ex);
                }
            })
        { Owner = Owner };
        if (dialog.ShowDialog() == true)
        {
            await RefreshAsync();
        }
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: ReferralLine { Dto: var referral } })
        {
            return;
        }
        try
        {
            // Starting needs no input, so no dialog is shown.
            await _session!.Api.SetReferralStatusAsync(referral.Id, new SetReferralStatusRequest("in_progress", null));
        }
        catch (ApiException ex)
        {
            // Refreshing first matters because RefreshAsync hides the error bar. Calling Fail
            // before it would let the refresh hide the message at once.
            await RefreshAsync();
            Fail(ex);
            return;
        }
        await RefreshAsync();
    }

    private async void Finish_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: ReferralLine { Dto: var referral } })
        {
            return;
        }
        var dialog = new FormDialog(
            Loc.T("Ref_Finish_Title"),
            Loc.T("Ref_Finish_Hint", referral.Title),
            Loc.T("Ref_Btn_Finish"),
            [new FormField { Key = "result", Label = Loc.T("Ref_Field_Result"), Multiline = true, MaxLength = 1000, Hint = Loc.T("Ref_Field_Result_Hint", 3) }],
            async values =>
            {
                try
                {
                    // The result text entered in the dialog goes out together with the done
                    // status.
                    await _session!.Api.SetReferralStatusAsync(referral.Id, new SetReferralStatusRequest("done", values["result"]));
                    return null;
                }
                catch (ApiException ex)
                {
                    return Loc.Api(ex);
                }
            })
        { Owner = Owner };
        if (dialog.ShowDialog() == true)
        {
            await RefreshAsync();
        }
    }

    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: ReferralLine { Dto: var referral } })
        {
            // Cancel and reopen share one confirmation flow and differ only in target status and
            // text keys.
            await ConfirmStatusAsync(referral, "cancelled", "Ref_Cancel_Title", "Ref_Cancel_Hint", "Ref_Btn_Cancel");
        }
    }

    private async void Reopen_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: ReferralLine { Dto: var referral } })
        {
            await ConfirmStatusAsync(referral, "open", "Ref_Reopen_Title", "Ref_Reopen_Hint", "Ref_Btn_Reopen");
        }
    }

    /// <summary>A confirmation without fields over one status change.</summary>
    private async Task ConfirmStatusAsync(ReferralDto r, string status, string titleKey, string hintKey, string buttonKey)
    {
        var dialog = new FormDialog(
            Loc.T(titleKey),
            Loc.T(hintKey, r.Title),
            Loc.T(buttonKey),
            [],
            async _ =>
            {
                try
                {
                    await _session!.Api.SetReferralStatusAsync(r.Id, new SetReferralStatusRequest(status, null));
                    return null;
                }
                catch (ApiException ex)
                {
                    return Loc.Api(ex);
                }
            })
        { Owner = Owner };
        if (dialog.ShowDialog() == true)
        {
            await RefreshAsync();
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: ReferralLine { Dto: var referral } })
        {
            return;
        }
        var dialog = new FormDialog(
            Loc.T("Ref_Delete_Title"),
            Loc.T("Ref_Delete_Hint", referral.Title),
            Loc.T("Btn_Delete"),
            [],
            async _ =>
            {
                try
                {
                    await _session!.Api.DeleteReferralAsync(referral.Id);
                    return null;
                }
                catch (ApiException ex)
                {
                    return Loc.Api(ex);
                }
            })
        { Owner = Owner };
        if (dialog.ShowDialog() == true)
        {
            await RefreshAsync();
        }
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        ErrorBar.Visibility = Visibility.Collapsed;
        // Exports _items, the last loaded list, so the file follows the page's current filters.
        if (_items.Count == 0)
        {
            StateText.Text = Loc.T("Export_Nothing");
            return;
        }
        var path = TableExport.AskPath("DorvaVia-referrals");
        if (path is null)
        {
            return;
        }
        var table = new ExportTable(Loc.T(_session!.IsManager ? "Nav_Referrals" : "Nav_MyReferrals"),
            Loc.T("Exp_Id"), Loc.T("Exp_Title"), Loc.T("Exp_Status"), Loc.T("Exp_GuestId"), Loc.T("Exp_Guest"),
            Loc.T("Exp_Company"), Loc.T("Exp_AssignedTo"), Loc.T("Exp_SupportUser"), Loc.T("Exp_CreatedBy"),
            Loc.T("Exp_Date"), Loc.T("Exp_Created"), Loc.T("Exp_StartedAt"), Loc.T("Exp_Completed"),
            Loc.T("Exp_CompletionMinutes"), Loc.T("Exp_Description"), Loc.T("Exp_Result"));
        foreach (var r in _items)
        {
            // The stored time is read as UTC whatever its Kind, then made local so the date column
            // uses the local calendar day.
            var created = DateTime.SpecifyKind(r.CreatedUtc, DateTimeKind.Utc).ToLocalTime();
            table.Add(r.Id, r.Title,
                Loc.Has("Ref_Status_" + r.Status) ? Loc.T("Ref_Status_" + r.Status) : r.Status,
                r.GuestId, r.GuestName, r.CompanyName, r.AssignedToName, r.AssignedToUsername, r.CreatedByName,
                Format.JalaliDate(DateOnly.FromDateTime(created)),
                DateTime.SpecifyKind(r.CreatedUtc, DateTimeKind.Utc),
                r.StartedUtc is { } s ? DateTime.SpecifyKind(s, DateTimeKind.Utc) : null,
                r.CompletedUtc is { } c ? DateTime.SpecifyKind(c, DateTimeKind.Utc) : null,
                r.CompletionMinutes, r.Description, r.Result);
        }
        var sheets = new List<ExportTable> { table };
        var report = _report;
        // The assignee, guest and day sheets are added only once a report has loaded.
        if (report is not null)
        {
            var assignees = new ExportTable(Loc.T("Exp_Sheet_RefAssignees"),
                Loc.T("Exp_Support"), Loc.T("Exp_SupportUser"), Loc.T("Ref_Stat_Total"), Loc.T("Ref_Stat_Open"),
                Loc.T("Ref_Stat_InProgress"), Loc.T("Ref_Stat_Done"), Loc.T("Ref_Stat_Cancelled"), Loc.T("Exp_CompletionMinutes"));
            foreach (var a in report.Assignees)
            {
                assignees.Add(a.Name, a.Username, a.Total, a.Open, a.InProgress, a.Done, a.Cancelled, a.AverageCompletionMinutes);
            }
            var guests = new ExportTable(Loc.T("Exp_Sheet_RefGuests"), Loc.T("Exp_GuestId"), Loc.T("Exp_Guest"), Loc.T("Ref_Stat_Total"), Loc.T("Ref_Stat_Done"));
            foreach (var g in report.Guests)
            {
                guests.Add(g.GuestId, g.GuestName, g.Total, g.Done);
            }
            var days = new ExportTable(Loc.T("Exp_Sheet_RefDays"), Loc.T("Exp_Date"), Loc.T("Exp_Weekday"), Loc.T("Ref_Col_Created"), Loc.T("Ref_Col_Finished"));
            // Sorted oldest first here, unlike the on-screen day table.
            foreach (var d in report.Days.OrderBy(d => d.Date))
            {
                days.Add(Format.JalaliDate(d.Date), Format.WeekdayName(d.Date), d.Created, d.Completed);
            }
            sheets.AddRange([assignees, guests, days]);
        }
        try
        {
            await TableExport.SaveAsync(path, [.. sheets]);
            StateText.Text = Loc.T("Offline_Exported", _items.Count, path);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorText.Text = Loc.T("Report_ExportFailed", ex.Message);
            ErrorBar.Visibility = Visibility.Visible;
        }
    }
}

/// <summary>The report's tables as the page lists them: every assignee, the first 15 guests, the last 14 days newest first.</summary>
internal static class ReferralStats
{
    /// <summary>
    /// Every assignee is listed, with no limit.
    /// </summary>
    internal static List<ReferralAssigneeLine> Assignees(ReferralReport stats) =>
        stats.Assignees.Select(a => new ReferralAssigneeLine(
                $"{a.Name} ({a.Username})", a.Total.ToString(CultureInfo.InvariantCulture),
                a.Open.ToString(CultureInfo.InvariantCulture), a.InProgress.ToString(CultureInfo.InvariantCulture),
                a.Done.ToString(CultureInfo.InvariantCulture), a.Cancelled.ToString(CultureInfo.InvariantCulture),
                Minutes(a.AverageCompletionMinutes))).ToList();

    internal static List<ReferralGuestLine> Guests(ReferralReport stats) =>
        stats.Guests.Take(15).Select(g => new ReferralGuestLine(
                $"{g.GuestName} ({Format.Id(g.GuestId)})", g.Total.ToString(CultureInfo.InvariantCulture),
                g.Done.ToString(CultureInfo.InvariantCulture))).ToList();

    internal static List<ReferralDayLine> Days(ReferralReport stats) =>
        stats.Days.OrderByDescending(d => d.Date).Take(14).Select(d => new ReferralDayLine(
                $"{Format.WeekdayName(d.Date)} {Format.JalaliDate(d.Date)}",
                d.Created.ToString(CultureInfo.InvariantCulture), d.Completed.ToString(CultureInfo.InvariantCulture))).ToList();

    /// <summary>
    /// A null average, as when no referral was completed, is shown as a dash.
    /// </summary>
    internal static string Minutes(double? minutes) => minutes is { } m ? Format.Minutes(m) : "—";
}
