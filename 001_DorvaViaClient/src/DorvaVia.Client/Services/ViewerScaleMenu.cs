using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Client.Services;

/// <summary>The menu that picks at what size the remote side sends its screen.</summary>
public static class ViewerScaleMenu
{
    // The levels StreamScale allows, largest first.
    private static readonly int[] Levels = [100, 75, 50];

    /// <summary>An empty menu that opens under the button.</summary>
    public static ContextMenu For(FrameworkElement target) => new()
    {
        PlacementTarget = target,
        Placement = PlacementMode.Bottom,
        FlowDirection = target.FlowDirection,
    };

    /// <summary>One item per level, the current one ticked; choosing one calls back with its percent.</summary>
    public static void AddLevels(ItemsControl menu, int? current, Action<int> choose)
    {
        foreach (var level in Levels.Where(StreamScale.IsLevel))
        {
            var item = new MenuItem { Header = Label(level), IsChecked = level == (current ?? 100) };
            item.Click += (_, _) => choose(level);
            menu.Items.Add(item);
        }
    }

    /// <summary>The level as a percentage; no level yet is full size.</summary>
    public static string Label(int? percent) => Loc.T("Unit_Percent", percent ?? 100);
}
