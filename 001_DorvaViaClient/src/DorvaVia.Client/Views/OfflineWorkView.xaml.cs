/*
 * Shows the offline work log and report for support staff. Admins see every support user's
 * entries, with a filter by support user. RefreshAsync is the central loader: range buttons, the
 * support filter, the debounced search box and every dialog that saves, edits or deletes call it.
 * For support users, an OfflineTimer passed to Initialize drives a timer bar. Stopping the timer
 * opens a prefilled form that posts the entry and then clears the timer. Initialize must run
 * before any refresh, because every API call goes through _session.
 */
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;
using static DorvaVia.Client.Views.OfflineRows;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DorvaVia.Client.Views;

/// <summary>گزارش کار آفلاین پشتیبان‌ها.</summary>
public partial class OfflineWorkView : UserControl, IPage
{
    /// <summary>
    /// Stays null until Initialize runs, and RefreshAsync returns without doing anything until
    /// then.
    /// </summary>
    private UserSession? _session;
    /// <summary>
    /// Starts as a no-op so handlers that forward 401 errors are harmless before Initialize
    /// supplies the real callback.
    /// </summary>
    private Action<ApiException> _apiError = _ => { };

    /// <summary>تایمر جلسهٔ پشتیبان — فقط برای پشتیبان؛ ادمین اینجا ثبت نمی‌کند.</summary>
    private OfflineTimer? _timer;

    private static readonly TimeSpan SearchDelay = TimeSpan.FromMilliseconds(350);
    /// <summary>
    /// Debounces the search box: each key press restarts this 350 ms timer, so one refresh runs
    /// after typing pauses.
    /// </summary>
    private readonly DispatcherTimer _searchTimer = new() { Interval = SearchDelay };
    /// <summary>
    /// Set while RefreshAsync fills the support combo box, so the selection changes it makes do not
    /// start a nested refresh through Support_Changed.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// Incremented by each RefreshAsync call; a call whose number is no longer current drops its
    /// results, so only the latest request updates the page.
    /// </summary>
    private int _version;

    /// <summary>
    /// Holds the Tag of the checked range button ("today", "yesterday", "7", "30"); Period treats
    /// any other value as all time.
    /// </summary>
    private string _range = "30";
    /// <summary>
    /// The rows from the most recent successful load; Export_Click writes exactly these rows, not a
    /// fresh query.
    /// </summary>
    private List<OfflineWorkItemDto> _items = [];

    public OfflineWorkView()
    {
        InitializeComponent();
        // Stopping the timer before awaiting keeps it a one-shot tick per pause in typing.
        _searchTimer.Tick += async (_, _) => { _searchTimer.Stop(); await RefreshAsync(); };
    }

    public void Initialize(UserSession session, Action<ApiException> apiError, OfflineTimer? timer = null)
    {
        _session = session;
        _apiError = apiError;
        // Admins never get a timer, so every later `_timer != null` check also means the user is
        // support.
        _timer = session.IsSupport ? timer : null;

        // پشتیبان جلسه را همان‌جا با تایمر شروع می‌کند؛ ادمین فقط گزارش می‌بیند.
        ManualButton.Visibility = session.IsSupport ? Visibility.Visible : Visibility.Collapsed;
        SupportFilter.Visibility = session.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        SubtitleText.Text = Loc.T(session.IsAdmin ? "Offline_Subtitle_Admin" : "Offline_Subtitle_Support");

        if (_timer != null)
        {
            // Changed redraws the whole bar while Ticked only updates the clock text; both are
            // attached only when a timer exists.
            _timer.Changed += ShowTimer;
            _timer.Ticked += TickTimer;
        }
        // Runs once right away so the bar and the Add button match a timer that may already be
        // running when the page opens.
        ShowTimer();
    }

    // ---------------- تایمر ----------------

