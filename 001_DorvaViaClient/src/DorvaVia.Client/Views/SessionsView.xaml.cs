/*
 * Loads a filtered list of sessions from the server and shows them as clickable rows, with text
 * search, date-range and combo-box filters, and a table export. Every refresh goes through
 * RefreshAsync. It first calls InvalidateList, which clears the rows and bumps _version. The
 * version captured before the await is checked afterwards, so a reply that arrives after a newer
 * request is dropped. Text edits are debounced by a DispatcherTimer whose Tick calls RefreshAsync,
 * while Enter, the range buttons and the combo filters refresh at once. Initialize must run first,
 * because it sets _loaded, the session and the error handler.
 */
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Format = DorvaVia.Client.Services.Format;

namespace DorvaVia.Client.Views
{
    /// <summary>
    /// تاریخچه‌ی نشست‌ها.
    /// </summary>
    public partial class SessionsView : UserControl, IPage
    {
        /// <summary>
        /// با هر باطل شدن فهرست بالا می‌رود تا پاسخ‌های کهنه‌ی سرور نادیده گرفته شوند.
        /// </summary>
        private int _version;
        private UserSession _session;
        private bool _loaded;
        /// <summary>
        /// Set from the last server result; it decides whether a rating column appears on screen
        /// and in the export, so both stay in step with RatingHeader.
        /// </summary>
        private bool _ratingsVisible;
        /// <summary>
        /// Starts as a no-op so ShowError can call it before Initialize replaces it; only 401
        /// errors are passed here.
        /// </summary>
        private System.Action<ApiException> _apiError = _ => { };

        // برخلاف فیلترهای دیگر، متن با تأخیر به جست‌وجوی سرور می‌رسد.
        private static readonly TimeSpan SearchDelay = TimeSpan.FromMilliseconds(350);
        private readonly System.Windows.Threading.DispatcherTimer _searchTimer =
            new System.Windows.Threading.DispatcherTimer { Interval = SearchDelay };

        private List<SessionItemDto> _items = new List<SessionItemDto>();

        public SessionsView()
        {
            InitializeComponent();
            // The timer is stopped before refreshing, so one pause in typing triggers one search
            // instead of one every 350 ms.
            _searchTimer.Tick += async (_, _) => { _searchTimer.Stop(); await RefreshAsync(); };
        }

        public void Initialize(UserSession session, System.Action<ApiException> apiError)
        {
            _session = session;
            _apiError = apiError;
            SubtitleText.Text = Loc.T(session.IsAdmin ? "Sessions_Subtitle_Admin" : "Sessions_Subtitle_Support");
            _loaded = true;
        }

        /// <summary>
        /// The first checked range wins. Today and Yesterday start at local midnight converted to
        /// UTC, while 7 and 30 days count back from the current instant, so Range7 at 14:00 starts
        /// at 14:00 seven days ago. With no range checked, the result is null and there is no lower
        /// bound.
        /// </summary>
        private DateTime? From =>
            RangeToday.IsChecked == true ? DateTime.Now.Date.ToUniversalTime() :
            Range7.IsChecked == true ? DateTime.UtcNow.AddDays(-7) :
            Range30.IsChecked == true ? DateTime.UtcNow.AddDays(-30) :
            RangeYesterday.IsChecked == true ? DateTime.Now.Date.AddDays(-1).ToUniversalTime() : null;

        /// <summary>
        /// Only Yesterday has an upper bound: local midnight today. Yesterday therefore spans one
        /// local calendar day.
        /// </summary>
        private DateTime? To =>
            RangeYesterday.IsChecked == true ? DateTime.Now.Date.ToUniversalTime() : null;

