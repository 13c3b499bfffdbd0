/*
 * Immutable WPF row records: one pairs an offline work item DTO with text columns and edit and
 * delete visibilities, the other holds per-support summary text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Views;

public sealed record OfflineLine(OfflineWorkItemDto Dto, string Date, string Support, string Guest, string Minutes, string Note, Visibility EditVisibility, Visibility DeleteVisibility)
{
    /// <summary>Marks the signed-in support's own rows.</summary>
    public Visibility OwnVisibility { get; init; } = Visibility.Collapsed;
}
/// <summary>
/// Every field is text, so any number formatting happens before construction.
/// </summary>
public sealed record OfflineSupportLine(string Name, string Offline, string Live, string Entries, string Guests);
