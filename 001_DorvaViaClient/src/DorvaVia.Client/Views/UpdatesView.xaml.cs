/*
 * Lists application releases and lets a super admin create, edit, publish and delete them through
 * form dialogs. Initialize must run first, because every API call dereferences the stored session.
 * RefreshAsync fetches the full release list for super admins or the public history for everyone
 * else, maps either into ReleaseRow items for the list, and shows an empty or error state. Each
 * management action calls the API and then refreshes, so the list is always rebuilt from the
 * server rather than patched locally.
 */
using System.Windows;
using System.Windows.Controls;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Views;

// ردیف نسخه در صفحهٔ به‌روزرسانی‌ها؛ کاربر عادی فقط تاریخچه را می‌بیند و سوپراَدمین مدیریت می‌کند.
public sealed record ReleaseRow(
    int Id,
    string Version,
    string Title,
    string DateText,
    string Notes,
    string BlockMessage,
    bool IsCurrent,
    bool Mandatory,
    bool ShowNotes,
    bool Draft,
    bool CanManage)
{
    /// <summary>
    /// Each flag becomes Visible or Collapsed so the row template can bind to it directly.
    /// </summary>
    public Visibility CurrentVisibility => IsCurrent ? Visibility.Visible : Visibility.Collapsed;
    public Visibility MandatoryVisibility => Mandatory ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ShowNotesVisibility => ShowNotes ? Visibility.Visible : Visibility.Collapsed;
    public Visibility DraftVisibility => Draft ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ManageVisibility => CanManage ? Visibility.Visible : Visibility.Collapsed;
    public Visibility NotesVisibility => string.IsNullOrWhiteSpace(Notes) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// The block message shows only on managed, mandatory rows with non-blank text. History rows
    /// pass null and CanManage false, so they never show it.
    /// </summary>
    public Visibility BlockMessageVisibility =>
        CanManage && Mandatory && !string.IsNullOrWhiteSpace(BlockMessage) ? Visibility.Visible : Visibility.Collapsed;
}

public partial class UpdatesView : UserControl, IPage
{
    private UserSession? _session;
    private Action<ApiException> _apiError = _ => { };
    /// <summary>
    /// Full DTOs from the last super-admin load. Edit_Click looks rows up here by Id. Only the
    /// super-admin branch assigns it, so it stays empty for other sessions.
    /// </summary>
    private List<ReleaseDto> _releases = [];

    public UpdatesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Must be called before RefreshAsync or any click handler, since they all use _session with
    /// the null-forgiving operator.
    /// </summary>
    public void Initialize(UserSession session, Action<ApiException> apiError)
    {
        _session = session;
        _apiError = apiError;
        NewButton.Visibility = session.IsSuperAdmin ? Visibility.Visible : Visibility.Collapsed;
        SubtitleText.Text = Loc.T(session.IsSuperAdmin ? "Updates_Subtitle_Super" : "Updates_Subtitle", Format.Digits(AppVersion.Text));
    }

    private Window? Owner => Window.GetWindow(this);

