/*
 * Builds a read-only table out of WPF elements: a header line, then one bordered line per data
 * row, all inside a card-styled border. Each line is its own Grid with star-sized columns taken
 * from the same weights, so columns line up across lines.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DorvaVia.Client.Views
{
    public static class SimpleTable
    {
        /// <summary>
        /// The column count comes from weights alone: missing cells are shown empty, and extra
        /// cells are ignored. Columns listed in ltrColumns are forced left-to-right and
        /// left-aligned.
        /// </summary>
        public static UIElement Build(IReadOnlyList<string> headers, IReadOnlyList<double> weights, IEnumerable<string[]> rows, params int[] ltrColumns)
        {
            var panel = new StackPanel();
            panel.Children.Add(Line(headers, weights, ltrColumns, true));
            foreach (var row in rows)
            {
                var border = new Border { Style = (Style)Application.Current.FindResource("TableRow") };
                border.Child = Line(row, weights, ltrColumns, false);
                panel.Children.Add(border);
            }
            return new Border
            {
                Style = (Style)Application.Current.FindResource("Card"),
                Padding = new Thickness(20, 12, 20, 6),
                Child = panel
            };
        }

        private static Grid Line(IReadOnlyList<string> cells, IReadOnlyList<double> weights, int[] ltrColumns, bool header)
        {
            // Only the header line gets a bottom gap of 8.
            var grid = new Grid { Margin = header ? new Thickness(0, 0, 0, 8) : default };
            for (int i = 0; i < weights.Count; i++)
            {
                // Star widths are proportional; weights {2, 1} give the first column two thirds of
                // the width.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weights[i], GridUnitType.Star) });
                var cell = new TextBlock
                {
                    Text = i < cells.Count ? cells[i] : "",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                if (header)
                    cell.Style = (Style)Application.Current.FindResource("TableHeaderText");
                else if (i == 0)
                    cell.FontWeight = FontWeights.SemiBold;
                if (ltrColumns.Contains(i))
                {
                    cell.FlowDirection = FlowDirection.LeftToRight;
                    cell.HorizontalAlignment = HorizontalAlignment.Left;
                }
                Grid.SetColumn(cell, i);
                grid.Children.Add(cell);
            }
            return grid;
        }
    }
}
