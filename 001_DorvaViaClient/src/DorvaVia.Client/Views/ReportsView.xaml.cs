/*
 * Hosts the reports page. Initialize binds the session, error callback and fixed filters, and
 * manages the catalog subscription across Loaded and Unloaded. RefreshAsync reads the filter,
 * loads the filter choices once, then starts the five report requests together and renders every
 * section. _version guards against stale answers: each refresh takes a new number, and a result or
 * error from an older call is dropped.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DorvaVia.Client.Compat;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Views;

public partial class ReportsView : UserControl, IPage
{
    CustomerReport _customers;

    /// <summary>
    /// Upper limit on timeline rows after the newest-first ordering.
    /// </summary>
    const int MaxTimelineRows = 120;
    UserSession _session;
    Action<ApiException> _apiError = _ => { };
    ReportFilter _filter = new();
    /// <summary>
    /// _ratingsVisibleOnce stays true until the first report that hides ratings collapses the
    /// rating filters.
    /// </summary>
    bool _suppress, _ready, _ratingsVisibleOnce = true;
    int _version;
    bool _filtersOpen, _customRange, _choicesLoaded;
    List<Choice> _guestChoices = new();

    SupportUsageReport _usage;
    SupportActivityReport _activity;
    SessionLogReport _log;
    RatingReport _ratings;

    public ReportsView()
    {
        InitializeComponent();
        _ready = true;
    }

    public void Initialize(UserSession session, Action<ApiException> apiError)
    {
        _session = session;
        _apiError = apiError;
        // A support user gets no support filter and a personal title.
        if (session.IsSupport)
        {
            SupportFilter.Visibility = Visibility.Collapsed;
            TitleText.Text = Loc.T("Reports_Title_Mine");
            SubtitleText.Text = Loc.T("Reports_Subtitle_Mine");
            // A support's figure is about who they served, not how many agents exist.
            StatSupportsLabel.Text = Loc.T("Stat_GuestsServed");
        }

        FillStaticChoices();
        UpdateMoreFiltersButton();

        // Subscribes right away if already loaded, again on each Loaded with the handler removed
        // first so a repeat Loaded doesn't add it twice, and unsubscribes on Unloaded.
        if (IsLoaded) OutcomeCatalog.Changed += OutcomeCatalog_Changed;
        Unloaded += (_, _) => OutcomeCatalog.Changed -= OutcomeCatalog_Changed;

        Loaded += (_, _) =>
        {
            OutcomeCatalog.Changed -= OutcomeCatalog_Changed;
            OutcomeCatalog.Changed += OutcomeCatalog_Changed;
            FillOutcomeGroupChoices();
        };
    }

    /// <summary>Loads every section for the filter on screen; an answer to an older load is dropped.</summary>
    public async Task RefreshAsync()
    {
        if (_session is null) return;
        ErrorBar.Visibility = Visibility.Collapsed;
        ApiOutdatedWarning.Visibility = Visibility.Collapsed;
        if (!TryReadFilter(out ReportFilter filter)) return;
        _filter = filter;
        ShowActiveFilters();
        // This call's number; any later refresh bumps _version, and this one's results are then
        // ignored.
        int version = ++_version;
        SetState(Loc.T("Loading"));
        try
        {
            if (!_choicesLoaded)
            {
                // The flag is set before awaiting, so an overlapping refresh doesn't load the
                // choices a second time.
                _choicesLoaded = true;
                await LoadFilterChoicesAsync();
                if (!_session.IsSupport) FillSupportFilter(await _session.Api.GetSupportUsersAsync(), SelectedSupportId);
            }

            // Local offset in minutes for the activity report's day and hour buckets; for example
            // UTC+3:30 gives 210.
            int offset = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;
            var usage = _session.Api.GetSupportUsageAsync(filter);
            var activity = _session.Api.GetSupportActivityAsync(filter, offset);
            var log = _session.Api.GetSessionLogAsync(filter);
            var ratings = _session.Api.GetRatingReportAsync(filter);
            var customers = CustomersAsync(filter);
            // All five must finish. An ApiException from any of them lands in the catch, except
            // the 404 and 405 that CustomersAsync turns into null.
            await Task.WhenAll(usage, activity, log, ratings, customers);
            if (version != _version) return;

            _usage = usage.Result;
            _activity = activity.Result;
            _log = log.Result;
            _ratings = ratings.Result;
            _customers = customers.Result;

            // Without an end the server reports up to its own "now": a good moment to compare clocks.
            if (filter.ToUtc is null) CheckServerClock(_usage.ToUtc);
            // Whether ratings are shown is the user's right, not the period's: the first answer decides the rating filters.
            if (_ratingsVisibleOnce && !_ratings.Visible)
            {
                _ratingsVisibleOnce = false;
                RatingFilters.Visibility = Visibility.Collapsed;
            }

            // The empty-report message needs both zero sessions and no offline minutes.
            SetState(_usage.TotalSessions == 0 && _usage.TotalOfflineMinutes <= 0 ? Loc.T("Report_None") : "");
            RenderRatings();
            RenderSummary();
            RenderTimeline();
            RenderHours();
            RenderSessions();
            RenderCustomers();
        }
        catch (ApiException ex)
        {
            if (version != _version) return;
            SetState("");
            if (ex.Status == 401) _apiError(ex);
            // An endpoint missing on the server shows the outdated-server warning instead of the
            // error bar.
            if (ex.Status is 404 or 405) ApiOutdatedWarning.Visibility = Visibility.Visible;
            else
            {
                ErrorText.Text = Loc.Api(ex);
                ErrorBar.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>The customers report, or null from a server that predates it.</summary>
    async Task<CustomerReport> CustomersAsync(ReportFilter filter)
    {
        // 404 and 405 become null, which RenderCustomers shows as an outdated-server hint; other
        // errors propagate to RefreshAsync.
        try { return await _session.Api.GetCustomerReportAsync(filter); }
        catch (ApiException ex) when (ex.Status is 404 or 405) { return null; }
    }
}