    private void ShowTimer()
    {
        // A missing timer counts as not running, which hides the bar and stops the dot's
        // animation.
        bool running = _timer?.IsRunning == true;

        // نبودن تایمر فعال پیش‌شرط است؛ فقط همان‌جا دیده می‌شود که واقعاً ثبت کار پشتیبان معنا دارد.
        AddButton.Visibility = _session?.IsSupport == true && !running ? Visibility.Visible : Visibility.Collapsed;
        TimerBar.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        // Passing false hands BeginAnimation a null animation, which removes the pulsing from the
        // dot.
        Blink(TimerDot, running);

        var state = _timer?.State;
        // With no state there is nothing to show in the title, hint or clock, so the texts keep
        // their previous values.
        if (state == null)
        {
            return;
        }

        TimerTitle.Text = Loc.T("Offline_Timer_Title", $"{state.GuestName} ({Format.Id(state.GuestId)})");
        TimerHint.Text = Loc.T("Offline_Timer_Hint", Format.DateTimeLocal(state.StartedUtc));
        TickTimer();
    }

    private void TickTimer()
    {
        if (_timer == null || !_timer.IsRunning)
        {
            return;
        }

        TimeSpan elapsed = _timer.Elapsed;
        // Hours come from TotalHours, so they do not wrap at a day. For example, 26 h 5 m 9 s
        // shows as "26:05:09".
        TimerClock.Text = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    }

