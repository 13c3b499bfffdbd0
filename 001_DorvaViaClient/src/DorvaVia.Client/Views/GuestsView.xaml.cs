/*
 * Shows the guest accounts as a list that can be searched and refreshed, and runs the create,
 * edit, delete, password, minutes and history actions for each guest. Initialize stores the
 * session and the host's callbacks, and nothing loads until it has run. RefreshAsync fetches the
 * guests, ToRow turns each one into a display row with the help of GuestRows, and ApplyFilter
 * narrows the rows by the search box without calling the server. Each row button carries its
 * GuestRow in Tag. Most actions open a FormDialog whose submit callback calls the API, and the
 * list is reloaded when the dialog is confirmed. An eight-second timer refreshes quietly while the
 * page is loaded and visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;
using DorvaVia.Core.Compat;

namespace DorvaVia.Client.Views
{
    /// <summary>
    /// The guest accounts: create a guest, edit or delete it, reset its
    /// password, grant it minutes and look at what it has used.
    /// </summary>
    public partial class GuestsView : UserControl, IPage
    {
        /// <summary>
        /// Stays null until Initialize runs. RefreshAsync returns early and Search_Changed skips
        /// filtering while it is null, but the action handlers use it with ! and so assume
        /// Initialize has already run.
        /// </summary>
        private UserSession? _session;
        /// <summary>
        /// No-op defaults, so a callback invoked before Initialize does nothing instead of
        /// throwing.
        /// </summary>
        private Action<string> _connect = _ => { };
        private Action<ApiException> _apiError = _ => { };
        /// <summary>
        /// The full, unfiltered result of the last successful fetch. ApplyFilter always derives the
        /// visible rows from it, so a new search never needs another fetch.
        /// </summary>
        private List<GuestRow> _all = new List<GuestRow>();
        /// <summary>
        /// True while a refresh is in flight. Only the timer tick checks it, so timed refreshes
        /// never pile up behind a slow request.
        /// </summary>
        private bool _refreshing;

        // A guest's presence and balance change while the list is open,
        // so the list quietly asks again every few seconds.
        private readonly DispatcherTimer _presenceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };

        // What a guest's company fills in for it: its phone, lock number,
        // lock type and taxpayer count.
        private Dictionary<string, CompanyDto> _companies = new Dictionary<string, CompanyDto>();

        public GuestsView()
        {
            // The controls must exist before the handlers below can touch them.
            InitializeComponent();

            // A tick refreshes only when the page is visible and idle. It runs quietly, so a
            // background failure never replaces the list with a loading text or an error bar.
            _presenceTimer.Tick += async (_, _) => { if (IsVisible && !_refreshing) await RefreshAsync(quiet: true); };
            // Starting and stopping with Loaded and Unloaded means the timer only runs while the
            // page is in the visual tree.
            Loaded += (_, _) => _presenceTimer.Start();
            Unloaded += (_, _) => _presenceTimer.Stop();
        }

        /// <summary>
        /// Must be called before RefreshAsync does anything. The subtitle depends on whether the
        /// user is an admin, and the New button is hidden from users who cannot create guests.
        /// </summary>
        public void Initialize(UserSession session, Action<string> connect, Action<ApiException> apiError)
        {
            _session = session;
            _connect = connect;
            _apiError = apiError;

            SubtitleText.Text = Loc.T(session.IsAdmin ? "Guests_Subtitle_Admin" : "Guests_Subtitle_Support");

            NewButton.Visibility = session.CanCreateGuests ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The public refresh is the visible kind: it clears the error bar and shows the loading
        /// text first.
        /// </summary>
        public Task RefreshAsync() => RefreshAsync(quiet: false);

        /// <summary>
        /// In quiet mode the error bar and state text are left alone, and an ApiException is
        /// dropped so the previous rows stay. In the visible mode the loading text is cleared and
        /// the error goes to Fail. Only ApiException is caught, and the finally block resets
        /// _refreshing on every path, including the early return.
        /// </summary>
        private async Task RefreshAsync(bool quiet)
        {
            if (_session == null) return;

            _refreshing = true;
            try
            {
                if (!quiet)
                {
                    ErrorBar.Visibility = Visibility.Collapsed;
                    SetState(Loc.T("Loading"));
                }

                // _all is replaced wholesale and the current search text is applied again, so the
                // filter survives each refresh.
                var guests = await _session.Api.GetGuestsAsync();
                _all = guests.Select(ToRow).ToList();
                ApplyFilter();
            }
            catch (ApiException e)
            {
                // A failed background refresh leaves the old rows, and any error bar already
                // shown, exactly as they were.
                if (quiet) return;
                SetState("");
                Fail(e);
            }
            finally
            {
                _refreshing = false;
            }
        }

        /// <summary>
        /// Builds one display row, precomputing every text and every Visibility so the row template
        /// can bind to them directly. It is only reached from RefreshAsync after the session check,
        /// which is what makes _session! hold here. If the presence brush key is not found as a
        /// resource, the row falls back to gray.
        /// </summary>
        private GuestRow ToRow(GuestDto g)
        {
            var (presenceText, brushKey) = GuestRows.Presence(g.Presence);
            return new GuestRow(
                g,
                g.DisplayName,
                Format.Id(g.Username),
                GuestRows.Quota(g),
                Format.Minutes(g.MinutesUsed),
                GuestRows.Remaining(g),
                g.IsActive,
                Loc.T(g.IsActive ? "Status_Active" : "Status_Inactive"),
                Shown(_session!.CanConnect),
                Loc.T("Guests_Balance", Format.Minutes(g.MinutesUsed), GuestRows.Quota(g), GuestRows.Remaining(g)),
                g.CompanyName ?? "",
                Shown(!string.IsNullOrEmpty(g.CompanyName)),
                GuestRows.Contact(g),
                Shown(GuestRows.Contact(g).Length > 0),
                presenceText,
                TryFindResource(brushKey) as Brush ?? Brushes.Gray,
                Shown(_session.User.CanGrantMinutes),
                string.IsNullOrEmpty(g.CreatedBy) ? "" : Loc.T("Team_DefinedBy", g.CreatedBy),
                Shown(!string.IsNullOrEmpty(g.CreatedBy)),
                GuestRows.Tags(g.Tags),
                Shown(GuestRows.Tags(g.Tags).Length > 0),
                g.Note ?? "",
                Shown(!string.IsNullOrWhiteSpace(g.Note)));
        }

        private static Visibility Shown(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

        // Filtering is local — the list is short enough that a round-trip
        // per keystroke would be the one genuinely silly thing here.

        private void ApplyFilter()
        {
            // The search text is normalized with IdText and trimmed. An empty result shows _all
            // itself rather than a filtered copy.
            var text = IdText.Normalize(SearchBox.Text).Trim();
            var visible = text.Length == 0
                ? _all
                : _all.Where(r => Matches(r, text)).ToList();

            List.ItemsSource = visible;
            // The state line says there are no guests when the fetch returned none, says nothing
            // matched when guests exist but the search hides all of them, and is hidden otherwise.
            // For example, five guests and the search "zz" with no match give Empty_Search.
            SetState(_all.Count == 0
                ? Loc.T("Empty_Guests")
                : visible.Count == 0 ? Loc.T("Empty_Search") : "");
        }

        /// <summary>
        /// Matching runs on the raw DTO fields rather than the formatted row texts, so tags are
        /// matched in their stored comma form. The username is also tried with every space removed
        /// from the search, so typing "12 34" finds username "1234".
        /// </summary>
        private static bool Matches(GuestRow row, string text)
        {
            var d = row.Dto;
            // What someone would read off a phone, not off an ID card.
            var compact = text.Replace(" ", "");
            return Contains(d.Username, text)
                || compact.Length > 0 && Contains(d.Username, compact)
                || Contains(d.DisplayName, text)
                || Contains(d.CompanyName, text)
                || Contains(d.Phone, text)
                || Contains(d.LockNumber, text)
                || Contains(d.LockType, text)
                || Contains(d.Tags, text)
                || Contains(d.Note, text)
                || Contains(d.CreatedBy, text);
        }

        /// <summary>
        /// A missing field never matches. The comparison is case-insensitive under the current
        /// culture.
        /// </summary>
        private static bool Contains(string? value, string text)
            => value != null && value.Contains(text, StringComparison.CurrentCultureIgnoreCase);

        /// <summary>
        /// TextChanged can fire before Initialize or before the control is loaded. Filtering is
        /// skipped until both have happened, and the first refresh applies the search box anyway.
        /// </summary>
        private void Search_Changed(object sender, TextChangedEventArgs e)
        {
            if (_session != null && IsLoaded) ApplyFilter();
        }

        /// <summary>
        /// A 401 is also handed to the host's handler, but the message is shown in the error bar
        /// either way. The returned message goes unused by every caller here.
        /// </summary>
        private string Fail(ApiException e)
        {
            if (e.Status == 401) _apiError(e);
            var message = Loc.Api(e);
            ErrorText.Text = message;
            ErrorBar.Visibility = Visibility.Visible;
            return message;
        }

        /// <summary>
        /// The window hosting this page, used as the dialogs' owner. It is null when the page is
        /// not inside a window.
        /// </summary>
        private Window? Owner => Window.GetWindow(this);

        /// <summary>
        /// An empty text hides the state line entirely.
        /// </summary>
        private void SetState(string text)
        {
            StateText.Text = text;
            StateText.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        // -------- Actions (row buttons) --------

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the row, and the host connects using the guest's username.
            if (sender is FrameworkElement fe && fe.Tag is GuestRow row)
                _connect(row.Dto.Username);
        }

        /// <summary>
        /// The company picker's source, with "no company" first. It also keeps
        /// the companies so their details can be filled in for a new guest.
        /// </summary>
        private async Task<List<Choice>?> CompanyChoicesAsync()
        {
            // Every call fetches the companies again and replaces the _companies cache. The cache
            // is keyed by the id's string form, the same form the choice values use, so
            // FromCompany can look up whichever value is picked. The "0" entry comes first, then
            // the companies sorted by name. On failure the error bar is shown and null is
            // returned, and both callers then abort without opening a dialog.
            try
            {
                var companies = await _session!.Api.GetCompaniesAsync();
                _companies = companies.ToDictionary(c => c.Id.ToString(), c => c);
                var choices = new List<Choice> { new Choice("0", Loc.T("Company_None")) };
                choices.AddRange(companies.OrderBy(c => c.Name).Select(c => new Choice(c.Id.ToString(), c.Name)));
                return choices;
            }
            catch (ApiException e)
            {
                Fail(e);
                return null;
            }
        }

        // Only a guest without a company gets its own quota; a guest that
        // belongs to a company shares the company's balance.
        private static bool NoCompany(string companyKey) => companyKey is "" or "0";

        /// <summary>
        /// Returns an empty string when the key is not cached or the company lacks the value. For
        /// example, key "0" is never in the cache and gives "", which clears a field that was
        /// filled from a company.
        /// </summary>
        private string FromCompany(string companyKey, Func<CompanyDto, string?> pick)
        {
            return _companies.TryGetValue(companyKey, out var c) ? pick(c) ?? "" : "";
        }

        // -------- Actions --------

        private async void New_Click(object sender, RoutedEventArgs e)
        {
            // The company list must load before the dialog opens, because both the picker and the
            // fill-in fields depend on it.
            var companies = await CompanyChoicesAsync();
            if (companies == null) return;

            // Phone, lock, lock type and taxpayers are refilled from the chosen company through
            // FillFrom. Quota, defaulting to 120, and the unlimited switch are shown only while no
            // company is chosen. The password starts as a generated value.
            var dialog = new FormDialog(
                Loc.T("Dialog_NewGuest"),
                Loc.T("Dialog_NewGuest_Hint"),
                Loc.T("Btn_Create"),
                new[]
                {
                    new FormField { Key = "id", Label = Loc.T("Field_GuestId"), Ltr = true, MaxLength = 32 },
                    new FormField { Key = "name", Label = Loc.T("Field_DisplayName"), MaxLength = 100 },
                    new FormField
                    {
                        Key = "company", Label = Loc.T("Field_Company"),
                        Kind = FieldKind.Choice, Choices = companies, Value = "0",
                        Hint = Loc.T("Field_Company_Hint"), Searchable = true,
                    },
                    new FormField
                    {
                        Key = "phone", Label = Loc.T("Field_Phone"), Ltr = true, MaxLength = 32,
                        FillFromKey = "company", FillFrom = key => FromCompany(key, c => c.Phone),
                    },
                    new FormField
                    {
                        Key = "lock", Label = Loc.T("Field_LockNumber"), Ltr = true, MaxLength = 64,
                        FillFromKey = "company", FillFrom = key => FromCompany(key, c => c.LockNumber),
                    },
                    new FormField
                    {
                        Key = "lockType", Label = Loc.T("Field_LockType"), MaxLength = 64, Required = false,
                        FillFromKey = "company", FillFrom = key => FromCompany(key, c => c.LockType),
                    },
                    new FormField
                    {
                        Key = "taxpayers", Label = Loc.T("Field_TaxpayerCount"),
                        Kind = FieldKind.Number, Ltr = true, MaxLength = 7, Required = false, AllowZero = true,
                        FillFromKey = "company", FillFrom = key => FromCompany(key, c => c.TaxpayerCount?.ToString()),
                    },
                    new FormField
                    {
                        Key = "quota", Label = Loc.T("Field_Quota"),
                        Kind = FieldKind.Number, Ltr = true, MaxLength = 7, Value = 120.ToString(),
                        Required = false, Hint = Loc.T("Field_Quota_Hint"),
                        ShowWhenKey = "company", ShowWhen = NoCompany,
                    },
                    new FormField
                    {
                        Key = "unlimited", Label = Loc.T("Field_QuotaUnlimited"),
                        Kind = FieldKind.Switch,
                        ShowWhenKey = "company", ShowWhen = NoCompany,
                    },
                    new FormField { Key = "tags", Label = Loc.T("Field_Tags"), MaxLength = 200, Required = false,
                        Hint = Loc.T("Field_Tags_Hint") },
                    new FormField { Key = "note", Label = Loc.T("Field_GuestNote"),
                        MaxLength = 2000, Required = false, Multiline = true },
                    new FormField
                    {
                        Key = "password", Label = Loc.T("Field_Password"), Ltr = true, MaxLength = 128,
                        Value = PasswordGenerator.Generate(), CanGeneratePassword = true,
                    },
                },
                async values =>
                {
                    // The callback returns null when the API call succeeds and the localized API
                    // message otherwise, and the dialog receives that result.
                    try
                    {
                        // Switch values arrive as the strings "true" and "false".
                        var unlimited = values["unlimited"] == "true";
                        // The quota is null when unlimited is on or the field is empty, and
                        // otherwise it is parsed. The company choice "0" becomes null and an id
                        // such as "7" becomes 7. An empty or non-numeric taxpayer field becomes
                        // null.
                        await _session!.Api.CreateGuestAsync(new CreateGuestRequest(
                            values["id"], values["name"], values["password"], null,
                            values["phone"], values["lock"],
                            unlimited || values["quota"].Length == 0 ? null : int.Parse(values["quota"]),
                            unlimited,
                            values["tags"], values["note"],
                            int.Parse(values["company"]) is var company && company > 0 ? company : null,
                            values["lockType"], int.TryParse(values["taxpayers"], out var taxpayers) ? taxpayers : null));
                        return null;
                    }
                    catch (ApiException e)
                    {
                        return Loc.Api(e);
                    }
                });
            dialog.Owner = Owner;
            // The list reloads only when the dialog was confirmed.
            if (dialog.ShowDialog() == true) await RefreshAsync();
        }

        /// <summary>
        /// Every field is prefilled from the row's DTO, which is a snapshot from the last refresh.
        /// A guest without a company starts on the "0" choice.
        /// </summary>
        private async void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: GuestRow row }) return;
            var guest = row.Dto;

            // As with a new guest, no edit dialog opens if the companies cannot be loaded.
            var companies = await CompanyChoicesAsync();
            if (companies == null) return;

            var fields = new List<FormField>
            {
                new FormField { Key = "id", Label = Loc.T("Field_GuestId"), Value = guest.Username, Ltr = true, MaxLength = 32 },
                new FormField { Key = "name", Label = Loc.T("Field_DisplayName"), Value = guest.DisplayName, MaxLength = 100 },
                new FormField
                {
                    Key = "company", Label = Loc.T("Field_Company"),
                    Kind = FieldKind.Choice, Choices = companies, Value = (guest.CompanyId ?? 0).ToString(),
                    Hint = Loc.T("Field_Company_Hint"), Searchable = true,
                },
                new FormField { Key = "phone", Label = Loc.T("Field_Phone"), Value = guest.Phone ?? "", Ltr = true, MaxLength = 32, Required = false },
                new FormField { Key = "lock", Label = Loc.T("Field_LockNumber"), Value = guest.LockNumber ?? "", Ltr = true, MaxLength = 64, Required = false },
                new FormField { Key = "lockType", Label = Loc.T("Field_LockType"), Value = guest.LockType ?? "", MaxLength = 64, Required = false },
                new FormField { Key = "taxpayers", Label = Loc.T("Field_TaxpayerCount"), Kind = FieldKind.Number,
                    Value = guest.TaxpayerCount?.ToString() ?? "", Ltr = true, MaxLength = 7, Required = false, AllowZero = true },
                new FormField { Key = "password", Label = Loc.T("Field_NewPasswordOptional"), Ltr = true, MaxLength = 128,
                    Required = false, CanGeneratePassword = true },
                new FormField { Key = "tags", Label = Loc.T("Field_Tags"), Value = (guest.Tags ?? "").Replace(",", ", "),
                    MaxLength = 200, Required = false, Hint = Loc.T("Field_Tags_Hint") },
                new FormField { Key = "note", Label = Loc.T("Field_GuestNote"), Value = guest.Note ?? "",
                    MaxLength = 2000, Required = false, Multiline = true },
                new FormField
                {
                    Key = "active", Label = Loc.T("Field_Active"), Kind = FieldKind.Switch,
                    Value = guest.IsActive ? "true" : "false",
                },
            };

            // Only users who can create guests see the quota fields, and only they can change
            // quota through the submit logic below.
            if (_session!.CanCreateGuests)
            {
                fields.Add(new FormField
                {
                    Key = "quota", Label = Loc.T("Field_Quota"), Kind = FieldKind.Number,
                    Value = guest.MaxMinutes?.ToString() ?? "", Ltr = true, MaxLength = 7, Required = false,
                    ShowWhenKey = "company", ShowWhen = NoCompany,
                });
                // The switch starts on when the guest has no MaxMinutes, which is how an unlimited
                // guest is stored.
                fields.Add(new FormField
                {
                    Key = "unlimited", Label = Loc.T("Field_QuotaUnlimited"), Kind = FieldKind.Switch,
                    Value = guest.MaxMinutes == null ? "true" : "false",
                    ShowWhenKey = "company", ShowWhen = NoCompany,
                });
            }

            var dialog = new FormDialog(
                Loc.T("Dialog_EditGuest", guest.DisplayName), Loc.T("Dialog_EditGuest_Hint"), Loc.T("Btn_Save"),
                fields,
                async values =>
                {
                    try
                    {
                        // A null minutes or unlimited value tells the update to leave the quota
                        // alone.
                        int? minutes = null;
                        bool? unlimited = null;
                        // The quota is only considered for a user with the create right and a
                        // guest left without a company.
                        if (_session.CanCreateGuests && NoCompany(values["company"]))
                        {
                            if (values["unlimited"] == "true")
                            {
                                // Unlimited by choice. A guest that already was unlimited
                                // needs nothing said; this is how anyone else gets there.
                                if (guest.MaxMinutes != null) unlimited = true;
                            }
                            else
                            {
                                // A quota outside 1 to 1,000,000, or one that is not a number,
                                // ends the submit with an error before any API call. For example,
                                // "0" fails, and "200" on a guest at 120 sends 200, while "120" on
                                // a guest at 120 sends nothing. A guest moving from unlimited to a
                                // quota always sends its minutes.
                                if (!int.TryParse(values["quota"], out var n) || n is < 1 or > 1000000)
                                    return Loc.T("Api_invalid_minutes");
                                if (n != guest.MaxMinutes) minutes = n;
                            }
                        }

                        // The username is sent only if it changed, and the company only if it
                        // differs from the current one, with 0 standing for none on both sides. An
                        // empty or non-numeric taxpayer field sends -1 here, where creating a
                        // guest sends null.
                        await _session.Api.UpdateGuestAsync(guest.Id, new UpdateGuestRequest(
                            values["name"], values["active"] == "true", null,
                            values["phone"], values["lock"],
                            values["id"] == guest.Username ? null : values["id"],
                            minutes, unlimited, values["tags"], values["note"],
                            int.Parse(values["company"]) == (guest.CompanyId ?? 0) ? null : int.Parse(values["company"]),
                            values["lockType"],
                            int.TryParse(values["taxpayers"], out var taxpayers) ? taxpayers : -1));

                        // The password is reset by a separate call made after the update, and only
                        // if the field was filled. If the reset fails, the update has already been
                        // applied and the dialog still gets the error message.
                        if (values["password"].Length > 0)
                            await _session.Api.ResetGuestPasswordAsync(guest.Id, values["password"]);
                        return null;
                    }
                    catch (ApiException e)
                    {
                        return Loc.Api(e);
                    }
                });
            dialog.Owner = Owner;
            if (dialog.ShowDialog() == true) await RefreshAsync();
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            // The dialog has no fields and only asks for confirmation. The delete call is made
            // when it is confirmed.
            if (sender is not FrameworkElement { Tag: GuestRow row }) return;

            var dialog = new FormDialog(
                Loc.T("Dialog_DeleteGuest", row.Name), Loc.T("Dialog_DeleteGuest_Hint"), Loc.T("Btn_Delete"),
                Array.Empty<FormField>(),
                async _ =>
                {
                    try { await _session!.Api.DeleteGuestAsync(row.Dto.Id); return null; }
                    catch (ApiException ex) { return Loc.Api(ex); }
                });
            dialog.Owner = Owner;
            if (dialog.ShowDialog() == true) await RefreshAsync();
        }

        // -------- Minutes --------

        /// <summary>Give this guest a little more time to finish talking.</summary>
        private async void GrantMinutes_Click(object sender, RoutedEventArgs e)
        {
            // Only the guest's CompanyId decides between the guest wording and the company
            // wording. The grant call always names the guest's id either way.
            if (sender is not FrameworkElement { Tag: GuestRow row }) return;

            // A guest in a company draws on the company's balance: say which
            // company before asking how much.
            var company = row.Dto.CompanyId == null ? null : row.Dto.CompanyName;
            // The minutes field defaults to 30 and allows at most three digits, so one grant can
            // be no more than 999 minutes.
            var dialog = new FormDialog(
                company == null
                    ? Loc.T("Dialog_GrantMinutes", row.Name)
                    : Loc.T("Dialog_GrantMinutes_Company", company),
                company == null
                    ? Loc.T("Dialog_GrantMinutes_Hint", row.Remaining)
                    : Loc.T("Dialog_GrantMinutes_CompanyHint", row.Name, row.Remaining),
                Loc.T("Btn_AddMinutes"),
                new[]
                {
                    new FormField { Key = "minutes", Label = Loc.T("Field_ExtraMinutes"),
                        Kind = FieldKind.Number, Ltr = true, MaxLength = 3, Value = "30" },
                    new FormField { Key = "note", Label = Loc.T("Field_GrantNote"),
                        MaxLength = 200, Required = false },
                },
                async values =>
                {
                    try
                    {
                        // The minutes value is parsed with int.Parse, which relies on the Number
                        // field holding digits.
                        await _session!.Api.GrantMinutesAsync(row.Dto.Id,
                            new GrantMinutesRequest(int.Parse(values["minutes"]), values["note"]));
                        return null;
                    }
                    catch (ApiException e)
                    {
                        return Loc.Api(e);
                    }
                });
            dialog.Owner = Owner;
            if (dialog.ShowDialog() == true) await RefreshAsync();
        }

        /// <summary>What this guest's balance has come to be, since it was made.</summary>
        private void GrantHistory_Click(object sender, RoutedEventArgs e)
        {
            // Opens a window that is not modal. It receives a loader delegate rather than data, so
            // the window fetches the grants itself.
            if (sender is not FrameworkElement { Tag: GuestRow row }) return;

            var window = new GrantHistoryWindow(row.Name, () => _session!.Api.GetGuestGrantsAsync(row.Dto.Id))
            {
                Owner = Window.GetWindow(this),
            };
            window.Show();
        }

        /// <summary>Opens this guest's chat history.</summary>
        private void ChatHistory_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: GuestRow row }) return;

            // Also not modal, so several history windows can stay open next to the list.
            new ChatHistoryWindow(_session!, row.Dto) { Owner = Owner }.Show();
        }

        private void ResetPassword_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: GuestRow row }) return;

            // The new password starts as a generated value. The list is not refreshed afterwards,
            // whether or not the dialog was confirmed.
            var dialog = new FormDialog(
                Loc.T("Dialog_ResetPassword", row.Name), Loc.T("Dialog_ResetPassword_Hint"), Loc.T("Btn_Save"),
                new[]
                {
                    new FormField
                    {
                        // The password can be regenerated within the dialog or edited by hand
                        // before saving.
                        Key = "password", Label = Loc.T("Field_NewPassword"), Ltr = true, MaxLength = 128,
                        Value = PasswordGenerator.Generate(), CanGeneratePassword = true,
                    },
                },
                async values =>
                {
                    try { await _session!.Api.ResetGuestPasswordAsync(row.Dto.Id, values["password"]); return null; }
                    catch (ApiException e) { return Loc.Api(e); }
                });
            dialog.Owner = Owner;
            dialog.ShowDialog();
        }
    }

    /// <summary>The texts of a guest's row, apart from the page's controls.</summary>
    internal static class GuestRows
    {
        /// <summary>A guest in a company spends the company's balance; its own quota is the base plus what was granted.</summary>
        internal static string Quota(GuestDto g) =>
            g.CompanyId != null ? Loc.T("Guests_CompanyQuota")
            : g.MaxMinutes is { } max ? Format.Minutes(max + g.ExtraMinutes) : Loc.T("Value_Unlimited");

        /// <summary>
        /// A guest in a company shows the company's remaining minutes, and a guest without one
        /// shows its own. A null remainder reads as unlimited.
        /// </summary>
        internal static string Remaining(GuestDto g)
        {
            double? left = g.CompanyId != null ? g.CompanyMinutesRemaining : g.MinutesRemaining;
            return left is { } minutes ? Format.Minutes(minutes) : Loc.T("Value_Unlimited");
        }

        internal static string Contact(GuestDto g)
        {
            // Phone, lock number and lock type are trimmed, blank ones are skipped, and the
            // taxpayer count is appended last. For example, phone "0912", an empty lock number,
            // lock type "A" and 3 taxpayers give "0912 · A · " followed by the taxpayer text for
            // 3.
            var parts = new[] { g.Phone, g.LockNumber, g.LockType }.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()).ToList();
            if (g.TaxpayerCount is { } taxpayers) parts.Add(Loc.T("Guests_Taxpayers", taxpayers));
            return string.Join(" · ", parts);
        }

        internal static string Tags(string? tags) =>
            string.Join("، ", (tags ?? "").Split(',').Select(t => t.Trim()).Where(t => t.Length > 0));

        /// <summary>The same words and colours as the colleagues card.</summary>
        internal static (string Text, string BrushKey) Presence(string presence) => presence switch
        {
            "online" => (Loc.T("Presence_Online"), "SuccessBrush"),
            "busy" => (Loc.T("Presence_Busy"), "WarningBrush"),
            _ => (Loc.T("Presence_Offline"), "TextFaintBrush"),
        };
    }
}
