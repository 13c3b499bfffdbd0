using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using DorvaVia.Client.Services;

namespace DorvaVia.Client.Dialogs;

/// <summary>
/// Small, always-on-top "recording" indicator — without it a host has no way to tell
/// recording is actually running, which is the whole problem being solved.
/// </summary>
public partial class RecordingStatusWindow : Window
{
    private readonly DispatcherTimer _timer = new()
    {
        // 4 Hz rather than 1: this window lives for the whole recording and owns
        // the visible-during-recording clock — a second-resolution readout
        // looked frozen between ticks.
        Interval = TimeSpan.FromMilliseconds(250)
    };
    private readonly Func<TimeSpan> _elapsed;
    private readonly Action _stopAndSave;
    private bool _stopping;
    private bool _finished;

    public RecordingStatusWindow(string sourceName, string microphoneName,
                                 Func<TimeSpan> elapsed, Action stopAndSave)
    {
        _elapsed = elapsed;
        _stopAndSave = stopAndSave;
        InitializeComponent();
        Title = Loc.T("Record_StatusTitle", sourceName);
        SourceLabel.Text = sourceName;
        AudioLabel.Text = Loc.T("Record_AudioSource", microphoneName);
        SourceLabel.ToolTip = SourceLabel.Text;
        AudioLabel.ToolTip = AudioLabel.Text;
        SourceInitialized += (_, _) => DarkTitleBar.Apply(this);
        _timer.Tick += (_, _) => UpdateClock();
        // Fills the clock right away; the timer only starts once the window has loaded.
        UpdateClock();
        Loaded += (_, _) =>
        {
            // Bottom-right, above the taskbar. Cascade by how many recording
            // indicators are already open so concurrent recording sessions
            // (one per controlled display) don't stack identically.
            var area = WorkArea.Primary;
            // Counts other visible indicators. % 4 wraps the cascade, so the offset stays at 3*28
            // = 84 px or less (slot 5 → 28 px). Math.Max keeps the window inside the work area.
            var slot = Application.Current.Windows.OfType<RecordingStatusWindow>()
                .Count(w => !ReferenceEquals(w, this) && w.IsVisible);
            Left = Math.Max(area.Left, area.Right - ActualWidth - 16 - (slot % 4) * 28);
            Top = Math.Max(area.Top, area.Bottom - ActualHeight - 16 - (slot % 4) * 28);
            _timer.Start();
        };
        Closing += OnClosing;
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>
    /// TotalHours keeps counting past a day (25:03:07), while Minutes and Seconds wrap as clock
    /// components.
    /// </summary>
    internal static string FormatElapsed(TimeSpan elapsed) =>
        $"{(long)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";

    private void UpdateClock() => ClockLabel.Text = FormatElapsed(_elapsed());

    private void Stop_Click(object sender, RoutedEventArgs e) => RequestStop();

    // The title bar's close button must not abandon an unsaved recording —
    // route it through the same stop-and-save path.
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Only Finish gets past here; every other close is cancelled and turned into a stop
        // request.
        if (_finished) return;
        e.Cancel = true;
        // Dispatcher: stopping mid-close-callback re-enters WPF's close path.
        Dispatcher.BeginInvoke(RequestStop);
    }

    private void RequestStop()
    {
        // A second click while the writer is still flushing (large recordings can take
        // a moment) must not start a second save.
        if (_stopping || _finished) return;
        // Never reset: after a stop request the window stays open until the owner calls Finish.
        _stopping = true;
        StopButton.IsEnabled = false;
        _stopAndSave();
    }

    public void Finish()
    {
        if (_finished) return;
        // Set before Close so OnClosing lets this close through.
        _finished = true;
        _timer.Stop();
        Close();
    }
}
