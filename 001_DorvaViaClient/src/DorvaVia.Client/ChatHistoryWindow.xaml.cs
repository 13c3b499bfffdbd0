using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;
using DorvaVia.Core.Compat;

namespace DorvaVia.Client;

public partial class ChatHistoryWindow : Window
{
    private readonly UserSession _session;
    private readonly GuestDto _guest;
    private ChatHistory? _history;

    public ChatHistoryWindow(UserSession session, GuestDto guest)
    {
        InitializeComponent();
        _session = session;
        _guest = guest;
        Title = Format.Digits(Loc.T("ChatHistory_Title", guest.DisplayName));
        TitleText.Text = Title;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        StateText.Text = Loc.T("Loading");
        try
        {
            Show(await _session.Api.GetGuestChatsAsync(_guest.Id));
        }
        catch (ApiException ex)
        {
            StateText.Text = ex.Status == 404 ? Loc.T("ChatHistory_ApiOutdated") : Loc.Api(ex);
        }
    }

    private void Show(ChatHistory history)
    {
        _history = history;
        Render();
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) => Render();

    private void Render()
    {
        if (_history is null)
        {
            return;
        }
        // Resolved once rather than per line.
        var accent = (Brush)FindResource("AccentTextBrush");
        var dim = (Brush)FindResource("TextDimBrush");
        var query = SearchBox.Text.Trim();
        long? sessionId = null;
        var rows = new List<HistoryRow>();
        foreach (var line in _history.Lines)
        {
            if (query.Length > 0 &&
                !line.Text.Contains(query, StringComparison.CurrentCultureIgnoreCase) &&
                !line.SenderName.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            {
                continue;
            }
            var firstOfSession = sessionId != line.SessionId;
            sessionId = line.SessionId;
            rows.Add(new HistoryRow(
                Header: firstOfSession ? Loc.T("ChatHistory_Session", Format.DateTimeLocal(line.SentUtc)) : "",
                HeaderVisibility: firstOfSession ? Visibility.Visible : Visibility.Collapsed,
                Sender: line.SenderName,
                SenderBrush: line.SenderRole == UserRole.Guest ? dim : accent,
                Text: line.Text,
                Time: line.SentUtc.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)));
        }
        Rows.ItemsSource = rows;
        StateText.Text = rows.Count > 0 ? ""
            : _history.Lines.Count > 0 ? Loc.T("Chats_NoMatch")
            : Loc.T("ChatHistory_Empty");
        NoteText.Text = _history.Truncated ? Loc.T("ChatHistory_Truncated", _history.Limit) : "";
        NoteText.Visibility = _history.Truncated ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Window_SourceInitialized(object? sender, EventArgs e) => DarkTitleBar.Apply(this);
}

/// <summary>One rendered row of the history list.</summary>
public sealed record HistoryRow(
    string Header,
    Visibility HeaderVisibility,
    string Sender,
    Brush SenderBrush,
    string Text,
    string Time);
