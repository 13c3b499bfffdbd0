using System.Media;
using System.Windows;
using System.Windows.Threading;
using DorvaVia.Client.Services;

namespace DorvaVia.Client;

/// <summary>The product name for a moment at start, while the sign-in is prepared behind it.</summary>
public partial class SplashWindow : Window
{
    private static readonly TimeSpan Shown = TimeSpan.FromSeconds(1.5);

    private SplashWindow()
    {
        InitializeComponent();
        VersionText.Text = Loc.T("Splash_Version", AppVersion.Text);
    }

    /// <summary>Shows the splash and returns at once; it closes itself. With <paramref name="sound"/>, the start chime plays.</summary>
    public static void Play(bool sound)
    {
        var splash = new SplashWindow();
        var timer = new DispatcherTimer { Interval = Shown };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            splash.Close();
        };
        splash.Show();
        timer.Start();
        if (sound) SystemSounds.Asterisk.Play();
    }
}
