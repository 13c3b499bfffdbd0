using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DorvaVia.Client.Services;
using DorvaVia.Client.Services.Service;
using DorvaVia.Client.Views;
using DorvaVia.Core.Api;

namespace DorvaVia.Client;

/// <summary>
/// The colleagues card on the home page. Support users see it, and it is
/// refreshed while the home page is on screen.
/// </summary>
public partial class MainWindow
{
    // Presence stays fresh while the user rests on the home page.
    readonly System.Windows.Threading.DispatcherTimer _colleagueTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    bool _loadingColleagues;

    /// <summary>Only support users see the colleague card.</summary>
    void StartColleagues()
    {
        if (!_session.IsSupport) return;
        ColleaguesCard.Visibility = Visibility.Visible;
        _colleagueTimer.Tick += async (_, _) =>
        {
            // Poll only while the page itself is on screen.
            if (IsVisible && WindowState != WindowState.Minimized && NavHome.IsChecked == true)
                await LoadColleaguesAsync();
        };
        _colleagueTimer.Start();
        Closed += (_, _) => _colleagueTimer.Stop();
        _ = LoadColleaguesAsync();
    }

    async Task LoadColleaguesAsync()
    {
        if (!_session.IsSupport || _leaving || _loadingColleagues) return;
        _loadingColleagues = true;
        try
        {
            var rows = await _session.Api.GetColleaguesAsync();
            if (_leaving) return;
            ColleagueList.ItemsSource = rows.Select(ToColleagueRow).ToList();
            ColleaguesEmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (ApiException ex)
        {
            if (!_leaving && ex.Status == 401) OnApiError(ex);
        }
        finally { _loadingColleagues = false; }
    }

    async void Colleagues_Refresh_Click(object sender, RoutedEventArgs e) => await LoadColleaguesAsync();

    /// <summary>Watches a colleague through the same session request the
    /// Connect box uses.</summary>
    async void ColleagueWatch_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: ColleagueRow row })
            await RequestSessionAsync(row.Dto.Username);
    }
}
