/*
 * Builds the report page's filter controls and turns their state into a ReportFilter. Fixed choice
 * lists are bound once at setup. Guest, company and outcome-group lists are rebuilt from server or
 * catalog data; each rebuild raises _suppress, so handlers that check it don't reload, and puts
 * the previous selection back by key. TryReadFilter checks the text boxes in order, stops at the
 * first error and shows it in the error bar, and otherwise fills a ReportFilter from the combo
 * keys. ShowActiveFilters then repeats the applied filter as one summary line. Apply, clear,
 * Enter, and range or support changes all lead to RefreshAsync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorvaVia.Client.Compat;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;
using DorvaVia.Core.Compat;

namespace DorvaVia.Client.Views;

/// <summary>Filter fields, their choice lists and reading them back.</summary>
public partial class ReportsView
{
    /// <summary>
    /// Every list here starts with an entry whose key is empty. Key reads an empty key as null, so
    /// picking this entry means no filter on that field.
    /// </summary>
    static Choice All(string labelKey) => new("", Loc.T(labelKey));

    /// <summary>
    /// Binds a snapshot list, makes SelectedValue go by Choice.Key, and selects index 0, which at
    /// each call in this page is the catch-all entry.
    /// </summary>
    static void Bind(ComboBox box, IEnumerable<Choice> items)
    {
        box.ItemsSource = items.ToList();
        box.SelectedValuePath = nameof(Choice.Key);
        box.SelectedIndex = 0;
    }

    /// <summary>
    /// Filters _guestChoices by the search text, ignoring case in the current culture. The selected
    /// guest is kept even when it doesn't match, so typing doesn't drop the selection. Example:
    /// with needle "ab" and key "17" selected, the entry "Zed (z)" with key "17" stays in the list.
    /// </summary>
    void FillGuestChoices()
    {
        string needle = IdText.Normalize(GuestSearchBox.Text).Trim();
        string selected = Key(GuestBox);
        List<Choice> shown = _guestChoices.Where(c => needle.Length == 0 || c.Key == selected ||
            c.Label.Contains(needle, StringComparison.CurrentCultureIgnoreCase)).ToList();
        // The flag is saved and restored rather than cleared, because LoadFilterChoicesAsync calls
        // this while it has already raised _suppress.
        bool previous = _suppress;
        _suppress = true;
        Bind(GuestBox, new[] { All("Filter_AllGuests") }.Concat(shown));
        // Bind has just reset the box to the catch-all entry, so the old key is chosen again here.
        if (selected is not null) GuestBox.SelectedValue = selected;
        _suppress = previous;
    }

    void GuestSearch_Changed(object sender, TextChangedEventArgs e) => FillGuestChoices();

    /// <summary>
    /// A guest found through the picker is added to _guestChoices if missing. The search box is
    /// cleared so the new entry isn't filtered out, and then it is selected.
    /// </summary>
    void PickGuestFilter_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null) return;
        var guest = GuestCompanyPickerDialog.Pick(_session, Window.GetWindow(this));
        if (guest is null) return;
        GuestSearchBox.Text = "";
        string key = guest.Id.ToString(CultureInfo.InvariantCulture);
        // The check by key keeps one entry per guest id.
        if (_guestChoices.All(c => c.Key != key)) _guestChoices.Add(new Choice(key, $"{guest.DisplayName} ({guest.Username})"));
        FillGuestChoices();
        GuestBox.SelectedValue = key;
    }

    /// <summary>
    /// Unlike the guest filter, this copies the picked guest's username into the free-text filter.
    /// </summary>
    void PickGuestText_Click(object sender, RoutedEventArgs e)
    {
        var guest = _session is null ? null : GuestCompanyPickerDialog.Pick(_session, Window.GetWindow(this));
        if (guest is not null) TextFilterBox.Text = guest.Username;
    }

    /// <summary>
    /// The keys are the values the server filter takes, and the labels are localized. Guest and
    /// company get only their catch-all entry until LoadFilterChoicesAsync fills them.
    /// </summary>
    void FillStaticChoices()
    {
        Bind(EndReasonBox, new[]
        {
            All("Filter_Any"),
            new("ended_by_support", Loc.T("EndShort_ended_by_support")),
            new("ended_by_guest", Loc.T("EndShort_ended_by_guest")),
            new("support_left", Loc.T("EndShort_support_left")),
            new("guest_left", Loc.T("EndShort_guest_left")),
            new("ended", Loc.T("EndShort_ended")),
            new("peer_left", Loc.T("EndShort_peer_left")),
            new("time_limit", Loc.T("EndShort_time_limit")),
            new("server_restart", Loc.T("EndShort_server_restart")),
        });
        Bind(ChatBox, new[] { All("Filter_Any"), new Choice("yes", Loc.T("Filter_ChatYes")), new Choice("no", Loc.T("Filter_ChatNo")) });
        Bind(StateBox, new[]
        {
            All("Filter_Any"),
            new("running", Loc.T("Filter_StateRunning")),
            new("ended", Loc.T("Filter_StateEnded")),
        });
        Bind(RatedBox, new[] { All("Filter_Any"), new Choice("yes", Loc.T("Filter_RatedYes")), new Choice("no", Loc.T("Filter_RatedNo")) });
        Bind(OutcomeBox, new[]
        {
            All("Filter_Any"),
            new("resolved", Loc.T("Outcome_resolved")),
            new("referred", Loc.T("Outcome_referred")),
            new("incomplete", Loc.T("Outcome_incomplete")),
            new("none", Loc.T("Outcome_None")),
        });

        FillOutcomeGroupChoices();

        Bind(GuestBox, new[] { All("Filter_AllGuests") });
        Bind(CompanyBox, new[] { All("Filter_AllCompanies") });
    }

    /// <summary>
    /// Rebuilds the group list from OutcomeCatalog, with removed groups labelled through
    /// FilterLabel, and tries to keep the chosen group and sub. The group is set before the sub on
    /// purpose. Setting the group raises OutcomeGroup_Changed, which is not gated by _suppress and
    /// refills the sub list, so the old sub key can then be found in it.
    /// </summary>
    void FillOutcomeGroupChoices()
    {
        string group = Key(OutcomeGroupBox);
        string sub = Key(OutcomeSubBox);
        bool previous = _suppress;
        _suppress = true;
        Bind(OutcomeGroupBox, new List<Choice> { All("Filter_Any") }
            .Concat(OutcomeCatalog.Everything().Select(g => new Choice(g.Code, OutcomeCatalog.FilterLabel(OutcomeCatalog.GroupName(g), g.Removed))))
            // Sessions without a category are counted apart from any group.
            .Append(new("none", Loc.T("Filter_GroupNone"))));
        Bind(OutcomeSubBox, new[] { All("Filter_Any") });
        if (group is not null) OutcomeGroupBox.SelectedValue = group;
        if (sub is not null) OutcomeSubBox.SelectedValue = sub;
        _suppress = previous;
    }

    /// <summary>
    /// Dispatcher.Invoke runs the rebuild on the UI thread, whatever thread raised the catalog
    /// event.
    /// </summary>
    void OutcomeCatalog_Changed() => Dispatcher.Invoke(FillOutcomeGroupChoices);

    void OutcomeGroup_Changed(object sender, SelectionChangedEventArgs e)
    {
        // This covers a selection event that arrives before the sub box exists.
        if (OutcomeSubBox is null) return;
        string group = Key(OutcomeGroupBox);
        // An empty key, an unknown code or "none" matches no group. That gives an empty sub list:
        // only "any" is shown and the box is disabled.
        OutcomeGroupDto chosen = OutcomeCatalog.Everything().FirstOrDefault(g => g.Code == group);
        List<OutcomeSubDto> subs = chosen?.Subs ?? new List<OutcomeSubDto>();
        Bind(OutcomeSubBox, new List<Choice> { All("Filter_Any") }
            .Concat(subs.Select(s => new Choice(s.Code, OutcomeCatalog.FilterLabel(OutcomeCatalog.SubName(chosen, s), s.Removed)))));
        OutcomeSubBox.IsEnabled = subs.Count > 0;
    }

    /// <summary>
    /// Returns the selected key, or null for no selection or the empty catch-all key, so callers
    /// test a single value.
    /// </summary>
    static string Key(ComboBox box) => box.SelectedValue as string is { Length: > 0 } value ? value : null;

    /// <summary>
    /// Accepts only non-negative numbers. Digits are normalized through IdText, and both '٫' and
    /// ',' become '.', so "2,5" reads as 2.5 and "-1" fails.
    /// </summary>
    static bool TryNumber(string text, out double value) =>
        double.TryParse(IdText.Normalize(text).Replace('٫', '.').Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0;

    /// <summary>
    /// Checks fields in a fixed order: from, to, range order, minutes, then ratings. Each later
    /// check is skipped once error is set, so only the first problem is reported. On failure the
    /// out filter is an empty ReportFilter and the error bar is shown.
    /// </summary>
    bool TryReadFilter(out ReportFilter filter)
    {
        filter = new ReportFilter();
        string error = null;
        DateTime? from = null, to = null;

        if (FromDateBox.Text.Trim().Length > 0)
        {
            if (ReportBuckets.TryJalali(FromDateBox.Text, out var d)) from = d;
            else error = Loc.T("Filter_BadDate", Loc.T("Filter_FromDate"));
        }
        if (error is null && ToDateBox.Text.Trim().Length > 0)
        {
            // The end date is read with nextDay, so it becomes midnight at the start of the
            // following day. Example: from 1403/01/01 to 1403/01/01 covers that whole day and
            // passes the order check below.
            if (ReportBuckets.TryJalali(ToDateBox.Text, out var d, true)) to = d;
            else error = Loc.T("Filter_BadDate", Loc.T("Filter_ToDate"));
        }
        // Equal or reversed endpoints are rejected. This check only runs when both dates were
        // typed.
        if (error is null && from is { } f && to is { } t && f >= t)
            error = Loc.T("Filter_RangeOrder");

        double? minMinutes = null, maxMinutes = null;
        decimal? minRating = null, maxRating = null;
        if (error is null && MinMinutesBox.Text.Trim().Length > 0)
        {
            if (TryNumber(MinMinutesBox.Text, out var v)) minMinutes = v;
            else error = Loc.T("Filter_BadNumber", Loc.T("Filter_MinMinutes"));
        }
        if (error is null && MaxMinutesBox.Text.Trim().Length > 0)
        {
            if (TryNumber(MaxMinutesBox.Text, out var v)) maxMinutes = v;
            else error = Loc.T("Filter_BadNumber", Loc.T("Filter_MaxMinutes"));
        }
        if (error is null && MinRatingBox.Text.Trim().Length > 0)
        {
            // Ratings above RatingLimits.Max are reported with the same bad-number message.
            if (TryNumber(MinRatingBox.Text, out var v) && v <= RatingLimits.Max) minRating = (decimal)v;
            else error = Loc.T("Filter_BadNumber", Loc.T("Filter_MinRating"));
        }
        if (error is null && MaxRatingBox.Text.Trim().Length > 0)
        {
            if (TryNumber(MaxRatingBox.Text, out var v) && v <= RatingLimits.Max) maxRating = (decimal)v;
            else error = Loc.T("Filter_BadNumber", Loc.T("Filter_MaxRating"));
        }

        if (error is not null)
        {
            ErrorText.Text = error;
            ErrorBar.Visibility = Visibility.Visible;
            return false;
        }

        // _customRange records that a typed date is in use, for ShowActiveFilters. Without typed
        // dates the range comes from the preset radio buttons.
        _customRange = from is not null || to is not null;
        filter = new ReportFilter
        {
            FromUtc = from ?? SelectedFrom(),
            ToUtc = to ?? (RangeYesterday.IsChecked == true ? DateTime.Today.ToUniversalTime() : null),
            SupportUserId = SelectedSupportId,
            GuestUserId = int.TryParse(Key(GuestBox), out int guest) ? guest : null,
            CompanyId = int.TryParse(Key(CompanyBox), out int company) ? company : null,
            Text = TextFilterBox.Text.Trim().Length > 0 ? TextFilterBox.Text.Trim() : null,
            EndReason = Key(EndReasonBox),
            MinMinutes = minMinutes,
            MaxMinutes = maxMinutes,
            MinRating = minRating,
            MaxRating = maxRating,
            Rated = Key(RatedBox) switch { "yes" => true, "no" => false, _ => null },
            HasChat = Key(ChatBox) switch { "yes" => true, "no" => false, _ => null },
            Running = Key(StateBox) switch { "running" => true, "ended" => false, _ => null },
            Outcome = Key(OutcomeBox),
            OutcomeGroup = Key(OutcomeGroupBox),
            OutcomeSub = Key(OutcomeSubBox),
        };
        return true;
    }

    /// <summary>
    /// Reads the controls rather than _filter. RefreshAsync calls it right after a successful
    /// TryReadFilter, so both agree. Open date ends show as "…", an empty duration bound as 0 or ∞,
    /// and empty rating bounds as 1 and 5.
    /// </summary>
    void ShowActiveFilters()
    {
        var active = new List<string>();
        if (_customRange) active.Add(Loc.T("Filter_Range", FromDateBox.Text.Trim().Length > 0 ? FromDateBox.Text.Trim() : "…", ToDateBox.Text.Trim().Length > 0 ? ToDateBox.Text.Trim() : "…"));
        if (Key(GuestBox) is not null) active.Add(Loc.T("Filter_Guest") + ": " + (GuestBox.SelectedItem as Choice)?.Label);
        if (Key(CompanyBox) is not null) active.Add(Loc.T("Filter_Company") + ": " + (CompanyBox.SelectedItem as Choice)?.Label);
        if (TextFilterBox.Text.Trim().Length > 0) active.Add(Loc.T("Filter_Text") + ": " + TextFilterBox.Text.Trim());
        if (Key(EndReasonBox) is not null) active.Add(Loc.T("Filter_EndReason") + ": " + (EndReasonBox.SelectedItem as Choice)?.Label);
        if (MinMinutesBox.Text.Trim().Length > 0 || MaxMinutesBox.Text.Trim().Length > 0)
            active.Add(Loc.T("Filter_Duration", MinMinutesBox.Text.Trim().Length > 0 ? MinMinutesBox.Text.Trim() : "0", MaxMinutesBox.Text.Trim().Length > 0 ? MaxMinutesBox.Text.Trim() : "∞"));
        if (Key(ChatBox) is not null) active.Add(Loc.T("Filter_Chat") + ": " + (ChatBox.SelectedItem as Choice)?.Label);
        if (Key(StateBox) is not null) active.Add(Loc.T("Filter_State") + ": " + (StateBox.SelectedItem as Choice)?.Label);
        if (Key(OutcomeBox) is not null) active.Add(Loc.T("Filter_Outcome") + ": " + (OutcomeBox.SelectedItem as Choice)?.Label);
        // The sub label is appended after the group only when a sub is also chosen.
        if (Key(OutcomeGroupBox) is not null) active.Add(Loc.T("Filter_OutcomeGroup") + ": " + (OutcomeGroupBox.SelectedItem as Choice)?.Label + (Key(OutcomeSubBox) is not null ? " › " + (OutcomeSubBox.SelectedItem as Choice)?.Label : ""));
        if (Key(RatedBox) is not null) active.Add(Loc.T("Filter_Rated") + ": " + (RatedBox.SelectedItem as Choice)?.Label);
        if (MinRatingBox.Text.Trim().Length > 0 || MaxRatingBox.Text.Trim().Length > 0)
            active.Add(Loc.T("Filter_RatingBetween", MinRatingBox.Text.Trim().Length > 0 ? MinRatingBox.Text.Trim() : "1", MaxRatingBox.Text.Trim().Length > 0 ? MaxRatingBox.Text.Trim() : "5"));

        ActiveFiltersText.Text = active.Count == 0 ? "" : Loc.T("Filter_Active", string.Join(" · ", active));
        UpdateMoreFiltersButton();
    }

    void UpdateMoreFiltersButton() =>
        MoreFiltersButton.Content = Loc.T(_filtersOpen ? "Filter_Hide" : "Filter_Show");

    /// <summary>
    /// Toggles the extra filter panel and keeps the button caption in step with it.
    /// </summary>
    void MoreFilters_Click(object sender, RoutedEventArgs e)
    {
        _filtersOpen = !_filtersOpen;
        MoreFilters.Visibility = _filtersOpen ? Visibility.Visible : Visibility.Collapsed;
        UpdateMoreFiltersButton();
    }

    async void ApplyFilters_Click(object sender, RoutedEventArgs e)
    {
        if (_session is not null) await RefreshAsync();
    }

    /// <summary>
    /// Resets every text box and combo to empty or its catch-all entry, then reloads. OutcomeSubBox
    /// isn't listed because resetting the group rebinds it through OutcomeGroup_Changed. The range
    /// radio buttons and the support box are left as they are.
    /// </summary>
    async void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        foreach (var box in new[] { FromDateBox, ToDateBox, TextFilterBox, GuestSearchBox, MinMinutesBox, MaxMinutesBox, MinRatingBox, MaxRatingBox })
            box.Text = "";
        foreach (var box in new[] { GuestBox, CompanyBox, EndReasonBox, ChatBox, StateBox, RatedBox, OutcomeBox, OutcomeGroupBox })
            box.SelectedIndex = 0;
        if (_session is not null) await RefreshAsync();
    }

    async void Filter_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter && _session is not null) await RefreshAsync();
    }

    /// <summary>
    /// Regroups the cached usage report without asking the server again.
    /// </summary>
    async void SummaryGroup_Checked(object sender, RoutedEventArgs e)
    {
        // The tables only change shape; the load already covered this data.
        if (_usage is not null) RenderSummary();
        await Task.CompletedTask;
    }

    /// <summary>
    /// Fetches guests, then companies. Each rebind raises _suppress and restores the old selection
    /// by key. An ApiException ends the method quietly: companies aren't fetched if the guest call
    /// fails, and RefreshAsync goes on with the existing lists.
    /// </summary>
    async Task LoadFilterChoicesAsync()
    {
        try
        {
            List<GuestDto> guests = await _session.Api.GetGuestsAsync();
            string selectedGuest = Key(GuestBox);
            bool previous = _suppress;
            try
            {
                _suppress = true;
                // Guests are sorted by display name. The key is the id in invariant form, and the
                // label reads "name (username)".
                _guestChoices = guests.OrderBy(g => g.DisplayName).Select(g => new Choice(g.Id.ToString(CultureInfo.InvariantCulture), $"{g.DisplayName} ({g.Username})")).ToList();
                FillGuestChoices();
                if (selectedGuest is not null) GuestBox.SelectedValue = selectedGuest;
            }
            finally { _suppress = previous; }

            List<CompanyDto> companies = await _session.Api.GetCompaniesAsync();
            string selectedCompany = Key(CompanyBox);
            previous = _suppress;
            try
            {
                _suppress = true;
                Bind(CompanyBox, new[] { All("Filter_AllCompanies") }.Concat(companies.OrderBy(c => c.Name).Select(c => new Choice(c.Id.ToString(CultureInfo.InvariantCulture), c.Name))));
                if (selectedCompany is not null) CompanyBox.SelectedValue = selectedCompany;
            }
            finally { _suppress = previous; }
        }
        catch (ApiException) { }
    }

    /// <summary>
    /// Start of the preset range. Today and yesterday start at local midnight converted to UTC. The
    /// 7-day preset and the default 30 days count back from the current UTC instant, and "all"
    /// starts at a fixed early UTC date.
    /// </summary>
    DateTime SelectedFrom()
    {
        DateTime now = DateTime.UtcNow;
        if (RangeToday.IsChecked == true) return DateTime.Today.ToUniversalTime();
        if (RangeYesterday.IsChecked == true) return DateTime.Today.AddDays(-1).ToUniversalTime();
        if (Range7.IsChecked == true) return now.AddDays(-7);
        if (RangeAll.IsChecked == true) return new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        return now.AddDays(-30);
    }

    /// <summary>
    /// The empty "all supports" key fails to parse, so it gives null.
    /// </summary>
    int? SelectedSupportId => int.TryParse(SupportBox.SelectedValue as string, out int id) ? id : null;

    /// <summary>
    /// Day is the grouping when neither week nor month is checked.
    /// </summary>
    Grouping SelectedGrouping => GroupWeek.IsChecked == true ? Grouping.Week :
        GroupMonth.IsChecked == true ? Grouping.Month : Grouping.Day;

    /// <summary>
    /// Ignores changes made while _suppress is set, such as FillSupportFilter restoring the
    /// selection.
    /// </summary>
    async void Range_Checked(object sender, RoutedEventArgs e) { if (_session is not null && !_suppress) await RefreshAsync(); }
    async void Support_Changed(object sender, SelectionChangedEventArgs e) { if (_session is not null && !_suppress) await RefreshAsync(); }
    /// <summary>
    /// Redraws the timeline from cached activity with the new grouping.
    /// </summary>
    void Group_Checked(object sender, RoutedEventArgs e) { if (_activity is not null) RenderTimeline(); }
    void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // _ready is only set after InitializeComponent, so checked events raised while the XAML
        // loads are ignored.
        if (!_ready) return;
        Supports.Visibility = TabSummary.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        TimelinePanel.Visibility = TabTimeline.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        HoursPanel.Visibility = TabHours.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SessionsPanel.Visibility = TabSessions.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        CustomersPanel.Visibility = TabCustomers.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }
}
