using DorvaVia.Client.Compat;
using System.Windows;
using System.Windows.Media;

namespace DorvaVia.Client.Services;

/// <summary>
/// One guest machine as shown on the farm screen: its id (dashed form as typed), name, the
/// display id (send this one to the guest, it is what they see on their screen), a detail
/// line, a favorite star glyph, and which folder buttons apply. The id is kept for connecting
/// and adding to farm, which both work with the id as typed.
/// </summary>
public sealed record GuestItem(string Id, string Name, string FormattedId, string Detail,
    string StarGlyph, Brush StarBrush, string StarTip, bool CanConnect, bool CanRemove)
{
    /// <summary>Whether the connect button applies.</summary>
    public Visibility ConnectVisibility => CanConnect ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Whether the remove button applies.</summary>
    public Visibility RemoveVisibility => CanRemove ? Visibility.Visible : Visibility.Collapsed;
}
