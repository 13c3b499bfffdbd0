/*
 * Immutable records hold the data for a management view: cards with lines of rows, score rows per
 * name, and chart tiles that wrap a UI element. Cards and charts derive their hint visibility, pin
 * glyph and localized pin tooltip from Hint and Pinned.
 */
using System.Collections.Generic;
using System.Windows;

namespace DorvaVia.Client.Views;

public sealed record MgmtCard(string Id, string Title, string Hint, List<MgmtLine> Rows, bool Pinned)
{
    /// <summary>
    /// Hint must be non-null because its Length is read. An empty Hint collapses the hint element,
    /// so it takes no layout space.
    /// </summary>
    public Visibility HintVisibility => Hint.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public string PinGlyph => Pinned ? "\uE840" : "\uE718";
    public string PinTip => DorvaVia.Client.Services.Loc.T(Pinned ? "Mgmt_Unpin" : "Mgmt_Pin");
}

public sealed record MgmtScore(string Name, int Sessions, string Minutes, string Paused, string Offline, string Average, string Resolve, string Rating, int Short);

/// <summary>
/// Holds a ready-built UIElement instead of MgmtLine rows, but derives the same three bound
/// properties that MgmtCard does.
/// </summary>
public sealed record MgmtChart(string Id, string Title, string Hint, UIElement Chart, bool Pinned)
{
    public Visibility HintVisibility => Hint.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public string PinGlyph => Pinned ? "\uE840" : "\uE718";
    public string PinTip => DorvaVia.Client.Services.Loc.T(Pinned ? "Mgmt_Unpin" : "Mgmt_Pin");
}
