/*
 * Shows a management report for a chosen period: the page fetches one report from the API, turns
 * it into KPI tiles, charts, ranked cards and a per-support score table, and can export it as
 * several tables. Initialize must run before RefreshAsync, which does nothing while no session is
 * set. Each refresh bumps a version counter so an older response that arrives late is dropped.
 * Pins are kept per account in the settings object; Render copies them into _pinned first, and
 * every Kpi, Chart, Card and Split call reads that copy to mark items and put the pinned ones in
 * their own lists. MgmtRank holds the rate and ranking helpers, which read no page state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DorvaVia.Client.Compat;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;
using static DorvaVia.Client.Views.MgmtRank;

namespace DorvaVia.Client.Views;

public partial class ManagementReportView : UserControl, IPage
{
    /// <summary>Quiet hours are only looked for between these hours.</summary>
    private const int QuietFromHour = 8;
    /// <summary>
    /// Exclusive upper bound: the quiet-hours card keeps hours 8 to 19.
    /// </summary>
    private const int QuietToHour = 20;

    /// <summary>
    /// Slices take colours by index modulo five, so a sixth slice reuses the first colour; the
    /// capped donuts use at most five, so theirs are all distinct.
    /// </summary>
    private static readonly string[] Palette = { "AccentBrush", "SuccessBrush", "WarningBrush", "DangerBrush", "TextDimBrush" };

    /// <summary>
    /// Null until Initialize; RefreshAsync returns early while it is null.
    /// </summary>
    private UserSession? _session;
    /// <summary>
    /// Holds the Tag of the checked range radio button; Period maps it to a filter.
    /// </summary>
    private string _range = "30";
    /// <summary>
    /// Each RefreshAsync takes the incremented value and only applies its result if no later
    /// refresh has started meanwhile.
    /// </summary>
    private int _version;
    /// <summary>
    /// The report on screen; null when the last fetch was empty or failed, so pinning is ignored
    /// and export shows a message.
    /// </summary>
    private ManagementReport? _report;

    private Action<ApiException> _apiError = _ => { };
    private AppSettings? _settings;
    private Action _saveSettings = () => { };
    /// <summary>
    /// The same list object held in the settings dictionary for this account, read at the start of
    /// Render.
    /// </summary>
    private List<string> _pinned = new();

    public ManagementReportView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Stores the session, the callback used for 401 errors, the settings holding pins, and the
    /// callback that persists them.
    /// </summary>
    public void Initialize(UserSession session, Action<ApiException> apiError, AppSettings settings, Action saveSettings)
    {
        _session = session;
        _apiError = apiError;
        _settings = settings;
        _saveSettings = saveSettings;
    }

    /// <summary>This account's pins, oldest first.</summary>
    private List<string> PinList()
    {
        // With no settings a new list is returned and not stored, so pins made then are not kept.
        if (_settings is null) return new List<string>();
        // Pins are keyed by the lowercased username, so usernames differing only in case share
        // pins; a session with a user is required here.
        var key = _session!.User!.Username.ToLowerInvariant();
        // On first use an empty list is stored in the dictionary, so later additions land in the
        // settings that _saveSettings writes.
        if (!_settings.PinnedReports.TryGetValue(key, out var list))
            _settings.PinnedReports[key] = list = new List<string>();
        return list;
    }

    private void Pin_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the item's id, which is the localization key of the KPI, chart
        // or card.
        if (sender is not FrameworkElement { Tag: string id } || _report is null) return;
        var list = PinList();
        // Toggles: if Remove finds the id it is unpinned, otherwise it is appended and becomes the
        // last pinned item.
        if (!list.Remove(id)) list.Add(id);
        // Persists first, then re-renders from the cached report without a new fetch.
        _saveSettings();
        Render(_report);
    }

    /// <summary>Pinned first, in the order they were pinned; the rest keep their place in the report.</summary>
    private (List<T> Pinned, List<T> Unpinned) Split<T>(IEnumerable<T> items, Func<T, string> id)
    {
        // Materialized once because the items are walked twice below.
        var all = items.ToList();
        // Pinned items follow their index in _pinned, not report order; with pins ["B","A"] and
        // items A, B, C the result is ([B, A], [C]).
        return (all.Where(i => _pinned.Contains(id(i))).OrderBy(i => _pinned.IndexOf(id(i))).ToList(),
                all.Where(i => !_pinned.Contains(id(i))).ToList());
    }

    /// <summary>
    /// Each range starts at local midnight converted to UTC. "7" starts six days back, so it covers
    /// today plus six earlier days; "30" covers today plus 29. Only "yesterday" sets an end, at
    /// today's midnight; any other tag starts at 2000-01-01 UTC.
    /// </summary>
    private ReportFilter Period()
    {
        var today = DateTime.Today;

        return _range switch
        {
            "today" => new ReportFilter { FromUtc = today.ToUniversalTime() },
            "yesterday" => new ReportFilter { FromUtc = today.AddDays(-1).ToUniversalTime(), ToUtc = today.ToUniversalTime() },
            "7" => new ReportFilter { FromUtc = today.AddDays(-6).ToUniversalTime() },
            "30" => new ReportFilter { FromUtc = today.AddDays(-29).ToUniversalTime() },
            _ => new ReportFilter { FromUtc = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc) }
        };
    }

    public async Task RefreshAsync()
    {
        if (_session is null) return;
        // Captured before the await and compared after it in both the success and error paths.
        var version = ++_version;

        ErrorBar.Visibility = Visibility.Collapsed;
        StateText.Text = Loc.T("Loading");

        try
        {
            // The current local offset in whole minutes, sent with the filter; UTC+3:30 gives 210,
            // UTC-5 gives -300.
            var offset = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;
            var report = await _session.Api.GetManagementReportAsync(Period(), offset);
            // A later refresh has started while this one waited, so its result wins and this one
            // is discarded.
            if (version != _version) return;

            // A report with no sessions and no offline data is treated as empty: panel hidden,
            // message shown, and _report cleared.
            if (report.TotalSessions == 0 && report.OfflineEntries == 0 && report.OfflineMinutes == 0)
            {
                _report = null;
                ReportPanel.Visibility = Visibility.Collapsed;
                StateText.Text = Loc.T("Mgmt_None");
                return;
            }

            StateText.Text = "";
            _report = report;
            // Rendered before the panel is made visible.
            Render(report);
            ReportPanel.Visibility = Visibility.Visible;
        }
        catch (ApiException ex)
        {
            // Stale failures are dropped the same way as stale results.
            if (version != _version) return;
            _report = null;
            StateText.Text = "";
            ReportPanel.Visibility = Visibility.Collapsed;

            // A 401 is also handed to the callback, and the error text is still shown below; 404
            // and 405 get a dedicated message, any other status its API message.
            if (ex.Status == 401) _apiError(ex);
            ErrorText.Text = ex.Status is 404 or 405 ? Loc.T("Mgmt_ApiOutdated") : Loc.Api(ex);
            ErrorBar.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// An empty row list is replaced by one unranked "no data" line, so a card always has at least
    /// one line; the pin flag comes from _pinned, set by Render.
    /// </summary>
    private MgmtCard Card(string titleKey, string? hint, IEnumerable<MgmtLine> rows)
    {
        var lines = rows.ToList();
        if (lines.Count == 0)
            lines.Add(new MgmtLine("", Loc.T("Mgmt_NoData"), "", ""));

        return new MgmtCard(titleKey, Loc.T(titleKey), hint, lines, _pinned.Contains(titleKey));
    }

    /// <summary>
    /// The title key doubles as the chart's pin id.
    /// </summary>
    private MgmtChart Chart(string titleKey, string? hint, UIElement chart) =>
        new(titleKey, Loc.T(titleKey), hint, chart, _pinned.Contains(titleKey));

    /// <summary>
    /// The label key doubles as the KPI's pin id.
    /// </summary>
    private MgmtKpi Kpi(string labelKey, string value, string note) =>
        new(labelKey, Loc.T(labelKey), value, note, _pinned.Contains(labelKey));

    private void RenderCharts(ManagementReport r)
    {
        // Null when there are no days, which leaves the peak caption and the date labels empty.
        var busiestDay = r.Days.Count == 0 ? null : r.Days.MaxBy(d => d.Minutes);

        // The trend chart sits in its own list so it can be split and bound to the wide chart
        // controls; its first and last date labels come from the first and last day in the report.
        var wideCharts = new List<MgmtChart>
        {
            Chart("Mgmt_Chart_Trend", Loc.T("Mgmt_Chart_Trend_Hint"),
                ChartKit.Line(r.Days.Select(d => d.Minutes).ToList(),
                    busiestDay is null ? "" : Loc.T("Mgmt_Chart_Peak", Format.Minutes(busiestDay.Minutes)) + " · " + Format.JalaliDate(busiestDay.Date),
                    r.Days.Count == 0 ? "" : Format.JalaliDate(r.Days[0].Date),
                    r.Days.Count == 0 ? "" : Format.JalaliDate(r.Days[r.Days.Count - 1].Date), 150))
        };

        // The four outcome slices always appear, each with a fixed colour, whatever their counts.
        var outcomes = new List<(string, double, string)>
        {
            (Loc.T("Outcome_resolved"), r.Resolved, "SuccessBrush"),
            (Loc.T("Outcome_referred"), r.Referred, "AccentBrush"),
            (Loc.T("Outcome_incomplete"), r.Incomplete, "DangerBrush"),
            (Loc.T("Mgmt_Outcome_none"), r.NoOutcome, "WarningBrush"),
        };

        // Support's own taxonomy, group by group.
        var groups = (r.OutcomeCategories ?? new List<OutcomeCategoryCount>())
            .GroupBy(c => c.Group).Select(g => (Key: g.Key, Count: g.Sum(c => c.Count)))
            .OrderByDescending(g => g.Count)
            .ToList();
        // The five largest groups get palette colours and the rest are summed into one grey slice;
        // group counts 10, 8, 5, 4, 3, 2, 1 give five slices plus an "other" slice of 3.
        var categories = groups.Take(5)
            .Select((g, i) => (OutcomeCatalog.GroupNameOf(g.Key), (double)g.Count, Palette[i % Palette.Length]))
            .ToList();
        var otherCategories = groups.Skip(5).Sum(g => g.Count);
        // The "other" slice is added only when some smaller group has a count.
        if (otherCategories > 0) categories.Add((Loc.T("Mgmt_OtherCategories"), otherCategories, "StrokeStrongBrush"));

        // Every end reason gets a slice, with no cap, so colours repeat after five; the "unknown"
        // reason has its own localized label.
        var endReasons = r.EndReasons.Select((e, i) => (e.Reason == "unknown" ? Loc.T("Mgmt_Reason_unknown") : Format.EndReason(e.Reason), (double)e.Count, Palette[i % Palette.Length])).ToList();

        var topGuests = r.TopGuests.Take(5).ToList();
        // Leftover after the top five guests, measured against SessionMinutes when the report has
        // it, else TotalMinutes; 600 total with top guests summing 450 leaves an "others" slice of
        // 150.
        var otherGuests = (r.SessionMinutes ?? r.TotalMinutes) - topGuests.Sum(g => g.Minutes);
        // A guest with an empty name is shown by its formatted id.
        var guests = topGuests.Select((g, i) => (g.GuestName.Length > 0 ? g.GuestName : Format.Id(g.GuestId), g.Minutes, Palette[i % Palette.Length])).ToList();
        // Leftovers of half a minute or less get no slice.
        if (otherGuests > 0.5) guests.Add((Loc.T("Mgmt_Others"), otherGuests, "StrokeStrongBrush"));

        // Top five companies, then the rest summed into one slice.
        var companies = r.Companies.Take(5).Select((c, i) => (c.Name, c.Minutes, Palette[i % Palette.Length])).ToList();
        var otherCompanies = r.Companies.Skip(5).Sum(c => c.Minutes);
        if (otherCompanies > 0.5) companies.Add((Loc.T("Mgmt_OtherCompanies"), otherCompanies, "StrokeStrongBrush"));
        // Minutes not counted under any company, from the same total as the guests; 600 total with
        // all companies summing 520 adds a "no company" slice of 80.
        var noCompany = (r.SessionMinutes ?? r.TotalMinutes) - r.Companies.Sum(c => c.Minutes);
        if (noCompany > 0.5) companies.Add((Loc.T("Mgmt_NoCompany"), noCompany, "TextFaintBrush"));

        // The hour tooltips wrap past midnight, so hour 23 reads as 23 to 0. The split chart
        // stacks active, paused and offline minutes for the eight supports with the largest sum,
        // and its text appends paused and offline only when above zero. The star chart lists the
        // highest star first, reading RatingDistribution[star - 1]; with five entries that is 5,
        // 4, 3, 2, 1.
        var charts = new List<MgmtChart>
        {
            Chart("Mgmt_Chart_Hours", Loc.T("Mgmt_Chart_Hours_Hint"),
                ChartKit.Columns(r.Hours.Select(h => h.Minutes).ToList(), r.Hours.Select(h => h.Hour.ToString()).ToList(),
                    r.Hours.Select(h => Loc.T("Mgmt_Hour", h.Hour, (h.Hour + 1) % 24) + " · " + Format.Minutes(h.Minutes) + " · " + Loc.T("Mgmt_Note_Sessions", h.Sessions)).ToList(), 3, 150)),

            Chart("Mgmt_Chart_Weekdays", "",
                ChartKit.Bars(r.Weekdays.Select(w => (Format.WeekdayName(w.Index), Format.Minutes(w.Minutes), new[] { (w.Minutes, "AccentBrush") })).ToList(),
                    70)),

            Chart("Mgmt_Chart_Outcome", "", ChartKit.Donut(outcomes, null)),

            Chart("Mgmt_Chart_Category", Loc.T("Mgmt_Chart_Category_Hint"), ChartKit.Donut(categories, null)),

            Chart("Mgmt_Chart_EndReasons", "", ChartKit.Donut(endReasons, null)),

            Chart("Mgmt_Chart_Split", Loc.T("Mgmt_Chart_Split_Hint"),
                ChartKit.Bars(r.Supports.OrderByDescending(s => s.Minutes + s.PausedMinutes + s.OfflineMinutes).Take(8)
                    .Select(s => (SupportLabel(s), Format.Minutes(s.Minutes) + (s.PausedMinutes > 0 ? " + " + Format.Minutes(s.PausedMinutes) : "") + (s.OfflineMinutes > 0 ? " + " + Format.Minutes(s.OfflineMinutes) : ""),
                        new[] { (s.Minutes, "AccentBrush"), (s.PausedMinutes, "WarningBrush"), (s.OfflineMinutes, "SuccessBrush") })).ToList(), 130)),

            Chart("Mgmt_Chart_Stars", Loc.T("Mgmt_Chart_Stars_Hint"),
                ChartKit.Bars(Enumerable.Range(1, r.RatingDistribution.Count).Reverse()
                    .Select(star => (Loc.T("Mgmt_Star", star), r.RatingDistribution[star - 1].ToString(), new[] { ((double)r.RatingDistribution[star - 1], "AccentBrush") })).ToList(), 70)),

            Chart("Mgmt_Chart_Guests", Loc.T("Mgmt_Chart_Guests_Hint"), ChartKit.Donut(guests, Format.Minutes)),

            Chart("Mgmt_Chart_Companies", Loc.T("Mgmt_Chart_Companies_Hint"), ChartKit.Donut(companies, Format.Minutes))
        };

        // Each chart list is split by pin state; pinned ones go to the pinned-section controls and
        // the rest stay in place.
        var (pinnedCharts, restCharts) = Split(charts, c => c.Id);
        var (pinnedWide, restWide) = Split(wideCharts, c => c.Id);
        WideCharts.ItemsSource = restWide;
        Charts.ItemsSource = restCharts;
        PinnedWideCharts.ItemsSource = pinnedWide;
        PinnedCharts.ItemsSource = pinnedCharts;
    }

    /// <summary>
    /// _pinned must be refreshed first, since RenderCharts, Kpi, Card and Split all read it.
    /// </summary>
    private void Render(ManagementReport r)
    {
        _pinned = PinList();
        RenderCharts(r);

        // Only resolved and referred count as decided; 2 resolved and 1 referred gives 3 decided
        // and about 0.67, while 1 and 1 gives null and the tile shows the no-rating text.
        var rate = ResolveRate(r.Resolved, r.Referred);

        // The paused share divides paused by open time plus paused: 30 paused against 90 gives 30
        // / 120, shown as 25. The short-session share is guarded because a report with only
        // offline data passes the empty check yet has zero sessions.
        var kpis = new List<MgmtKpi>
        {
            Kpi("Mgmt_Kpi_Sessions", r.TotalSessions.ToString(), ""),
            Kpi("Mgmt_Kpi_Minutes", Format.Minutes(r.TotalMinutes), ""),
            Kpi("Mgmt_Kpi_Average", Format.Minutes(r.AverageSessionMinutes), ""),
            Kpi("Mgmt_Kpi_Paused", Format.Minutes(r.PausedMinutes), Loc.T("Mgmt_Note_PausedShare", Math.Round(PausedShare(r.SessionMinutes ?? r.TotalMinutes, r.PausedMinutes) * 100))),
            Kpi("Mgmt_Kpi_Offline", Format.Minutes(r.OfflineMinutes), Loc.T("Mgmt_Note_OfflineEntries", r.OfflineEntries)),
            Kpi("Mgmt_Kpi_Resolve", rate is null ? Loc.T("Value_NoRating") : Percent(rate.Value),
                Loc.T("Mgmt_Note_ResolveOf", r.Resolved, r.Resolved + r.Referred)
                    + (r.Incomplete > 0 ? " · " + Loc.T("Mgmt_Note_Incomplete", r.Incomplete) : "")
                    + (r.NoOutcome > 0 ? " · " + Loc.T("Mgmt_Note_NoOutcome", r.NoOutcome) : "")),
            Kpi("Mgmt_Kpi_Rating", r.RatingAverage is null ? Loc.T("Value_NoRating") : Format.Rating((decimal)r.RatingAverage.Value),
                r.RatingAverage is null ? Loc.T("Mgmt_Note_NeedRatings", RatingLimits.MinRatingsForAverage) : Loc.T("Mgmt_Note_Ratings", r.RatingCount)),
            Kpi("Mgmt_Kpi_Short", r.ShortSessions.ToString(), Loc.T("Mgmt_Note_ShortShare", r.TotalSessions == 0 ? 0 : Math.Round(100.0 * r.ShortSessions / r.TotalSessions))),
            Kpi("Mgmt_Kpi_Supports", r.Supports.Count.ToString(), ""),
        };

        // KPIs split like the charts: pinned ones move to the pinned section in pin order.
        var (kpiPinned, kpiRest) = Split(kpis, k => k.Id);
        KpiList.ItemsSource = kpiRest;
        PinnedKpis.ItemsSource = kpiPinned;

        // The ranking tuples pass through the page's Card so empty rankings get the placeholder
        // and the pin flag.
        var supportCards = SupportRankings(r.Supports).Select(c => Card(c.Id, c.Hint, c.Rows)).ToList();

        // Only the unpinned support cards are bound here; the pinned ones are merged with the
        // other pinned cards further down.
        var (supportPinned, supportRest) = Split(supportCards, c => c.Id);
        SupportCards.ItemsSource = supportRest;

        var today = DateOnly.FromDateTime(DateTime.Today);
        // Only days before today, so today's unfinished day is not listed as a quiet day.
        var active = r.Days.Where(d => d.Date < today).ToList();

        // Busy days skip days with no sessions and sort by sessions, then minutes. Quiet days sort
        // up by sessions, minutes, then date, so ties list the earliest first. Busy hours skip
        // empty hours. Quiet hours look only at 8 to 19 and sort up by minutes, then hour. The
        // weekday card lists up to seven rows.
        var timeCards = new List<MgmtCard>
        {
            Card("Mgmt_Card_BusyDays", "", Ranked(r.Days.Where(d => d.Sessions > 0).OrderByDescending(d => d.Sessions).ThenByDescending(d => d.Minutes), d => Format.WeekdayName(d.Date) + " " + Format.JalaliDate(d.Date), d => Format.Minutes(d.Minutes), d => Loc.T("Mgmt_Note_Sessions", d.Sessions), 5)),

            Card("Mgmt_Card_QuietDays", Loc.T("Mgmt_Card_QuietDays_Hint"), Ranked(active.OrderBy(d => d.Sessions).ThenBy(d => d.Minutes).ThenBy(d => d.Date), d => Format.WeekdayName(d.Date) + " " + Format.JalaliDate(d.Date), d => Format.Minutes(d.Minutes), d => Loc.T("Mgmt_Note_Sessions", d.Sessions), 5)),

            Card("Mgmt_Card_BusyHours", Loc.T("Report_Hours_Hint"), Ranked(r.Hours.Where(h => h.Minutes > 0).OrderByDescending(h => h.Minutes), h => Loc.T("Mgmt_Hour", h.Hour, (h.Hour + 1) % 24), h => Format.Minutes(h.Minutes), h => Loc.T("Mgmt_Note_Sessions", h.Sessions), 5)),

            Card("Mgmt_Card_QuietHours", Loc.T("Mgmt_Card_QuietHours_Hint"), Ranked(r.Hours.Where(h => h.Hour is >= QuietFromHour and < QuietToHour).OrderBy(h => h.Minutes).ThenBy(h => h.Hour), h => Loc.T("Mgmt_Hour", h.Hour, (h.Hour + 1) % 24), h => Format.Minutes(h.Minutes), h => Loc.T("Mgmt_Note_Sessions", h.Sessions), 5)),

            Card("Mgmt_Card_Weekdays", "", Ranked(r.Weekdays.OrderByDescending(w => w.Minutes).ThenBy(w => w.Index), w => Format.WeekdayName(w.Index), w => Format.Minutes(w.Minutes), w => Loc.T("Mgmt_Note_Sessions", w.Sessions), 7))
        };

        var (timePinned, timeRest) = Split(timeCards, c => c.Id);
        TimeCards.ItemsSource = timeRest;

        // Total of all end reasons, the base for each reason's share; when it is zero the note is
        // left empty.
        var ended = r.EndReasons.Sum(e => e.Count);
        // The low-quota card keeps only companies with both a quota and a remaining value and
        // sorts by remaining minutes, least first, so the forced .Value reads are on set values.
        var balanceCards = new List<MgmtCard>
        {
            Card("Mgmt_Card_TopGuests", "", Ranked(r.TopGuests, g => g.GuestName.Length > 0 ? $"{g.GuestName} ({Format.Id(g.GuestId)})" : Format.Id(g.GuestId), g => Format.Minutes(g.Minutes), g => Loc.T("Mgmt_Note_Sessions", g.Sessions), 5)),
            Card("Mgmt_Card_TopCompanies", Loc.T("Mgmt_Card_TopCompanies_Hint"), Ranked(r.Companies, c => c.Name, c => Format.Minutes(c.Minutes), c => Loc.T("Mgmt_Note_Used", c.Sessions, c.Guests), 5)),
            Card("Mgmt_Card_LowCompanies", Loc.T("Mgmt_Card_LowCompanies_Hint"), Ranked(r.Companies.Where(c => c.QuotaMinutes.HasValue && c.RemainingMinutes.HasValue).OrderBy(c => c.RemainingMinutes).ThenByDescending(c => c.Minutes), c => c.Name, c => Format.Minutes(c.RemainingMinutes!.Value), c => Loc.T("Mgmt_Note_Left", Format.Minutes(c.RemainingMinutes!.Value), Format.Minutes(c.QuotaMinutes!.Value)), 5)),
            Card("Mgmt_Card_EndReasons", "", Ranked(r.EndReasons, e => e.Reason == "unknown" ? Loc.T("Mgmt_Reason_unknown") : Format.EndReason(e.Reason), e => e.Count.ToString(), e => ended > 0 ? Percent((double)e.Count / ended) : "", 10)),
        };

        var (balPinned, balRest) = Split(balanceCards, c => c.Id);
        OtherCards.ItemsSource = balRest;

        // Pinned cards from the three groups are merged and ordered by pin position across all of
        // them, whereas Split only orders within one group.
        PinnedCards.ItemsSource = supportPinned.Concat(timePinned).Concat(balPinned).OrderBy(c => _pinned.IndexOf(c.Id)).ToList();
        // Item counts reflect the sources just assigned; the pinned section stays hidden until
        // something is pinned.
        PinnedSection.Visibility = PinnedKpis.Items.Count + PinnedWideCharts.Items.Count + PinnedCharts.Items.Count + PinnedCards.Items.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;

        // One score row per support in report order; the average uses SessionMinutes when present,
        // else Minutes, divided by sessions, with 0 when there are none.
        ScoreList.ItemsSource = r.Supports.Select(s => new MgmtScore(
            SupportLabel(s), s.Sessions,
            Format.Minutes(s.Minutes), Format.Minutes(s.PausedMinutes), Format.Minutes(s.OfflineMinutes),
            Format.Minutes(s.Sessions != 0 ? (s.SessionMinutes ?? s.Minutes) / s.Sessions : 0),
            ResolveRate(s.Resolved, s.Referred) is { } supportRate ? Percent(supportRate) : Loc.T("Value_NoRating"),
            s.RatingAverage is { } rating ? Format.Rating((decimal)rating) : Loc.T("Value_NoRating"),
            s.ShortSessions)).ToList();
    }

    /// <summary>
    /// Works on the report on screen, so it exports what was last rendered.
    /// </summary>
    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        ErrorBar.Visibility = Visibility.Collapsed;

        if (_report is not { } report)
        {
            StateText.Text = Loc.T("Export_Nothing");
            return;
        }

        var path = TableExport.AskPath("DorvaVia-management");
        // A null path ends the export with no message.
        if (path is null) return;

        // Each table takes a sheet name and its headers; the values in each Add must follow the
        // header order, seventeen columns here.
        var supports = new ExportTable(Loc.T("Exp_Sheet_Supports"), new[]
        {
            Loc.T("Exp_Support"), Loc.T("Exp_SupportUser"), Loc.T("Exp_SessionsCount"), Loc.T("Exp_Minutes"), Loc.T("Exp_Paused"),
            Loc.T("Exp_Offline"), Loc.T("Exp_OfflineEntries"), Loc.T("Exp_Guests"), Loc.T("Exp_ActiveDays"), Loc.T("Exp_Resolved"),
            Loc.T("Exp_Referred"), Loc.T("Exp_Incomplete"), Loc.T("Exp_NoOutcome"), Loc.T("Exp_Short"), Loc.T("Exp_RatingAverage"), Loc.T("Exp_RatingCount"), Loc.T("Exp_LowRatings")
        });
        foreach (var s in report.Supports)
            supports.Add(s.SupportName, s.SupportUsername, s.Sessions, s.Minutes, s.PausedMinutes, s.OfflineMinutes, s.OfflineEntries, s.Guests, s.ActiveDays,
                s.Resolved, s.Referred, s.Incomplete, s.NoOutcome, s.ShortSessions, s.RatingAverage, s.RatingCount, s.LowRatings);

        var days = new ExportTable(Loc.T("Exp_Sheet_Days"), new[] { Loc.T("Exp_Date"), Loc.T("Exp_Weekday"), Loc.T("Exp_SessionsCount"), Loc.T("Exp_Minutes"), Loc.T("Exp_Offline") });
        foreach (var d in report.Days)
            days.Add(Format.JalaliDate(d.Date), Format.WeekdayName(d.Date), d.Sessions, d.Minutes, d.OfflineMinutes);

        var hours = new ExportTable(Loc.T("Exp_Sheet_Hours"), new[] { Loc.T("Exp_Hour"), Loc.T("Exp_SessionsCount"), Loc.T("Exp_Minutes") });
        foreach (var h in report.Hours)
            hours.Add(Loc.T("Mgmt_Hour", h.Hour, (h.Hour + 1) % 24), h.Sessions, h.Minutes);

        var weekdays = new ExportTable(Loc.T("Exp_Sheet_Weekdays"), new[] { Loc.T("Exp_Weekday"), Loc.T("Exp_SessionsCount"), Loc.T("Exp_Minutes"), Loc.T("Exp_Offline") });
        foreach (var w in report.Weekdays)
            weekdays.Add(Format.WeekdayName(w.Index), w.Sessions, w.Minutes, w.OfflineMinutes);

        var guests = new ExportTable(Loc.T("Exp_Sheet_Guests"), new[] { Loc.T("Exp_GuestId"), Loc.T("Exp_Guest"), Loc.T("Exp_SessionsCount"), Loc.T("Exp_Minutes"), Loc.T("Exp_Paused"), Loc.T("Exp_Offline") });
        foreach (var g in report.TopGuests)
            guests.Add(g.GuestId, g.GuestName, g.Sessions, g.Minutes, g.PausedMinutes, g.OfflineMinutes);

        var companies = new ExportTable(Loc.T("Exp_Sheet_Companies"), new[] { Loc.T("Exp_CompanyName"), Loc.T("Exp_SessionsCount"), Loc.T("Exp_Minutes"), Loc.T("Exp_Paused"), Loc.T("Exp_Offline"), Loc.T("Exp_Guests"), Loc.T("Exp_CompanyQuota"), Loc.T("Exp_CompanyLeft") });
        foreach (var c in report.Companies)
            companies.Add(c.Name, c.Sessions, c.Minutes, c.PausedMinutes, c.OfflineMinutes, c.Guests, c.QuotaMinutes, c.RemainingMinutes);

        // Known codes only, with their names: the sheet never shows an "other" row.
        var categories = new ExportTable(Loc.T("Exp_Sheet_Categories"), new[] { Loc.T("Exp_OutcomeGroup"), Loc.T("Exp_OutcomeSub"), Loc.T("Exp_SessionsCount") });
        // Missing categories are treated as an empty list.
        foreach (var c in report.OutcomeCategories ?? new List<OutcomeCategoryCount>())
            if (OutcomeCatalog.Knows(c.Group, c.Sub))
                categories.Add(OutcomeCatalog.GroupName(c.Group, c.Sub), OutcomeCatalog.SubName(c.Group, c.Sub), c.Count);

        try
        {
            // All seven tables are written to the one chosen path.
            await TableExport.SaveAsync(path, supports, days, hours, weekdays, guests, companies, categories);
            // The row total uses the category rows actually written, which can be fewer than the
            // report's categories.
            StateText.Text = Loc.T("Offline_Exported", report.Supports.Count + report.Days.Count + report.Hours.Count + report.Weekdays.Count + report.TopGuests.Count + report.Companies.Count + categories.Rows.Count, path);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception message is shown in the error bar; StateText keeps its previous text.
            ErrorText.Text = Loc.T("Report_ExportFailed", ex.Message);
            ErrorBar.Visibility = Visibility.Visible;
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    /// <summary>
    /// Records the range from the button's Tag; it refreshes only once the control is loaded and a
    /// session exists, otherwise the next RefreshAsync uses the stored range.
    /// </summary>
    private async void Range_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton { Tag: string tag }) return;
        _range = tag;
        if (IsLoaded && _session is not null) await RefreshAsync();
    }
}

/// <summary>The report's rates and rankings, apart from the page's controls.</summary>
internal static class MgmtRank
{
    /// <summary>
    /// Default number of rows Ranked keeps per card.
    /// </summary>
    internal const int Top = 3;

    /// <summary>Below this many decided sessions, a rate is statistical noise — printed as nothing at all.</summary>
    internal const int MinOutcomesForRate = 3;
    /// <summary>
    /// The longest-average card only ranks supports with at least this many sessions, which also
    /// keeps the division away from zero.
    /// </summary>
    internal const int MinSessionsForAverage = 3;

    /// <summary>
    /// Math.Round rounds halves to even: 0.666 shows as 67, 0.125 as 12.
    /// </summary>
    internal static string Percent(double fraction) => Loc.T("Mgmt_Note_Share", Math.Round(fraction * 100));

    /// <summary>
    /// Name followed by username in parentheses; the username alone when the name is empty.
    /// </summary>
    internal static string SupportLabel(ManagementSupportRow r) =>
        r.SupportName.Length > 0 ? $"{r.SupportName} ({r.SupportUsername})" : r.SupportUsername;

    /// <summary>Same basis the panel uses; below <see cref="MinOutcomesForRate"/> it is not a rate at all.</summary>
    internal static double? ResolveRate(int resolved, int referred) =>
        resolved + referred < MinOutcomesForRate ? null : (double)resolved / (resolved + referred);

    /// <summary>Paused as a share of the time the session was open. 0 when there was no session time.</summary>
    internal static double PausedShare(double minutes, double paused) =>
        minutes + paused > 0 ? paused / (minutes + paused) : 0;

    /// <summary>
    /// Takes the first rows in the order given, so callers sort beforehand; ranks start at 1. The
    /// result is lazy until the page's Card lists it.
    /// </summary>
    internal static IEnumerable<MgmtLine> Ranked<T>(IEnumerable<T> rows, Func<T, string> label, Func<T, string> value,
        Func<T, string> note, int take = Top) =>
        rows.Take(take).Select((r, i) => new MgmtLine((i + 1).ToString(), label(r), value(r), note(r)));

    /// <summary>The support cards' ranked lines: card key, hint and the top rows.</summary>
    internal static List<(string Id, string Hint, IEnumerable<MgmtLine> Rows)> SupportRankings(List<ManagementSupportRow> supports)
    {
        // Supports with no rating average are left out of both rating cards.
        var rated = supports.Where(s => s.RatingAverage != null).ToList();
        var ratedHint = Loc.T("Mgmt_Card_Rated_Hint", RatingLimits.MinRatingsForAverage);

        // Each card ranks with the default Top rows. OrderBy is stable, so ties keep the report's
        // order unless a ThenBy is given. The best-resolve card computes the rate for the filter,
        // the sort and the value, dropping supports under the minimum. The longest-average card
        // divides session time by sessions: 120 minutes over 4 sessions shows 30.
        return new List<(string Id, string Hint, IEnumerable<MgmtLine> Rows)>
        {
            Card("Mgmt_Card_TopMinutes", "", Ranked(supports.OrderByDescending(s => s.Minutes), s => SupportLabel(s), s => Format.Minutes(s.Minutes), s => Loc.T("Mgmt_Note_Sessions", s.Sessions))),
            Card("Mgmt_Card_TopSessions", "", Ranked(supports.OrderByDescending(s => s.Sessions).ThenByDescending(s => s.Minutes), s => SupportLabel(s), s => s.Sessions.ToString(), s => Format.Minutes(s.Minutes))),
            Card("Mgmt_Card_MostPaused", Loc.T("Mgmt_Card_MostPaused_Hint"), Ranked(supports.Where(s => s.PausedMinutes > 0).OrderByDescending(s => s.PausedMinutes), s => SupportLabel(s), s => Format.Minutes(s.PausedMinutes), s => Loc.T("Mgmt_Note_PausedShare", Math.Round(PausedShare(s.SessionMinutes ?? s.Minutes, s.PausedMinutes) * 100)))),
            Card("Mgmt_Card_MostOffline", Loc.T("Mgmt_Card_MostOffline_Hint"), Ranked(supports.Where(s => s.OfflineMinutes > 0).OrderByDescending(s => s.OfflineMinutes), s => SupportLabel(s), s => Format.Minutes(s.OfflineMinutes), s => Loc.T("Mgmt_Note_OfflineEntries", s.OfflineEntries))),
            Card("Mgmt_Card_BestRated", ratedHint, Ranked(rated.OrderByDescending(s => s.RatingAverage).ThenByDescending(s => s.RatingCount), s => SupportLabel(s), s => Format.Rating((decimal)s.RatingAverage!.Value), s => Loc.T("Mgmt_Note_Ratings", s.RatingCount))),
            Card("Mgmt_Card_WorstRated", ratedHint, Ranked(rated.OrderBy(s => s.RatingAverage).ThenByDescending(s => s.RatingCount), s => SupportLabel(s), s => Format.Rating((decimal)s.RatingAverage!.Value), s => Loc.T("Mgmt_Note_Ratings", s.RatingCount))),
            Card("Mgmt_Card_LowRatings", "", Ranked(supports.Where(s => s.LowRatings > 0).OrderByDescending(s => s.LowRatings), s => SupportLabel(s), s => s.LowRatings.ToString(), s => Loc.T("Mgmt_Note_Ratings", s.RatingCount))),
            Card("Mgmt_Card_BestResolve", Loc.T("Mgmt_Card_BestResolve_Hint"), Ranked(supports.Where(s => ResolveRate(s.Resolved, s.Referred) != null).OrderByDescending(s => ResolveRate(s.Resolved, s.Referred)), s => SupportLabel(s), s => Percent(ResolveRate(s.Resolved, s.Referred)!.Value), s => Loc.T("Mgmt_Note_ResolveOf", s.Resolved, s.Resolved + s.Referred))),
            Card("Mgmt_Card_Incomplete", "", Ranked(supports.Where(s => s.Incomplete > 0).OrderByDescending(s => s.Incomplete), s => SupportLabel(s), s => s.Incomplete.ToString(), s => Loc.T("Mgmt_Note_Sessions", s.Sessions))),
            Card("Mgmt_Card_NoOutcome", "", Ranked(supports.Where(s => s.NoOutcome > 0).OrderByDescending(s => s.NoOutcome), s => SupportLabel(s), s => s.NoOutcome.ToString(), s => Loc.T("Mgmt_Note_Sessions", s.Sessions))),
            Card("Mgmt_Card_Short", "", Ranked(supports.Where(s => s.ShortSessions > 0).OrderByDescending(s => s.ShortSessions), s => SupportLabel(s), s => s.ShortSessions.ToString(), s => Loc.T("Mgmt_Note_Sessions", s.Sessions))),
            Card("Mgmt_Card_MostGuests", "", Ranked(supports.OrderByDescending(s => s.Guests), s => SupportLabel(s), s => s.Guests.ToString(), s => Loc.T("Mgmt_Note_Sessions", s.Sessions))),
            Card("Mgmt_Card_ActiveDays", "", Ranked(supports.OrderByDescending(s => s.ActiveDays), s => SupportLabel(s), s => Loc.T("Mgmt_Note_Days", s.ActiveDays), s => Loc.T("Mgmt_Note_Sessions", s.Sessions))),
            Card("Mgmt_Card_LongestAvg", Loc.T("Mgmt_Card_LongestAvg_Hint"), Ranked(supports.Where(s => s.Sessions >= MinSessionsForAverage).OrderByDescending(s => (s.SessionMinutes ?? s.Minutes) / s.Sessions), s => SupportLabel(s), s => Format.Minutes((s.SessionMinutes ?? s.Minutes) / s.Sessions), s => Loc.T("Mgmt_Note_Sessions", s.Sessions)))
        };

        // Only packs the tuple; the placeholder line and the pin flag are added later by the
        // page's Card.
        static (string Id, string Hint, IEnumerable<MgmtLine> Rows) Card(string id, string hint, IEnumerable<MgmtLine> rows) => (id, hint, rows);
    }
}
