using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client;

/// <summary>
/// One session from the history: its facts, its chat and the guest's totals; the outcome can be edited here.
/// </summary>
public partial class SessionDetailWindow : Window
{
    private readonly UserSession _session;
    private readonly long _sessionId;
    private SessionItemDto? _item;

    public SessionDetailWindow(UserSession session, long sessionId)
    {
        InitializeComponent();
        _session = session;
        _sessionId = sessionId;
        Title = TitleText.Text = Loc.T("SessionDetail_Title", "#" + sessionId.ToString(CultureInfo.InvariantCulture));
        Loaded += async (_, _) => await LoadAsync();
    }

    private void Window_SourceInitialized(object? sender, EventArgs e) => DarkTitleBar.Apply(this);

    private async Task LoadAsync()
    {
        StateText.Text = Loc.T("Loading");
        try
        {
            var detail = (await _session.Api.GetSessionAsync(_sessionId))!;
            _item = detail.Session;
            Title = TitleText.Text = Loc.T("SessionDetail_Title", detail.Session.GuestName ?? Format.Id(detail.Session.GuestId));
            Facts.ItemsSource = SessionFacts.Build(detail);
            ShowChat(detail.Chat);
            // Only an ended session has an outcome to give; the server decides who may change it.
            EditOutcomeButton.Visibility = !_session.IsGuest && detail.Session.EndedUtc is not null ? Visibility.Visible : Visibility.Collapsed;
            StateText.Text = "";
        }
        catch (ApiException ex)
        {
            StateText.Text = ex.Status is 404 or 405 ? Loc.T("Sessions_ApiOutdated") : Loc.Api(ex);
        }
    }

    private void ShowChat(List<ChatLineDto> lines)
    {
        var accent = (Brush)FindResource("AccentTextBrush");
        var dim = (Brush)FindResource("TextDimBrush");
        Chat.ItemsSource = lines.Select(l => new HistoryRow("", Visibility.Collapsed, l.SenderName,
            l.SenderRole == UserRole.Guest ? dim : accent, l.Text,
            l.SentUtc.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture))).ToList();
        ChatState.Text = lines.Count == 0 ? Loc.T("ChatHistory_Empty") : "";
        ChatState.Visibility = lines.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void EditOutcome_Click(object sender, RoutedEventArgs e)
    {
        if (_item is not { } s) return;
        var question = Loc.T("Outcome_Question", s.GuestName ?? Format.Id(s.GuestId), Format.Minutes(s.Minutes));
        var window = new OutcomeWindow(_session.Api, s.Id, question, s.Outcome, s.Note, s.Categories) { Owner = this };
        if (window.ShowDialog() == true) await LoadAsync();
    }
}

/// <summary>The facts list of a session, one line each; empty values are left out.</summary>
internal static class SessionFacts
{
    internal static List<FactRow> Build(SessionDetailDto detail)
    {
        var s = detail.Session;
        var facts = new List<FactRow>();
        void Add(string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) facts.Add(new FactRow(Loc.T(key), value!.Trim()));
        }

        Add("Exp_Guest", (s.GuestName ?? "") + " (" + Format.Id(s.GuestId) + ")");
        Add("Exp_Company", s.CompanyName);
        Add("Field_Phone", s.Phone);
        Add("Field_LockNumber", s.LockNumber);
        Add("Exp_Support", string.IsNullOrEmpty(s.SupportUsername) ? s.SupportName : s.SupportName + " (" + s.SupportUsername + ")");
        Add("Exp_Start", Format.DateTimeLocal(s.StartedUtc));
        Add("Exp_End", s.EndedUtc is { } ended ? Format.DateTimeLocal(ended) : Loc.T("Session_Running"));
        Add("Exp_Minutes", Format.Minutes(s.Minutes) + (s.PausedMinutes > 0 ? " · " + Loc.T("Fmt_Wasted", Format.Minutes(s.PausedMinutes)) : ""));
        if (s.EndedUtc is not null) Add("Exp_EndReason", Format.EndReason(s.EndReason));
        if (s.Rating is not null) Add("Exp_Rating", Format.RatingOrDash(s.Rating));
        Add("SessionDetail_RatingReason", s.RatingReason);
        if (s.Outcome is { Length: > 0 }) Add("Exp_Outcome", Loc.T("Outcome_" + s.Outcome));
        Add("SessionDetail_Categories", Format.OutcomeCategories(s.Categories, s.OutcomeGroup, s.OutcomeSub));
        Add("Exp_Note", s.Note);
        Add("SessionDetail_GuestAll", Loc.T("Fmt_Sessions", detail.GuestSessionCount) + " · " + Format.Minutes(detail.GuestTotalMinutes));
        return facts;
    }
}
