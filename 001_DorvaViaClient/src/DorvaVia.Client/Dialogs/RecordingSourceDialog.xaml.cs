using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DorvaVia.Client.Capture;
using DorvaVia.Client.Capture.Video;
using DorvaVia.Client.Services;

namespace DorvaVia.Client.Dialogs;

/// <summary>What to record: which monitor (and its audio) or the current session.</summary>
public partial class RecordingSourceDialog : Window
{
    /// <summary>
    /// Null both for the "every monitor" entry and in session mode, where the picker is hidden and
    /// has no selection.
    /// </summary>
    public string? MonitorName => (ScreenPicker.SelectedItem as ScreenOption)?.DeviceName;
    /// <summary>
    /// In session mode nothing is selected, so the passed-in session name is used.
    /// </summary>
    public string? SourceName => (ScreenPicker.SelectedItem as ScreenOption)?.Label ?? SessionSource.Text;

    /// <summary>Null = no audio; record silently.</summary>
    public int? MicrophoneId
    {
        get
        {
            // The cast relies on a selection always existing: the list always ends with the
            // no-audio entry, and index 0 is selected.
            var option = (AudioOption)MicrophonePicker.SelectedItem;
            // Device entries resolve their index when read; otherwise -1 means the default device
            // and null means no audio.
            if (option.Device is { } device) return device.ResolveId();
            return option.DeviceId;
        }
    }

    public string MicrophoneName => ((AudioOption)MicrophonePicker.SelectedItem).Label;

    private sealed record ScreenOption(string? DeviceName, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record AudioOption(int? DeviceId, string Label, MicrophoneDevice? Device = null)
    {
        public override string ToString() => Label;
    }

    public RecordingSourceDialog(string? sessionSourceName = null)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => DarkTitleBar.Apply(this);

        if (sessionSourceName is null)
        {
            var screens = Capture.Monitors.Enumerate()
                .Select(m => new ScreenOption(
                    m.Name,
                    Loc.T("Monitor_Item", m.Index + 1, m.Width, m.Height,
                          m.IsPrimary ? Loc.T("Monitor_Primary") : "").TrimEnd()))
                .ToList();
            // "Every monitor" is real — a teaching demo on a two-screen setup
            // needs both, and stitching recordings in post is hours of work.
            if (screens.Count > 1) screens.Add(new ScreenOption(null, Loc.T("Monitor_All")));
            ScreenPicker.ItemsSource = screens;
            ScreenPicker.SelectedIndex = 0;
        }
        else
        {
            ScreenPicker.Visibility = Visibility.Collapsed;
            SessionSource.Visibility = Visibility.Visible;
            SessionSource.Text = sessionSourceName;
        }

        // Every monitor pairs with every microphone, so the list doesn't depend on the source.
        IReadOnlyList<MicrophoneDevice> mics = MicrophoneDevice.GetDevices();
        var audio = new List<AudioOption>();
        // The default device is what a short demo wants, and it's Windows' call to make —
        // model/id would pick a headset over the mic the teacher was actually talking into.
        if (mics.Count > 0)
            audio.Add(new AudioOption(-1, Loc.T("Record_DefaultMicrophone"), null));
        foreach (var device in mics)
        {
            // Names shared by several devices get a one-based number so they can be told apart;
            // unique names stay bare.
            var label = mics.Count(d => d.Name == device.Name) > 1
                ? Loc.T("Record_NumberedMicrophone", device.Name, device.Id + 1)
                : device.Name;
            // No numeric id here: the device resolves its own index (see MicrophoneId).
            audio.Add(new AudioOption(null, label, device));
        }
        // Always last. With no microphones it is the only entry, so silent recording is the
        // default.
        audio.Add(new AudioOption(null, Loc.T("Record_NoAudio"), null));
        MicrophonePicker.ItemsSource = audio;
        MicrophonePicker.SelectedIndex = 0;

        AudioHint.Text = Loc.T(mics.Count == 0 ? "Record_NoMicrophones" : "Record_AudioHint");
    }

    private void Start_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
