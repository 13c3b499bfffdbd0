/*
 * Wraps a GuestDto as one row of the company picker, with a precomputed detail line and a search
 * string. The favorite flag is the only state that changes after construction.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Dialogs;

/// <summary>
/// یک مهمان در فهرستِ انتخابِ شرکت، با ستاره.
/// </summary>
public sealed class PickItem : INotifyPropertyChanged
{
    private bool _favorite;

    public PickItem(GuestDto guest, bool favorite)
    {
        _favorite = favorite;

        Guest = guest;
        Detail = string.Join(" · ", new[]
        {
            Format.Id(guest.Username), guest.CompanyName, guest.Phone,
        }.Where(part => !string.IsNullOrWhiteSpace(part)));
        // Null fields concatenate as empty text, so Haystack is never null. Because the fields are
        // joined with spaces, a query such as "x y" can match across two adjacent fields.
        Haystack =
            guest.Username + " " + guest.DisplayName + " " + guest.CompanyName + " "
            + guest.Phone + " " + guest.LockNumber + " " + guest.Tags;
    }

    public GuestDto Guest { get; }

    public string Value => Guest.Username;
    public string Name => Guest.DisplayName;
    public string Detail { get; }
    public string Haystack { get; }

    public bool IsFavorite
    {
        get => _favorite;
        set
        {
            if (_favorite == value) return;
            _favorite = value;
            // A null property name tells bindings that all properties changed, so the computed
            // star glyph, brush and tip refresh along with IsFavorite.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }
    }

    public string StarGlyph => IsFavorite ? "\uE735" : "\uE734";
    /// <summary>
    /// FindResource throws if the application resources lack either key.
    /// </summary>
    public Brush StarBrush => (Brush)Application.Current.FindResource(IsFavorite ? "WarningBrush" : "TextFaintBrush");
    public string StarTip => Loc.T(IsFavorite ? "Tip_RemoveFavorite" : "Tip_AddFavorite");

    /// <summary>آیا این کاربر می‌تواند ستاره بگذارد یا بردارد.</summary>
    public bool CanStar { get; init; }

    // بی‌اجازهٔ ستاره، دکمهٔ ستاره پنهان است.
    public Visibility StarVisibility => CanStar ? Visibility.Visible : Visibility.Collapsed;

    public event PropertyChangedEventHandler? PropertyChanged;
}