        public async Task RefreshAsync()
        {
            // Calls made before Initialize are silently ignored.
            if (!_loaded) return;
            // Stopping the timer keeps a pending debounced search from sending a duplicate request
            // after this one.
            _searchTimer.Stop();
            InvalidateList();
            // Captured after the bump, so any later InvalidateList makes this call's reply stale.
            int version = _version;
            ErrorBar.Visibility = Visibility.Collapsed;
            string text = SearchBox.Text.Trim();
            SetState(Loc.T("Loading"));
            try
            {
                var filter = new ReportFilter
                {
                    Text = text,
                    FromUtc = From,
                    ToUtc = To,
                    Outcome = FilterValue(OutcomeFilter),
                    Running = BoolFilter(RunningFilter),
                    HasChat = BoolFilter(ChatFilter),
                    EndReason = FilterValue(EndFilter),
                };
                var result = await _session.Api.GetFilteredSessionsAsync(filter);
                if (version != _version) return;
                // A server reporting SupportsDetailFilters false would ignore the running, chat,
                // outcome and end-reason filters. Instead of showing misleadingly unfiltered rows,
                // a message is shown when any of them is set. Text and date filters alone still
                // proceed.
                if (!result.SupportsDetailFilters && (filter.Running.HasValue || filter.HasChat.HasValue ||
                    filter.Outcome is not null || filter.EndReason is not null))
                {
                    SetState(Loc.T("Sessions_FiltersNeedUpdate"));
                    return;
                }
                _items = result.Sessions;
                _ratingsVisible = result.RatingsVisible;
                // Hidden rather than Collapsed keeps the header's layout space when ratings are
                // off.
                RatingHeader.Visibility = _ratingsVisible ? Visibility.Visible : Visibility.Hidden;
                Render();
                ExportButton.IsEnabled = _items.Count > 0;
                NoteText.Text = result.Truncated ? Loc.T("Sessions_Truncated", result.Limit) : "";
                NoteText.Visibility = result.Truncated ? Visibility.Visible : Visibility.Collapsed;
                // An empty result gets a different message when search text was entered than when
                // it was not.
                SetState(_items.Count > 0 ? "" : text.Length > 0 ? Loc.T("Empty_SessionsSearch") : Loc.T("Empty_Sessions"));
            }
            catch (ApiException e)
            {
                // Errors from a superseded request are ignored, just like stale results.
                if (version != _version) return;
                SetState("");
                _items = new List<SessionItemDto>();
                List.ItemsSource = null;
                // A 404 with code "not_found" is read as the server lacking this endpoint and gets
                // the outdated-API message; any other error uses the generic API text.
                ShowError(e.Status == 404 && e.Code == "not_found" ? Loc.T("Sessions_ApiOutdated") : Loc.Api(e), e);
            }
        }

        private void ShowError(string text, ApiException e)
        {
            // A 401 is forwarded to the handler from Initialize, and the error bar is still shown.
            if (e.Status == 401) _apiError(e);
            ErrorText.Text = text;
            ErrorBar.Visibility = Visibility.Visible;
        }

