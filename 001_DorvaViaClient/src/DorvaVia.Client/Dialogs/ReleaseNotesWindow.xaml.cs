using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client;

/// <summary>
/// The release notes of every version up to this one that has not been acknowledged yet, oldest
/// first. Each shown release is acknowledged on the server when the window is confirmed.
/// </summary>
public partial class ReleaseNotesWindow : Window
{
    private readonly ApiClient _api;
    private readonly List<ReleaseNoteDto> _releases;
    private bool _done;

    public ReleaseNotesWindow(ApiClient api, List<ReleaseNoteDto> releases)
    {
        InitializeComponent();
        _api = api;
        _releases = releases;

        foreach (var release in releases)
        {
            var heading = new TextBlock
            {
                Text = Loc.T("Notes_Version", Format.Digits(release.Version),
                    Format.JalaliDate(DateOnly.FromDateTime(DateTime.SpecifyKind(release.CreatedUtc, DateTimeKind.Utc).ToLocalTime()))),
                FontWeight = FontWeights.SemiBold,
                FontSize = 15,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
            };
            var body = new TextBlock
            {
                Text = release.Notes ?? "",
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 24,
            };
            var block = new Border
            {
                Padding = new Thickness(16, 12, 16, 14),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 0, 10),
                Child = new StackPanel { Children = { heading, body } },
            };
            block.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
            ReleasesPanel.Children.Add(block);
        }
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        OkButton.IsEnabled = false;
        ErrorBar.Visibility = Visibility.Collapsed;
        try
        {
            // Acknowledged one at a time, oldest first. A failure part way leaves the earlier ones
            // sent, and a retry sends every one again from the first.
            foreach (var release in _releases)
                await _api.AcknowledgeReleaseAsync(release.Id, CancellationToken.None);
            // Set before DialogResult, because setting DialogResult closes the window and
            // Window_Closing must let that close through.
            _done = true;
            DialogResult = true;
        }
        catch (ApiException ex)
        {
            ErrorText.Text = Loc.Api(ex);
            ErrorBar.Visibility = Visibility.Visible;
            OkButton.IsEnabled = true;
        }
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // The window stays until the notes have been acknowledged.
        if (!_done) e.Cancel = true;
    }

    private void Window_SourceInitialized(object sender, EventArgs e) => DarkTitleBar.Apply(this);

    /// <summary>
    /// Shows the notes of every release up to this version that has notes and is not acknowledged
    /// yet. Does nothing when the release history cannot be read.
    /// </summary>
    public static async Task ShowPendingAsync(Window owner, ApiClient api)
    {
        List<ReleaseNoteDto> releases;
        // Only an ApiException is swallowed; any other failure reaches the caller.
        try { releases = await api.GetReleaseHistoryAsync(CancellationToken.None); }
        catch (ApiException) { return; }

        var current = AppVersion.Current;
        var pending = releases
            .Where(r => r.ShowNotes && !r.Acknowledged && !string.IsNullOrWhiteSpace(r.Notes)
                        && AppVersion.ParseOrZero(r.Version) <= current)
            .OrderBy(r => AppVersion.ParseOrZero(r.Version))
            .ToList();
        if (pending.Count == 0) return;

        // WPF refuses an owner that has never been shown, so an unloaded owner is left out.
        new ReleaseNotesWindow(api, pending) { Owner = owner.IsLoaded ? owner : null }.ShowDialog();
    }
}
