using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Views
{
    /// <summary>Ein anzeigebereiter Live-Tisch (aus LiveSessionDto plus der UI-Sprache).</summary>
    public sealed record LiveRow(LiveSessionDto Dto, string Support, string SupportUsername, string Guest,
                                 string GuestSub, string Start, string Duration, string Left);

    /// <summary>
    /// Aktive Sessions: live, wer GERADE per Fernwartung zugreift (vom Server-Heartbeat
    /// der laufenden Sitzungen, noch nicht vom Protokoll). Begehbar: jede Zeile zeigt die
    /// verbleibende Zeit (sofern der Tarif sie kennt) und laesst sich live WEITERVERFOLGEN.
    /// Nur fuer Administratoren.
    /// </summary>
    public partial class LiveSessionsView : UserControl, IPage
    {
        private UserSession? _session;
        private Func<LiveSessionDto, Task<string?>> _watch = _ => Task.FromResult<string?>(null);
        private Action<ApiException> _apiError = _ => { };
        private readonly System.Windows.Threading.DispatcherTimer _timer = new()
        {
            Interval = TimeSpan.FromSeconds(5),
        };
        private bool _busy;

        public LiveSessionsView()
        {
            InitializeComponent();
            _timer.Tick += async (_, _) => { if (IsVisible) await RefreshAsync(quiet: true); };
            Loaded += (_, _) => _timer.Start();        // auto-refresh only while the page is open
            Unloaded += (_, _) => _timer.Stop();
        }

        /// <param name="watch">Den Tisch live zeigen (gibt die Meldung zur Anzeige in der
        /// Leiste zurueck — null = gestartet).</param>
        /// <param name="apiError">Sitzung abgelaufen → das Fenster kollabiert auf Login.</param>
        public void Initialize(UserSession session, Func<LiveSessionDto, Task<string?>> watch,
                               Action<ApiException> apiError)
        {
            _session = session;
            _watch = watch;
            _apiError = apiError;
        }

        public Task RefreshAsync() => RefreshAsync(quiet: false);

        /// <summary>quiet = der Auto-Refresh: nicht flimmern (kein Lade-Hinweis).</summary>
        private async Task RefreshAsync(bool quiet)
        {
            if (_session is null || !_session.IsAdmin || _busy) return;
            _busy = true;
            try
            {
                if (!quiet)
                {
                    ErrorBar.Visibility = Visibility.Collapsed;
                    StateText.Text = Loc.T("Loading");
                    StateText.Visibility = Visibility.Visible;
                }
                var sessions = await _session.Api.GetLiveSessionsAsync();
                ErrorBar.Visibility = Visibility.Collapsed;
                List.ItemsSource = sessions.Select(ToRow).ToList();
                StateText.Text = sessions.Count == 0 ? Loc.T("Live_None") : "";
                StateText.Visibility = sessions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (ApiException ex)
            {
                StateText.Visibility = Visibility.Collapsed;   // banner instead
                if (ex.Status == 401) _apiError(ex);            // expired session → collapse to login
                ErrorText.Text = ex.Status is 404 or 405 ? Loc.T("Live_ApiOutdated") : Loc.Api(ex);
                ErrorBar.Visibility = Visibility.Visible;
            }
            finally { _busy = false; }
        }

        private static LiveRow ToRow(LiveSessionDto s) => new(s,
            Support: s.SupportName,
            SupportUsername: s.SupportUsername,
            Guest: s.GuestName,
            GuestSub: Format.Id(s.GuestId) + (string.IsNullOrWhiteSpace(s.CompanyName) ? "" : " · " + s.CompanyName!.Trim()),
            Start: Format.DateTimeLocal(s.StartedUtc),
            Duration: Format.Minutes(s.Minutes),
            Left: s.MinutesLeft is { } left ? Format.Minutes(left) : Loc.T("Value_Unlimited"));

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

        private async void Watch_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: LiveRow row } button) return;
            button.IsEnabled = false;
            try
            {
                var err = await _watch(row.Dto);
                WatchText.Text = err ?? "";
                WatchBar.Visibility = err is null ? Visibility.Collapsed : Visibility.Visible;
            }
            finally { button.IsEnabled = true; }
        }
    }
}
