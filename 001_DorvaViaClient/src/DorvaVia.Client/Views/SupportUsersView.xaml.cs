/*
 * Loads support users from the API into display rows, keeps the full list in memory and narrows it
 * by the search box, and opens form dialogs to create, edit, delete, reset a password or change
 * guest access. Initialize must run before RefreshAsync or any handler, since they all go through
 * the session. Each dialog's submit callback calls the API and returns null on success or
 * localized error text on an ApiException. After a dialog closes with true, the list is fetched
 * again. Administrators get an extra rating column, the grants report button and more edit
 * switches than senior support users.
 */
using System;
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
    /// <para>Management of support users: create, edit, suspend / enable,
    /// delete and reset passwords. Administrators and senior support users
    /// share this screen, with a different title and fewer privileges for the
    /// latter.</para>
    /// </summary>
    public partial class SupportUsersView : UserControl, IPage
    {
        /// <summary>
        /// Stays null until Initialize sets it, so every API call depends on Initialize having run
        /// first.
        /// </summary>
        private UserSession _session = null!;
        /// <summary>
        /// Starts as a no-op so that Fail can call it without a null check.
        /// </summary>
        private Action<ApiException> _apiError = _ => { };
        /// <summary>
        /// Holds every row from the last successful fetch, so typing in the search box filters
        /// locally and never calls the API.
        /// </summary>
        private List<SupportUserRow> _all = new List<SupportUserRow>();

        public SupportUsersView() { InitializeComponent(); }

        /// <summary>
        /// Picks the administrator or team title and subtitle, and shows the grants report button
        /// to administrators only.
        /// </summary>
        public void Initialize(UserSession session, Action<ApiException> apiError)
        {
            _session = session;
            _apiError = apiError;
            TitleText.Text = Loc.T(session.IsAdmin ? "SupportUsers_Title" : "Team_Title");
            SubtitleText.Text = Loc.T(session.IsAdmin ? "SupportUsers_Subtitle" : "Team_Subtitle");
            GrantsButton.Visibility = session.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Hides any earlier error and shows the loading text, then rebuilds the rows. ApplyFilter
        /// then replaces the loading text. Only ApiException is caught: the state text is cleared,
        /// the error bar is shown, and the previous rows stay in place.
        /// </summary>
        public async Task RefreshAsync()
        {
            ErrorBar.Visibility = Visibility.Collapsed;
            SetState(Loc.T("Loading"));
            try
            {
                var users = await _session.Api.GetSupportUsersAsync();
                bool admin = _session.IsAdmin;
                // For an administrator the rating cell reads as follows: zero ratings gives the
                // no-rating text; a present average is shown with one decimal in invariant
                // culture, so 4.36 becomes "4.4"; a missing average with some ratings gives the
                // count next to the minimum needed. Everyone else sees a dash. Senior support rows
                // show a dash for guest creation. The creator text is empty when CreatedBy is null
                // or empty. The guest access control is visible only for Support rows.
                _all = users.Select(u => new SupportUserRow(
                    u,
                    u.DisplayName, u.Username, u.IsActive,
                    Loc.T(u.IsActive ? "Status_Active" : "Status_Inactive"),
                    u.LastLoginUtc is { } last ? Format.DateTimeLocal(last) : Loc.T("Value_Never"),
                    Loc.T(u.CanViewRatings ? "Value_Yes" : "Value_No"),
                    Loc.T(u.CanRecordVideo ? "Value_Yes" : "Value_No"),
                    admin
                        ? (u.RatingCount == 0
                            ? Loc.T("Value_NoRating")
                            : u.RatingAverage is { } average
                                ? Loc.T("Fmt_RatingLine", average.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), u.RatingCount)
                                : Loc.T("Fmt_RatingFew", u.RatingCount, RatingLimits.MinRatingsForAverage))
                        : "—",
                    Loc.T("Role_" + u.Role),
                    u.Role == UserRole.SeniorSupport ? "—" : Loc.T(u.CanCreateGuests ? "Value_Yes" : "Value_No"),
                    (u.CreatedBy is { Length: > 0 } created ? Loc.T("Team_DefinedBy", created) : ""),
                    u.Role == UserRole.Support ? Visibility.Visible : Visibility.Collapsed,
                    u.OnlySelectedGuests ? Loc.T("Access_TipSelected", u.AllowedGuestCount) : Loc.T("Access_TipAll"))).ToList();
                ApplyFilter();
            }
            catch (ApiException ex) { SetState(""); Fail(ex); }
        }

        /// <summary>
        /// An empty or whitespace-only query shows every row. The state text tells "no users at
        /// all" apart from "no matches", and is cleared when rows are visible.
        /// </summary>
        private void ApplyFilter()
        {
            string text = SearchBox.Text.Trim();
            var visible = text.Length == 0
                ? _all
                : _all.Where(r => Matches(r, text)).ToList();
            List.ItemsSource = visible;
            SetState(_all.Count == 0 ? Loc.T("Empty_SupportUsers") : visible.Count == 0 ? Loc.T("Empty_Search") : "");
        }

        /// <summary>
        /// Usernames are compared ordinally, ignoring case. Name, role text and creator use the
        /// current culture. CreatedBy is never null here because RefreshAsync stores "" when there
        /// is none.
        /// </summary>
        private static bool Matches(SupportUserRow row, string text)
        {
            return row.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                || row.Username.Contains(text, StringComparison.OrdinalIgnoreCase)
                || row.RoleText.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                || row.CreatedBy.Contains(text, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// TextChanged can fire before Initialize or before the control is loaded; the guard keeps
        /// ApplyFilter from running without a session.
        /// </summary>
        private void Search_Changed(object sender, TextChangedEventArgs e)
        {
            if (_session != null && IsLoaded) ApplyFilter();
        }

        /// <summary>
        /// Only a 401 status is passed to the callback from Initialize. The error bar is shown for
        /// every failure.
        /// </summary>
        private void Fail(ApiException e)
        {
            if (e.Status == 401) _apiError(e);
            ErrorText.Text = Loc.Api(e);
            ErrorBar.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The hosting window, used as the dialogs' owner; it is null when the control is not
        /// inside a window.
        /// </summary>
        private Window? Owner => Window.GetWindow(this);

        /// <summary>
        /// Empty text collapses the state label, and any other text shows it.
        /// </summary>
        private void SetState(string text)
        {
            StateText.Text = text;
            StateText.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// An async void event handler, so it cannot be awaited by its caller.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

        private void GrantsReport_Click(object sender, RoutedEventArgs e)
        {
            new GrantsReportWindow(_session) { Owner = Owner }.Show();
        }

        /// <summary>
        /// Prefills the password with a generated one. Field order is username, display name,
        /// password, with the role choice inserted first for administrators.
        /// </summary>
        private async void New_Click(object sender, RoutedEventArgs e)
        {
            var fields = new List<FormField>
            {
                new FormField { Key = "username", Label = Loc.T("Field_Username"), Ltr = true, MaxLength = 32 },
                new FormField { Key = "name", Label = Loc.T("Field_DisplayName"), MaxLength = 100 },
                new FormField { Key = "password", Label = Loc.T("Field_Password"), Ltr = true, MaxLength = 128, Value = PasswordGenerator.Generate(), CanGeneratePassword = true },
            };
            if (_session.IsAdmin)
            {
                // Only the Administrator defines Senior Support users; Senior
                // Support adds Support users alone.
                fields.Insert(0, new FormField
                {
                    Key = "role", Label = Loc.T("Field_Role"), Kind = FieldKind.Choice, Value = UserRole.Support.ToString(),
                    Choices = new[] { new Choice(UserRole.Support.ToString(), Loc.T("Role_Support")), new Choice(UserRole.SeniorSupport.ToString(), Loc.T("Role_SeniorSupport")) },
                });
            }
            var dialog = new FormDialog(Loc.T("Dialog_NewSupport"), Loc.T(_session.IsAdmin ? "Dialog_NewSupport_Hint" : "Dialog_NewSupport_HintSenior"), Loc.T("Btn_Create"), fields,
                async values =>
                {
                    try
                    {
                        // With no role field, as for senior support, or an unparsable value, the
                        // new user is created as Support.
                        UserRole role = values.TryGetValue("role", out string? raw) && Enum.TryParse(raw, out UserRole chosen) ? chosen : UserRole.Support;
                        await _session.Api.CreateSupportUserAsync(new CreateSupportUserRequest(values["username"], values["name"], values["password"], role));
                        // Returning null tells the dialog that the save succeeded; a returned
                        // string is the localized error text for it.
                        return null;
                    }
                    catch (ApiException ex) { return Loc.Api(ex); }
                }) { Owner = Owner };
            // The list is reloaded only when the dialog reports success.
            if (dialog.ShowDialog() == true) await RefreshAsync();
        }

        /// <summary>
        /// Builds the edit form from the clicked row's stored DTO. Which switches appear depends on
        /// both the row's role and whether the editor is an administrator.
        /// </summary>
        private async void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: SupportUserRow row }) return;
            bool admin = _session.IsAdmin;
            var fields = new List<FormField>
            {
                new FormField { Key = "name", Label = Loc.T("Field_DisplayName"), Value = row.Name, MaxLength = 100 },
                new FormField { Key = "password", Label = Loc.T("Field_NewPasswordOptional"), Ltr = true, MaxLength = 128, Required = false, CanGeneratePassword = true },
                new FormField { Key = "active", Label = Loc.T("Field_Active"), Kind = FieldKind.Switch, Value = row.IsActive ? "true" : "false" },
            };
            // Only a Support user takes the "may define guests" switch;
            // a Senior Support user creates guests as a matter of course.
            if (row.Dto.Role == UserRole.Support)
                fields.Add(new FormField { Key = "createGuests", Label = Loc.T("Field_CanCreateGuests"), Kind = FieldKind.Switch, Value = row.Dto.CanCreateGuests ? "true" : "false" });
            // The minutes switch is shown for a Support user, or for anyone
            // when the Administrator edits; the rest is Administrator-only.
            if (admin || row.Dto.Role == UserRole.Support)
                fields.Add(new FormField { Key = "grant", Label = Loc.T("Field_CanGrantMinutes"), Kind = FieldKind.Switch, Value = row.Dto.CanGrantMinutes ? "true" : "false" });
            // Rating, recording and budget fields appear only for administrators. Rating details
            // and outcome categories are added only when the edited user is senior support.
            if (admin)
            {
                fields.Add(new FormField { Key = "ratings", Label = Loc.T("Field_CanViewRatings"), Kind = FieldKind.Switch, Value = row.Dto.CanViewRatings ? "true" : "false" });
                if (row.Dto.Role == UserRole.SeniorSupport)
                    fields.Add(new FormField { Key = "details", Label = Loc.T("Field_CanViewRatingDetails"), Kind = FieldKind.Switch, Value = row.Dto.CanViewRatingDetails ? "true" : "false" });
                if (row.Dto.Role == UserRole.SeniorSupport)
                    fields.Add(new FormField { Key = "outcomeGroups", Label = Loc.T("Field_CanEditOutcomeCategories"), Kind = FieldKind.Switch, Value = row.Dto.CanEditOutcomeCategories ? "true" : "false" });
                fields.Add(new FormField { Key = "record", Label = Loc.T("Field_CanRecordVideo"), Kind = FieldKind.Switch, Value = row.Dto.CanRecordVideo ? "true" : "false" });
                // A missing budget becomes an empty field, written in invariant culture.
                fields.Add(new FormField { Key = "budget", Label = Loc.T("Field_GrantBudget"), Kind = FieldKind.Number, Ltr = true, Required = false, Value = row.Dto.GrantBudgetMinutes?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "" });
            }
            var dialog = new FormDialog(Loc.T("Dialog_EditSupport", row.Name), null, Loc.T("Btn_Save"), fields,
                async values =>
                {
                    // Gives null for any switch that was not added to the form, so the request
                    // carries null for settings this editor was not shown.
                    bool? BoolOf(string key) => values.TryGetValue(key, out string? raw) ? raw == "true" : null;
                    try
                    {
                        // NumberStyles.None accepts digits only, so "30" becomes 30, while "",
                        // "-5" or " 30" become -1. Non-administrators send null because they have
                        // no budget field.
                        int? budget = admin ? (int.TryParse(values["budget"], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int b) ? b : -1) : null;
                        await _session.Api.UpdateSupportUserAsync(row.Dto.Id, new UpdateSupportUserRequest(
                            DisplayName: values["name"],
                            IsActive: values["active"] == "true",
                            CanViewRatings: BoolOf("ratings"),
                            CanGrantMinutes: BoolOf("grant"),
                            CanRecordVideo: BoolOf("record"),
                            GrantBudgetMinutes: budget,
                            CanCreateGuests: BoolOf("createGuests"),
                            CanViewRatingDetails: BoolOf("details"),
                            CanEditOutcomeCategories: BoolOf("outcomeGroups")));
                        // The password is reset only if one was typed, and only after the update
                        // succeeds; if the update throws, no reset is attempted.
                        if (values["password"].Length > 0) await _session.Api.ResetSupportPasswordAsync(row.Dto.Id, values["password"]);
                        return null;
                    }
                    catch (ApiException ex) { return Loc.Api(ex); }
                }) { Owner = Owner };
            if (dialog.ShowDialog() == true) await RefreshAsync();
        }

        /// <summary>
        /// Hands the row's DTO to the guest access dialog and reloads the list when it closes with
        /// true.
        /// </summary>
        private async void GuestAccess_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: SupportUserRow row }) return;
            var access = new GuestAccessDialog(_session, row.Dto) { Owner = Owner };
            if (access.ShowDialog() == true) await RefreshAsync();
        }

        /// <summary>
        /// A form with no fields acts as a confirmation. Delete is called only when the user
        /// confirms it.
        /// </summary>
        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: SupportUserRow row }) return;
            var dialog = new FormDialog(Loc.T("Dialog_DeleteSupport", row.Name), Loc.T("Dialog_DeleteSupport_Hint"), Loc.T("Btn_Delete"), new List<FormField>(),
                async _ => { try { await _session.Api.DeleteSupportUserAsync(row.Dto.Id); return null; } catch (ApiException ex) { return Loc.Api(ex); } }) { Owner = Owner };
            if (dialog.ShowDialog() == true) await RefreshAsync();
        }

        /// <summary>
        /// Prefills the field with a generated password. The dialog result is ignored, and the list
        /// is not reloaded.
        /// </summary>
        private void ResetPassword_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: SupportUserRow row }) return;
            var dialog = new FormDialog(Loc.T("Dialog_ResetPassword", row.Name), Loc.T("Dialog_ResetPassword_Hint"), Loc.T("Btn_Save"),
                new[] { new FormField { Key = "password", Label = Loc.T("Field_NewPassword"), Ltr = true, MaxLength = 128, Value = PasswordGenerator.Generate(), CanGeneratePassword = true } },
                async values => { try { await _session.Api.ResetSupportPasswordAsync(row.Dto.Id, values["password"]); return null; } catch (ApiException ex) { return Loc.Api(ex); } }) { Owner = Owner };
            dialog.ShowDialog();
        }
    }
}