        private void SetState(string text)
        {
            StateText.Text = text;
            // An empty string hides the state line entirely.
            StateText.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Render()
        {
            List.ItemsSource = _items.Select(s =>
            {
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(s.CompanyName)) parts.Add(s.CompanyName.Trim());
                // The support person's name is added to the subtitle only for admins.
                if (_session.IsAdmin) parts.Add(s.SupportName);
                string subtitle = string.Join(" · ", parts);
                string outcome;
                // With no outcome, an ended session shows a dash and a running one shows nothing.
                // Otherwise the localized headline is shown, followed by " · " and the category
                // detail when Format returns one.
                if (s.Outcome is null)
                    outcome = s.EndedUtc.HasValue ? "—" : "";
                else
                {
                    string headline = Loc.T("Outcome_" + s.Outcome);
                    string detail = Format.OutcomeCategories(s.Categories, s.OutcomeGroup, s.OutcomeSub);
                    outcome = detail is null ? headline : headline + " · " + detail;
                }
                return new SessionListRow(
                    s,
                    s.GuestName,
                    subtitle,
                    subtitle.Length == 0 ? Visibility.Collapsed : Visibility.Visible,
                    Format.Id(s.GuestId),
                    Format.DateTimeLocal(s.StartedUtc),
                    Format.Minutes(s.Minutes),
                    s.EndedUtc is not null
                        ? Format.EndReason(s.EndReason)
                        : Loc.T("Session_Running"),
                    s.ChatCount > 0 ? s.ChatCount.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—",
                    _ratingsVisible ? Format.RatingOrDash(s.Rating) : "",
                    outcome,
                    s.Note ?? "");
            }).ToList();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

        private async void Range_Checked(object sender, RoutedEventArgs e) => await RefreshAsync();

        /// <summary>فیلتر تغییر می‌کند و نتیجه‌ی جدید در راه است — مقدار قدیمی پیش از رسیدن سرور پاک می‌شود.</summary>
        private async void Filter_Changed(object sender, SelectionChangedEventArgs e) => await RefreshAsync();

        /// <summary>ردیف‌های قبلی را پاک و پاسخ‌های در راه را کهنه می‌کند.</summary>
        private void InvalidateList()
        {
            // Bumping the version makes every request still in flight stale.
            _version++;
            _items = new List<SessionItemDto>();
            List.ItemsSource = null;
            NoteText.Visibility = Visibility.Collapsed;
            ExportButton.IsEnabled = false;
        }

        /// <summary>جست‌وجو با تأخیر اجرا می‌شود تا هر کلید یک درخواست جدا نسازد.</summary>
        private void Search_Changed(object sender, TextChangedEventArgs e)
        {
            // Rows are cleared on each keystroke, and the timer is restarted. Typing "abc" quickly
            // sends one request 350 ms after the last key.
            if (!_loaded) return;
            InvalidateList();
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private void PickGuest_Click(object sender, RoutedEventArgs e)
        {
            var guest = GuestCompanyPickerDialog.Pick(_session, Window.GetWindow(this));
            // Setting the text raises Search_Changed, so a picked guest goes through the same
            // debounced search.
            if (guest is not null) SearchBox.Text = guest.Username;
        }

        private async void Search_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter skips the debounce and searches at once.
            if (e.Key != Key.Return) return;
            _searchTimer.Stop();
            await RefreshAsync();
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            ErrorBar.Visibility = Visibility.Collapsed;
            if (_items.Count == 0) { SetState(Loc.T("Export_Nothing")); return; }
            // The table and count are taken before the save dialog opens, so the file reflects the
            // rows at the time of the click.
            ExportTable table = BuildExportTable();
            int count = _items.Count;
            // The list can be refreshed while the dialog or save is pending. The success message
            // is shown only if the version is unchanged, so it never sits over a newer list.
            int version = _version;
            var path = TableExport.AskPath("DorvaVia-sessions");
            if (path is null) return;
            try
            {
                await TableExport.SaveAsync(path, table);
                if (version == _version) SetState(Loc.T("Offline_Exported", count, path));
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                ErrorText.Text = Loc.T("Report_ExportFailed", ex.Message);
                ErrorBar.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// ستون ساعت با فرهنگ ثابت قالب‌بندی می‌شود.
        /// </summary>
        private ExportTable BuildExportTable()
        {
            var headers = new List<string>
            {
                Loc.T("Exp_Id"), Loc.T("Exp_Date"), Loc.T("Exp_Time"), Loc.T("Exp_Start"), Loc.T("Exp_End"),
                Loc.T("Exp_Minutes"), Loc.T("Exp_Support"), Loc.T("Exp_SupportUser"), Loc.T("Exp_GuestId"),
                Loc.T("Exp_Guest"), Loc.T("Exp_Company"), Loc.T("Exp_EndReason"), Loc.T("Col_Chats")
            };
            if (_ratingsVisible) headers.Add(Loc.T("Exp_Rating"));
            headers.AddRange(new[] { Loc.T("Exp_Outcome"), Loc.T("Exp_OutcomeGroup"), Loc.T("Exp_OutcomeSub"), Loc.T("Exp_Paused"), Loc.T("Exp_Note") });
            var table = new ExportTable(Loc.T("Nav_Sessions"), headers);
            foreach (var s in _items)
            {
                // StartedUtc is treated as UTC whatever its Kind, then converted to local time for
                // the Jalali date and the HH:mm column.
                var local = DateTime.SpecifyKind(s.StartedUtc, DateTimeKind.Utc).ToLocalTime();
                var exportNames = OutcomeCatalog.ExportNames(s.Categories, s.OutcomeGroup, s.OutcomeSub);
                var cells = new List<object>
                {
                    s.Id, Format.JalaliDate(DateOnly.FromDateTime(local)), local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                    DateTime.SpecifyKind(s.StartedUtc, DateTimeKind.Utc), s.EndedUtc is { } end ? DateTime.SpecifyKind(end, DateTimeKind.Utc) : null,
                    s.Minutes, s.SupportName, s.SupportUsername, s.GuestId, s.GuestName, s.CompanyName,
                    s.EndedUtc is not null ? Format.EndReason(s.EndReason) : Loc.T("Session_Running"), s.ChatCount
                };
                if (_ratingsVisible) cells.Add(s.Rating);
                // An outcome is localized only when a matching key exists; otherwise the raw code
                // is exported, including null or empty.
                var outcome = s.Outcome is not null && s.Outcome.Length > 0 && Loc.Has("Outcome_" + s.Outcome)
                    ? Loc.T("Outcome_" + s.Outcome)
                    : s.Outcome;
                cells.AddRange(new object[] { outcome, exportNames.Group, exportNames.Sub, s.PausedMinutes, s.Note });
                table.Add(cells.ToArray());
            }
            return table;
        }

        private void Row_Click(object sender, MouseButtonEventArgs e)
        {
            // The clicked element's Tag carries the row; clicks from anything else are ignored.
            if ((sender as FrameworkElement)?.Tag is not SessionListRow row) return;
            new SessionDetailWindow(_session, row.Dto.Id) { Owner = Window.GetWindow(this) }.Show();
        }

        /// <summary>
        /// Returns the selected item's string Tag, or null when nothing is selected or the Tag is
        /// not a string, which leaves that filter unset.
        /// </summary>
        internal static string FilterValue(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag as string;

        /// <summary>
        /// Tags "true" and "false" parse in any letter case; any other tag gives null, meaning no
        /// filter.
        /// </summary>
        internal static bool? BoolFilter(ComboBox box) =>
            bool.TryParse(FilterValue(box), out var value) ? value : null;
    }
}
