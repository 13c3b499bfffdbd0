/*
 * Maps colleague data to display rows, handles timer ticks, queues service-callback logging onto
 * the window's Dispatcher, and records view-mode choices in settings followed by a save request
 * through QueueSave. The save timer writes settings and then pushes them to the service, and the
 * pending-request timer clears an unanswered request and releases its connection. The nested Slot
 * holds one session's view, chat, quota and file-transfer state, along with timers bound to the
 * window's dispatcher.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Delays in seconds, in rising order.
        /// </summary>
        private static readonly int[] ReconnectDelays = { 1, 2, 5, 10, 20, 30 };
        private static readonly TimeSpan HeldElsewhereRetry = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan RestartPollEvery = TimeSpan.FromSeconds(8);
        private static readonly TimeSpan RestartGiveUpAfter = TimeSpan.FromMinutes(8);
        private static readonly TimeSpan RestartShutdownGrace = TimeSpan.FromSeconds(40);
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan PendingTimeout = TimeSpan.FromSeconds(45);
        private static readonly TimeSpan TeardownLimit = TimeSpan.FromSeconds(4);
        private static readonly TimeSpan EndSessionLimit = TimeSpan.FromSeconds(1.5);

        private ColleagueRow ToColleagueRow(ColleagueDto colleague)
        {
            // Only an exact "online" sets the flag. "busy" gets its own text and brush but still
            // counts as not online. Any other value, null included, falls to the Offline case.
            bool online = colleague.Presence == "online";
            (string presenceText, string brushKey) = colleague.Presence switch
            {
                "online" => (Loc.T("Presence_Online"), "SuccessBrush"),
                "busy" => (Loc.T("Presence_Busy"), "WarningBrush"),
                _ => (Loc.T("Presence_Offline"), "TextFaintBrush"),
            };
            string roleText = Loc.T(colleague.Role == UserRole.SeniorSupport ? "Role_SeniorSupport" : "Role_Support");
            return new ColleagueRow(
                colleague,
                colleague.DisplayName,
                colleague.Username + " · " + roleText + " · " + presenceText,
                TryFindResource(brushKey) as Brush ?? Brushes.Gray,
                online);
        }

        private void SaveTimer_Tick(object sender, EventArgs e)
        {
            // Stopping the timer first makes each tick perform a single save instead of repeating
            // every interval.
            _saveTimer.Stop();
            _settings.Save();
            SyncServiceSettings();
        }

        private void OnMouseTakenBack()
        {
            Dispatcher.InvokeAsync(() => AddLog(Loc.T("Log_MouseTakenBack")));
        }

        private void OnDirectRoute(string adapter, bool worked)
        {
            Dispatcher.InvokeAsync(() => LogDirectRoute(adapter, worked));
        }

        private void PendingTimer_Tick(object sender, EventArgs e)
        {
            // Captures the slot first so it is still available after ClearPending runs.
            var slot = _pendingSlot;
            ClearPending();
            ShowAlert(Loc.T("Request_Timeout"));
            // Releases the client only if it never received a role, meaning the request went
            // unanswered. The release task is discarded and not awaited.
            if (slot?.Client is { } client && !client.Role.HasValue)
            {
                _ = _connections.ReleaseAsync(slot.Client);
            }
        }

        private void OnRecentViewChanged(string mode)
        {
            _settings.RecentView = mode;
            QueueSave();
        }

        private void OnFavoritesViewChanged(string mode)
        {
            _settings.FavoritesView = mode;
            QueueSave();
        }

        private void OnSessionsViewChanged(string mode)
        {
            _settings.SessionsView = mode;
            QueueSave();
        }

        /// <summary>
        /// True for any window except this one and splash windows.
        /// </summary>
        private bool IsOtherWindow(Window window)
            => window != this && window is not SplashWindow;

        /// <summary>
        /// Runs the save on a thread-pool thread, so callers can await it without blocking the
        /// dispatcher.
        /// </summary>
        private Task SaveSettingsAsync()
            => Task.Run(() => _settings.Save());

        private async Task DisposeConnectionsAsync()
        {
            await _connections.DisposeAsync();
        }

        private sealed partial class Slot
        {
            public SessionVm? Vm;
            public FileTransferInfo? LastFile;
            public bool FileChipExpired;
            public ViewerView? Viewer;
            public ChatWindow? Chat;
            public QuotaToast? Toast;
            public string? PeerName;
            public int SecondsLeft;
            public bool HasQuota;
            public bool QuotaWarned;
            public bool Peer;
            public bool SwapWaiting;
            public bool SwapDialogOpen;

            public Slot(RemoteClient client, Dispatcher dispatcher)
            {
                Client = client;
                RecentFiles = new RecentFileTransfers();
                // Both timers tick on the given dispatcher: Countdown every second and
                // TransferHide every 10 seconds.
                Countdown = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = TimeSpan.FromSeconds(1) };
                TransferHide = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = TimeSpan.FromSeconds(10) };
            }
        }
    }
}