    /// <summary>
    /// Hides any earlier error and shows the loading text. It then replaces ItemsSource wholesale
    /// and reuses StateText as the empty-list message.
    /// </summary>
    public async Task RefreshAsync()
    {
        ErrorBar.Visibility = Visibility.Collapsed;
        StateText.Text = Loc.T("Loading");
        StateText.Visibility = Visibility.Visible;
        try
        {
            List<ReleaseRow> rows;
            if (_session!.IsSuperAdmin)
            {
                _releases = await _session.Api.GetReleasesAsync();
                // Admin rows show the creator next to the date, mark unpublished releases as
                // drafts, and are always manageable.
                rows = _releases.Select(r => new ReleaseRow(
                        r.Id,
                        r.Version,
                        Loc.T("Updates_Version", Format.Digits(r.Version)),
                        DateText(r.CreatedUtc, r.CreatedBy),
                        r.Notes,
                        r.BlockMessage,
                        IsCurrent(r.Version),
                        r.Mandatory,
                        r.ShowNotes,
                        !r.Published,
                        true))
                    .ToList();
            }
            else
            {
                // The history DTO carries no creator or block message, so those stay null and the
                // row is never a draft or manageable.
                var entries = await _session!.Api.GetReleaseHistoryAsync();
                rows = entries.Select(r => new ReleaseRow(
                        r.Id,
                        r.Version,
                        Loc.T("Updates_Version", Format.Digits(r.Version)),
                        DateText(r.CreatedUtc, null),
                        r.Notes,
                        null,
                        IsCurrent(r.Version),
                        r.Mandatory,
                        r.ShowNotes,
                        false,
                        false))
                    .ToList();
            }
            List.ItemsSource = rows;
            StateText.Text = rows.Count == 0 ? Loc.T("Updates_Empty") : "";
            StateText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (ApiException ex)
        {
            StateText.Visibility = Visibility.Collapsed;
            // A 401 goes to the page's error callback, but the error bar below is still shown.
            if (ex.Status == 401) _apiError(ex);
            // 404 or 405 means the server lacks these endpoints, so a specific "API outdated"
            // message replaces the generic one.
            ErrorText.Text = ex.Status is 404 or 405 ? Loc.T("Updates_ApiOutdated") : Loc.Api(ex);
            ErrorBar.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Marks the row whose parsed version equals the running application's version.
    /// </summary>
    private static bool IsCurrent(string version) => AppVersion.ParseOrZero(version) == AppVersion.Current;

    /// <summary>
    /// With a creator the localized "Updates_By" pattern combines date and name. Without one, only
    /// the local date and time appear.
    /// </summary>
    private static string DateText(DateTime utc, string? by) =>
        by is null ? Format.DateTimeLocal(utc) : Loc.T("Updates_By", Format.DateTimeLocal(utc), by);

    /// <summary>
    /// async void is required for an event handler. RefreshAsync catches ApiException itself.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    /// <summary>
    /// Fields shared by the new and edit dialogs. Switch values travel as the strings
    /// "true"/"false", and the callbacks read them back by comparing to "true".
    /// </summary>
    private static List<FormField> ReleaseFields(string notes, bool show, bool mandatory, string blockMessage) =>
    [
        new FormField
        {
            Key = "notes", Label = Loc.T("Release_Notes"), Value = notes, Multiline = true,
            Required = false, MaxLength = 4000
        },
        new FormField
        {
            Key = "show", Label = Loc.T("Release_ShowNotes"), Kind = FieldKind.Switch,
            Value = show ? "true" : "false"
        },
        new FormField
        {
            Key = "mandatory", Label = Loc.T("Release_Mandatory"), Kind = FieldKind.Switch,
            Value = mandatory ? "true" : "false"
        },
        new FormField
        {
            Key = "message", Label = Loc.T("Release_BlockMessage"), Value = blockMessage, Multiline = true,
            Required = false, MaxLength = 1000, Hint = Loc.T("Release_BlockMessage_Hint")
        }
    ];

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        // Only the create dialog asks for a version, prefilled with the running app's version
        // text. UpdateReleaseRequest has no version field.
        var fields = new List<FormField>
        {
            new()
            {
                Key = "version", Label = Loc.T("Release_Version"), Ltr = true, MaxLength = 32,
                Value = AppVersion.Text
            }
        };
        fields.AddRange(ReleaseFields("", false, false, ""));
        // The callback returns null after a successful call, or a localized message when
        // ApiException is thrown. The list refreshes only if ShowDialog returns true.
        var dialog = new FormDialog(Loc.T("Release_New"), Loc.T("Release_Hint"), Loc.T("Release_Save"), fields,
            async values =>
            {
                try
                {
                    // Only the version is trimmed. Notes and message go through as entered.
                    await _session!.Api.CreateReleaseAsync(new CreateReleaseRequest(
                        values["version"].Trim(),
                        values["notes"],
                        values["show"] == "true",
                        values["mandatory"] == "true",
                        values["message"]));
                    return null;
                }
                catch (ApiException ex) { return Loc.Api(ex); }
            })
        { Owner = Owner };
        if (dialog.ShowDialog() == true) await RefreshAsync();
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        // Each button's Tag holds its ReleaseRow. Any other sender is ignored.
        if ((sender as FrameworkElement)?.Tag is not ReleaseRow row) return;
        // The original DTO supplies current values for the form. If the row is no longer in
        // _releases, the click does nothing.
        var release = _releases.FirstOrDefault(r => r.Id == row.Id);
        if (release is null) return;
        var dialog = new FormDialog(Loc.T("Release_Edit", Format.Digits(release.Version)), Loc.T("Release_EditHint"),
            Loc.T("Btn_Save"),
            ReleaseFields(release.Notes ?? "", release.ShowNotes, release.Mandatory, release.BlockMessage ?? ""),
            async values =>
            {
                try
                {
                    await _session!.Api.UpdateReleaseAsync(release.Id, new UpdateReleaseRequest(
                        values["notes"],
                        values["show"] == "true",
                        values["mandatory"] == "true",
                        values["message"]));
                    return null;
                }
                catch (ApiException ex) { return Loc.Api(ex); }
            })
        { Owner = Owner };
        if (dialog.ShowDialog() == true) await RefreshAsync();
    }

    /// <summary>
    /// Publishes without a confirmation dialog. On failure the error is shown and the refresh is
    /// skipped, so the list stays as it was.
    /// </summary>
    private async void Publish_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not ReleaseRow row) return;
        try
        {
            await _session!.Api.PublishReleaseAsync(row.Id);
        }
        catch (ApiException ex)
        {
            ErrorText.Text = Loc.Api(ex);
            ErrorBar.Visibility = Visibility.Visible;
            return;
        }
        await RefreshAsync();
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not ReleaseRow row) return;
        // An empty field list turns the form dialog into a confirmation, and the callback ignores
        // its values.
        var dialog = new FormDialog(Loc.T("Release_Delete", Format.Digits(row.Version)), Loc.T("Release_DeleteHint"),
            Loc.T("Btn_Delete"), [], async _ =>
            {
                try
                {
                    await _session!.Api.DeleteReleaseAsync(row.Id);
                    return null;
                }
                catch (ApiException ex) { return Loc.Api(ex); }
            })
        { Owner = Owner };
        if (dialog.ShowDialog() == true) await RefreshAsync();
    }
}
