using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client;

/// <summary>
/// The remembered-file cards as a list. A click on a card's button asks the host to remove
/// that card's record; the handler is registered once on the list itself and keyed on the
/// record under the button, not on each card.
/// </summary>
public sealed class RecentFileList : ItemsControl
{
    /// <summary>A row's own close button asks the host to remove exactly that record.</summary>
    public event Action<long>? DismissRequested;

    internal void RequestDismiss(long order) => DismissRequested?.Invoke(order);

    public RecentFileList()
    {
        ItemTemplate = (DataTemplate)new RecentFileRowTemplate()["Row"];
        // Wired once on the host rather than on each card, and keyed on the record under the Button.
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            // Only buttons whose DataContext is a RecentFileRow dismiss anything. Other clicks
            // keep bubbling.
            if (e.OriginalSource is not Button { DataContext: RecentFileRow row }) return;
            // Marked handled so the click goes no further than this list.
            e.Handled = true;
            RequestDismiss(row.Order);
        }));
    }
}
