/*
 * Builds WPF chart elements from plain numbers without a charting library: vertical columns,
 * stacked horizontal bars, a donut with a legend, and a line with text axis labels. Each public
 * method returns a new element tree. Proportions come from star-sized grid rows and columns
 * weighted by the raw values, so the layout engine does the scaling and no pixel sizes are
 * computed. Colours are named by resource key. Elements built here take live resource references
 * that follow theme changes, while DonutChart and LineChart receive brushes resolved once through
 * Brush.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorvaVia.Client.Views
{
    /// <summary>
    /// لوحة الرسوم البيانية. لا تعتمد على مكتبة خارجية: أعمدة/أشرطة/دائرة/خط
    /// بالأشكال (Border/Polyline/Shape) مع نصوص الشرح كلاً منها في Grid مستقل الاتجاه -
    /// أعمدة الأيام تحفظ اتجاه الزمن وخطّ الكشف الطويل الرتيب (لا الخوارزمية) يبقى LTR حتى في الواجهة العربية.
    /// FlowDirection يسري على الأبناء المباشرين فقط - لذلك يُلفّ النصّ في Grid بدل أن يُعلَّم هو.
    /// </summary>
    public static class ChartKit
    {
        /// <summary>
        /// Builds a vertically centred, ellipsis-trimmed TextBlock. Its foreground is a dynamic
        /// resource reference by key, so it restyles when the theme's brushes change.
        /// </summary>
        static TextBlock Label(string text, string brush = "TextDimBrush", double size = 12, HorizontalAlignment align = HorizontalAlignment.Left)
        {
            var t = new TextBlock
            {
                Text = text, FontSize = size, HorizontalAlignment = align, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            t.SetResourceReference(TextBlock.ForegroundProperty, brush);
            return t;
        }

        /// <summary>
        /// Resolves the brush once at call time and falls back to gray when the key is missing or
        /// is not a Brush. Unlike SetResourceReference, the result does not follow later theme
        /// changes.
        /// </summary>
        public static Brush Brush(string key) => Application.Current.TryFindResource(key) as Brush ?? Brushes.Gray;

        /// <summary>أعمدة متساوية؛ كل قيمة لها تلميح وتسمية (تظهر تحت كل labelEvery-عمود).</summary>
        public static UIElement Columns(IReadOnlyList<double> values, IReadOnlyList<string> labels, IReadOnlyList<string> tips, int labelEvery, double height = 150)
        {
            // The 1e-9 floor keeps the star weights below from all being zero when the list is
            // empty or all zeros, and the floor also applies when every value is negative.
            var max = Math.Max(values.Count == 0 ? 0 : values.Max(), 1e-9);
            // Index of the first largest value, so only one column is highlighted on ties. It is
            // -1 when there are no values, so no column is highlighted.
            var peak = values.Count == 0 ? -1 : values.ToList().IndexOf(values.Max());
            // Both grids are forced left-to-right so that column i sits in the same place in the
            // bars and in the labels, with time running left to right.
            var chart = new Grid { Height = height, FlowDirection = FlowDirection.LeftToRight };
            var labelRow = new Grid { Margin = new Thickness(0, 6, 0, 0), FlowDirection = FlowDirection.LeftToRight };
            // labels and tips are indexed by i, so each must have at least values.Count entries,
            // and labelEvery must be non-zero for the modulo below.
            for (var i = 0; i < values.Count; i++)
            {
                chart.ColumnDefinitions.Add(new ColumnDefinition());
                labelRow.ColumnDefinitions.Add(new ColumnDefinition());

                // العمود = فراغ أعلى + شريط بالارتفاع؛ الارتفاع الصفري يبقى مرئياً كشريط ضئيل.
                var col = new Grid { Background = Brushes.Transparent, ToolTip = tips[i], Margin = new Thickness(1, 0, 1, 0) };
                // The gap row's weight is max minus the value. For example, with max 10 and value
                // 4 the rows are 6* and 4*, so the bar fills 40% of the height.
                col.RowDefinitions.Add(new RowDefinition { Height = new GridLength(max - values[i], GridUnitType.Star) });
                // The floor is 1.2% of max: with max 10 a zero value still gets 0.12* against a
                // 10* gap, leaving a thin visible sliver.
                col.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Math.Max(values[i], max * 0.012), GridUnitType.Star) });
                // The peak column is fully opaque, and every other column is drawn at 0.55 to set
                // the peak apart.
                var bar = new Border { CornerRadius = new CornerRadius(3, 3, 0, 0), Opacity = i == peak ? 1 : 0.55 };
                bar.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
                Grid.SetRow(bar, 1);
                col.Children.Add(bar);
                Grid.SetColumn(col, i);
                chart.Children.Add(col);
                // A label is placed at every labelEvery-th column and spans up to labelEvery
                // columns, cut at the end. With 10 values and labelEvery 3, labels sit at 0, 3, 6
                // and 9 with spans 3, 3, 3 and 1.
                if (i % labelEvery == 0)
                {
                    var lbl = Label(labels[i], size: 11, align: HorizontalAlignment.Center);
                    // Axis labels are shown unshortened, overriding the ellipsis trimming set in
                    // Label.
                    lbl.TextTrimming = TextTrimming.None;
                    Grid.SetColumn(lbl, i);
                    Grid.SetColumnSpan(lbl, Math.Min(labelEvery, values.Count - i));
                    labelRow.Children.Add(lbl);
                }
            }
            // خط أساس رفيع تحت الشريط.
            var baseline = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom };
            baseline.SetResourceReference(Border.BackgroundProperty, "StrokeBrush");
            // The span must be at least 1, so the baseline still fits when there are no columns.
            Grid.SetColumnSpan(baseline, Math.Max(values.Count, 1));
            chart.Children.Add(baseline);
            // The columns sit above their label row.
            return new StackPanel { Children = { chart, labelRow } };
        }

        /// <summary>أشرطة أفقية: تسمية | شريط متدرّج حسب الخدمة | القيمة النهائية.</summary>
        public static UIElement Bars(IReadOnlyList<(string Label, string Tail, (double Value, string Brush)[] Segs)> rows, double labelWidth = 120)
        {
            // max is the largest row total, summing each row's segments, so every track is scaled
            // against the longest row.
            var max = Math.Max(rows.Count == 0 ? 0 : rows.Max(r => r.Segs.Sum(s => s.Value)), 1e-9);
            var panel = new StackPanel();
            foreach (var (label, tail, segs) in rows)
            {
                var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                // The tail column sizes to its text but never narrower than 70, keeping the tail
                // values roughly aligned across rows.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 70 });
                var lbl = Label(label, "TextBrush", 12.5);
                lbl.Margin = new Thickness(0, 0, 8, 0);
                lbl.ToolTip = label;
                row.Children.Add(lbl);

                var track = new Grid { Height = 14, VerticalAlignment = VerticalAlignment.Center };
                var total = segs.Sum(s => s.Value);
                foreach (var (value, key) in segs)
                {
                    // Each segment is a star column weighted by its value, and negative values are
                    // clamped to zero width.
                    track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(value, 0), GridUnitType.Star) });
                    var seg = new Border { CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 1, 0) };
                    seg.SetResourceReference(Border.BackgroundProperty, key);
                    // The segment goes into the column just added.
                    Grid.SetColumn(seg, track.ColumnDefinitions.Count - 1);
                    track.Children.Add(seg);
                }
                // A trailing empty column takes up the rest of the track. With max 20 and a row
                // total of 5, the segments fill 5/20 of the track and this filler takes 15/20.
                track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(max - total, 0), GridUnitType.Star) });
                Grid.SetColumn(track, 1);
                row.Children.Add(track);

                var val = Label(tail, "TextBrush", 12.5, HorizontalAlignment.Right);
                val.Margin = new Thickness(10, 0, 0, 0);
                val.FontWeight = FontWeights.SemiBold;
                Grid.SetColumn(val, 2);
                row.Children.Add(val);
                panel.Children.Add(row);
            }
            return panel;
        }

        /// <summary>دائرة + وفرة بالاتجاه المحلي (الدائرة نفسها ساكنة زمنياً - لا تحتاج معالجة RTL).</summary>
        public static UIElement Donut(IReadOnlyList<(string Label, double Value, string Brush)> slices, Func<double, string>? format = null)
        {
            // By default values are shown with up to two decimals and no trailing zeros.
            format ??= v => v.ToString("0.##");
            var total = slices.Sum(s => s.Value);
            // The chart is fixed at 150×150 and receives resolved brushes, with StrokeBrush passed
            // as Empty.
            var donut = new DonutChart
            {
                Width = 150, Height = 150, VerticalAlignment = VerticalAlignment.Center,
                Slices = slices.Select(s => (s.Value, Brush(s.Brush))).ToArray(),
                Empty = Brush("StrokeBrush"),
            };
            var legend = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 18, 0) };
            foreach (var (label, value, key) in slices)
            {
                var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var swatch = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
                swatch.SetResourceReference(Border.BackgroundProperty, key);
                row.Children.Add(swatch);
                var name = Label(label, "TextBrush", 12.5);
                name.TextWrapping = TextWrapping.Wrap;
                Grid.SetColumn(name, 1);
                row.Children.Add(name);
                // Each slice's share of the total is rounded to a whole percent, so values 1 and 3
                // show 25 and 75. A zero total shows 0 instead of dividing by zero.
                var pct = total > 0 ? System.Math.Round(100 * value / total) : 0;
                var num = Label($"{format(value)} · {pct}٪", "TextBrush", 12.5);
                num.FontWeight = FontWeights.SemiBold;
                num.Margin = new Thickness(14, 0, 0, 0);
                Grid.SetColumn(num, 2);
                row.Children.Add(num);
                legend.Children.Add(row);
            }
            // The legend fills the star column and the donut takes an auto-sized column. No
            // FlowDirection is set here, so the column order follows the direction inherited from
            // the parent.
            var grid = new Grid { ColumnDefinitions = { new ColumnDefinition() } };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(legend);
            Grid.SetColumn(donut, 1);
            grid.Children.Add(donut);
            return grid;
        }

        /// <summary>خط زمني مع محورين نصيّين (min/max) - التسميات في صفوفها المحلية.</summary>
        public static UIElement Line(IReadOnlyList<double> values, string top, string first, string last, double height = 150)
        {
            // ToArray hands the chart its own copy of the values. The chart is forced
            // left-to-right so that earlier values are drawn on the left.
            var line = new LineChart { Values = values.ToArray(), Line = Brush("AccentBrush"), Grid = Brush("StrokeBrush"), Height = height, FlowDirection = FlowDirection.LeftToRight };
            var axis = new Grid { Margin = new Thickness(0, 6, 0, 0), FlowDirection = FlowDirection.LeftToRight };
            // Both axis labels share the grid's single cell and are pushed to opposite edges by
            // their alignment.
            axis.Children.Add(Label(first, size: 11));
            axis.Children.Add(Label(last, size: 11, align: HorizontalAlignment.Right));
            var panel = new StackPanel();
            // The top label sits above the line in the faint brush.
            var maxLabel = Label(top, "TextFaintBrush", 11);
            maxLabel.Margin = new Thickness(0, 0, 0, 2);
            maxLabel.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(maxLabel);
            panel.Children.Add(line);
            panel.Children.Add(axis);
            return panel;
        }
    }
}
