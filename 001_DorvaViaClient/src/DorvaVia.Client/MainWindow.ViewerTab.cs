using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DorvaVia.Client.Services;

namespace DorvaVia.Client;

public partial class MainWindow
{
    private sealed partial class Slot
    {
        public RemoteClient Client { get; }
        /// <summary>
        /// The main slot is the one whose client reports slot index 0.
        /// </summary>
        public bool IsMain => Client.Slot == 0;
        public RecentFileTransfers RecentFiles { get; }
        public DispatcherTimer Countdown { get; }
        public DispatcherTimer TransferHide { get; }
    }

    // Görüntüleme penceresi, sekmelerden biri; başlık ile kapat düğmesi sekme çubuğunun parçasıdır.
    private sealed class ViewerTab : IViewerHost
    {
        /// <summary>
        /// The window that owns the tab strip; selecting, closing and fullscreen requests are all
        /// passed back to it.
        /// </summary>
        private readonly MainWindow _owner;
        private readonly System.Windows.Controls.TextBlock _title;
        public ViewerView View { get; }
        public Border Header { get; }

        public ViewerTab(MainWindow owner, ViewerView view)
        {
            _owner = owner;
            View = view;
            _title = new System.Windows.Controls.TextBlock
            {
                Text = view.TabTitle,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                MaxWidth = 180,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            var closeGlyph = new System.Windows.Controls.TextBlock { Text = "\uE711", FontSize = 9 };
            // The resource reference is looked up dynamically, so the glyph style and the theme
            // brushes below follow resource changes at runtime.
            closeGlyph.SetResourceReference(System.Windows.Controls.Control.StyleProperty, "IconText");
            // Because the button is not focusable, clicking close does not pull keyboard focus
            // away from the viewer.
            var close = new Button
            {
                Content = closeGlyph,
                Width = 22,
                Height = 22,
                MinHeight = 0,
                Padding = new Thickness(0),
                Margin = new Thickness(8, 0, 0, 0),
                Focusable = false,
                ToolTip = Loc.T("Tab_Close"),
                VerticalAlignment = VerticalAlignment.Center
            };
            close.SetResourceReference(System.Windows.Controls.Control.StyleProperty, "GhostButton");
            // The button handles its own mouse-up, so clicking close does not also reach the
            // header's select handler.
            close.Click += (_, _) => owner.CloseViewerTab(this);
            Header = new Border
            {
                CornerRadius = new CornerRadius(8, 8, 0, 0),
                Padding = new Thickness(12, 5, 6, 5),
                Margin = new Thickness(0, 0, 6, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { _title, close } }
            };
            Header.MouseLeftButtonUp += (_, _) => owner.SelectViewerTab(this);
            // A new tab starts collapsed and unhighlighted until the owner selects it.
            SetSelected(false);
        }

        /// <summary>
        /// This changes only this tab's header colours and view visibility, so the owner must
        /// deselect other tabs to keep one view visible.
        /// </summary>
        public void SetSelected(bool on)
        {
            Header.SetResourceReference(Border.BackgroundProperty, on ? "AccentSoftBrush" : "CardAltBrush");
            _title.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, on ? "AccentTextBrush" : "TextDimBrush");
            View.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// These three members implement IViewerHost by passing each request to the owning window.
        /// </summary>
        public void ActivateHost() => _owner.SelectViewerTab(this);
        public void CloseHost() => _owner.CloseViewerTab(this);
        /// <summary>
        /// Fullscreen is applied to the whole window rather than to this tab.
        /// </summary>
        public void ApplyFullscreen(bool on) => _owner.SetViewerFullscreen(on);
    }
}
