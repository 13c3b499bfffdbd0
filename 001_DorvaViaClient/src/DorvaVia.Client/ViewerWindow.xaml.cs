using System.Windows;
using System.Windows.Input;
using DorvaVia.Client.Services;

namespace DorvaVia.Client
{
    /// <summary>
    /// The window that hosts the viewer for one connection.
    /// </summary>
    public partial class ViewerWindow : Window, IViewerHost
    {
        public ViewerView View { get; }

        public ViewerWindow(ViewerView view)
        {
            InitializeComponent();
            View = view;
            view.Host = this;
            Title = view.WindowTitle;
            Content = view;
        }

        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            DarkTitleBar.Apply(this);
        }

        private void Window_Activated(object sender, System.EventArgs e)
        {
            // The viewer owns the keyboard whenever its window is the foreground one.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                new System.Action(() => { if (!View.IsKeyboardFocusWithin) Keyboard.Focus(View); }));
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            View.StopRecordingNow();
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            View.Teardown();
        }

        void IViewerHost.ActivateHost()
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        void IViewerHost.CloseHost() => Close();

        void IViewerHost.ApplyFullscreen(bool on)
        {
            if (on)
            {
                WindowState = WindowState.Normal;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                WindowState = WindowState.Maximized;
                Topmost = true;
            }
            else
            {
                Topmost = false;
                WindowStyle = WindowStyle.SingleBorderWindow;
                ResizeMode = ResizeMode.CanResize;
                WindowState = WindowState.Normal;
            }
        }
    }
}
