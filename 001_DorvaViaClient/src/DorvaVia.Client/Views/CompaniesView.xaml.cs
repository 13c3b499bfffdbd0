/*
 * Fetches companies for a chosen period from the session's API, turns each into a display row,
 * filters those rows locally by search text, and opens dialogs to create, edit or delete a company
 * or manage its members, plus a separate window for its usage. Initialize must run first: until it
 * sets _session, refreshing and searching return early. _all holds the last fetched rows and feeds
 * both the search filter and the export. _version lets a refresh drop its result when a newer
 * refresh has started. CompanyRows builds a row's texts and usage percentage apart from the page's
 * controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;
using DorvaVia.Core.Compat;

namespace DorvaVia.Client.Views;

public partial class CompaniesView : UserControl, IPage
{
    /// <summary>
    /// Stays null until Initialize runs; RefreshAsync and the search and range handlers check it
    /// before doing any work.
    /// </summary>
    private UserSession _session = null!;
    /// <summary>
    /// A no-op by default so Fail can call it before Initialize; Fail only passes on 401 errors.
    /// </summary>
    private Action<ApiException> _apiError = _ => { };

    /// <summary>بازهٔ اندازه‌گیری استفاده.</summary>
    private string _range = "30";
    /// <summary>
    /// The full, unfiltered result of the last current refresh; the search filter and the export
    /// both read from it.
    /// </summary>
    private List<CompanyRow> _all = [];
    /// <summary>
    /// Each RefreshAsync call increments this, and a finished call applies its result only if no
    /// newer call has started since.
    /// </summary>
    private int _version;

    public CompaniesView() => InitializeComponent();

    public void Initialize(UserSession session, Action<ApiException> apiError)
    {
        _session = session;
        _apiError = apiError;
    }

    /// <summary>
    /// Each start is local midnight converted to UTC. A null end leaves the period open. "7" covers
    /// today plus the six days before it, and "30" today plus 29 days. Any other tag gets a fixed
    /// UTC start in 2000 and no end.
    /// </summary>
    private (DateTime From, DateTime? To) Period()
    {
        var today = DateTime.Today;
        return _range switch
        {
            "today" => (today.ToUniversalTime(), null),
            "yesterday" => (today.AddDays(-1).ToUniversalTime(), today.ToUniversalTime()),
            "7" => (today.AddDays(-6).ToUniversalTime(), null),
            "30" => (today.AddDays(-29).ToUniversalTime(), null),
            _ => (new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc), null),
        };
    }

    /// <summary>
    /// دریافت و نمایش.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (_session is null) return;
        // Example: switching the range twice quickly starts calls with version 1 and 2. When call
        // 1 returns, _version is 2, so its companies are dropped.
        var version = ++_version;
        ErrorBar.Visibility = Visibility.Collapsed;
        SetState(Loc.T("Loading"));
        try
        {
            var (from, to) = Period();
            var companies = await _session.Api.GetCompaniesAsync(from, to);
            // Checked after the await because another refresh may have started while this one was
            // waiting.
            if (version != _version) return;
            _all = [.. companies.Select(ToRow)];
            ApplyFilter();
        }
        catch (ApiException e)
        {
            // A stale failure is ignored too, so it cannot hide rows that a newer refresh loaded.
            // Exceptions other than ApiException are not caught here.
            if (version != _version) return;
            SetState("");
            // Clears the list so rows from an earlier period are not shown next to the error.
            List.ItemsSource = null;
            Fail(e);
        }
    }

    private CompanyRow ToRow(CompanyDto c)
    {
        double percent = CompanyRows.PercentUsed(c);
        // The danger colour needs a non-null remaining value at or below zero, so unlimited
        // companies never get it. Example: quota 100 and 85 used gives percent 85, which picks
        // WarningBrush. An unlimited company has percent 0 and gets TextBrush.
        string brush = c.RemainingMinutes is <= 0d ? "DangerBrush" : percent >= 80 ? "WarningBrush" : "TextBrush";
        string details = CompanyRows.Details(c);
        return new CompanyRow(
            c,
            c.Name,
            c.Note ?? "",
            Shown(!string.IsNullOrWhiteSpace(c.Note)),
            string.IsNullOrEmpty(c.CreatedBy) ? "" : Loc.T("Team_DefinedBy", c.CreatedBy),
            Shown(!string.IsNullOrEmpty(c.CreatedBy)),
            c.QuotaMinutes is { } quota ? Format.Minutes(quota) : Loc.T("Value_Unlimited"),
            Format.Minutes(c.UsedMinutes),
            c.RemainingMinutes is { } left ? Format.Minutes(left) : Loc.T("Value_Unlimited"),
            TryFindResource(brush) as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray,
            percent,
            Shown(c.QuotaMinutes is not null),
            CompanyRows.Status(c),
            Loc.T("Companies_Guests", c.GuestCount),
            CompanyRows.Period(c),
            details,
            Shown(details.Length > 0));
    }

    private static Visibility Shown(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>جست‌وجو: نام، یادداشت، جزئیات و ثبت‌کننده. بدون نیاز به برگشت به سرور.</summary>
    private void ApplyFilter()
    {
        // With empty search text, the list shows _all itself rather than a copy.
        var text = SearchBox.Text.Trim();
        var shown = text.Length == 0
            ? _all
            : _all.Where(r => Contains(r.Name, text) || Contains(r.Note, text) ||
                  Contains(r.Details, text) || Contains(r.Dto.CreatedBy, text)).ToList();
        List.ItemsSource = shown;
        // Separates "no companies at all" from "no companies match the search". The state line is
        // hidden when there are matches.
        SetState(_all.Count == 0 ? Loc.T("Empty_Companies")
            : shown.Count == 0 ? Loc.T("Empty_Search") : "");
    }

    /// <summary>
    /// Matching ignores case under the current culture, and a null field never matches.
    /// </summary>
    private static bool Contains(string? value, string text)
        => value is not null && value.Contains(text, StringComparison.CurrentCultureIgnoreCase);

    private void Search_Changed(object sender, TextChangedEventArgs e)
    { if (_session is not null && IsLoaded) ApplyFilter(); }

    private async void Range_Checked(object sender, RoutedEventArgs e)
    {
        // The button's Tag is the range key that Period reads.
        if (sender is not RadioButton { Tag: string tag }) return;
        // The range is stored even when the view is not ready, so a button checked during load
        // still sets the range used by the first refresh.
        _range = tag;
        if (IsLoaded && _session is not null) await RefreshAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void Fail(ApiException e)
    {
        // Only a 401 goes to the session callback, but the error bar is shown for every failure.
        if (e.Status == 401) _apiError(e);
        ErrorText.Text = Loc.Api(e);
        ErrorBar.Visibility = Visibility.Visible;
    }

    private void SetState(string text)
    {
        StateText.Text = text;
        StateText.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The window that hosts this view, used as the dialogs' owner; it is null when the view is not
    /// in a window.
    /// </summary>
    private Window? Owner => Window.GetWindow(this);

    /// <summary>
    /// A null company means a new one: then the phone, lock number and purchase date are required,
    /// while on edit they are prefilled and optional. The keys must match those that Request reads.
    /// The unlimited switch starts on when the quota is null.
    /// </summary>
    private List<FormField> Fields(CompanyDto? company) =>
    [
        new() { Key = "name", Label = Loc.T("Field_CompanyTitle"), Value = company?.Name ?? "",
            MaxLength = 100 },
        new() { Key = "phone", Label = Loc.T("Field_Phone"), Value = company?.Phone ?? "", Ltr = true,
            MaxLength = 32, Required = company is null },
        new() { Key = "lock", Label = Loc.T("Field_LockNumber"), Value = company?.LockNumber ?? "", Ltr = true,
            MaxLength = 64, Required = company is null,
            Hint = Loc.T("Field_CompanyDetails_Hint") },
        new() { Key = "lockType", Label = Loc.T("Field_LockType"), Value = company?.LockType ?? "",
            MaxLength = 64, Required = false },
        new() { Key = "taxpayers", Label = Loc.T("Field_TaxpayerCount"), Kind = FieldKind.Number,
            Value = company?.TaxpayerCount?.ToString() ?? "", Ltr = true, MaxLength = 7,
            Required = false, AllowZero = true },
        new() { Key = "purchase", Label = Loc.T("Field_PurchaseDate"), Kind = FieldKind.Date,
            Value = company?.PurchaseDate is { } d ? Format.Digits(Format.JalaliDate(d)) : "",
            Required = company is null, Hint = Loc.T("Field_PurchaseDate_Hint") },
        new() { Key = "quota", Label = Loc.T("Field_CompanyQuota"), Kind = FieldKind.Number,
            Value = company?.QuotaMinutes?.ToString() ?? "", Ltr = true, MaxLength = 7,
            Required = false },
        new() { Key = "unlimited", Label = Loc.T("Field_CompanyUnlimited"), Kind = FieldKind.Switch,
            Value = company?.QuotaMinutes == null ? "true" : "false" },
        new() { Key = "note", Label = Loc.T("Field_CompanyNote"), Value = company?.Note ?? "",
            MaxLength = 500, Required = false, Multiline = true },
    ];

    /// <summary>مقدار فرم به درخواست سرور. متنِ دلیل، آمادهٔ نمایش در سطر خطا.</summary>
    private static SaveCompanyRequest? Request(IReadOnlyDictionary<string, string> values, out string? problem)
    {
        // Turns the form values into a save request, or returns null with a message. An empty
        // purchase date is sent as an empty string. A taxpayer count that is empty or not an
        // integer is sent as -1.
        problem = null;
        string purchase = "";
        if (values["purchase"].Trim().Length > 0)
        {
            if (!Format.TryParseJalali(values["purchase"], out var date))
            {
                problem = Loc.T("Company_BadPurchaseDate");
                return null;
            }
            // Formats the date with the invariant culture, so it is written with the Gregorian
            // calendar and ASCII digits whatever the user's culture is.
            purchase = date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Example: the switch is off but the quota field is empty, so the company is still saved
        // as unlimited with a null quota.
        var unlimited = values["unlimited"] == "true" || values["quota"].Length == 0;
        return new SaveCompanyRequest(
            Name: values["name"],
            QuotaMinutes: unlimited ? null : int.Parse(values["quota"]),
            UnlimitedQuota: unlimited,
            Note: values["note"],
            Phone: values["phone"],
            LockNumber: values["lock"],
            PurchaseDate: purchase,
            LockType: values["lockType"],
            TaxpayerCount: int.TryParse(values["taxpayers"], out var count) ? count : -1);
    }

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        // The callback returns null on success, or a message for the dialog to show. The list
        // reloads only when ShowDialog returns true.
        var dialog = new FormDialog(Loc.T("Dialog_NewCompany"), Loc.T("Dialog_NewCompany_Hint"),
            Loc.T("Btn_Create"), Fields(null), async values =>
            {
                try
                {
                    var request = Request(values, out var problem);
                    // A form problem goes back to the dialog as a message, and no request reaches
                    // the server.
                    if (request is null) return problem;
                    await _session.Api.CreateCompanyAsync(request);
                    return null;
                }
                catch (ApiException ex) { return Loc.Api(ex); }
            })
        { Owner = Owner };
        if (dialog.ShowDialog() == true) await RefreshAsync();
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: CompanyRow row }) return;
        var dialog = new FormDialog(Loc.T("Dialog_EditCompany", row.Name), null, Loc.T("Btn_Save"),
            Fields(row.Dto), async values =>
            {
                try
                {
                    var request = Request(values, out var problem);
                    if (request is null) return problem;
                    // Updates the company by its Id from the fetched DTO, not by anything typed in
                    // the form.
                    await _session.Api.UpdateCompanyAsync(row.Dto.Id, request);
                    return null;
                }
                catch (ApiException ex) { return Loc.Api(ex); }
            })
        { Owner = Owner };
        if (dialog.ShowDialog() == true) await RefreshAsync();
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: CompanyRow row }) return;
        var dialog = new FormDialog(Loc.T("Dialog_DeleteCompany", row.Name), Loc.T("Dialog_DeleteCompany_Hint"),
            Loc.T("Btn_Delete"), [], async _ =>
            {
                try { await _session.Api.DeleteCompanyAsync(row.Dto.Id); return null; }
                catch (ApiException e) { return Loc.Api(e); }
            })
        { Owner = Owner };
        if (dialog.ShowDialog() == true) await RefreshAsync();
    }

    private void Usage_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: CompanyRow row }) return;
        // Opened without blocking, and the list is not refreshed when this window closes.
        new CompanyUsageWindow(_session, row.Dto) { Owner = Owner }.Show();
    }

    private async void Members_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: CompanyRow row }) return;
        var dialog = new CompanyMembersDialog(_session, row.Dto) { Owner = Owner };
        // Reloads the companies only when the members dialog returns true.
        if (dialog.ShowDialog() == true) await RefreshAsync();
    }

    /// <summary>خروجی جدول همهٔ شرکت‌ها، بدون در نظر گرفتن جست‌وجو.</summary>
    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        ErrorBar.Visibility = Visibility.Collapsed;
        // The export works on _all, so it does not depend on the search filter. With nothing
        // loaded, it stops after showing a message.
        if (_all.Count == 0)
        {
            StateText.Text = Loc.T("Export_Nothing");
            StateText.Visibility = Visibility.Visible;
            return;
        }
        var path = TableExport.AskPath("DorvaVia-companies");
        // A null path ends the export with nothing written.
        if (path is null) return;

        var sheet = new ExportTable(Loc.T("Exp_Sheet_Companies"),
        [
            Loc.T("Exp_CompanyName"), Loc.T("Exp_LockType"), Loc.T("Exp_Taxpayers"), Loc.T("Exp_CompanyPurchase"),
            Loc.T("Exp_CompanyQuota"), Loc.T("Exp_CompanyUsed"), Loc.T("Exp_CompanyLeft"), Loc.T("Exp_CompanyGuests"),
            Loc.T("Exp_Minutes"), Loc.T("Exp_SessionsCount"), Loc.T("Exp_Paused"), Loc.T("Exp_Offline"),
            Loc.T("Exp_Note"),
        ]);
        // Writes raw DTO values, not the formatted row strings. Only the purchase date is
        // converted, to a Jalali string.
        foreach (var c in _all.Select(r => r.Dto))
        {
            sheet.Add(c.Name, c.LockType, c.TaxpayerCount,
                c.PurchaseDate is { } d ? Format.JalaliDate(d) : "",
                c.QuotaMinutes, c.UsedMinutes, c.RemainingMinutes, c.GuestCount,
                c.PeriodMinutes, c.PeriodSessions, c.PeriodPausedMinutes, c.PeriodOfflineMinutes, c.Note);
        }

        try
        {
            await TableExport.SaveAsync(path, [sheet]);
            // The success message counts every company, because the export ignores the search
            // filter.
            StateText.Text = Loc.T("Offline_Exported", _all.Count, path);
            StateText.Visibility = Visibility.Visible;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorText.Text = Loc.T("Report_ExportFailed", ex.Message);
            ErrorBar.Visibility = Visibility.Visible;
        }
    }
}

/// <summary>The texts and the usage share of a company's row, apart from the page's controls.</summary>
internal static class CompanyRows
{
    /// <summary>Used minutes as a share of the quota, 0 to 100; 0 without a quota.</summary>
    internal static double PercentUsed(CompanyDto c) => c.QuotaMinutes switch
    {
        null => 0,
        <= 0 => c.UsedMinutes > 0 ? 100 : 0,
        { } quota => Math.Min(100, c.UsedMinutes / quota * 100),
    };

    /// <summary>
    /// When a quota is set but the remaining value is null, the status shows 0 remaining.
    /// </summary>
    internal static string Status(CompanyDto c) => c.QuotaMinutes is { } quota
        ? Loc.T("Companies_Status", Format.Minutes(c.UsedMinutes), Format.Minutes(quota), Format.Minutes(c.RemainingMinutes ?? 0))
        : Loc.T("Companies_Status_Unlimited", Format.Minutes(c.UsedMinutes));

    /// <summary>The chosen period: minutes and sessions, with paused and offline time when there is any.</summary>
    internal static string Period(CompanyDto c)
    {
        // Minutes and session count always appear. Paused and offline time are added only when
        // they are above zero, and all parts are joined with " · ".
        var parts = new List<string> { Format.Minutes(c.PeriodMinutes), Loc.T("Fmt_Sessions", c.PeriodSessions) };
        if (c.PeriodPausedMinutes > 0) parts.Add(Loc.T("Fmt_Wasted", Format.Minutes(c.PeriodPausedMinutes)));
        if (c.PeriodOfflineMinutes > 0) parts.Add(Loc.T("Fmt_Offline", Format.Minutes(c.PeriodOfflineMinutes)));
        return Loc.T("Companies_Period", string.Join(" · ", parts));
    }

    /// <summary>Phone, lock number and type, taxpayers and the Jalali purchase date, those that are set.</summary>
    internal static string Details(CompanyDto c)
    {
        // Blank text fields are dropped and the rest are trimmed. A taxpayer count of zero still
        // appears. When nothing is set the result is empty, which hides the details line through
        // Shown(details.Length > 0).
        var parts = new[] { c.Phone, c.LockNumber, c.LockType }.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).ToList();
        if (c.TaxpayerCount is { } taxpayers) parts.Add(Loc.T("Guests_Taxpayers", taxpayers));
        if (c.PurchaseDate is { } bought) parts.Add(Loc.T("Companies_Purchase", Format.JalaliDate(bought)));
        return string.Join(" · ", parts);
    }
}
