using System;
using System.Collections.Generic;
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

    const int MaxTimelineRows = 120;
    UserSession _session;
    Action<ApiException> _apiError = _ => { };
    ReportFilter _filter = new();
    bool _suppress, _ready, _ratingsVisibleOnce = true;
    int _version;
    bool _filtersOpen, _customRange;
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

        if (IsLoaded) OutcomeCatalog.Changed += OutcomeCatalog_Changed;
        Unloaded += (_, _) => OutcomeCatalog.Changed -= OutcomeCatalog_Changed;

        Loaded += (_, _) =>
        {
            OutcomeCatalog.Changed -= OutcomeCatalog_Changed;
            OutcomeCatalog.Changed += OutcomeCatalog_Changed;
            FillOutcomeGroupChoices();
        };
    }
}
