/*
 * Loads the customer's support report for a chosen period, draws it as tiles, tables and charts,
 * and can export the last loaded report as a workbook. Initialize must supply the session before
 * RefreshAsync does anything. A range button stores its tag in _range, Period turns that into UTC
 * bounds, and RefreshAsync fetches the report and hands it to Render, which rebuilds Body from
 * scratch. The last successful result stays in _report, which Export_Click reads without fetching
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Views;

/// <summary>
/// This customer's own support statistics: how much time has been spent,
/// on which days, against supports — over the whole
/// history or a chosen period, and exportable as a table.
/// </summary>
public partial class GuestReportView : UserControl, IPage
{
    /// <summary>
    /// Threshold for the day chart: up to 62 daily points are drawn one column per day, and 63 or
    /// more are merged into one column per month.
    /// </summary>
    private const int MaxDayColumns = 62;

    /// <summary>
    /// Null until Initialize runs; while null, RefreshAsync returns without touching the UI.
    /// </summary>
    private UserSession? _session;
    /// <summary>
    /// Starts as a no-op and is replaced by Initialize; RefreshAsync only invokes it for status
    /// 401.
    /// </summary>
    private System.Action<ApiException> _apiError = _ => { };
    /// <summary>
    /// Bumped by each refresh so that a response can tell whether a newer request has started since
    /// it was sent.
    /// </summary>
    private int _version;
    /// <summary>
    /// Holds the Tag of the checked range button. Any value other than the four handled in Period
    /// means the whole history, with no bounds.
    /// </summary>
    private string _range = "30";
    /// <summary>
    /// Last successfully loaded report. A failed refresh does not clear it, so export still uses
    /// the previous data.
    /// </summary>
    private GuestReportDto? _report;

    public GuestReportView() => InitializeComponent();

    public void Initialize(UserSession session, System.Action<ApiException> apiError)
    {
        _session = session;
        _apiError = apiError;
    }

    /// <summary>
    /// Bounds start at local midnight. "7" begins six days back, so today counts as the seventh
    /// day, and "30" likewise begins 29 days back. A null To leaves the period open to now, and
    /// "yesterday" runs from one midnight to the next.
    /// </summary>
    private (System.DateTimeOffset? From, System.DateTimeOffset? To) Period()
    {
        // DateTime.Today has Local kind, so ToUniversalTime shifts it by the zone offset. In
        // UTC+3:30, for example, local midnight becomes 20:30 UTC on the previous day.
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

    /// <summary>
    /// The comparison skips a refetch when the already-selected range is checked again, such as a
    /// button that starts checked with the initial "30".
    /// </summary>
    private async void Range_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string range } && range != _range)
        {
            _range = range;
            await RefreshAsync();
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    public async Task RefreshAsync()
    {
        if (_session is null)
        {
            return;
        }

        // Incrementing before the await lets any later refresh supersede this one. Both checks
        // below then drop a slow, stale response instead of letting it overwrite newer results.
        var version = ++_version;
        ErrorBar.Visibility = Visibility.Collapsed;
        StateText.Text = Loc.T("Loading");
        try
        {
            var (from, to) = Period();
            // The offset is taken for the current moment in minutes. For UTC+3:30 it is 210, and
            // for UTC-5 it is -300.
            var report = await _session.Api.GetGuestReportAsync(
                from, to, (int)System.TimeZoneInfo.Local.GetUtcOffset(System.DateTime.Now).TotalMinutes);
            if (version != _version)
            {
                return;
            }

            _report = report;
            Render(report);
            // Render has already drawn the tiles. This only adds the "none" message when the
            // period has neither sessions nor offline minutes.
            StateText.Text = report.PeriodSessions == 0 && report.PeriodOfflineMinutes == 0
                ? Loc.T("GuestReport_None") : "";
        }
        catch (ApiException ex)
        {
            if (version != _version)
            {
                return;
            }

            StateText.Text = "";
            // A 401 is also passed to the session-level handler, but the error bar below is still
            // shown.
            if (ex.Status == 401)
            {
                _apiError(ex);
            }

            // 404 and 405 get a dedicated message; every other status is translated by Loc.Api.
            ErrorText.Text = ex.Status is 404 or 405 ? Loc.T("GuestReport_ApiOutdated") : Loc.Api(ex);
            ErrorBar.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Clears Body and appends sections in a fixed order. The allowance and period tiles are added
    /// every time, and every other section only when its list is non-empty. The hour and weekday
    /// charts depend on ByDay being non-empty, not on their own lists.
    /// </summary>
    private void Render(GuestReportDto r)
    {
        Body.Children.Clear();

        Body.Children.Add(Heading("GuestReport_Allowance"));
        // The first tile shows either the quota or the company name. Extra minutes are added to
        // the quota, so a quota of 600 with 60 extra shows 660. A null quota shows as unlimited.
        Body.Children.Add(Tiles(
            [
                r.Company is null
                    ? ("GuestReport_Quota",
                       r.QuotaMinutes is int q ? Format.Minutes(q + r.ExtraMinutes) : Loc.T("CompUsage_Unlimited"))
                    : ("GuestReport_Company", r.Company.Name)
            ],
            ("GuestReport_UsedTotal", Format.Minutes(r.UsedMinutes)),
            ("GuestReport_Left",
             r.RemainingMinutes is double left ? Format.Minutes(left) : Loc.T("CompUsage_Unlimited"))));
        // With a company, the usage panel replaces the extra-minutes hint, so at most one of the
        // two appears.
        if (r.Company is not null)
        {
            Body.Children.Add(Dim(Loc.T("GuestReport_CompanyHint")));
            var panel = new CompanyUsagePanel { Margin = new Thickness(0, 10, 0, 0) };
            panel.Show(r.Company);
            Body.Children.Add(panel);
        }
        else if (r.ExtraMinutes > 0)
        {
            Body.Children.Add(Dim(Loc.T("GuestReport_ExtraHint", Format.Minutes(r.ExtraMinutes))));
        }

        Body.Children.Add(Heading("GuestReport_Period"));
        // Tiles takes its first items as a sequence, so the period group passes an empty one. Its
        // seven tiles give a four-column grid with two rows.
        Body.Children.Add(Tiles(Enumerable.Empty<(string, string)>(),
            ("GuestReport_Minutes", Format.Minutes(r.PeriodMinutes)),
            ("GuestReport_Sessions", r.PeriodSessions.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("GuestReport_Average", Format.Minutes(r.AverageMinutes)),
            ("GuestReport_Longest", Format.Minutes(r.LongestMinutes)),
            ("GuestReport_Paused", Format.Minutes(r.PeriodPausedMinutes)),
            ("GuestReport_Offline", Format.Minutes(r.PeriodOfflineMinutes)),
            ("GuestReport_Last", r.LastSessionUtc is { } d ? Format.DateTimeLocal(d) : "—")));

        if (r.BySupport.Count > 0)
        {
            Body.Children.Add(Heading("GuestReport_BySupport"));
            Body.Children.Add(SimpleTable.Build(
                new[]
                {
                    Loc.T("GuestReport_Col_Support"), Loc.T("GuestReport_Col_Sessions"), Loc.T("GuestReport_Col_Minutes"),
                    Loc.T("GuestReport_Col_Paused"), Loc.T("GuestReport_Col_Offline")
                },
                new[] { 2.0, .8, 1.1, 1.1, 1.1 },
                r.BySupport.Select(s => new[]
                {
                    s.SupportName,
                    s.Sessions.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Format.Minutes(s.Minutes),
                    Format.Minutes(s.PausedMinutes),
                    Format.Minutes(s.OfflineMinutes)
                })));
        }

        if (r.ByDay.Count > 0)
        {
            Body.Children.Add(Heading("GuestReport_ByDay"));
            Body.Children.Add(Chart(DayChart(r.ByDay)));
            Body.Children.Add(Heading("GuestReport_ByHour"));
            Body.Children.Add(Chart(ChartKit.Columns(
                r.ByHour.Select(h => h.Minutes).ToList(),
                r.ByHour.Select(h => Format.Digits(h.Hour.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToList(),
                r.ByHour.Select(h => $"{h.Hour:00}:00 — {Format.Minutes(h.Minutes)} ({Loc.T("Fmt_Sessions", h.Sessions)})").ToList(),
                2, 150)));
            Body.Children.Add(Heading("GuestReport_ByWeekday"));
            // Each weekday bar stacks online minutes in the accent brush and offline minutes in
            // the warning brush. Its text shows the sum of both.
            Body.Children.Add(Chart(ChartKit.Bars(
                r.ByWeekday.Select(w => (Format.WeekdayName(w.Index), Format.Minutes(w.Minutes + w.OfflineMinutes),
                    new[] { (w.Minutes, "AccentBrush"), (w.OfflineMinutes, "WarningBrush") })).ToList(), 70)));
        }

        if (r.Sessions.Count > 0)
        {
            Body.Children.Add(Heading("GuestReport_Sessions_List"));
            // Session rows show "running" when there is no end time. The outcome shows only when a
            // localized text exists for it, and otherwise shows a dash.
            Body.Children.Add(SimpleTable.Build(
                new[]
                {
                    Loc.T("GuestReport_Col_When"), Loc.T("GuestReport_Col_Support"), Loc.T("GuestReport_Col_Minutes"),
                    Loc.T("GuestReport_Col_Paused"), Loc.T("GuestReport_Col_End"), Loc.T("GuestReport_Col_Outcome")
                },
                new[] { 1.3, 1.6, 1, 1, 1.6, 1.2 },
                r.Sessions.Select(s => new[]
                {
                    Format.DateTimeLocal(s.StartedUtc),
                    s.SupportName,
                    Format.Minutes(s.Minutes),
                    Format.Minutes(s.PausedMinutes),
                    s.EndedUtc is null ? Loc.T("GuestReport_Running") : Format.EndReason(s.EndReason),
                    !string.IsNullOrEmpty(s.Outcome) && Loc.Has("Outcome_" + s.Outcome) ? Loc.T("Outcome_" + s.Outcome) : "—"
                }),
                new[] { 0 }));
            // The note reports how many session rows were actually returned when the list was cut
            // short.
            if (r.Truncated)
            {
                Body.Children.Add(Dim(Loc.T("GuestReport_Truncated", r.Sessions.Count)));
            }
        }

        if (r.Offline.Count > 0)
        {
            Body.Children.Add(Heading("GuestReport_OfflineList"));
            Body.Children.Add(Dim(Loc.T("GuestReport_OfflineHint")));
            Body.Children.Add(SimpleTable.Build(
                new[] { Loc.T("GuestReport_Col_When"), Loc.T("GuestReport_Col_Support"), Loc.T("GuestReport_Col_Minutes") },
                new[] { 1.3, 2.0, 1.0 },
                r.Offline.Select(o => new[]
                {
                    Format.DateTimeLocal(o.WorkedUtc), o.SupportName, Format.Minutes(o.Minutes)
                }),
                new[] { 0 }));
        }
    }

    /// <summary>
    /// Daily totals as a column chart. Beyond <see cref="MaxDayColumns"/>
    /// days it is aggregated by month, so that a year does not draw 365
    /// half-pixel columns nobody can read.
    /// </summary>
    private static UIElement DayChart(List<DayBucket> days)
    {
        // Each point's value is online plus offline minutes, so the day chart counts both kinds of
        // work.
        List<(string Label, double Value, int Sessions)> points;
        if (days.Count <= MaxDayColumns)
        {
            points = days.Select(d =>
            {
                var full = Format.JalaliDate(d.Date);
                // Drops the first five characters of the formatted date, which leaves month and
                // day when the date is shaped like the year/month labels used for the monthly
                // grouping.
                return (Format.Digits(full[5..]), d.Minutes + d.OfflineMinutes, d.Sessions);
            }).ToList();
        }
        else
        {
            // Groups by Jalali year and month and sums minutes and sessions. For example, 90 days
            // spanning four Jalali months give four columns, in order of first appearance.
            points = days
                .GroupBy(d =>
                {
                    var j = Format.Jalali(d.Date);
                    return (j.Year, j.Month);
                })
                .Select(g => (Format.Digits($"{g.Key.Year:0000}/{g.Key.Month:00}"),
                    g.Sum(d => d.Minutes + d.OfflineMinutes), g.Sum(d => d.Sessions)))
                .ToList();
        }

        // The fourth argument is a quarter-step divisor. With 62 points it is 62/8 = 7, and with 5
        // points it is 0, which is clamped to 1.
        return ChartKit.Columns(
            points.Select(p => p.Value).ToList(),
            points.Select(p => p.Label).ToList(),
            points.Select(p => $"{p.Label} — {Format.Minutes(p.Value)} ({Loc.T("Fmt_Sessions", p.Sessions)})").ToList(),
            Math.Max(1, points.Count / 8), 150);
    }

    /// <summary>
    /// FindResource throws if the application has no "SectionText" resource. The same holds for the
    /// other style lookups here.
    /// </summary>
    private static TextBlock Heading(string key)
        => new()
        {
            Text = Loc.T(key),
            Style = (Style)Application.Current.FindResource("SectionText"),
            Margin = new Thickness(0, 22, 0, 8),
            TextWrapping = TextWrapping.Wrap
        };

    private static TextBlock Dim(string text)
        => new()
        {
            Text = text,
            Style = (Style)Application.Current.FindResource("DimText"),
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };

    private static Border Chart(UIElement chart)
        => new()
        {
            Style = (Style)Application.Current.FindResource("Card"),
            Padding = new Thickness(20, 16, 20, 14),
            Child = chart
        };

    /// <summary>
    /// The column count is capped at four. Three items give three columns, seven give four with a
    /// second row, and any later items wrap into more rows.
    /// </summary>
    private static UIElement Tiles(IEnumerable<(string Key, string Value)> first, params (string Key, string Value)[] more)
    {
        var items = first.Concat(more).ToList();
        var grid = new UniformGrid { Columns = System.Math.Min(4, items.Count) };
        foreach (var (key, value) in items)
        {
            var tile = new StackPanel();
            tile.Children.Add(new TextBlock
            {
                Text = Loc.T(key),
                Style = (Style)Application.Current.FindResource("LabelText"),
                Margin = new Thickness(0, 0, 0, 4),
                TextWrapping = TextWrapping.Wrap
            });
            tile.Children.Add(new TextBlock
            {
                Text = value,
                FontSize = 19,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap
            });
            grid.Children.Add(new Border
            {
                Style = (Style)Application.Current.FindResource("Card"),
                Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, 0, 10, 10),
                Child = tile
            });
        }

        return grid;
    }

    /// <summary>
    /// The report as a workbook: the sessions as they happened, and one
    /// aggregated table per dimension already on screen.
    /// </summary>
    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        // Works on a snapshot of _report, so a refresh finishing during the file dialog does not
        // change what is written.
        ErrorBar.Visibility = Visibility.Collapsed;
        var report = _report;
        // Export is refused when there are neither sessions nor offline rows, even if the
        // per-support or per-day lists have data.
        if (report is null || (report.Sessions.Count == 0 && report.Offline.Count == 0))
        {
            StateText.Text = Loc.T("Export_Nothing");
            return;
        }

        // A null path means the save dialog was dismissed, so the method leaves quietly without
        // any message.
        var path = TableExport.AskPath("DorvaVia-report");
        if (path is null)
        {
            return;
        }

        try
        {
            // The sessions sheet must stay at index 0 because the loop below fills it through
            // sheets[0].
            var sheets = new List<ExportTable>
            {
                new(Loc.T("GuestReport_Sessions_List"), new[]
                {
                    Loc.T("Exp_Date"), Loc.T("Exp_Time"), Loc.T("Exp_Support"),
                    Loc.T("GuestReport_Col_Minutes"), Loc.T("GuestReport_Col_Paused"),
                    Loc.T("GuestReport_Col_End"), Loc.T("GuestReport_Col_Outcome")
                })
            };
            foreach (var s in report.Sessions)
            {
                // SpecifyKind forces UTC so that ToLocalTime converts the value even if it arrives
                // with Local kind. Date and time go into separate columns. Minutes are written as
                // raw numbers rather than the formatted text shown on screen.
                var local = DateTime.SpecifyKind(s.StartedUtc, DateTimeKind.Utc).ToLocalTime();
                sheets[0].Add(Format.JalaliDate(DateOnly.FromDateTime(local)),
                    local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                    s.SupportName, s.Minutes, s.PausedMinutes,
                    s.EndedUtc is null ? Loc.T("GuestReport_Running") : Format.EndReason(s.EndReason),
                    !string.IsNullOrEmpty(s.Outcome) && Loc.Has("Outcome_" + s.Outcome) ? Loc.T("Outcome_" + s.Outcome) : null);
            }

            var supports = new ExportTable(Loc.T("GuestReport_BySupport"), new[]
            {
                Loc.T("GuestReport_Col_Support"), Loc.T("GuestReport_Col_Sessions"),
                Loc.T("GuestReport_Col_Minutes"), Loc.T("GuestReport_Col_Paused"), Loc.T("GuestReport_Col_Offline")
            });
            foreach (var s in report.BySupport)
            {
                supports.Add(s.SupportName, s.Sessions, s.Minutes, s.PausedMinutes, s.OfflineMinutes);
            }

            var days = new ExportTable(Loc.T("GuestReport_ByDay"), new[]
            {
                Loc.T("Exp_Date"), Loc.T("GuestReport_Col_Minutes"), Loc.T("GuestReport_Col_Sessions"), Loc.T("GuestReport_Col_Offline")
            });
            foreach (var d in report.ByDay)
            {
                days.Add(Format.JalaliDate(d.Date), d.Minutes, d.Sessions, d.OfflineMinutes);
            }

            var offline = new ExportTable(Loc.T("GuestReport_OfflineList"), new[]
            {
                Loc.T("Exp_Date"), Loc.T("Exp_Time"), Loc.T("Exp_Support"), Loc.T("GuestReport_Col_Minutes")
            });
            foreach (var o in report.Offline)
            {
                // Offline rows use the same UTC-to-local split into date and time as the session
                // rows.
                var local = DateTime.SpecifyKind(o.WorkedUtc, DateTimeKind.Utc).ToLocalTime();
                offline.Add(Format.JalaliDate(DateOnly.FromDateTime(local)),
                    local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), o.SupportName, o.Minutes);
            }

            // Sheet order is sessions, per support, per day, offline, and then the company sheet
            // when a company exists.
            sheets.AddRange([supports, days, offline]);
            if (report.Company is { } company)
            {
                sheets.Add(CompanyUsagePanel.Table(Loc.T("CompUsage_Sheet"), company));
            }

            // The status message counts only sessions, even though the workbook also holds offline
            // and aggregate sheets.
            await TableExport.SaveAsync(path, sheets.ToArray());
            StateText.Text = Loc.T("GuestReport_Exported", report.Sessions.Count, path);
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            ErrorText.Text = Loc.T("Report_ExportFailed", ex.Message);
            ErrorBar.Visibility = Visibility.Visible;
        }
    }
}
