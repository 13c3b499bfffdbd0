using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace DorvaVia.Client.Services
{
    /// <summary>
    /// One live session, as the operator sees it.
    /// </summary>
    public sealed class SessionVm : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// These auto properties raise nothing when set. After changing them the owner calls
        /// Changed, or the card keeps showing the old values.
        /// </summary>
        public string PeerName { get; set; } = "";
        public string PeerId { get; set; } = "";
        public DateTime StartedUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// This row is a session being <i>watched</i> rather than hosted.
        /// </summary>
        public bool Viewing { get; set; }

        public bool HasLink { get; set; }

        public string LinkTip { get; set; } = "";

        public SessionKind Kind { get; set; }

        public string Status { get; set; } = "";

        public string TransferText { get; set; }
        public int TransferPercent { get; set; }
        public bool TransferActive { get; set; }
        public string TimeText { get; set; }

        public int OwnLevel { get; set; }

        public int PeerLevel { get; set; }
        public bool Unread { get; set; }
        public bool CanShow { get; set; }
        public bool CanPause { get; set; }
        public bool Paused { get; set; }
        public bool SwapWaiting { get; set; }

        /// <summary>
        /// An empty property name tells WPF that every property changed, which covers the computed
        /// Visibility, text and brush members that have no setters of their own.
        /// </summary>
        public void Changed() { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty)); }

        /// <summary>
        /// The clock ticking alone changes nothing the card draws besides <see cref="ElapsedText"/>,
        /// so only that name is raised instead of <see cref="Changed"/>.
        /// </summary>
        public void Tick() { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ElapsedText))); }

        public event Action ChatClicked;
        public event Action SwapClicked;
        public event Action SendFileClicked;
        public event Action EndClicked;
        public event Action ShowClicked;
        public event Action PauseClicked;

        public void RaiseChat()     { ChatClicked?.Invoke(); }
        public void RaiseSwap()     { SwapClicked?.Invoke(); }
        public void RaiseSendFile() { SendFileClicked?.Invoke(); }
        public void RaiseEnd()      { EndClicked?.Invoke(); }
        public void RaiseShow()     { ShowClicked?.Invoke(); }
        public void RaisePause()    { PauseClicked?.Invoke(); }

        /// <summary>The heading on the card: what is happening, not who it is.</summary>
        public string Heading => Loc.T(Pending ? "Session_Pending" : Viewing ? "Session_Viewing" : "Session_Hosting");

        /// <summary>
        /// True while the session is still being set up; the card shows no clock and no actions yet.
        /// </summary>
        public bool Pending { get; set; }

        /// <summary>
        /// How long this one has been running, recomputed from <see cref="StartedUtc"/> whenever the
        /// card repaints. Two formats rather than one because an hour-long call in <c>mm:ss</c>
        /// stopped reading as a clock and the fix should not cost the early ones their seconds.
        /// </summary>
        public string ElapsedText
        {
            get
            {
                if (Pending) return "";
                TimeSpan span = DateTime.UtcNow - StartedUtc;
                // A clock set back, or a StartedUtc in the future, shows 00:00 rather than a
                // negative time.
                if (span < TimeSpan.Zero) span = TimeSpan.Zero;
                // For example, 5 min 7 s reads "05:07" and 65 min reads "1:05:00".
                return span.TotalHours >= 1
                    ? span.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
                    : span.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
            }
        }

        public bool IsPausedKind => Kind == SessionKind.Paused;

        public bool Peer { get; set; }
        /// <summary>
        /// Peer hides the full-size actions on this card.
        /// </summary>
        public Visibility FullVisibility => Peer ? Visibility.Collapsed : Visibility.Visible;

        public Visibility FileVisibility => Visibility.Visible;

        public bool SwapEnabled => !SwapWaiting && !Pending;

        public bool HasTime { get { return !string.IsNullOrEmpty(TimeText); } }
        public bool HasTransfer { get { return !string.IsNullOrEmpty(TransferText); } }

        public Visibility ActionsVisibility => Pending ? Visibility.Collapsed : Visibility.Visible;

        public Visibility TimeVisibility => HasTime ? Visibility.Visible : Visibility.Collapsed;

        public Visibility TransferVisibility => HasTransfer ? Visibility.Visible : Visibility.Collapsed;

        public Visibility ProgressVisibility => TransferActive ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// A link is hidden while the session is pending, even when HasLink is set.
        /// </summary>
        public Visibility LinkVisibility => HasLink && !Pending ? Visibility.Visible : Visibility.Collapsed;

        public Visibility UnreadVisibility => Unread ? Visibility.Visible : Visibility.Collapsed;

        public Visibility ShowVisibility => CanShow ? Visibility.Visible : Visibility.Collapsed;

        public Visibility PauseVisibility => CanPause ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The pause button's own word, which turns into "Resume" while paused.
        /// </summary>
        public string PauseText => Loc.T(Paused ? "Viewer_Resume" : "Viewer_Pause");
        /// <summary>
        /// Swaps together with PauseText, on the same flag.
        /// </summary>
        public string PauseGlyph => Paused ? "\uE768" : "\uE769";

        public Brush StatusBrush
        {
            get
            {
                string key;
                switch (Kind)
                {
                    case SessionKind.Paused:                                key = "WarningBrush"; break;
                    case SessionKind.Sending: case SessionKind.Receiving:   key = "AccentTextBrush"; break;
                    case SessionKind.FileDone:                              key = "SuccessBrush"; break;
                    case SessionKind.FileFailed:                            key = "DangerBrush"; break;
                    case SessionKind.Waiting: case SessionKind.Pending:     key = "TextDimBrush"; break;
                    // Kinds not listed here, including FileDone, get the success colour.
                    default:                                                key = "SuccessBrush"; break;
                }
                return Brush(key);
            }
        }

        public Brush StatusSoftBrush
        {
            get
            {
                string key;
                switch (Kind)
                {
                    // FileDone has no case of its own here; it reaches the default, the same
                    // success colour.
                    case SessionKind.Paused:                                key = "WarningSoftBrush"; break;
                    case SessionKind.Sending: case SessionKind.Receiving:   key = "AccentSoftBrush"; break;
                    case SessionKind.FileFailed:                            key = "DangerSoftBrush"; break;
                    case SessionKind.Waiting: case SessionKind.Pending:     key = "CardAltBrush"; break;
                    default:                                                key = "SuccessSoftBrush"; break;
                }
                return Brush(key);
            }
        }

        /// <summary>
        /// Falls back to gray when there is no Application or the key does not hold a Brush.
        /// </summary>
        private static Brush Brush(string key)
        {
            // Nested resource dictionaries are found through the Application, not through any
            // window.
            return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
        }
    }
}
