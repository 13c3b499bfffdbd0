using System;
using System.Windows;
using System.Windows.Controls;

namespace DorvaVia.Client.Services
{
    /// <summary>
    /// Gives the content of a <c>ScrollViewer</c> a width: the viewport's own, but never less than
    /// the minimum set on it.
    ///
    /// It needs this because a <c>ScrollViewer</c> hands its content infinite room, and
    /// infinite room turns every number column into a fraction of that room instead of
    /// the text it is holding.
    ///
    /// Giving the content a width back makes the height follow the width. Below the minimum
    /// the viewer scrolls sideways instead of squeezing the content further.
    /// </summary>
    public static class ScrollFit
    {
        public static readonly DependencyProperty MinContentWidthProperty =
            DependencyProperty.RegisterAttached("MinContentWidth", typeof(double), typeof(ScrollFit),
                new PropertyMetadata(0d, OnChanged));

        public static double GetMinContentWidth(DependencyObject d) { return (double)d.GetValue(MinContentWidthProperty); }
        public static void SetMinContentWidth(DependencyObject d, double value) { d.SetValue(MinContentWidthProperty, value); }

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ScrollViewer viewer = d as ScrollViewer;
            if (viewer == null) { return; }

            // Unhooking first means a change from one positive value to another never leaves the
            // handlers attached twice. A value of zero or less leaves none attached.
            viewer.ScrollChanged -= OnScrollChanged;
            viewer.Loaded -= OnLoaded;
            viewer.SizeChanged -= OnSizeChanged;

            if ((double)e.NewValue <= 0) { return; }

            viewer.ScrollChanged += OnScrollChanged;
            viewer.Loaded += OnLoaded;
            viewer.SizeChanged += OnSizeChanged;
        }

        private static void OnLoaded(object sender, RoutedEventArgs e) { Fit((ScrollViewer)sender); }
        private static void OnSizeChanged(object sender, SizeChangedEventArgs e) { Fit((ScrollViewer)sender); }

        private static void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Sizing the content to the viewport moves the scroll range, which looks like
            // a scroll. Acting on that would resize again and loop; a change of the
            // viewport's own width is the case that actually needs answering.
            if (Math.Abs(e.ViewportWidthChange) > 0.5) { Fit((ScrollViewer)sender); }
        }

        private static void Fit(ScrollViewer viewer)
        {
            FrameworkElement body = viewer.Content as FrameworkElement;
            // Before the first layout ActualWidth is 0, so there is nothing to size against.
            // Loaded or SizeChanged calls again once there is.
            if (body == null || viewer.ActualWidth <= 0) { return; }

            // When a vertical scrollbar is showing, the content has to leave room for it or it
            // disappears under the bar.
            bool vertical = viewer.ScrollableHeight > 0
                         || viewer.ComputedVerticalScrollBarVisibility == Visibility.Visible;
            double scrollbar = vertical ? SystemParameters.VerticalScrollBarWidth : 0;

            // For example, a viewer 800 wide with a 17 scrollbar and margins of 8 and 8 gives room
            // = 767. With a minimum of 900 the content gets 900 and scrolls sideways.
            double room = viewer.ActualWidth - scrollbar
                        - body.Margin.Left - body.Margin.Right;

            double width = Math.Max(GetMinContentWidth(viewer), room);
            // NaN means Width was never set. The half-pixel tolerance stops sub-pixel differences
            // from setting Width again, which would start another layout pass and another
            // ScrollChanged.
            if (double.IsNaN(body.Width) || Math.Abs(body.Width - width) > 0.5) { body.Width = width; }
        }
    }
}
