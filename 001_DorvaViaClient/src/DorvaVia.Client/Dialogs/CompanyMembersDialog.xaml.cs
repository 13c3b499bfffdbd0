using System.Windows;
using System.Windows.Controls;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;
using DorvaVia.Core.Compat;

namespace DorvaVia.Client.Dialogs;

/// <summary>
/// گزینش مشتریان یک شرکت.
/// </summary>
/// <remarks>
/// دکمهٔ گزینش همه/هیچ همگان را تغییر نمی‌دهد؛ تنها بر فهرست جستجوشده اثر می‌کند.
/// </remarks>
public partial class CompanyMembersDialog : Window
{
    private readonly UserSession _session;
    private readonly CompanyDto _company;
    /// <summary>
    /// Holds every guest with its selection. Filtering changes only what is shown, so ticks on
    /// hidden rows are kept and saved.
    /// </summary>
    private readonly List<GuestPick> _all = [];

    public CompanyMembersDialog(UserSession session, CompanyDto company)
    {
        InitializeComponent();
        _session = session;
        _company = company;
        TitleText.Text = Loc.T("Members_Title", company.Name);
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var guests = await _session.Api.GetGuestsAsync();
            var current = await _session.Api.GetCompanyMembersAsync(_company.Id);
            // Save sends only ids found in _all. A member id missing from the guest list is
            // dropped on save.
            var members = current.GuestIds.ToHashSet();

            // اعضای فعلی بالا می‌روند و سپس همه بر پایهٔ نام.
            _all.AddRange(guests
                .OrderByDescending(g => members.Contains(g.Id))
                .ThenBy(g => g.DisplayName)
                .Select(g => new GuestPick(g) { Selected = members.Contains(g.Id) }));

            ApplyFilter();
            // Save stays disabled until loading succeeds, so a failed load can never save an empty
            // selection.
            SaveButton.IsEnabled = true;
        }
        catch (ApiException e) { ShowError(Loc.Api(e)); }
    }

    private IEnumerable<GuestPick> Shown()
    {
        var text = IdText.Normalize(SearchBox.Text).Trim();
        // An empty search, after normalizing and trimming, shows every guest.
        if (text.Length == 0) return _all;
        return _all.Where(p => Matches(p.Guest, text));
    }

    /// <summary>
    /// جستجوی مشتری در میان ستون‌های روشنِ خودش.
    /// </summary>
    /// <remarks>
    /// نام کاربری یک بار با همان متن و یک بار با متنِ بی‌فاصله سنجیده می‌شود.
    /// </remarks>
    private static bool Matches(GuestDto g, string text)
    {
        // This lets a search with spaces still match a username written without them, e.g. "ab cd"
        // matches "abcd".
        var compact = text.Replace(" ", "");
        return Has(g.Username, text) || (compact.Length > 0 && Has(g.Username, compact))
               || Has(g.DisplayName, text) || Has(g.CompanyName, text)
               || Has(g.Phone, text) || Has(g.Tags, text);
    }

    private static bool Has(string? value, string text)
        => value is not null && value.Contains(text, StringComparison.CurrentCultureIgnoreCase);

    private void ApplyFilter()
    {
        GuestList.ItemsSource = Shown().ToList();
        UpdateCount();
    }

    private void UpdateCount()
    {
        // Counts selections across all guests, not just the shown ones. With 3 of 10 ticked and 2
        // shown, it still reads 3 of 10.
        var total = _all.Count(p => p.Selected);
        CountText.Text = Loc.T("Access_Count", total, _all.Count);
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // پیش از بارگذاری پنجره، فهرست هنوز آماده نیست.
        if (IsLoaded) ApplyFilter();
    }

    private void Item_Changed(object sender, RoutedEventArgs e) => UpdateCount();
    /// <summary>
    /// Select all and select none touch only the rows the current search shows.
    /// </summary>
    private void SelectShown_Click(object sender, RoutedEventArgs e) { foreach (var p in Shown()) p.Selected = true; UpdateCount(); }
    private void ClearShown_Click(object sender, RoutedEventArgs e) { foreach (var p in Shown()) p.Selected = false; UpdateCount(); }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while the request runs to prevent a second submit. It is re-enabled only on
        // failure, because success closes the dialog.
        SaveButton.IsEnabled = false;
        ErrorBar.Visibility = Visibility.Collapsed;
        try
        {
            await _session.Api.SetCompanyMembersAsync(_company.Id,
                new CompanyMembersDto(_all.Where(p => p.Selected).Select(p => p.Guest.Id).ToList()));
            DialogResult = true;
        }
        catch (ApiException ex) { ShowError(Loc.Api(ex)); SaveButton.IsEnabled = true; }
    }

    private void ShowError(string text) { ErrorText.Text = text; ErrorBar.Visibility = Visibility.Visible; }

    // برای آن‌که عنوان پنجره تیره شود باید پیش از پایان مقداردهی منبع اعمال شود.
    private void Window_SourceInitialized(object? sender, EventArgs e) => DarkTitleBar.Apply(this);
}
