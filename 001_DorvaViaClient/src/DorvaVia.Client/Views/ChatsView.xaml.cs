/*
 * Shows the current user's chat sessions as cards, each with a localized header, a line count and
 * message bubbles, and filters them by the search box text. Initialize must run first: it stores
 * the session and the error callback and sets _loaded, which RefreshAsync and Search_Changed check
 * before doing anything. RefreshAsync fetches the sessions into _data, and Render rebuilds the
 * cards from that cached data, so typing in the search box filters again without another API call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;
using DorvaVia.Core.Compat;

namespace DorvaVia.Client.Views
{
    /// <summary>
    /// One list item. Count holds already-localized text rather than a number.
    /// </summary>
    public sealed record ChatSessionCard(long SessionId, string Header, string Count, List<HistoryRow> Lines);

    /// <summary>
    /// المحادثات بين الدعم والعملاء: الأدمن يختار شركة ثم عميلها من اللائحة؛
    /// كل جلسة رأسها تاريخ (الوقت المحلي) + طرفا المحادثة مع عددها، وفقاعاتها بنفس
    /// أسلوب سجل الاتصالات (نيّر = الدعم، خافت = العميل) مع عنوان المرسل والوقت.
    /// </summary>
    public partial class ChatsView : UserControl, IPage
    {
        UserSession? _session;
        MyChatsDto? _data;
        /// <summary>
        /// Stays false until Initialize, so search events raised before a session exists are
        /// ignored.
        /// </summary>
        bool _loaded;

        public ChatsView() => InitializeComponent();

        public void Initialize(UserSession session, System.Action<ApiException> apiError)
        {
            _session = session;
            _apiError = apiError;
            // Guest users don't get the picker button.
            PickButton.Visibility = session.IsGuest ? Visibility.Collapsed : Visibility.Visible;
            // Admin takes precedence over support when the subtitle is chosen.
            SubtitleText.Text = Loc.T(session.IsAdmin ? "Chats_Subtitle_Admin" : session.IsSupport ? "Chats_Subtitle_Support" : "Chats_Subtitle_Guest");
            _loaded = true;
        }

        async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

        /// <summary>
        /// The default no-op keeps the field non-null before Initialize assigns the real callback.
        /// </summary>
        System.Action<ApiException> _apiError = _ => { };

        public async Task RefreshAsync()
        {
            if (!_loaded) return;
            ErrorBar.Visibility = Visibility.Collapsed;
            SetState(Loc.T("Loading"));
            try
            {
                _data = await _session!.Api.GetMyChatsAsync();
                Render();
            }
            catch (ApiException ex)
            {
                // Old results are cleared so that no stale cards remain next to the error bar.
                _data = null;
                List.ItemsSource = null;
                SetState("");
                // Only 401 is passed to the callback. Every error, including 401, is still shown
                // in the error bar.
                if (ex.Status == 401) _apiError(ex);
                // A 404 whose code is not_found gets its own localized message, and all other
                // errors use the API's localized text.
                ErrorText.Text = ex.Status == 404 && ex.Code == "not_found"
                    ? Loc.T("Chats_ApiOutdated")
                    : Loc.Api(ex);
                ErrorBar.Visibility = Visibility.Visible;
            }
        }

        void Render()
        {
            if (_data == null) return;
            var accent = (System.Windows.Media.Brush)FindResource("AccentTextBrush");
            var dim = (System.Windows.Media.Brush)FindResource("TextDimBrush");
            var text = SearchBox.Text.Trim();
            // The query is also normalized as an id, so guest ids can match either the normalized
            // form or the text as typed.
            var idQuery = Core.Api.IdText.Normalize(text);

            var cards = new List<ChatSessionCard>();
            foreach (var s in _data.Sessions)
            {
                var date = Format.DateTimeLocal(s.StartedUtc);
                // Admins see both participants. Support users see the guest's name, and everyone
                // else sees the support name.
                var header = _session!.IsAdmin
                    ? Loc.T("Chats_SessionBetween", date, s.SupportName, s.GuestName)
                    : Loc.T("Chats_SessionWith", date, _session.IsSupport ? s.GuestName : s.SupportName);
                // A session is skipped only when the search is non-empty and the text matches none
                // of these: the header, the guest id in either form, or any message text.
                if (text.Length > 0
                    && !header.Contains(text, System.StringComparison.CurrentCultureIgnoreCase)
                    && !s.GuestId.Contains(idQuery, System.StringComparison.OrdinalIgnoreCase)
                    // يطابق المعرّف المُدخَل كما هو.
                    && !s.GuestId.Contains(text, System.StringComparison.OrdinalIgnoreCase)
                    && !s.Lines.Any(l => l.Text.Contains(text, System.StringComparison.CurrentCultureIgnoreCase)))
                    continue;
                // Guest messages use the dim brush and all other senders use the accent brush.
                // Times are local and formatted as HH:mm with the invariant culture.
                var lines = s.Lines.Select(l => new HistoryRow("", Visibility.Collapsed,
                    l.SenderName,
                    l.SenderRole == UserRole.Guest ? dim : accent,
                    l.Text,
                    l.SentUtc.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture))).ToList();
                // The count is the session's total number of lines, not only the lines that
                // matched.
                cards.Add(new ChatSessionCard(s.SessionId, header, Loc.T("Chats_Lines", s.Lines.Count), lines));
            }
            List.ItemsSource = cards;
            // الفراغ يفسّر نفسه: لا جلسات بعد أو أن البحث لم يطابق شيئاً - لا "لا يوجد" مبهمة.
            SetState(cards.Count > 0 ? ""
                : _data.Sessions.Count == 0 ? Loc.T("Chats_Empty")
                : Loc.T("Chats_NoMatch"));
            // When the server cut the list short, a note shows the limit it returned.
            NoteText.Text = _data.Truncated ? Loc.T("Chats_Truncated", _data.Limit) : "";
            NoteText.Visibility = _data.Truncated ? Visibility.Visible : Visibility.Collapsed;
        }

        void SetState(string text)
        {
            StateText.Text = text;
            StateText.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        void Search_Changed(object sender, TextChangedEventArgs e) { if (_loaded) Render(); }

        // الأدمن يختار الشركة ثم العميل من لائحة واحدة.
        void PickGuest_Click(object sender, RoutedEventArgs e)
        {
            var pick = GuestCompanyPickerDialog.Pick(_session!, Window.GetWindow(this));
            // Writing the username into the search box fires Search_Changed, which filters the
            // cards again.
            if (pick != null) SearchBox.Text = pick.Username;
        }
    }
}
