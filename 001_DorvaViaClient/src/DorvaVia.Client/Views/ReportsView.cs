/*
 * Renders the report sections from the data RefreshAsync stores in _usage, _activity, _log and
 * _ratings. The pure calculations behind them live in ReportBuckets. Each render method reads only
 * those fields and the current toggles, so regrouping or switching views redraws without a server
 * call. Bar lists are scaled against their largest value; the timeline first expands daily buckets
 * into days, weeks or Jalali months. ExportExcel_Click fetches the session log for the filter on
 * screen, plus the offline log when the server has one, and saves them as sheets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorvaVia.Client.Compat;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Views;

public partial class ReportsView
{
    /// <summary>
    /// Warns when the server's now differs from the local clock by more than 5 minutes either way.
    /// Example: a server 7 minutes behind gives a skew of -7, and the warning shows 7 minutes.
    /// </summary>
    void CheckServerClock(DateTime serverNowUtc)
    {
        TimeSpan skew = serverNowUtc - DateTime.UtcNow;
        bool clockSkewed = Math.Abs(skew.TotalMinutes) > 5;
        ClockWarning.Visibility = clockSkewed ? Visibility.Visible : Visibility.Collapsed;
        if (clockSkewed) ClockWarningText.Text = Loc.T("Report_ClockSkew", Format.Minutes(Math.Abs(skew.TotalMinutes)));
    }

    /// <summary>
    /// Puts an empty-key "all" entry first and selects the given id, or "" for all. Support_Changed
    /// ignores changes while _suppress is set, so filling the list doesn't start a reload.
    /// </summary>
    void FillSupportFilter(List<SupportUserDto> users, int? selected)
    {
        _suppress = true;
        try
        {
            var items = new List<Choice> { new("", Loc.T("Report_AllSupports")) };
            items.AddRange(users.Select(u => new Choice(u.Id.ToString(CultureInfo.InvariantCulture), u.DisplayName)));
            SupportBox.ItemsSource = items;
            SupportBox.SelectedValuePath = "Key";
            SupportBox.SelectedValue = selected?.ToString(CultureInfo.InvariantCulture) ?? "";
        }
        finally { _suppress = false; }
    }

    void SetState(string text)
    {
        StateText.Text = text;
        // An empty text hides the state line instead of leaving a blank gap.
        StateText.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    void RenderSummary()
    {
        // Supports with no sessions and no offline minutes are dropped from both the totals
        // fallback and the cards.
        List<SupportUsageRow> rows = _usage.Supports.Where(s => s.Sessions > 0 || s.OfflineMinutes > 0).ToList();
        // Totals come from the activity report and fall back to summing the rows when it is null.
        // Example: 90 minutes over 3 sessions with no activity report gives an average of 30.
        double minutes = _activity?.TotalMinutes ?? rows.Sum(r => r.TotalMinutes);
        int sessions = _activity?.TotalSessions ?? rows.Sum(r => r.Sessions);
        StatMinutes.Text = Format.Minutes(minutes);
        StatSessions.Text = sessions.ToString(CultureInfo.InvariantCulture);
        StatAverage.Text = sessions == 0 ? "-" : Format.Minutes(_activity?.AverageSessionMinutes ?? minutes / sessions);
        // For a support user this counts distinct guests served across rows; otherwise it counts
        // the supports with activity.
        int people = _session.IsSupport ? rows.SelectMany(r => r.Guests).Select(g => g.GuestUserId).Distinct().Count() : rows.Count;
        StatSupports.Text = people.ToString(CultureInfo.InvariantCulture);
        StatWasted.Text = Format.Minutes(_usage.TotalPausedMinutes);
        StatOffline.Text = Format.Minutes(_usage.TotalOfflineMinutes);
        // Shows either one card per customer or one card per support, depending on the toggle.
        Supports.ItemsSource = GroupByGuest.IsChecked == true ? ReportBuckets.ToGuestCards(rows) : rows.Select(ToCard).ToList();
    }

    /// <summary>
    /// Builds a per-support card. The rating note shows the average when there is one. Otherwise it
    /// shows a private-group note if the user may not see rating details, or a too-few note against
    /// MinRatingsForAverage.
    /// </summary>
    SupportCard ToCard(SupportUsageRow row)
    {
        string note = "";
        if (_ratings is { Visible: true })
        {
            SupportRatingRow rating = _ratings.Supports.FirstOrDefault(x => x.SupportUserId == row.SupportUserId);
            if (rating is not null && rating.Count > 0)
                note = rating.Average is { } average ? Loc.T("Fmt_RatingLine", average.ToString("0.0", CultureInfo.InvariantCulture), rating.Count)
                    : _session?.User.CanViewRatingDetails == false ? Loc.T("Report_Ratings_PrivateGroup", rating.Count, _ratings.MinRatingsForAverage)
                    : Loc.T("Fmt_RatingFew", rating.Count, _ratings.MinRatingsForAverage);
        }
        // Each guest line's share is a percentage of this support's guest minutes. Example: 30 of
        // 120 gives 25; a zero total gives 0.
        double guestMinutes = row.Guests.Sum(g => g.Minutes);
        return new SupportCard(
            row.SupportName,
            row.SupportUsername,
            Format.Minutes(row.TotalMinutes),
            ReportBuckets.WithExtras(row.Sessions, row.PausedMinutes, row.OfflineMinutes),
            row.Guests.Select(g => new GuestLine(
                g.GuestName,
                Format.Id(g.GuestId),
                Format.Minutes(g.Minutes),
                ReportBuckets.WithExtras(g.Sessions, g.PausedMinutes, g.OfflineMinutes),
                guestMinutes > 0 ? g.Minutes / guestMinutes * 100 : 0)).ToList(),
            note);
    }

    /// <summary>
    /// Hidden unless the ratings report is visible. Bars run from RatingLimits.Max down to
    /// RatingLimits.Min. Each star's count is read at index star - 1, and stars past the end of the
    /// list count as 0.
    /// </summary>
    void RenderRatings()
    {
        if (_ratings is not { Visible: true }) { RatingsCard.Visibility = Visibility.Collapsed; return; }
        RatingsCard.Visibility = Visibility.Visible;
        RatingAverageText.Text = _ratings.Average is { } average ? Loc.T("Fmt_Rating", average.ToString("0.0", CultureInfo.InvariantCulture)) : Loc.T("Value_NoRating");
        RatingCountText.Text = _ratings.Count == 0 ? Loc.T("Report_Ratings_None") : _ratings.Average is null && _session?.User.CanViewRatingDetails == false ? Loc.T("Report_Ratings_PrivateGroup", _ratings.Count, _ratings.MinRatingsForAverage) : _ratings.Average is null ? Loc.T("Report_Ratings_NotEnough", _ratings.Count, _ratings.MinRatingsForAverage) : Loc.T("Report_Ratings_Count", _ratings.Count, _ratings.Eligible);
        if (_session?.IsSupport == true) RatingCountText.Text += "  " + Loc.T("Report_Ratings_Delay");
        RatingOffText.Text = Loc.T("Report_Ratings_Off");
        RatingOffText.Visibility = _ratings.RatingsEnabled ? Visibility.Collapsed : Visibility.Visible;
        int max = _ratings.Distribution.Count == 0 ? 0 : _ratings.Distribution.Max();
        var bars = new List<BarRow>();
        for (int star = RatingLimits.Max; star >= RatingLimits.Min; star--)
        {
            int count = star - 1 < _ratings.Distribution.Count ? _ratings.Distribution[star - 1] : 0;
            // Width is a percentage of the largest count, with a 2% floor so a nonzero count stays
            // visible. Example: counts 1 and 80 give 1.25, raised to 2, and 100.
            double width = max <= 0 ? 0 : Math.Max(count / (double)max * 100, count > 0 ? 2 : 0);
            string label = Loc.T("Fmt_Stars", star);
            string value = count > 0 ? Loc.T("Fmt_Votes", count) : "-";
            bars.Add(new BarRow(label, width, value, "", label + ": " + value));
        }
        // The bars are hidden when ratings exist but every distribution entry is zero.
        RatingBars.Visibility = _ratings.Count > 0 && _ratings.Distribution.All(count => count == 0) ? Visibility.Collapsed : Visibility.Visible;
        RatingBars.ItemsSource = bars;
    }

    void RenderTimeline()
    {
        if (_activity is null) { TimelineList.ItemsSource = null; return; }
        List<(string Label, double Minutes, int Sessions, double Offline)> buckets = ReportBuckets.Timeline(_activity.Days, SelectedGrouping);
        // Timeline returns oldest first. It is reversed so the newest is on top, and the cap then
        // drops the oldest rows beyond MaxTimelineRows.
        buckets.Reverse();
        TimelineList.ItemsSource = ToBars(buckets.Take(MaxTimelineRows).ToList());
    }

    void RenderHours()
    {
        if (_activity is null) { WeekdayList.ItemsSource = null; HourList.ItemsSource = null; return; }
        // Weekdays are ordered by index. Hours are labelled as the span from h to h+1 and carry no
        // offline value.
        WeekdayList.ItemsSource = ToBars(_activity.Weekdays.OrderBy(w => w.Index).Select(w => (Format.WeekdayName(w.Index), w.Minutes, w.Sessions, w.OfflineMinutes)).ToList());
        HourList.ItemsSource = ToBars(_activity.Hours.OrderBy(h => h.Hour).Select(h => (Loc.T("Fmt_Hour", h.Hour, h.Hour + 1), h.Minutes, h.Sessions, 0.0)).ToList());
    }

    static List<BarRow> ToBars(List<(string Label, double Minutes, int Sessions, double Offline)> items)
    {
        // Uses the same scaling as the rating bars: percent of the largest minutes, with a 2%
        // floor for nonzero rows. The detail text is "-" when there are neither sessions nor
        // offline minutes.
        double max = items.Count == 0 ? 0 : items.Max(i => i.Minutes);
        return items.Select(i =>
        {
            double width = max <= 0 ? 0 : Math.Max(i.Minutes / max * 100, i.Minutes > 0 ? 2 : 0);
            string value = i.Minutes > 0 ? Format.Minutes(i.Minutes) : "-";
            var extra = new List<string>();
            if (i.Sessions > 0) extra.Add(Loc.T("Fmt_Sessions", i.Sessions));
            if (i.Offline > 0) extra.Add(Loc.T("Fmt_Offline", Format.Minutes(i.Offline)));
            string detail = extra.Count == 0 ? "-" : string.Join(" · ", extra);
            return new BarRow(i.Label, width, value, detail, i.Label + ": " + value + " / " + detail);
        }).ToList();
    }

    void RenderSessions()
    {
        if (_log is null) { SessionList.ItemsSource = null; TruncatedText.Visibility = Visibility.Collapsed; return; }
        // The rating column needs both a visible report and the right to see details. Hidden,
        // unlike Collapsed, keeps the header's space, so columns don't shift.
        bool showRatings = _ratings is { Visible: true } && _session.User.CanViewRatingDetails;
        LogRatingHeader.Visibility = showRatings ? Visibility.Visible : Visibility.Hidden;
        SessionList.ItemsSource = _log.Sessions.Select(s =>
        {
            // StartedUtc is marked as UTC before converting, so the weekday is the local one even
            // if the value arrives with an unspecified kind.
            string day = Format.WeekdayName(DateOnly.FromDateTime(DateTime.SpecifyKind(s.StartedUtc, DateTimeKind.Utc).ToLocalTime()));
            string started = Format.DateTimeLocal(s.StartedUtc);
            string minutes = Format.Minutes(s.Minutes);
            string support = s.SupportName;
            string guest = s.GuestName;
            string id = Format.Id(s.GuestId);
            string reason = s.EndedUtc is null ? Loc.T("Session_Running") : Format.EndReason(s.EndReason);
            string rating = showRatings ? Format.RatingOrDash(s.Rating) : "";
            // No outcome shows blank on a running session and a dash on an ended one. Otherwise it
            // shows the localized outcome, followed by its categories when there are any.
            string outcome = s.Outcome switch
            {
                null => s.EndedUtc is null ? "" : "—",
                _ => Loc.T("Outcome_" + s.Outcome) + (Format.OutcomeCategories(s.Categories, s.OutcomeGroup, s.OutcomeSub) is { } categories ? " · " + categories : ""),
            };
            return new SessionLine(day, started, minutes, support, guest, id, reason, rating, outcome, s.PausedMinutes > 0 ? Loc.T("Fmt_Wasted", Format.Minutes(s.PausedMinutes)) : "", s.CompanyName ?? "");
        }).ToList();
        TruncatedText.Text = Loc.T("Report_Truncated", _log.Limit);
        // The notice quotes the server's limit and only shows when the log was truncated.
        TruncatedText.Visibility = _log.Truncated ? Visibility.Visible : Visibility.Collapsed;
        LogCountText.Text = Loc.T("Report_LogCount", _log.Sessions.Count) + (_log.Truncated ? " " + Loc.T("Report_LogMore") : "");
    }

    async void ExportExcel_Click(object sender, RoutedEventArgs e)
    {
        if (_session is null) return;
        ErrorBar.Visibility = Visibility.Collapsed;
        if (!TryReadFilter(out ReportFilter filter)) return;
        string path = TableExport.AskPath("DorvaVia-sessions");
        if (path is null) return;
        try
        {
            // The export asks for up to 5000 rows, independent of the shorter log shown on screen.
            SessionLogReport log = await _session.Api.GetSessionLogAsync(filter, 5000);
            var table = new ExportTable(Loc.T("Report_Tab_Sessions"), new List<string>
            {
                Loc.T("Exp_Id"), Loc.T("Exp_Date"), Loc.T("Exp_Time"), Loc.T("Exp_Start"), Loc.T("Exp_End"), Loc.T("Exp_Minutes"),
                Loc.T("Exp_Support"), Loc.T("Exp_SupportUser"), Loc.T("Exp_GuestId"), Loc.T("Exp_Guest"), Loc.T("Exp_Company"),
                Loc.T("Exp_EndReason"), Loc.T("Exp_Rating"), Loc.T("Exp_Outcome"), Loc.T("Exp_OutcomeGroup"), Loc.T("Exp_OutcomeSub"), Loc.T("Exp_Paused"), Loc.T("Exp_Total"),
            });
            foreach (SessionRow session in log.Sessions)
            {
                DateTime local = DateTime.SpecifyKind(session.StartedUtc, DateTimeKind.Utc).ToLocalTime();
                (string group, string sub) = OutcomeCatalog.ExportNames(session.Categories, session.OutcomeGroup, session.OutcomeSub);
                table.Add(
                    session.Id,
                    Format.JalaliDate(DateOnly.FromDateTime(local)),
                    local.ToString("HH:mm", CultureInfo.InvariantCulture),
                    DateTime.SpecifyKind(session.StartedUtc, DateTimeKind.Utc),
                    session.EndedUtc is { } endedUtc ? DateTime.SpecifyKind(endedUtc, DateTimeKind.Utc) : null,
                    session.Minutes,
                    session.SupportName,
                    session.SupportUsername,
                    session.GuestId,
                    session.GuestName,
                    session.CompanyName,
                    session.EndedUtc is null ? Loc.T("Session_Running") : Format.EndReason(session.EndReason),
                    session.Rating,
                    session.Outcome is { Length: > 0 } outcome && Loc.Has("Outcome_" + outcome) ? Loc.T("Outcome_" + outcome) : session.Outcome,
                    group,
                    sub,
                    session.PausedMinutes,
                    session.Minutes + session.PausedMinutes);
            }
            var sheets = new List<ExportTable> { table };
            try
            {
                OfflineWorkListDto offline = await _session.Api.GetOfflineLogAsync(filter, 5000);
                // The offline sheet is added only when it has items.
                if (offline.Items.Count > 0) sheets.Add(OfflineExport.Table(Loc.T("Nav_Offline"), offline.Items));
            }
            // A server without the endpoint simply has nothing to add.
            catch (ApiException ex) when (ex.Status is 404 or 405) { }
            await TableExport.SaveAsync(path, sheets.ToArray());
            LogCountText.Text = Loc.T("Report_Exported", log.Sessions.Count, path) + (log.Truncated ? " " + Loc.T("Report_LogMore") : "");
        }
        catch (ApiException ex)
        {
            // A 401 is also passed to the page's error handler before the message is shown here.
            if (ex.Status == 401) _apiError.Invoke(ex);
            ErrorText.Text = Loc.Api(ex);
            ErrorBar.Visibility = Visibility.Visible;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorText.Text = Loc.T("Report_ExportFailed", ex.Message);
            ErrorBar.Visibility = Visibility.Visible;
        }
    }
}

/// <summary>
/// Time bucket size for the timeline; SelectedGrouping falls back to Day.
/// </summary>
internal enum Grouping
{
    Day,
    Week,
    Month,
}

/// <summary>The page's sums and regroupings, apart from its controls.</summary>
internal static class ReportBuckets
{
    /// <summary>The timeline's rows, oldest first: every day, week (from its first weekday) or Jalali month
    /// from the first day with activity to the last, gaps included.</summary>
    internal static List<(string Label, double Minutes, int Sessions, double Offline)> Timeline(IEnumerable<DayBucket> days, Grouping grouping)
    {
        // Dates must be unique, because ToDictionary throws on a repeated key.
        var daily = days.ToDictionary(d => d.Date, d => (Minutes: d.Minutes, Sessions: d.Sessions, Offline: d.OfflineMinutes));
        var buckets = new List<(string Label, double Minutes, int Sessions, double Offline)>();
        // No days gives an empty list.
        if (daily.Count > 0)
        {
            DateOnly first = daily.Keys.Min();
            DateOnly last = daily.Keys.Max();
            switch (grouping)
            {
                case Grouping.Day:
                    // Every day from first to last gets a row; days with no data come out as zeros
                    // from GetValueOrDefault.
                    for (DateOnly day = first; day <= last; day = day.AddDays(1))
                    {
                        (double minutes, int sessions, double offline) = daily.GetValueOrDefault(day);
                        buckets.Add(($"{Format.WeekdayName(day)} {Format.JalaliDate(day)}", minutes, sessions, offline));
                    }
                    break;
                case Grouping.Week:
                    // Weeks start at Format.WeekStart(first), which can be before the first day,
                    // and each spans seven days. Sum adds only days that have data, so edges past
                    // the range add nothing.
                    for (DateOnly week = Format.WeekStart(first); week <= last; week = week.AddDays(7))
                    {
                        (double minutes, int sessions, double offline) = Sum(daily, week, week.AddDays(6));
                        buckets.Add((Loc.T("Fmt_Week", Format.JalaliDate(week), Format.JalaliDate(week.AddDays(6))), minutes, sessions, offline));
                    }
                    break;
                case Grouping.Month:
                    (int firstYear, int firstMonth, _) = Format.Jalali(first);
                    (int lastYear, int lastMonth, _) = Format.Jalali(last);
                    // Walks Jalali year and month pairs up to the month of the last day, rolling
                    // month 12 into month 1 of the next year. Each range ends the day before the
                    // next month starts; example: month 12 of 1402 ends the day before 1403/1
                    // begins.
                    for (int year = firstYear, month = firstMonth; year < lastYear || year == lastYear && month <= lastMonth; )
                    {
                        DateOnly from = Format.JalaliMonthStart(year, month);
                        int nextYear = month == 12 ? year + 1 : year;
                        int nextMonth = month == 12 ? 1 : month + 1;
                        (double minutes, int sessions, double offline) = Sum(daily, from, Format.JalaliMonthStart(nextYear, nextMonth).AddDays(-1));
                        buckets.Add((Loc.T("Fmt_Month", Format.MonthName(month), year.ToString(CultureInfo.InvariantCulture)), minutes, sessions, offline));
                        year = nextYear;
                        month = nextMonth;
                    }
                    break;
            }
        }
        return buckets;
    }

    /// <summary>
    /// Both ends are inclusive, and days missing from the dictionary are skipped.
    /// </summary>
    internal static (double Minutes, int Sessions, double Offline) Sum(Dictionary<DateOnly, (double Minutes, int Sessions, double Offline)> daily, DateOnly from, DateOnly to)
    {
        double minutes = 0, offline = 0;
        int sessions = 0;
        for (DateOnly day = from; day <= to; day = day.AddDays(1))
            if (daily.TryGetValue(day, out var activity)) { minutes += activity.Minutes; sessions += activity.Sessions; offline += activity.Offline; }
        return (minutes, sessions, offline);
    }

    /// <summary>Same numbers as the by-support list, regrouped: one card per customer.
    /// Every row keeps the support that did the work, so the rating note goes away.</summary>
    internal static List<SupportCard> ToGuestCards(List<SupportUsageRow> rows)
    {
        // Flattens each support and guest pair and groups them by guest id; the card takes its
        // name and id from the first pair. Example: a guest with 40 minutes from A and 20 from B
        // gets a 60-minute card with shares 66.7 and 33.3. Cards are ordered by minutes, then by
        // name.
        return rows.SelectMany(r => r.Guests.Select(g => (Support: r, Guest: g)))
            .GroupBy(x => x.Guest.GuestUserId)
            .Select(group =>
            {
                GuestUsageRow guest = group.First().Guest;
                double minutes = group.Sum(x => x.Guest.Minutes);
                int sessions = group.Sum(x => x.Guest.Sessions);
                double paused = group.Sum(x => x.Guest.PausedMinutes);
                double offline = group.Sum(x => x.Guest.OfflineMinutes);
                List<GuestLine> lines = group.OrderByDescending(x => x.Guest.Minutes).ThenByDescending(x => x.Guest.OfflineMinutes)
                    .Select(x => new GuestLine(x.Support.SupportName, x.Support.SupportUsername, Format.Minutes(x.Guest.Minutes), WithExtras(x.Guest.Sessions, x.Guest.PausedMinutes, x.Guest.OfflineMinutes), minutes > 0 ? x.Guest.Minutes / minutes * 100 : 0))
                    .ToList();
                return (Minutes: minutes, Card: new SupportCard(guest.GuestName, Format.Id(guest.GuestId), Format.Minutes(minutes), WithExtras(sessions, paused, offline), lines, ""));
            })
            .OrderByDescending(x => x.Minutes)
            .ThenBy(x => x.Card.Name)
            .Select(x => x.Card)
            .ToList();
    }

    /// <summary>
    /// The session count is shown when positive or when nothing else would be, so the result is
    /// never empty: (0, 0, 0) still gives the sessions text with 0.
    /// </summary>
    internal static string WithExtras(int sessions, double pausedMinutes, double offlineMinutes)
    {
        var extra = new List<string>();
        if (sessions > 0 || (pausedMinutes <= 0 && offlineMinutes <= 0)) extra.Add(Loc.T("Fmt_Sessions", sessions));
        if (pausedMinutes > 0) extra.Add(Loc.T("Fmt_Wasted", Format.Minutes(pausedMinutes)));
        if (offlineMinutes > 0) extra.Add(Loc.T("Fmt_Offline", Format.Minutes(offlineMinutes)));
        return string.Join(" · ", extra);
    }

    /// <summary>A shamsi date (the one everything displays), as the range boundary the
    /// report expects in UTC; false on a malformed date.</summary>
    internal static bool TryJalali(string text, out DateTime utc, bool nextDay = false)
    {
        utc = default;
        // Needs three numbers, year first, split on '/', '-' or '.'. Empty pieces are dropped, so
        // "1403//01/05" still has three parts.
        string[] parts = IdText.Normalize(text).Split(new[] { '/', '-', '.' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3 || !int.TryParse(parts[0], out int y) || !int.TryParse(parts[1], out int m) || !int.TryParse(parts[2], out int day)) return false;
        try
        {
            // PersianCalendar throws ArgumentOutOfRangeException on an impossible date, which is
            // turned into false below. The result is local midnight, or the next day's midnight
            // with nextDay, converted to UTC.
            DateTime local = new System.Globalization.PersianCalendar().ToDateTime(y, m, day, 0, 0, 0, 0);
            if (nextDay) local = local.AddDays(1);
            utc = DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();
            return true;
        }
        catch (ArgumentOutOfRangeException) { return false; }
    }
}
