/*
 * A WPF window docked to the right edge of the primary work area that collapses to a small tab and
 * expands into a panel of recipient cards. Files dropped on a card, or picked through a file
 * dialog, are filtered and raised to the parent through FilesDropped. The parent drives the window
 * only through SetState, which syncs recipients, recent files, the received-file badge, the guest
 * palette and visibility. A 100 ms timer polls the cursor to expand after a short hover, collapse
 * after leaving, and keep the window placed at the grip-chosen anchor. The revision string and a
 * generation counter let async dialog and submission work notice that state changed and drop its
 * result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using DorvaVia.Client.Compat;
using DorvaVia.Client.Services;

namespace DorvaVia.Client
{
    /// <summary>The Drop dock. Move vocabulary: System.Windows.Forms.Cursor.Position to read,
    /// SetWindowPos to set.</summary>
    public partial class FileDropWindow : Window
    {
        /// <summary>
        /// Field order must match the Win32 RECT layout that GetWindowRect fills; values are device
        /// pixels, the same units as WorkArea.PrimaryPixels and Cursor.Position, so the position
        /// math mixes them without DPI conversion.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WindowRect
        {
            public int Left, Top, Right, Bottom;
        }

        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out WindowRect bounds);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window, IntPtr after,
            int x, int y, int width, int height, uint flags);

        /// <summary>Asks the parent to clear the recent-file list of the given revision.</summary>
        public event Action<string> ClearRequested;

        /// <summary>
        /// Guarded so nothing is requested after Finish or while hidden; the current revision is
        /// passed so the parent can tell which list is meant.
        /// </summary>
        private void ClearList_Click(object sender, RoutedEventArgs e)
        {
            if (!_exit && _parentVisible)
                ClearRequested?.Invoke(_revision);
        }

        /// <summary>
        /// Cards are updated, moved and removed in place rather than replaced, so each RecipientVm
        /// keeps its drop-target state across SetState calls.
        /// </summary>
        private readonly ObservableCollection<RecipientVm> _recipients = new ObservableCollection<RecipientVm>();
        private readonly ObservableCollection<RecentFileRow> _recentFiles = new ObservableCollection<RecentFileRow>();
        /// <summary>
        /// Runs Poll on the UI thread while the window is visible; SetState starts and stops it,
        /// and Finish stops it for good.
        /// </summary>
        private readonly DispatcherTimer _hover = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };

        /// <summary>
        /// _picking is true while the open-file dialog is up; it blocks collapsing in Poll and a
        /// second dialog in Card_Click.
        /// </summary>
        private bool _parentVisible, _exit, _expanded, _picking;
        // Whether the parent session is a guest; guests get their own merged palette.
        private bool _isGuest;
        private ResourceDictionary _guestPalette;
        /// <summary>
        /// Millisecond ticks from Clock.TickCount64; _entered of 0 means no hover delay is running,
        /// and _pendingUntil is when an unassigned drop expires.
        /// </summary>
        private long _entered, _lastInside, _pendingUntil;
        private string _revision = "";
        private string[] _pending;
        /// <summary>
        /// The badge shows _receivedFiles minus _seenFiles; _seenFiles catches up whenever the
        /// panel is expanded.
        /// </summary>
        private int _seenFiles, _receivedFiles;
        private IntPtr _hwnd;
        private string _receiveFolder;
        // Generation counter, bumped on revision and visibility changes so stale async work is dropped.
        private int _generation;

        /// <summary>
        /// Fraction from 0 to 1 of the work-area height where the window's vertical centre sits.
        /// </summary>
        private double _anchor = 0.42;
        /// <summary>
        /// Cursor distance from the window centre when a grip drag starts, in device pixels.
        /// </summary>
        private int _gripOffset;
        private bool _moving;

        private void Grip_Started(object sender, DragStartedEventArgs e)
        {
            if (!GetWindowRect(_hwnd, out WindowRect bounds)) return;
            _moving = true;
            // Keeps the window from jumping to centre itself under the cursor: with Top 400 and
            // Bottom 600 the centre is 500, so a cursor at 520 gives an offset of 20.
            _gripOffset = System.Windows.Forms.Cursor.Position.Y - (bounds.Top + (bounds.Bottom - bounds.Top) / 2);
        }

        private void Grip_Moved(object sender, DragDeltaEventArgs e)
        {
            if (!_moving || WorkArea.PrimaryPixels is not WorkArea.Pixels area) return;
            // Turns the cursor back into an anchor fraction: with area Top 0 and Height 1000, a
            // cursor at 520 and offset 20 gives 0.5; the result is clamped to 0..1.
            _anchor = Math.Max(0, Math.Min(1,
                (System.Windows.Forms.Cursor.Position.Y - _gripOffset - area.Top) / (double)area.Height));
            Place();
        }

        private void Grip_Ended(object sender, DragCompletedEventArgs e)
        {
            _moving = false;
            // Restarts the collapse countdown so Poll's 700 ms leave delay counts from the end of
            // the drag.
            _lastInside = Clock.TickCount64;
        }

        /// <summary>A completed drop: the revision, the chosen recipient's key and the accepted paths.</summary>
        public event Action<string, string, string[]> FilesDropped;

        /// <summary>A recent-file row dismissed, by revision and row order.</summary>
        public event Action<string, long> RecentFileDismissed;

        public FileDropWindow()
        {
            InitializeComponent();
            Recipients.ItemsSource = _recipients;
            DropRecentFiles.ItemsSource = _recentFiles;
            DropRecentFiles.DismissRequested += order =>
            {
                if (!_exit && _parentVisible) RecentFileDismissed?.Invoke(_revision, order);
            };
            _hover.Tick += (_, _) => Poll();
            // The handle exists only after SourceInitialized; Place returns early while it is
            // still zero.
            SourceInitialized += (_, _) => _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            ThemeManager.Changed += ApplyGuestPalette;
            // ThemeManager.Changed is static, so the handler is removed on close to stop it
            // reaching a closed window.
            Closed += (_, _) => ThemeManager.Changed -= ApplyGuestPalette;
        }

        /// <summary>Swaps the merged guest palette for the current theme. Only guests get one;
        /// otherwise any merged guest palette is removed.</summary>
        private void ApplyGuestPalette()
        {
            // Picks the guest dictionary for the current theme from the window resources;
            // non-guests get null, which removes any merged palette.
            var dictionary = _isGuest
                ? (ResourceDictionary)Resources[ThemeManager.IsDark ? "GuestDropDark" : "GuestDropLight"]
                : null;
            // Same instance already merged, so nothing to swap and no duplicate merge.
            if (ReferenceEquals(dictionary, _guestPalette)) return;
            if (_guestPalette != null) Resources.MergedDictionaries.Remove(_guestPalette);
            if (dictionary != null) Resources.MergedDictionaries.Add(dictionary);
            _guestPalette = dictionary;
        }

        /// <summary>Applies the parent's state: guest palette, revision, receive folder, peers,
        /// recent files, received count and visibility.</summary>
        public void SetState(FileDropHostState state)
        {
            // Once Finish has run, parent updates are ignored.
            if (_exit) return;

            if (state.IsGuest != _isGuest)
            {
                _isGuest = state.IsGuest;
                ApplyGuestPalette();
            }
            // A new revision bumps the generation and drops any pending drop, since those files
            // were meant for the old revision's recipients.
            if (_revision != state.Revision) { _revision = state.Revision; _generation++; ClearPending(); }
            _receiveFolder = state.ReceiveFolder;

            var incoming = state.Peers;
            // Removal runs backwards so indices stay valid while items are removed.
            for (int i = _recipients.Count - 1; i >= 0; i--)
                if (!incoming.Any(p => p.Key == _recipients[i].Key)) _recipients.RemoveAt(i);
            // Inserts and moves bring the order in line with incoming: existing [B, A] and
            // incoming [A, C, B] moves A to 0, inserts C at 1, leaves B at 2.
            for (int i = 0; i < incoming.Count; i++)
            {
                var peer = incoming[i];
                var card = _recipients.FirstOrDefault(p => p.Key == peer.Key);
                if (card == null) _recipients.Insert(Math.Min(i, _recipients.Count), new RecipientVm(peer));
                else
                {
                    card.Update(peer);
                    int from = _recipients.IndexOf(card);
                    if (from != i) _recipients.Move(from, i);
                }
            }

            TabCount.Text = Format.Digits(_recipients.Count.ToString());
            UpdateRecentFiles(state.RecentFiles);
            _receivedFiles = state.ReceivedFiles;
            // If the parent's count goes down, the seen count is clamped so the badge difference
            // never goes negative.
            if (_seenFiles > _receivedFiles) _seenFiles = _receivedFiles;
            UpdateBadge();

            // The window stays hidden without recipients even when the parent asks for it to be
            // shown.
            bool visible = state.Visible && _recipients.Count > 0;
            if (visible != _parentVisible)
            {
                _parentVisible = visible;
                _generation++;
                if (visible)
                {
                    // Expands only if pinned; Place runs after Show so the window is positioned
                    // once it is on screen.
                    SetExpanded(PinPanel.IsChecked == true); Show(); Place(); _hover.Start();
                }
                else
                {
                    _hover.Stop(); SetExpanded(false); Hide();
                }
            }
        }

        /// <summary>
        /// Replaces only rows that compare unequal at their index and trims the tail, so unchanged
        /// rows are not rebuilt; a null list counts as empty.
        /// </summary>
        private void UpdateRecentFiles(List<RecentFileRow> files)
        {
            int count = files?.Count ?? 0;
            ClearList.IsEnabled = count > 0;
            for (int i = 0; i < count; i++)
            {
                var row = files[i];
                if (i == _recentFiles.Count) _recentFiles.Add(row);
                else if (_recentFiles[i] != row) _recentFiles[i] = row;
            }
            while (_recentFiles.Count > count) _recentFiles.RemoveAt(_recentFiles.Count - 1);
        }

        /// <summary>
        /// _exit is set before Close so Window_Closing lets the close through, and the generation
        /// bump makes in-flight submissions discard their results.
        /// </summary>
        public void Finish()
        {
            _exit = true;
            _generation++;
            _hover.Stop();
            Close();
        }

        /// <summary>
        /// A user close only collapses the panel; the window stays alive until Finish.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (_exit) return;
            e.Cancel = true;
            SetExpanded(false);
        }

        private void Poll()
        {
            // Skipped during a grip drag so Place does not fight the drag handlers.
            if (!IsVisible || _moving) return;
            Place();

            long now = Clock.TickCount64;
            // An unassigned drop expires 30 seconds after it was made.
            if (_pending != null && now >= _pendingUntil) ClearPending();

            // Hit-tests whichever part is showing, converting the screen cursor into that
            // element's own coordinates.
            var area = _expanded ? Panel : Tab;
            var cursor = System.Windows.Forms.Cursor.Position;
            var local = area.PointFromScreen(new Point(cursor.X, cursor.Y));
            bool inside = new Rect(area.RenderSize).Contains(local);

            if (inside)
            {
                _lastInside = now;
                // Already expanded, over the grip, or a mouse button held down (e.g. during a
                // drag): do not start the expand delay.
                if (_expanded || TabGrip.IsMouseOver || OleDrag.ButtonDown) { _entered = 0; return; }
                if (_entered == 0) _entered = now;
                // The cursor must dwell 180 ms over the tab before it expands.
                if (now - _entered >= 180) SetExpanded(true);
            }
            else
            {
                _entered = 0;
                // Collapses after 700 ms outside, unless a file dialog is open or the panel is
                // pinned.
                if (_expanded && !_picking && PinPanel.IsChecked != true && now - _lastInside >= 700)
                    SetExpanded(false);
            }
        }

        /// <summary>
        /// Resets both timers so hover and leave delays start fresh; collapsing also clears card
        /// highlights and any pending drop.
        /// </summary>
        private void SetExpanded(bool expand)
        {
            _expanded = expand;
            _entered = 0;
            _lastInside = Clock.TickCount64;
            Tab.Visibility = expand ? Visibility.Collapsed : Visibility.Visible;
            Panel.Visibility = expand ? Visibility.Visible : Visibility.Collapsed;
            if (!expand) { ClearTargets(); ClearPending(); }
            UpdateBadge();
        }

        private void UpdateBadge()
        {
            // While expanded the user can see the files, so they count as seen and the badge
            // clears.
            if (_expanded) _seenFiles = _receivedFiles;
            int count = _receivedFiles - _seenFiles;
            TabNew.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            TabNewCount.Text = Format.Digits(count.ToString());
            if (count > 0)
                TabNew.ToolTip = Loc.T("DropBox_NewFiles", count);
        }

        private void Tab_Click(object sender, MouseButtonEventArgs e) => SetExpanded(true);
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e) => Place();

        private void Place()
        {
            if (_hwnd == IntPtr.Zero || WorkArea.PrimaryPixels is not WorkArea.Pixels area) return;
            if (!GetWindowRect(_hwnd, out WindowRect bounds)) return;
            var source = PresentationSource.FromVisual(this);
            if (source?.CompositionTarget is { } target)
            {
                // Converts the work-area pixel size to device-independent units so the panel never
                // outgrows the screen; at 150% scaling, 1920x1040 pixels becomes 1280x693.3.
                var point = target.TransformFromDevice.Transform(new Vector(area.Width, area.Height));
                if (Panel.MaxHeight != point.Y) Panel.MaxHeight = point.Y;
                if (Panel.MaxWidth != point.X) Panel.MaxWidth = point.X;
            }
            int height = bounds.Bottom - bounds.Top;
            // Puts the window's right edge flush with the work area's right edge.
            int left = area.Right - (bounds.Right - bounds.Left);
            // With area Top 0, Height 1000, anchor 0.42 and a 200-pixel window, top is 420 - 100 =
            // 320, clamped to 0..800; Math.Max keeps the range valid when the window is taller
            // than the area.
            int top = MathCompat.Clamp((int)(area.Top + area.Height * _anchor - height / 2.0),
                area.Top, Math.Max(area.Top, area.Bottom - height));
            // SWP_NOSIZE, SWP_NOZORDER and SWP_NOACTIVATE: the call only moves the window, and
            // only when its position actually changed.
            if (bounds.Left != left || bounds.Top != top)
                SetWindowPos(_hwnd, IntPtr.Zero, left, top, 0, 0, 0x0001 | 0x0004 | 0x0010);
        }

        // ---- drop ---------------------------------------------------------

        private static bool HasFiles(DragEventArgs e)
        {
            // Reading the data object can throw interop or state exceptions; these count as no
            // files.
            try { return e.Data.GetDataPresent(DataFormats.FileDrop, false); }
            catch (Exception exception) when (exception is System.Runtime.InteropServices.ExternalException
                    or InvalidOperationException)
            { return false; }
        }

        private void Card_DragOver(object sender, DragEventArgs e)
        {
            // A card is highlighted only when the drop would be accepted; otherwise every
            // highlight is cleared.
            bool ok = sender is FrameworkElement card && card.Tag is RecipientVm && CanDrop(e);
            e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
            ClearTargets(ok ? (RecipientVm)((FrameworkElement)sender).Tag : null);
            e.Handled = true;
        }

        private void Surface_DragOver(object sender, DragEventArgs e)
        {
            bool ok = CanDrop(e);
            e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
            // Dragging over the collapsed tab expands it so the cards become reachable targets.
            if (ok && !_expanded) SetExpanded(true);
            e.Handled = true;
        }

        /// <summary>
        /// The drag source must allow copying as well as carry a file list.
        /// </summary>
        private bool CanDrop(DragEventArgs e) =>
            !_exit && _parentVisible && HasFiles(e) && (e.AllowedEffects & DragDropEffects.Copy) != 0;

        private void Card_DragLeave(object sender, DragEventArgs e)
        {
            ClearTargets();
            e.Handled = true;
        }

        private async void Card_Drop(object sender, DragEventArgs e) =>
            await DropAsync(e, (sender as FrameworkElement)?.Tag as RecipientVm);

        /// <summary>
        /// A drop on the surface goes straight to the only recipient; with several, it waits for a
        /// card click.
        /// </summary>
        private async void Surface_Drop(object sender, DragEventArgs e) =>
            await DropAsync(e, _recipients.Count == 1 ? _recipients[0] : null);

        private async Task DropAsync(DragEventArgs e, RecipientVm peer)
        {
            // Effects start as None so every early return reports that nothing was copied.
            e.Handled = true;
            e.Effects = DragDropEffects.None;
            ClearTargets();

            // Checked again because state may have changed since DragOver.
            if (!CanDrop(e)) return;
            string[] files;
            try
            {
                if (e.Data.GetData(DataFormats.FileDrop, false) is not string[] dropped) return;
                files = dropped;
            }
            catch (Exception exception) when (exception is System.Runtime.InteropServices.ExternalException
                    or InvalidOperationException)
            { ShowNotice(Loc.T("DropBox_NothingArrived")); return; }
            // A new drop replaces any earlier pending one.
            ClearPending();

            // Checks the raw count; filtering happens later in SubmitAsync.
            if (files.Length == 0 || files.Length > FileDropPipeProtocol.MaxFiles)
            { ShowNotice(Loc.T("FileFail_too_many")); return; }
            e.Effects = DragDropEffects.Copy;
            SetExpanded(true);
            if (peer != null) await SubmitAsync(_revision, peer.Key, files);
            else
            {
                // Files wait 30 seconds for a card click, which Card_Click then submits.
                _pending = files;
                _pendingUntil = Clock.TickCount64 + 30_000;
                ShowNotice(Loc.T("DropBox_PickTarget", files.Length));
            }
        }

        private async void Card_Click(object sender, MouseButtonEventArgs e)
        {
            if (_exit || !_parentVisible || _picking || sender is not FrameworkElement { Tag: RecipientVm peer }) return;
            if (_pending is { } paths)
            {
                // An expired pending drop is consumed without sending, and the click still returns
                // without opening the dialog.
                bool unexpired = Clock.TickCount64 < _pendingUntil;
                ClearPending();
                if (unexpired) await SubmitAsync(_revision, peer.Key, paths);
                return;
            }

            // Revision and generation are captured before the modal dialog so files picked after a
            // state change are dropped.
            _picking = true;
            string revision = _revision;
            int generation = _generation;
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    CheckFileExists = true,
                    Multiselect = true,
                    Title = Loc.T("DropBox_PickTitle", peer.Name)
                };
                if (dialog.ShowDialog(this) == true && generation == _generation)
                    await SubmitAsync(revision, peer.Key, dialog.FileNames);
            }
            finally { _picking = false; }
        }

        private async Task SubmitAsync(string revision, string key, IReadOnlyList<string> paths)
        {
            // Work for an older revision is ignored.
            if (revision != _revision) return;
            int generation = _generation;
            if (paths.Count == 0 || paths.Count > FileDropPipeProtocol.MaxFiles)
            { ShowNotice(Loc.T("FileFail_too_many")); return; }
            // Off the UI thread: keep existing files in their original order and trial-encode the
            // request to find out whether the path list is too large.
            var result = await Task.Run(async () =>
            {
                // Drops blank, over-long and missing paths, then removes case-insensitive
                // duplicates, keeping the first occurrence and the original order.
                string[] files = paths
                    .Where(path => !string.IsNullOrWhiteSpace(path) && path.Length <= FileDropPipeProtocol.MaxPathChars && File.Exists(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // Encodes the request into memory only to size it; an InvalidDataException from
                // WriteAsync is taken as too large.
                using var encoded = new MemoryStream();
                try
                {
                    await FileDropPipeProtocol.WriteAsync(encoded, new FileDropHostRequest(revision, key, files),
                        CancellationToken.None).ConfigureAwait(false);
                    return (Files: files, Oversized: false);
                }
                catch (InvalidDataException) { return (Files: files, Oversized: true); }
            });
            var acceptedFiles = result.Files;
            bool oversized = result.Oversized;
            // The await may span Finish, hiding, a revision change or a recipient leaving; any of
            // these discards the result.
            if (_exit || !_parentVisible || generation != _generation || revision != _revision ||
                !_recipients.Any(peer => peer.Key == key))
                return;

            // Unreachable files are ordinary existing-file failures; omit them from the event.
            // Oversized requests raise no event at all.
            if (oversized) { ShowNotice((string)FindResource("DropBox_PathsTooLarge")); return; }
            // The notice counts every path not accepted: from 5 paths with one missing and one
            // duplicate, 3 are accepted and it reports 2.
            if (acceptedFiles.Length < paths.Count)
                ShowNotice(Loc.T("DropBox_Unreachable", paths.Count - acceptedFiles.Length));
            else ShowNotice(null);
            if (acceptedFiles.Length > 0) FilesDropped?.Invoke(revision, key, acceptedFiles);
        }

        private void ClearTargets(RecipientVm selected = null)
        {
            // Highlights at most one card, by reference; called with no argument it clears them
            // all.
            foreach (var peer in _recipients) peer.IsDropTarget = ReferenceEquals(peer, selected);
        }

        private void ClearPending()
        {
            _pending = null;
            ShowNotice(null);
        }

        private void ShowNotice(string message)
        {
            Notice.Text = message ?? "";
            // A null message hides the notice and empties its text.
            Notice.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string folder = _receiveFolder;
                // Only fully qualified paths are opened; the folder is created first so Explorer
                // has something to show.
                if (string.IsNullOrWhiteSpace(folder) || !Compat.PathCompat.IsFullyQualified(folder)) return;
                Directory.CreateDirectory(folder);
                // The path is quoted so folders with spaces reach Explorer as one argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",
                    "\"" + folder + "\"") { UseShellExecute = true });
            }
            catch (Exception exception) when (exception is System.IO.IOException
                    or UnauthorizedAccessException or System.ComponentModel.Win32Exception or ArgumentException)
            { ShowNotice(Loc.T("DropBox_OpenFailed", exception.Message)); }
        }

        /// <summary>Observable recipient card model.</summary>
        public sealed class RecipientVm : INotifyPropertyChanged
        {
            private FileDropHostPeer _recipient;
            private bool _target;

            /// <summary>
            /// Wraps a peer snapshot; Update swaps it and raises change notifications for the bound
            /// card.
            /// </summary>
            public RecipientVm(FileDropHostPeer recipient) { _recipient = recipient; }

            public string Key => _recipient.Key;
            public string Name => _recipient.Name;
            public string DisplayId => Format.Id(_recipient.Id);
            public string RoleText => Loc.T(_recipient.Support ? "DropBox_Support" : "DropBox_Guest");
            public bool IsDropTarget
            {
                get => _target;
                set { if (_target == value) return; _target = value; Notify(); }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public void Update(FileDropHostPeer value)
            {
                // The same peer value arriving again raises no notifications; Key is not notified
                // because cards are matched by it.
                if (_recipient == value) return;
                _recipient = value;
                Notify(nameof(Name));
                Notify(nameof(DisplayId));
                Notify(nameof(RoleText));
            }

            /// <summary>
            /// CallerMemberName fills in the caller's name, so the IsDropTarget setter raises the
            /// event for itself.
            /// </summary>
            private void Notify([System.Runtime.CompilerServices.CallerMemberName] string property = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }
    }
}
