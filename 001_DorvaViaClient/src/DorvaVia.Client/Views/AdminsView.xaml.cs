using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Views
{
    /// <summary>One web-panel account row. Everything shown is computed once, and the row,
    /// dto and all, rides along in the Tag of the row's buttons.</summary>
    public sealed record AdminRow(AdminAccountDto Dto, string Name, string Username,
        bool IsActive, string StatusText, string LastLogin, string SetText);

    public partial class AdminsView : UserControl, IPage
    {
        UserSession _session = null!;
        Action<ApiException> _apiError = _ => { };

        public AdminsView() => InitializeComponent();

        public void Initialize(UserSession session, Action<ApiException> apiError)
        {
            _session = session;
            _apiError = apiError;
        }

        public async Task RefreshAsync()
        {
            ErrorBar.Visibility = Visibility.Collapsed;
            SetState(Loc.T("Loading"));
            try
            {
                var items = await _session.Api.GetAdminsAsync();
                List.ItemsSource = items.Select(a => new AdminRow(
                    a, a.DisplayName, a.Username, a.IsActive,
                    Loc.T(a.IsActive ? "Status_Active" : "Status_Inactive"),
                    a.LastLoginUtc is { } last ? Format.DateTimeLocal(last) : Loc.T("Value_Never"),
                    Loc.T("Fmt_SetSize", a.SeniorCount, a.SupportCount, a.GuestCount))).ToList();
                SetState(items.Count == 0 ? Loc.T("Empty_Admins") : "");
            }
            catch (ApiException ex) { SetState(""); Fail(ex); }
        }

        void Fail(ApiException e)
        {
            if (e.Status == 401) _apiError(e);
            ErrorText.Text = Loc.Api(e);
            ErrorBar.Visibility = Visibility.Visible;
        }

        Window? Owner => Window.GetWindow(this);

        void SetState(string text)
        {
            StateText.Text = text;
            StateText.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

        async void New_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new FormDialog(Loc.T("Dialog_NewAdmin"), Loc.T("Dialog_NewAdmin_Hint"), Loc.T("Btn_Create"), new[]
            {
                new FormField { Key = "username", Label = Loc.T("Field_Username"), Ltr = true, MaxLength = 32 },
                new FormField { Key = "name", Label = Loc.T("Field_DisplayName"), MaxLength = 100 },
                new FormField { Key = "password", Label = Loc.T("Field_Password"), Ltr = true,
                    MaxLength = 128, Value = PasswordGenerator.Generate(), CanGeneratePassword = true }
            }, async v =>
            {
                try
                {
                    await _session.Api.CreateAdminAsync(new CreateAdminRequest(
                        v["username"], v["name"], v["password"]));
                    return null;
                }
                catch (ApiException ex) { return Loc.Api(ex); }
            }) { Owner = Owner };
            if (dlg.ShowDialog() == true) await RefreshAsync();
        }

        async void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: AdminRow row }) return;
            var dlg = new FormDialog(Loc.T("Dialog_EditAdmin", row.Name), Loc.T("Dialog_EditAdmin_Hint"), Loc.T("Btn_Save"), new[]
            {
                new FormField { Key = "name", Label = Loc.T("Field_DisplayName"), Value = row.Name, MaxLength = 100 },
                new FormField { Key = "password", Label = Loc.T("Field_NewPasswordOptional"), Ltr = true,
                    MaxLength = 128, Required = false, CanGeneratePassword = true },
                new FormField { Key = "active", Label = Loc.T("Field_Active"), Kind = FieldKind.Switch,
                    Value = row.IsActive ? "true" : "false" }
            }, async v =>
            {
                try
                {
                    await _session.Api.UpdateAdminAsync(row.Dto.Id,
                        new UpdateAdminRequest(v["name"], v["active"] == "true"));
                    if (v["password"].Length > 0)
                        await _session.Api.ResetAdminPasswordAsync(row.Dto.Id, v["password"]);
                    return null;
                }
                catch (ApiException ex) { return Loc.Api(ex); }
            }) { Owner = Owner };
            if (dlg.ShowDialog() == true) await RefreshAsync();
        }

        async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: AdminRow row }) return;
            var dlg = new FormDialog(Loc.T("Dialog_DeleteAdmin", row.Name), Loc.T("Dialog_DeleteAdmin_Hint"), Loc.T("Btn_Delete"),
                Array.Empty<FormField>(), async _ =>
                {
                    try { await _session.Api.DeleteAdminAsync(row.Dto.Id); return null; }
                    catch (ApiException ex) { return Loc.Api(ex); }
                }) { Owner = Owner };
            if (dlg.ShowDialog() == true) await RefreshAsync();
        }

        void ResetPassword_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: AdminRow row }) return;
            new FormDialog(Loc.T("Dialog_ResetPassword", row.Name), Loc.T("Dialog_ResetPassword_Hint"), Loc.T("Btn_Save"), new[]
            {
                new FormField { Key = "password", Label = Loc.T("Field_NewPassword"), Ltr = true,
                    MaxLength = 128, Value = PasswordGenerator.Generate(), CanGeneratePassword = true }
            }, async v =>
            {
                try { await _session.Api.ResetAdminPasswordAsync(row.Dto.Id, v["password"]); return null; }
                catch (ApiException ex) { return Loc.Api(ex); }
            }) { Owner = Owner }.ShowDialog();
        }
    }
}
