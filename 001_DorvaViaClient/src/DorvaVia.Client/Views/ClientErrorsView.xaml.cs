/*
 * Fetches client error reports from the session API for a chosen number of days and search text,
 * then filters them by kind in memory and shows a selectable list with two summary tables.
 * RefreshAsync loads the server result into _all, and Show narrows it into _shown, rebuilds the
 * list rows and redraws the tables that ClientErrorSummary computes. Tick state lives on the row
 * objects, and ShowSelection keeps the delete button and select-all box in step with it. Delete,
 * clear and export all work on these lists and then refresh. Nothing is fetched until Initialize
 * has supplied a session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorvaVia.Client.Compat;
using System.Windows.Media;
using System.Windows.Threading;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;
using static DorvaVia.Client.Views.ClientErrorSummary;

namespace DorvaVia.Client.Views;

public partial class ClientErrorsView : UserControl, IPage
{
    /// <summary>
    /// Stays null until Initialize runs, and RefreshAsync returns early while it is null.
    /// </summary>
    private UserSession _session = null!;
    private Action<ApiException> _apiError = _ => { };
    /// <summary>
    /// _version goes up on every refresh so that a reply to an older request can be recognised and
    /// dropped. _days starts at 7 and is changed by the range radio buttons.
    /// </summary>
    private int _version, _days = 7;
    /// <summary>
    /// Stays true while Initialize fills KindBox, so Kind_Changed does not run Show during setup.
    /// </summary>
    private bool _suppress = true;
    /// <summary>
    /// Debounces the search box: each key press restarts the timer, so a refresh runs only 400 ms
    /// after the last key.
    /// </summary>
    private readonly DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// _all holds the server result, _shown is that result after the kind filter, and _lines holds
    /// the display rows built from the first 600 items of _shown.
    /// </summary>
    private List<ClientErrorDto> _all = new();
    private List<ClientErrorDto> _shown = new();
    private List<ClientErrorLine> _lines = new();

    public ClientErrorsView()
    {
        InitializeComponent();
        // The timer is stopped first so that it fires once per burst of typing and does not
        // repeat.
        _searchTimer.Tick += async (_, _) =>
        {
            _searchTimer.Stop();
            await RefreshAsync();
        };
    }

    public void Initialize(UserSession session, Action<ApiException> apiError)
    {
        _session = session;
        _apiError = apiError;
        // An empty key means all kinds and "serious" means every kind except first-chance; after
        // these two comes one choice for each entry of Kinds, in that order.
        var items = new List<Choice> { new("", Loc.T("Errors_Kind_all")), new("serious", Loc.T("Errors_Kind_serious")) };
        items.AddRange(Kinds.Select(k => new Choice(k, KindText(k))));
        KindBox.ItemsSource = items;
        KindBox.SelectedValuePath = "Key";
        KindBox.SelectedValue = "";
        ShowSelection();
        _suppress = false;
    }

    /// <summary>
    /// The kinds fatal and thread get the danger colour, and ui, task and handled get the warning
    /// colour. First-chance and any unknown kind get the dim colour. FindResource throws if the
    /// brush key is missing.
    /// </summary>
    private static Brush KindBrush(string kind) => (Brush)Application.Current.FindResource(kind switch
    {
        "fatal" or "thread" => "DangerBrush",
        "ui" or "task" or "handled" => "WarningBrush",
        _ => "TextDimBrush",
    });

    public async Task RefreshAsync()
    {
        if (_session is null) return;
        // The request number is captured before the await so the reply can be checked against
        // later requests.
        int version = ++_version;
        ErrorBar.Visibility = Visibility.Collapsed;
        StateText.Text = Loc.T("Loading");
        try
        {
            var r = await _session.Api.GetClientErrorsAsync(_days, SearchBox.Text.Trim());
            // Worked case: typing starts request 3 and then request 4. If request 3 answers last,
            // 3 != 4 and its reply is ignored, so stale results never replace newer ones.
            if (version != _version) return;
            _all = r.Items;
            TruncatedText.Text = Loc.T("Errors_Truncated", r.Limit);
            TruncatedText.Visibility = r.Truncated ? Visibility.Visible : Visibility.Collapsed;
            Show();
        }
        catch (ApiException ex)
        {
            StateText.Text = "";
            // A 401 is also handed to the host callback, but the error bar is still shown here.
            if (ex.Status == 401) _apiError(ex);
            // Status 404 and 405 get the Errors_ApiOutdated message; every other status gets the
            // general API error text.
            ErrorText.Text = ex.Status is 404 or 405 ? Loc.T("Errors_ApiOutdated") : Loc.Api(ex);
            ErrorBar.Visibility = Visibility.Visible;
        }
    }

    private void Show()
    {
        // A missing selection is treated the same as "all".
        string kind = KindBox.SelectedValue as string ?? "";
        _shown = _all.Where(i => kind switch
        {
            "" => true,
            "serious" => i.Report.Kind != "first-chance",
            _ => i.Report.Kind == kind,
        }).ToList();

        // The ticked report ids are collected before the rows are rebuilt, so a report stays
        // ticked after re-filtering or refreshing as long as it is still among the rows shown.
        var ticked = _lines.Where(l => l.Selected).Select(l => l.Source.Report.Id).ToHashSet();
        // Only the first 600 items become rows. Counts, summary tables and export still use all of
        // _shown.
        _lines = _shown.Take(600).Select(i =>
        {
            var r = i.Report;
            // The kind cell gets Where on a second line when Where is not empty. A null username
            // shows as a dash.
            return new ClientErrorLine(i, Format.DateTimeLocal(r.OccurredUtc),
                r.System.OsName + " (" + r.System.OsVersion + ")",
                r.AppVersion, KindText(r.Kind) + (r.Where.Length > 0 ? "\n" + r.Where : ""),
                KindBrush(r.Kind), r.ExceptionType, r.Message, r.Username ?? "—", Short(r.System.DeviceId),
                r.Count.ToString()) { Selected = ticked.Contains(r.Id) };
        }).ToList();
        List.ItemsSource = _lines;
        ShowSelection();
        // Pcs are counted as distinct DeviceId values among the shown reports.
        int devices = _shown.Select(i => i.Report.System.DeviceId).Distinct().Count();
        StateText.Text = _shown.Count == 0 ? Loc.T("Errors_None") : Loc.T("Errors_Summary", _shown.Count, devices);

        // The old tables are removed first, so an empty result leaves no stale tables and no
        // titles.
        SummaryHost.Children.Clear();
        if (_shown.Count == 0) return;

        // By Windows version – the first question a developer asks about a crash.
        var byWindows = ByWindows(_shown);
        SummaryHost.Children.Add(Title("Errors_ByWindows_Title"));
        SummaryHost.Children.Add(SimpleTable.Build(
            [Loc.T("Errors_Col_Windows"), Loc.T("Errors_Col_Pcs"), Loc.T("Errors_Col_Reports"), Loc.T("Errors_Col_Fatal"), Loc.T("Errors_Col_Version")],
            [2.2, 1, 1, 1, 2],
            byWindows, ltrColumns: [0, 4]));

        // The same bug millions of times is one row with a bigger number.
        var top = TopErrors(_shown);
        SummaryHost.Children.Add(Title("Errors_Top_Title"));
        SummaryHost.Children.Add(SimpleTable.Build(
            [Loc.T("Errors_Col_Kind"), Loc.T("Errors_Col_Error"), Loc.T("Errors_Col_Count"), Loc.T("Errors_Col_Pcs"), Loc.T("Errors_Col_Windows")],
            [1, 4, .8, .8, 2.4],
            top, ltrColumns: [1, 4]));
    }

    private static TextBlock Title(string key) => new()
    {
        Text = Loc.T(key), Style = (Style)Application.Current.FindResource("SectionText"),
        Margin = new Thickness(0, 14, 0, 10),
    };

    /// <summary>
    /// Keeps only the first 8 characters of a device id for the list; shorter ids are left
    /// unchanged.
    /// </summary>
    private static string Short(string id) => id.Length <= 8 ? id : id[..8];

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    /// <summary>
    /// Ignores selection changes during setup and before the view is loaded.
    /// </summary>
    private void Kind_Changed(object sender, SelectionChangedEventArgs e) { if (!_suppress && IsLoaded) Show(); }

    private async void Range_Checked(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be a string that parses as an int, otherwise the change is
        // ignored. Before load or Initialize, only _days is stored, and it is used by the next
        // refresh.
        if (sender is not RadioButton { Tag: string s } || !int.TryParse(s, out int days)) return;
        _days = days;
        if (IsLoaded && _session is not null) await RefreshAsync();
    }

    /// <summary>
    /// Every key, including arrow keys, restarts the debounce.
    /// </summary>
    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    /// <summary>
    /// Builds the plain-text detail shown in the row dialog. A null Address prints "?", a null
    /// username prints "(not signed in)" and a null stack prints "(no stack)".
    /// </summary>
    private static string Full(ClientErrorDto item)
    {
        var r = item.Report;
        return string.Join(Environment.NewLine,
            r.ExceptionType + ": " + r.Message,
            $"Kind: {r.Kind}{(r.Where.Length > 0 ? " (" + r.Where + ")" : "")}; happened {r.Count} time(s) in that run",
            $"When: {r.OccurredUtc:yyyy-MM-dd HH:mm:ss} UTC (received {item.ReceivedUtc:yyyy-MM-dd HH:mm:ss} UTC from {item.Address ?? "?"})",
            "Program: DorvaVia " + r.AppVersion + "; account: " + (r.Username ?? "(not signed in)") + " " + r.Role,
            "",
            SystemProfile.Describe(r.System),
            "",
            r.Stack ?? "(no stack)");
    }

    private void Row_Click(object sender, MouseButtonEventArgs e)
    {
        // The clicked element's Tag must carry the row, otherwise nothing opens.
        if ((sender as FrameworkElement)?.Tag is not ClientErrorLine line) return;
        var text = new TextBox
        {
            Text = Full(line.Source),
            IsReadOnly = true,
            TextWrapping = TextWrapping.NoWrap,
            FlowDirection = FlowDirection.LeftToRight,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(14),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = (Brush)FindResource("CardBrush"),
            Foreground = (Brush)FindResource("TextBrush"),
        };
        var copy = new Button
        {
            Content = Loc.T("Errors_Copy"), Style = (Style)FindResource("PrimaryButton"),
            MinHeight = 38, Padding = new Thickness(18, 0, 18, 0), Margin = new Thickness(14),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // A COMException from the clipboard is swallowed, so a failed copy does nothing visible.
        copy.Click += (_, _) => { try { Clipboard.SetText(text.Text); } catch (System.Runtime.InteropServices.COMException) { } };
        var panel = new DockPanel();
        DockPanel.SetDock(copy, Dock.Bottom);
        panel.Children.Add(copy);
        panel.Children.Add(text);
        // The window is right-to-left while the text box is forced left-to-right, so stack traces
        // read normally. ShowDialog blocks until the window is closed.
        new Window
        {
            Title = Loc.T("Errors_Detail_Title"), Owner = Window.GetWindow(this),
            Width = 980, Height = 680, Content = panel,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FlowDirection = FlowDirection.RightToLeft,
            Background = (Brush)FindResource("CardBrush"),
        }.ShowDialog();
    }

    private void ShowSelection()
    {
        int n = _lines.Count(l => l.Selected);
        DeleteSelectedButton.Content = Loc.T("Errors_DeleteSelected", n);
        DeleteSelectedButton.IsEnabled = n > 0;
        // The select-all box is checked only when there are rows and every one of them is ticked.
        SelectAllBox.IsChecked = _lines.Count > 0 && n == _lines.Count;
        SelectAllBox.IsEnabled = _lines.Count > 0;
    }

    private void RowBox_Click(object sender, RoutedEventArgs e) => ShowSelection();

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        bool on = SelectAllBox.IsChecked == true;
        foreach (var l in _lines) l.Selected = on;
        // Clearing and resetting ItemsSource makes the list rebuild its rows, so every checkbox
        // shows the new Selected value.
        List.ItemsSource = null;
        List.ItemsSource = _lines;
        ShowSelection();
    }

    private async void DeleteSelected_Click(object sender, RoutedEventArgs e)
    {
        // Only ticked rows are deleted, so reports beyond the first 600 cannot be chosen here.
        var ids = _lines.Where(l => l.Selected).Select(l => l.Source.Report.Id).ToList();
        if (ids.Count == 0) return;
        if (MessageBox.Show(Loc.T("Errors_DeleteConfirm", ids.Count), Loc.T("Errors_Title"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) != MessageBoxResult.Yes)
            return;
        try
        {
            var r = await _session.Api.DeleteClientErrorsAsync(ids);
            await RefreshAsync();
            // The deleted count is put in front of the summary text that RefreshAsync has just
            // written.
            StateText.Text = Loc.T("Errors_Deleted", r.Removed) + " " + StateText.Text;
        }
        catch (ApiException ex)
        {
            if (ex.Status == 401) _apiError(ex);
            ErrorText.Text = ex.Status is 404 or 405 ? Loc.T("Errors_ApiOutdated") : Loc.Api(ex);
            ErrorBar.Visibility = Visibility.Visible;
        }
    }

    private async void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(Loc.T("Errors_ClearConfirm"), Loc.T("Errors_Title"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) != MessageBoxResult.Yes)
            return;
        try
        {
            await _session.Api.ClearClientErrorsAsync();
            await RefreshAsync();
        }
        catch (ApiException ex)
        {
            if (ex.Status == 401) _apiError(ex);
            ErrorText.Text = Loc.Api(ex);
            ErrorBar.Visibility = Visibility.Visible;
        }
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        ErrorBar.Visibility = Visibility.Collapsed;
        // Any earlier error is hidden, and an empty filtered list only shows a message.
        if (_shown.Count == 0) { StateText.Text = Loc.T("Export_Nothing"); return; }
        // A null path means the user cancelled the file dialog.
        string? path = TableExport.AskPath("DorvaVia-errors");
        if (path is null) return;
        var table = new ExportTable(Loc.T("Nav_Errors"),
        [
            Loc.T("Errors_Col_Time"), Loc.T("Errors_Col_Windows"), "Windows version", "64-bit", Loc.T("Errors_Col_Version"),
            Loc.T("Errors_Col_Kind"), "Where", "Exception", "Message", Loc.T("Errors_Col_Count"), Loc.T("Errors_Col_Who"),
            "Device", "Memory MB", "CPU", "GPU", "Screens", "Elevated", "Service agent", "Remote session",
            "Media Foundation", "Software drawing", "Stack",
        ]);
        // Exports every filtered report, not only the 600 list rows and not only the ticked ones.
        foreach (var item in _shown)
        {
            var r = item.Report;
            var s = r.System;
            // The time is marked as UTC for the exporter. MediaFoundation is written as "?" when
            // it is unknown.
            table.Add(DateTime.SpecifyKind(r.OccurredUtc, DateTimeKind.Utc), s.OsName, s.OsVersion, s.Is64BitOs ? "yes" : "no",
                r.AppVersion, r.Kind, r.Where, r.ExceptionType, r.Message, r.Count, r.Username, s.DeviceId,
                s.MemoryMb, s.Cpu, s.Gpu, s.Screens, s.Elevated ? "yes" : "no", s.ServiceAgent ? "yes" : "no",
                s.RemoteSession ? "yes" : "no", s.MediaFoundation is { } mf ? (mf ? "yes" : "no") : "?",
                s.SoftwareRendering ? "yes" : "no", r.Stack);
        }
        try
        {
            await TableExport.SaveAsync(path, table);
            StateText.Text = Loc.T("Offline_Exported", _shown.Count, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorText.Text = Loc.T("Report_ExportFailed", ex.Message);
            ErrorBar.Visibility = Visibility.Visible;
        }
    }
}

/// <summary>The summary tables above the list, apart from the page's controls.</summary>
internal static class ClientErrorSummary
{
    /// <summary>
    /// This order sets the kind choices that follow "all" and "serious", and the key set for the
    /// KindText lookups.
    /// </summary>
    internal static readonly string[] Kinds = ["fatal", "ui", "thread", "task", "handled", "first-chance"];

    /// <summary>
    /// Falls back to the raw kind when there is no localized text for it.
    /// </summary>
    internal static string KindText(string kind) => Loc.Has("Errors_Kind_" + kind) ? Loc.T("Errors_Kind_" + kind) : kind;

    /// <summary>By Windows family: devices, reports, fatal ones and the newest versions; most reports first.</summary>
    internal static List<string[]> ByWindows(List<ClientErrorDto> rows) =>
        rows.GroupBy(i => WindowsFamily(i.Report.System))
            .Select(g => new[]
            {
                g.Key, g.Select(i => i.Report.System.DeviceId).Distinct().Count().ToString(),
                g.Count().ToString(), g.Count(i => i.Report.Kind is "fatal" or "thread").ToString(),
                string.Join("، ", g.Select(i => i.Report.AppVersion).Distinct().OrderByDescending(x => x).Take(4)),
            }).OrderByDescending(r => int.Parse(r[2])).ToList();

    /// <summary>The same error from the same place is one row; the 15 most frequent.</summary>
    internal static List<string[]> TopErrors(List<ClientErrorDto> rows) =>
        rows.GroupBy(i => (i.Report.Kind, i.Report.ExceptionType, Site(i.Report.Stack)))
            .Select(g => new[]
            {
                KindText(g.Key.Kind), g.Key.ExceptionType + "\n" + g.Key.Item3,
                g.Sum(i => i.Report.Count).ToString(), g.Select(i => i.Report.System.DeviceId).Distinct().Count().ToString(),
                string.Join("، ", g.Select(i => WindowsFamily(i.Report.System)).Distinct().OrderBy(x => x)),
            }).OrderByDescending(r => long.Parse(r[2])).Take(15).ToList();

    /// <summary>The first two words of the OS name, marked when the system is 32-bit.</summary>
    internal static string WindowsFamily(ClientSystemInfo s)
    {
        // Example: "Windows 10 Pro" on a 32-bit system gives "Windows 10 (32-bit)".
        var words = s.OsName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", words.Take(2)) + (s.Is64BitOs ? "" : " (32-bit)");
    }

    /// <summary>
    /// Returns an empty string when no line starts with "at ". TopErrors then groups all such
    /// reports that share a kind and exception type into one row.
    /// </summary>
    internal static string Site(string? stack)
    {
        // The first stack frame without its file and line, enough to tell bugs apart.
        var frame = (stack ?? "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("at ", StringComparison.Ordinal)) ?? "";
        int cut = frame.IndexOf(" in ", StringComparison.Ordinal);
        if (cut > 0) frame = frame[..cut];
        return frame.Length <= 140 ? frame : frame[..140];
    }
}