    /// <summary>نقطهٔ تپنده وقتی تایمر فعال است.</summary>
    private static void Blink(UIElement element, bool on)
        => element.BeginAnimation(UIElement.OpacityProperty, on
            ? new System.Windows.Media.Animation.DoubleAnimation(1, 0.25, TimeSpan.FromMilliseconds(550))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            }
            : null);

    /// <summary>مهمان را با نام کاربری دقیق از لیست مهمانان پیدا می‌کند.</summary>
    private async Task<GuestDto?> FindGuestAsync(string id)
    {
        // The typed id is normalized and then compared case-insensitively with each guest's
        // Username; the full guest list is fetched on every call, and no match yields null.
        var wanted = IdText.Normalize(id);
        return (await _session!.Api.GetGuestsAsync()).FirstOrDefault(g
            => string.Equals(g.Username, wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>جستجو با تأخیر کوتاه پس از تایپ اجرا می‌شود.</summary>
    private void Search_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Stop before Start resets the interval, so only the last key press within 350 ms leads to
        // a refresh.
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private void Add_Click(object? sender, RoutedEventArgs e)
    {
        // Blocks a second start while a session is running, and blocks admins, who have no timer.
        if (_timer == null || _timer.IsRunning)
        {
            return;
        }

        // مهمان با انتخاب از لیست مهمانان پر می‌شود.
        var dialog = new FormDialog(Loc.T("Offline_Start_Title"), Loc.T("Offline_Start_Hint"), Loc.T("Btn_OfflineStart"),
            [
                new FormField { Key = "guest", Label = Loc.T("Offline_Field_Guest"), Ltr = true, MaxLength = 64, Pick = PickGuest },
                new FormField { Key = "note", Label = Loc.T("Offline_Field_Note"), Required = false, MaxLength = 500 }
            ],
            Start)
        {
            Owner = Owner
        };
        dialog.ShowDialog();

        // The dialog callback returns null after the timer starts, and otherwise a localized
        // message for the form.
        async Task<string?> Start(IReadOnlyDictionary<string, string> values)
        {
            try
            {
                // The picker fills in a username, but a typed value also works because
                // FindGuestAsync matches usernames case-insensitively.
                var guest = await FindGuestAsync(values["guest"]);
                if (guest == null)
                {
                    return Loc.T("Api_guest_not_found");
                }

                // The timer keeps the guest's canonical Username and DisplayName rather than the
                // raw text typed into the form.
                _timer.Start(guest.Username, guest.DisplayName, values["note"]);
                return null;
            }
            catch (ApiException ex)
            {
                // Only 401 is passed to the page-level error handler; the message is still
                // returned so the form shows it.
                if (ex.Status == 401) { _apiError(ex); }
                return Loc.Api(ex);
            }
        }
    }

    private async void TimerStop_Click(object? sender, RoutedEventArgs e)
    {
        if (_timer?.State is not { } state)
        {
            return;
        }
        // Read once so the minutes field shows the elapsed time at the moment Stop was pressed,
        // not when Save is pressed.
        int minutes = _timer.Minutes; // مقدار پیش‌فرض فرم، پیش از باز شدن آن خوانده می‌شود.

        var dialog = new FormDialog(Loc.T("Offline_Stop_Title"),
            Loc.T(_timer.RanTooLong ? "Offline_Stop_TooLong" : "Offline_Stop_Hint", Format.Minutes(_timer.Elapsed.TotalMinutes)),
            Loc.T("Btn_Save"),
            [
                new FormField { Key = "guest", Label = Loc.T("Offline_Field_Guest"), Ltr = true, MaxLength = 64, Value = state.GuestId, Pick = PickGuest },
                new FormField { Key = "minutes", Label = Loc.T("Offline_Field_Minutes"), Kind = FieldKind.Number, Ltr = true, MaxLength = 3, Value = minutes.ToString(CultureInfo.InvariantCulture) },
                new FormField { Key = "note", Label = Loc.T("Offline_Field_Note"), Required = false, MaxLength = 500, Value = state.Note }
            ],
            async values =>
            {
                try
                {
                    // The entry keeps the timer's StartedUtc as its work time, while guest,
                    // minutes and note come from the edited form.
                    await _session!.Api.CreateOfflineWorkAsync(new CreateOfflineWorkRequest(values["guest"],
                        int.Parse(values["minutes"], CultureInfo.InvariantCulture), state.StartedUtc, values["note"]));
                    // The timer is cleared only after the server accepts the entry, so a failed
                    // save leaves the session running and it can be retried.
                    _timer.Clear();
                    return null;
                }
                catch (ApiException ex)
                {
                    if (ex.Status == 401) { _apiError(ex); }
                    return Loc.Api(ex);
                }
            })
        {
            Owner = Owner
        };

        // A cancelled dialog returns without refreshing, and the timer keeps running.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await RefreshAsync();
    }

    private void TimerDiscard_Click(object? sender, RoutedEventArgs e)
    {
        if (_timer == null || !_timer.IsRunning)
        {
            return;
        }

        // An empty field list makes this a plain confirmation; confirming clears the timer without
        // posting anything.
        var dialog = new FormDialog(Loc.T("Offline_Discard_Title"), Loc.T("Offline_Discard_Hint"), Loc.T("Btn_OfflineDiscard"),
            [],
            _ =>
            {
                _timer.Clear();
                return Task.FromResult<string?>(null);
            })
        {
            Owner = Owner
        };
        dialog.ShowDialog();
    }

    // ---------------- بازه و تاریخ ----------------

    private Window Owner => Window.GetWindow(this)!;

    /// <summary>بازهٔ انتخابی — بدون پایان یعنی تا اکنون (به UTC برای سرور).</summary>
    private (DateTimeOffset? From, DateTimeOffset? To) Period()
    {
        // Ranges start at local midnight converted to UTC. For example, at UTC+03:30 today's
        // midnight becomes 20:30 UTC of the previous day, and "7" starts six days before today, so
        // today is included.
        DateTime today = DateTime.Today;
        return _range switch
        {
            "today" => (new DateTimeOffset(today.ToUniversalTime()), null),
            "yesterday" => (new DateTimeOffset(today.AddDays(-1).ToUniversalTime()), new DateTimeOffset(today.ToUniversalTime())),
            "7" => (new DateTimeOffset(today.AddDays(-6).ToUniversalTime()), null),
            "30" => (new DateTimeOffset(today.AddDays(-29).ToUniversalTime()), null),
            _ => (new DateTimeOffset(new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)), null)
        };
    }

    /// <summary>
    /// The "All supports" entry has the key "", which fails to parse and gives null, meaning no
    /// support filter.
    /// </summary>
    private int? SelectedSupport() => int.TryParse(SupportBox.SelectedValue as string, out int id) ? id : null;

    // ---------------- بارگیری ----------------

    public async Task RefreshAsync()
    {
        if (_session == null)
        {
            return;
        }

        // Taken before the first await, so a newer call started while this one waits makes this
        // call's results stale.
        int version = ++_version;
        ErrorBar.Visibility = Visibility.Collapsed;
        StateText.Text = Loc.T("Loading");

        try
        {
            // The admin support list is loaded only once, on the first refresh where ItemsSource
            // is still null.
            if (_session.IsAdmin && SupportBox.ItemsSource == null)
            {
                var supports = await _session.Api.GetSupportUsersAsync();
                _suppress = true;
                List<Choice> options =
                [
                    new("", Loc.T("Report_AllSupports"))
                ];
                // Keys are ids as invariant strings, which SelectedSupport parses back into an
                // int.
                options.AddRange(supports.Select(u => new Choice(u.Id.ToString(CultureInfo.InvariantCulture), u.DisplayName)));
                SupportBox.ItemsSource = options;
                SupportBox.SelectedValuePath = nameof(Choice.Key);
                // Selecting "" chooses the all-supports option before _suppress is cleared.
                SupportBox.SelectedValue = "";
                _suppress = false;
            }

            var (from, to) = Period();
            // Support users get no filter parameter; which rows they receive is left to the
            // server.
            int? support = _session.IsAdmin ? SelectedSupport() : null;
            // The report gets the local UTC offset in minutes; at UTC+03:30 this is 210.
            int offset = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;

            Task<OfflineWorkListDto> list = _session.Api.GetOfflineWorkAsync(from, to, support, text: SearchBox.Text);
            Task<OfflineWorkReport> report = _session.Api.GetOfflineWorkReportAsync(from, to, support, offset);
            // The list and the report are requested together, and the page updates only after both
            // finish; a failure in either goes to the catch block.
            await Task.WhenAll(list, report);

            // A newer refresh has started, so these results are dropped to avoid overwriting it.
            if (version != _version)
            {
                return;
            }

            _items = list.Result.Items;
            OfflineWorkReport total = report.Result;

            StatOffline.Text = Format.Minutes(total.TotalOfflineMinutes);
            StatEntries.Text = total.TotalEntries.ToString(CultureInfo.InvariantCulture);
            StatLive.Text = Format.Minutes(total.TotalLiveMinutes);
            // The total is computed here as offline plus live minutes, not read from the report.
            StatTotal.Text = Format.Minutes(total.TotalOfflineMinutes + total.TotalLiveMinutes);

            Supports.ItemsSource = OfflineSupportLines(total);

            List.ItemsSource = _items.Select(ToLine).ToList();

            TruncatedText.Text = Loc.T("Offline_Truncated", list.Result.Limit);
            // The limit text is always set, but it shows only when the server says the list was
            // cut short.
            TruncatedText.Visibility = list.Result.Truncated ? Visibility.Visible : Visibility.Collapsed;
            StateText.Text = _items.Count == 0 ? Loc.T("Offline_None") : "";
        }
        catch (ApiException ex)
        {
            // Errors from a stale request are ignored just like its results.
            if (version != _version)
            {
                return;
            }
            StateText.Text = "";
            if (ex.Status == 401) { _apiError(ex); }
            // 404 and 405 are shown as a server that lacks the offline endpoints, not as an
            // ordinary API error.
            ErrorText.Text = ex.Status is 404 or 405 ? Loc.T("Offline_ApiOutdated") : Loc.Api(ex);
            ErrorBar.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Turns one entry into a display row with formatted time, guest and minutes.
    /// </summary>
    private OfflineLine ToLine(OfflineWorkItemDto w)
    {
        // A row belongs to the user when its SupportUserId equals the session user's id.
        bool own = w.SupportUserId == _session!.User.Id;
        // ادمین هر ردیف را ویرایش/حذف می‌کند، پشتیبان فقط ردیف‌های خودش را
        bool mutable = own || _session.IsAdmin;
        // Both action visibilities follow the same mutable flag, while OwnVisibility marks only
        // the user's own rows.
        return new OfflineLine(w,
            Format.DateTimeLocal(w.WorkedUtc),
            w.SupportName,
            $"{w.GuestName} ({Format.Id(w.GuestId)})",
            Format.Minutes(w.Minutes),
            w.Note ?? "",
            mutable ? Visibility.Visible : Visibility.Collapsed,
            mutable ? Visibility.Visible : Visibility.Collapsed)
        { OwnVisibility = own ? Visibility.Visible : Visibility.Collapsed };
    }

    private async void Refresh_Click(object? sender, RoutedEventArgs e) => await RefreshAsync();

    /// <summary>
    /// The IsLoaded check keeps selection changes made while the page is still loading from
    /// starting a refresh.
    /// </summary>
    private async void Support_Changed(object? sender, SelectionChangedEventArgs e) { if (!_suppress && IsLoaded) await RefreshAsync(); }

    private async void Range_Checked(object? sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string range })
        {
            _range = range;
            // A range button can be checked before the page is loaded or initialized, so only
            // _range is stored then, and the next refresh uses it.
            if (IsLoaded && _session != null)
            {
                await RefreshAsync();
            }
        }
    }

    /// <summary>
    /// مهمان از انتخابگر مهمان برگزیده می‌شود؛ ثبت با نام کاربری انجام می‌گیرد، نه عنوانی که ممکن است بعداً عوض شود.
    /// </summary>
    private string? PickGuest(Window owner)
        => GuestCompanyPickerDialog.Pick(_session!, owner)?.Username;

    private async void PickList_Click(object? sender, RoutedEventArgs e)
    {
        // Fills the search box with the picked guest's username instead of opening a form.
        var chosen = PickGuest(Owner ?? Application.Current.MainWindow);
        if (chosen == null)
        {
            return;
        }

        // Stops any pending debounced search, so the refresh below is the only one.
        _searchTimer.Stop();
        SearchBox.Text = chosen;
        await RefreshAsync();
    }

    /// <summary>تاریخ فرم به تقویم شمسی؛ خالی یعنی بدون تاریخ.</summary>
    private static bool TryWorkedUtc(string text, out DateTime? utc)
    {
        // Blank text counts as a valid date with no value, so the request carries a null work
        // time.
        utc = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        // Accepts "/", "-" or "." as separators after normalization; for example "1403/5/12" gives
        // year 1403, month 5, day 12.
        string[] parts = IdText.Normalize(text).Split(['/', '-', '.'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3 || !int.TryParse(parts[0], out int year) || !int.TryParse(parts[1], out int month)
            || !int.TryParse(parts[2], out int day))
        {
            return false;
        }

        try
        {
            // Out-of-range Persian dates such as month 13 make ToDateTime throw, and the catch
            // below turns that into false.
            DateTime local = new PersianCalendar().ToDateTime(year, month, day, 12, 0, 0, 0);
            // روز جاری = همین لحظه؛ روزهای دیگر = ظهر همان روز
            utc = local.Date == DateTime.Today ? DateTime.UtcNow : DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false; // تاریخ نامعتبر
        }
    }

    /// <summary>
    /// The same Jalali format as the date field, so the default value passes TryWorkedUtc.
    /// </summary>
    private static string TodayJalali() => Format.Digits(Format.JalaliDate(DateOnly.FromDateTime(DateTime.Today)));

    /// <summary>«ثبت دستی» — برای کارهایی که با تایمر شمرده نشده‌اند.</summary>
    private async void AddManual_Click(object? sender, RoutedEventArgs e)
    {
        var dialog = new FormDialog(Loc.T("Offline_Add_Title"), Loc.T("Offline_Add_Hint"), Loc.T("Btn_Save"),
            [
                new FormField { Key = "guest", Label = Loc.T("Offline_Field_Guest"), Ltr = true, MaxLength = 64, Pick = PickGuest },
                new FormField { Key = "minutes", Label = Loc.T("Offline_Field_Minutes"), Kind = FieldKind.Number, Ltr = true, MaxLength = 3 },
                new FormField { Key = "date", Label = Loc.T("Offline_Field_Date"), Ltr = true, Required = false, MaxLength = 10, Value = TodayJalali() },
                new FormField { Key = "note", Label = Loc.T("Offline_Field_Note"), Required = false, MaxLength = 500 }
            ],
            async values =>
            {
                // An unreadable date keeps the dialog open with an error and sends no request.
                if (!TryWorkedUtc(values["date"], out DateTime? utc))
                {
                    return Loc.T("Filter_BadDate", Loc.T("Offline_Field_Date"));
                }

                try
                {
                    // ثبت دستی از توقف تایمر مستقل است: همزمان می‌تواند تایمر فعال هم باشد
                    await _session!.Api.CreateOfflineWorkAsync(new CreateOfflineWorkRequest(values["guest"],
                        int.Parse(values["minutes"], CultureInfo.InvariantCulture), utc, values["note"]));
                    return null;
                }
                catch (ApiException ex)
                {
                    return Loc.Api(ex);
                }
            })
        {
            Owner = Owner
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await RefreshAsync();
    }

    // ---------------- ویرایش و حذف ----------------

    private async void Edit_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: OfflineLine line })
        {
            return;
        }

        OfflineWorkItemDto w = line.Dto;
        // Minutes, date and note are prefilled from the entry, with the date taken as the local
        // calendar day of WorkedUtc.
        var dialog = new FormDialog(Loc.T("Offline_Edit_Title", w.GuestName), null, Loc.T("Btn_Save"),
            [
                new FormField { Key = "minutes", Label = Loc.T("Offline_Field_Minutes"), Kind = FieldKind.Number, Ltr = true, MaxLength = 3, Value = w.Minutes.ToString(CultureInfo.InvariantCulture) },
                new FormField { Key = "date", Label = Loc.T("Offline_Field_Date"), Ltr = true, Required = false, MaxLength = 10,
                    Value = Format.Digits(Format.JalaliDate(DateOnly.FromDateTime(DateTime.SpecifyKind(w.WorkedUtc, DateTimeKind.Utc).ToLocalTime()))) },
                new FormField { Key = "note", Label = Loc.T("Offline_Field_Note"), Required = false, MaxLength = 500, Value = w.Note ?? "" }
            ],
            async values =>
            {
                // Because TryWorkedUtc sends noon for any past day, saving an unchanged past date
                // stores noon of that day rather than the entry's original time.
                if (!TryWorkedUtc(values["date"], out DateTime? utc))
                {
                    return Loc.T("Filter_BadDate", Loc.T("Offline_Field_Date"));
                }

                try
                {
                    // فقط این سه فیلد قابل تغییرند؛ مهمان عوض نمی‌شود
                    await _session!.Api.UpdateOfflineWorkAsync(w.Id, new UpdateOfflineWorkRequest(
                        int.Parse(values["minutes"], CultureInfo.InvariantCulture), utc, values["note"]));
                    return null;
                }
                catch (ApiException ex)
                {
                    return Loc.Api(ex);
                }
            })
        {
            Owner = Owner
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await RefreshAsync();
    }

    private async void Delete_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: OfflineLine line })
        {
            return;
        }

        OfflineWorkItemDto w = line.Dto;
        // Confirmation only; the hint shows the guest and minutes of the entry being deleted.
        var dialog = new FormDialog(Loc.T("Offline_Delete_Title"), Loc.T("Offline_Delete_Hint", w.GuestName, Format.Minutes(w.Minutes)),
            Loc.T("Btn_Delete"),
            [],
            async _ =>
            {
                try
                {
                    // Deletes by the id captured from the row's Tag when the button was clicked.
                    await _session!.Api.DeleteOfflineWorkAsync(w.Id);
                    return null;
                }
                catch (ApiException ex)
                {
                    return Loc.Api(ex);
                }
            })
        {
            Owner = Owner
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        await RefreshAsync();
    }

    // ---------------- خروجی ----------------

    private async void Export_Click(object? sender, RoutedEventArgs e)
    {
        // Hides any old error before a new export attempt.
        ErrorBar.Visibility = Visibility.Collapsed;

        // چیزی برای خروجی نیست؛ پیام در نوار وضعیت نمایش داده می‌شود.
        if (_items.Count == 0)
        {
            // An empty list only puts a message in the status text and never asks for a file path.
            StateText.Text = Loc.T("Export_Nothing");
            return;
        }

        // A null path means the user cancelled the file prompt, so nothing is written.
        var path = TableExport.AskPath("DorvaVia-offline");
        if (path == null)
        {
            return;
        }

        try
        {
            // Writes one table built from _items, so the file matches the rows from the last
            // successful load.
            await TableExport.SaveAsync(path, [OfflineExport.Table(Loc.T("Nav_Offline"), _items)]);
            StateText.Text = Loc.T("Offline_Exported", _items.Count, path);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorText.Text = Loc.T("Report_ExportFailed", ex.Message);
            ErrorBar.Visibility = Visibility.Visible;
        }
    }
}

/// <summary>The per-support table of the offline work report, apart from the page's controls.</summary>
internal static class OfflineRows
{
    /// <summary>One line per support, with their first three guests.</summary>
    internal static List<OfflineSupportLine> OfflineSupportLines(OfflineWorkReport total) =>
        total.Supports.Select(s => new OfflineSupportLine(
                $"{s.SupportName} ({s.SupportUsername})", Format.Minutes(s.OfflineMinutes), Format.Minutes(s.LiveMinutes),
                s.Entries.ToString(CultureInfo.InvariantCulture), string.Join("، ", s.Guests.Take(3).Select(g => $"{g.GuestName} {Format.Minutes(g.Minutes)}")))).ToList();
}
