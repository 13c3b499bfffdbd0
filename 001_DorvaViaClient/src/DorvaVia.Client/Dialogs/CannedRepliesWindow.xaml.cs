/*
 * Lists the user's canned replies and lets them create, edit or delete one through a FormDialog
 * whose callback makes the API call itself. The callback returns null on success or the localized
 * ApiException text. The list is reloaded from the API only when the dialog reports success.
 */
using System.Windows;
using System.Windows.Controls;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Dialogs;

/// <summary>
/// Visibility values are computed once per reply so the row template can bind to them directly; the
/// click handlers expect the clicked element's Tag to hold this row.
/// </summary>
public sealed record ReplyRow(CannedReplyDto Dto, string Title, string Text,
    Visibility SharedVisibility, Visibility EditVisibility);

/// <summary>
/// آماده‌های پاسخ‌گفتن — فهرست، و ساخت/ویرایش/حذف تک‌تک.
/// </summary>
public partial class CannedRepliesWindow : Window
{
    private readonly UserSession _session;

    public CannedRepliesWindow(UserSession session)
    {
        InitializeComponent();
        _session = session;
        HintText.Text = Loc.T(session.IsManager ? "Replies_Hint_Manager" : "Replies_Hint");
        // The first fetch starts after the window has loaded, so the constructor returns without
        // waiting on the network.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // Hides an earlier error so that a successful reload leaves no stale message.
        ErrorBar.Visibility = Visibility.Collapsed;
        StateText.Text = Loc.T("Loading");
        try
        {
            var replies = await _session.Api.GetCannedRepliesAsync();
            List.ItemsSource = replies.Select(r => new ReplyRow(r,
                r.Title,
                r.Text,
                // علامت کوچک «اشتراکی»، تنها برای پاسخ‌هایی که به اشتراک گذاشته شده‌اند.
                r.Shared ? Visibility.Visible : Visibility.Collapsed,
                r.CanEdit ? Visibility.Visible : Visibility.Collapsed)).ToList();
            // An empty result shows the "none" text in place of the list; otherwise the state text
            // is cleared.
            StateText.Text = replies.Count == 0 ? Loc.T("Replies_None") : "";
        }
        catch (ApiException e)
        {
            StateText.Text = "";
            ErrorText.Text = Loc.Api(e);
            ErrorBar.Visibility = Visibility.Visible;
        }
    }

    // اشتراکی کردن، ویژهٔ مدیر است.
    private List<FormField> Fields(CannedReplyDto? reply)
    {
        // Titles are capped at 40 characters and texts at 1000.
        var fields = new List<FormField>
        {
            new() { Key = "title", Label = Loc.T("Replies_FieldTitle"), Value = reply?.Title ?? "", MaxLength = 40 },
            new() { Key = "text", Label = Loc.T("Replies_FieldText"), Value = reply?.Text ?? "", MaxLength = 1000, Multiline = true },
        };
        // Only managers get the shared switch.
        if (_session.IsManager)
            fields.Add(new FormField { Key = "shared", Label = Loc.T("Replies_FieldShared"),
                Kind = FieldKind.Switch, Value = reply?.Shared == true ? "true" : "false" });
        return fields;
    }

    private async Task SaveAsync(CannedReplyDto? reply)
    {
        var dialog = new FormDialog(Loc.T(reply is null ? "Replies_New" : "Replies_Edit"), null,
            Loc.T("Btn_Save"), Fields(reply),
            async values =>
            {
                try
                {
                    // When the switch was not offered, the "shared" key is missing and the request
                    // is sent as not shared.
                    var request = new SaveCannedReplyRequest(values["title"], values["text"],
                        values.TryGetValue("shared", out var shared) && shared == "true");
                    if (reply is null) await _session.Api.CreateCannedReplyAsync(request);
                    else await _session.Api.UpdateCannedReplyAsync(reply.Id, request);
                    // Null signals success to the dialog; a returned string is the error to show.
                    return null;
                }
                catch (ApiException e) { return Loc.Api(e); }
            }) { Owner = this };
        // The list reloads only when the dialog closed with success, not when it was cancelled.
        if (dialog.ShowDialog() == true)
            await RefreshAsync();
    }

    private async void New_Click(object sender, RoutedEventArgs e) => await SaveAsync(null);

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: ReplyRow row })
            await SaveAsync(row.Dto);
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: ReplyRow row }) return;
        // A FormDialog with no fields serves as the delete confirmation; its callback ignores the
        // empty values and deletes by the row's Id.
        var dialog = new FormDialog(Loc.T("Replies_Delete", row.Title), null,
            Loc.T("Btn_Delete"), Array.Empty<FormField>(),
            async _ =>
            {
                try { await _session.Api.DeleteCannedReplyAsync(row.Dto.Id); return null; }
                catch (ApiException ex) { return Loc.Api(ex); }
            }) { Owner = this };
        if (dialog.ShowDialog() == true)
            await RefreshAsync();
    }

    // برای آن‌که عنوان پنجره به تم تیره برسد باید پیش از پایان مقداردهٔ منبع
    // اعمال شود.
    private void Window_SourceInitialized(object? sender, EventArgs e) => DarkTitleBar.Apply(this);
}
