/*
 * Immutable records hold report values, mostly as display strings: a support card nests its
 * per-guest lines, bar rows pair a percent with a tooltip, and session lines hide their company
 * field when it is empty.
 */
using System.Collections.Generic;
using System.Windows;

namespace DorvaVia.Client.Views
{
    public sealed record GuestLine(string Name, string Id, string Minutes, string Sessions, double Percent);

    public sealed record SupportCard(string Name, string Username, string Total, string Sessions, List<GuestLine> Guests, string Rating);

    public sealed record BarRow(string Label, double Percent, string Minutes, string Sessions, string Tooltip);

    public sealed record SessionLine(
        string Weekday,
        string Start,
        string Duration,
        string Support,
        string Guest,
        string GuestId,
        string Reason,
        string Rating,
        string Outcome,
        string Wasted = "",
        string Company = "")
    {
        /// <summary>
        /// An empty company, the default, gives Collapsed, so the bound element takes no layout
        /// space; any non-empty text shows it.
        /// </summary>
        public Visibility CompanyVisibility => Company.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
