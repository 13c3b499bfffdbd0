using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;
using DorvaVia.Core.Compat;

namespace DorvaVia.Client.Dialogs;

/// <summary>
/// کادر انتخاب شرکت مهمان با امکان جستجو.
/// مهمانان ستاره‌دار بالای فهرست می‌آیند.
/// </summary>
public partial class GuestCompanyPickerDialog : Window
{
    private readonly UserSession _session;
    private readonly List<PickItem> _all = new();
    private bool _onlyStarred;

    /// <summary>نام کاربریِ مهمانِ انتخاب‌شده، یا null اگر چیزی انتخاب نشود.</summary>
    public string? Chosen { get; private set; }

    /// <summary>مهمان متناظرِ <see cref="Chosen"/>.</summary>
    public GuestDto? ChosenGuest { get; private set; }

    /// <summary>
    /// کادر را باز می‌کند و مهمانِ انتخاب‌شده را برمی‌گرداند، یا null اگر لغو شود.
    /// </summary>
    public static GuestDto? Pick(UserSession session, Window owner)
    {
        // Owner is set before ShowDialog so the dialog opens over that window.
        var dialog = new GuestCompanyPickerDialog(session) { Owner = owner };
        // ChosenGuest is returned only when Select_Click set DialogResult; closing in any other
        // way gives null.
        return dialog.ShowDialog() == true ? dialog.ChosenGuest : null;
    }

    public GuestCompanyPickerDialog(UserSession session)
    {
        InitializeComponent();
        _session = session;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var guests = await _session.Api.GetGuestsAsync();
            // ستاره‌دارها فقط برای پشتیبان.
            var starred = _session.IsSupport
                ? (await _session.Api.GetFavoriteGuestsAsync()).Select(f => f.GuestUserId).ToHashSet()
                : new HashSet<int>();

            _all.AddRange(guests.Select(g => new PickItem(g, starred.Contains(g.Id))
            {
                CanStar = _session.IsSupport
            }));
            ApplyFilter();
        }
        catch (ApiException ex)
        {
            Fail(ex);
        }
    }

    private void Fail(ApiException e)
    {
        // 404 and 405 get a message about the server being older than the client, not the generic
        // API error.
        ErrorText.Text = e.Status is 404 or 405
            ? Loc.T("Fav_ApiOutdated")
            : Loc.Api(e);
        ErrorBar.Visibility = Visibility.Visible;
    }

    private IEnumerable<PickItem> Shown()
    {
        var text = IdText.Normalize(SearchBox.Text).Trim();
        // جستجوی بی‌فاصله هم، تا متنِ فاصله‌دار به شکلِ پیوستهٔ آن برسد.
        var compact = text.Replace(" ", "");

        // The starred filter runs before the text match; the compact form lets "ali reza" find
        // "alireza".
        return _all
            .Where(p => !_onlyStarred || p.IsFavorite)
            .Where(p => text.Length == 0 || Has(p.Haystack, text)
                        || (compact.Length > 0 && Has(p.Haystack, compact)))
            // ستاره‌دارها بالا می‌مانند و بقیه زیر آنها به ترتیب الفبا.
            .OrderByDescending(p => p.IsFavorite)
            .ThenBy(p => p.Name, System.StringComparer.CurrentCulture);
    }

    private static bool Has(string value, string text)
        => value.Contains(text, System.StringComparison.CurrentCultureIgnoreCase);

    private void ApplyFilter()
    {
        var shown = Shown().ToList();
        PickList.ItemsSource = shown;
        CountText.Text = Loc.T("Picker_Count", shown.Count, _all.Count);
    }

    private void Kind_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.RadioButton { Tag: string kind }) return;
        // Any Tag other than "starred" means all guests.
        _onlyStarred = kind == "starred";
        // Checked can fire during InitializeComponent, before SearchBox and _all are ready.
        if (IsLoaded) ApplyFilter();
    }

    private void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (IsLoaded) ApplyFilter();
    }

    /// <summary>گذاشتن یا برداشتن ستاره روی یک مهمان.</summary>
    private async void Star_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // کلیکِ ستاره نباید ردیف را «انتخاب» کند
        if (sender is not FrameworkElement { Tag: PickItem item }) return;

        ErrorBar.Visibility = Visibility.Collapsed;
        try
        {
            // Removing uses the guest Id, but adding uses the username (Value).
            if (item.IsFavorite)
                await _session.Api.RemoveFavoriteGuestAsync(item.Guest.Id);
            else
                await _session.Api.AddFavoriteGuestAsync(item.Value);

            // The star flips only after the server call succeeds; on failure it stays as it was.
            item.IsFavorite = !item.IsFavorite;
        }
        catch (ApiException ex)
        {
            Fail(ex);
            return;
        }

        // فهرست دوباره چیده می‌شود؛ ردیفِ انتخاب‌شده همان می‌ماند.
        var keep = PickList.SelectedItem as PickItem;
        // A new ItemsSource clears the selection, so it is restored afterwards; a row hidden by
        // the filter is not reselected.
        ApplyFilter();
        PickList.SelectedItem = keep;
    }

    private void Pick_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        SelectButton.IsEnabled = PickList.SelectedItem is PickItem;
    }

    /// <summary>دوبار کلیک روی ردیف = همان «انتخاب».</summary>
    private void Pick_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // کلیکِ ستاره هم همین رخداد را می‌زند؛ نباید آن را «انتخاب» تلقی کرد.
        if (e.OriginalSource is DependencyObject origin && FindParent<System.Windows.Controls.Button>(origin) != null)
            return;
        if (PickList.SelectedItem is PickItem) Select_Click(sender, e);
    }

    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        // The walk includes the start element itself.
        for (var p = child; p != null; p = System.Windows.Media.VisualTreeHelper.GetParent(p))
            if (p is T t) return t;
        return null;
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        if (PickList.SelectedItem is not PickItem item) return;
        Chosen = item.Value;
        ChosenGuest = item.Guest;
        DialogResult = true;
    }

    private void Window_SourceInitialized(object? sender, System.EventArgs e)
        => DarkTitleBar.Apply(this);
}
