/*
 * Lets the user choose which guests a given support user can see, either all guests or only the
 * ticked ones. On window load it fetches every guest and that user's saved access, then builds one
 * GuestPick per guest, sorted by display name, with the saved ids already ticked. The search box
 * narrows only what the list shows and what the bulk tick and untick buttons touch. The count and
 * the save always read the full list. Save is enabled only after both load requests succeed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;
using DorvaVia.Core.Compat;

namespace DorvaVia.Client.Dialogs;

/// <summary>
/// تنظیم حضور مهمان — کدام مهمان‌ها را این کاربر پشتیبانی می‌بیند.
/// پیش‌فرض «همهٔ مهمان‌ها»؛ می‌توان محدود کرد
/// به فقط مهمانان نشان‌خورده.
/// </summary>
public partial class GuestAccessDialog : Window
{
    private readonly UserSession _session;
    private readonly SupportUserDto _user;
    /// <summary>
    /// Holds every guest regardless of the search text. Filtering builds new lists over it but
    /// never removes entries, so ticks survive changes to the search.
    /// </summary>
    private readonly List<GuestPick> _all = new();

    public GuestAccessDialog(UserSession session, SupportUserDto user)
    {
        InitializeComponent();
        _session = session;
        _user = user;
        TitleText.Text = Loc.T("Access_Title", user.DisplayName);
        // An ApiException during loading is caught inside LoadAsync and shown in the error bar, so
        // this async handler does not rethrow it.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var guests = await _session.Api.GetGuestsAsync();
            var access = await _session.Api.GetGuestAccessAsync(_user.Id);
            // Turning the ids into a set makes each guest's lookup constant time; any duplicate
            // ids collapse into one.
            var chosen = access.GuestIds.ToHashSet();
            _all.AddRange(guests
                .OrderBy(g => g.DisplayName)
                .Select(g => new GuestPick(g) { Selected = chosen.Contains(g.Id) }));
            (access.OnlySelected ? ScopeSelected : ScopeAll).IsChecked = true;
            // Setting the scope radio above raises Scope_Changed, which sets the panel's
            // visibility; this call then fills the list and the count.
            ApplyFilter();
            SaveButton.IsEnabled = true;
        }
        catch (ApiException ex)
        {
            ShowError(Loc.Api(ex));
        }
    }

    /// <summary>
    /// آنچه در فهرست و در «همه را برگزین» دیده می‌شود — همان فیلتر جستجوی
    /// فهرست. کادر تیک‌ها تغییر نمی‌کند: فیلتر نمایش است، وضع ذخیره‌شده نه.
    /// </summary>
    private IEnumerable<GuestPick> Shown()
    {
        // With empty or blank text the method returns _all itself, so every guest is shown.
        var text = IdText.Normalize(SearchBox.Text).Trim();
        if (text.Length == 0) return _all;
        return _all.Where(p => Matches(p.Guest, text));
    }

    // نام کاربری با و بدون فاصلهٔ میانی هم پیدا می‌شود.
    private static bool Matches(GuestDto g, string text)
    {
        // Only the username is also tried without spaces. For example, the search "ab cd" matches
        // the username "abcd" but not a display name "abcd".
        var compact = text.Replace(" ", "");
        return Has(g.Username, text)
               || (compact.Length > 0 && Has(g.Username, compact))
               || Has(g.DisplayName, text)
               || Has(g.CompanyName, text)
               || Has(g.Phone, text)
               || Has(g.Tags, text);
    }

    /// <summary>
    /// A null field never matches. Comparison is case-insensitive under the current culture.
    /// </summary>
    private static bool Has(string? value, string text)
        => value != null && value.Contains(text, System.StringComparison.CurrentCultureIgnoreCase);

    private void ApplyFilter()
    {
        // A fresh list is built on each keystroke, so the list always reflects the current text.
        GuestList.ItemsSource = Shown().ToList();
        UpdateCount();
    }

    private void UpdateCount()
        => CountText.Text = Loc.T("Access_Count", _all.Count(p => p.Selected), _all.Count);

    // ── eventها ───────────────────────────────────────────────────────────

    private void Scope_Changed(object sender, RoutedEventArgs e)
    {
        if (PickPanel == null) return; // هنگام همان InitializeComponent
        PickPanel.Visibility = ScopeSelected.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Before loading, _all is empty and LoadAsync applies the filter itself, so earlier text
        // changes are ignored.
        if (IsLoaded) ApplyFilter();
    }

    /// <summary>تیک‌زدن یک ردیف — فقط شمارنده، نه نمایش.</summary>
    private void Item_Changed(object sender, RoutedEventArgs e) => UpdateCount();

    private void SelectShown_Click(object sender, RoutedEventArgs e)
    {
        // Only the rows currently shown are ticked; ticks on hidden rows stay as they were.
        foreach (var p in Shown()) p.Selected = true;
        UpdateCount();
    }

    private void ClearShown_Click(object sender, RoutedEventArgs e)
    {
        foreach (var p in Shown()) p.Selected = false;
        UpdateCount();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Disabled so a second click cannot start a parallel save. It is re-enabled only on
        // failure, because on success setting DialogResult closes the window.
        SaveButton.IsEnabled = false;
        ErrorBar.Visibility = Visibility.Collapsed;
        try
        {
            // In the all-guests scope an empty id list is sent, and any ticks are dropped from the
            // save.
            var onlySelected = ScopeSelected.IsChecked == true;
            await _session.Api.SetGuestAccessAsync(
                _user.Id,
                new GuestAccessDto(onlySelected,
                    onlySelected
                        ? _all.Where(p => p.Selected).Select(p => p.Guest.Id).ToList()
                        : new List<int>()));
            DialogResult = true;
        }
        catch (ApiException ex)
        {
            ShowError(Loc.Api(ex));
            SaveButton.IsEnabled = true;
        }
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorBar.Visibility = Visibility.Visible;
    }

    private void Window_SourceInitialized(object? sender, System.EventArgs e)
        => DarkTitleBar.Apply(this);
}

/// <summary>
/// یک مهمان در فهرست تیک‌دار — جدا از خودِ <see cref="GuestDto"/> تا
/// کادر تیک دیتامدلِ اشتراک‌گذاری نشکند.
/// </summary>
public sealed class GuestPick : System.ComponentModel.INotifyPropertyChanged
{
    private bool _selected;

    public GuestPick(GuestDto guest)
    {
        Guest = guest;
        Name = guest.DisplayName;
        Detail = string.Join(" · ", new[]
        {
            Format.Id(guest.Username), guest.CompanyName, guest.Tags?.Replace(",", "، "),
        }.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    public GuestDto Guest { get; }
    public string Name { get; }
    public string Detail { get; }

    public bool Selected
    {
        get => _selected;
        set
        {
            // Raising the event only on a real change keeps the checkbox binding from re-reading
            // an unchanged value.
            if (_selected == value) return;
            _selected = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Selected)));
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
