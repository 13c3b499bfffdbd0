using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DorvaVia.Client.Services;

namespace DorvaVia.Client;

/// <summary>
/// A small notice above the tray that closes itself after a while, or when its close button is pressed.
/// </summary>
public partial class QuotaToast : Window
{
    /// <summary>How long the notice stays before it closes itself.</summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(40);

    /// <summary>
    /// The timer does nothing until Loaded starts it, so the forty seconds count from when the
    /// notice is shown, not from construction.
    /// </summary>
    private readonly DispatcherTimer _close = new() { Interval = Lifetime };

    public QuotaToast(string message)
    {
        InitializeComponent();
        MessageText.Text = message;
        var area = WorkArea.Primary;
        // Width is the XAML value, so this must follow InitializeComponent. The notice ends 24 px
        // inside the work area's right edge: right 1920, width 360 gives Left 1536.
        Left = area.Right - Width - 24;
        Top = area.Bottom - 230;
        _close.Tick += (_, _) => Close();
        Loaded += (_, _) => _close.Start();
        // Stopping on Closed keeps a pending Tick from closing the window a second time.
        Closed += (_, _) => _close.Stop();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_SourceInitialized(object sender, EventArgs e) => DarkTitleBar.Apply(this);
}
