using System.IO;
using System.Windows;
using DorvaVia.Client.Services;
using Microsoft.Win32;

namespace DorvaVia.Client.Dialogs;

/// <summary>
/// ارسال فایل از جعبهٔ گفت‌وگو: یک گفت‌وگوی باز کردن پرونده و ارسال آن‌چه برگزیده شد.
/// </summary>
public static class FilePicker
{
    /// <summary>
    /// گفت‌وگوی برگزیدن پرونده را می‌گشاید و هر چه برگزیده شد ارسال می‌کند.
    /// </summary>
    public static void PickAndSend(RemoteClient client, Window owner)
    {
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            CheckFileExists = true,
            Title = Loc.T("Dialog_PickFile"),
        };
        if (dialog.ShowDialog(owner) == true)
            SendAll(client, dialog.FileNames);
    }

    /// <summary>
    /// همهٔ پرونده‌های موجود در <paramref name="paths"/> را ارسال می‌کند؛ اگر هیچ‌کدام نبود
    /// <c>false</c> برمی‌گرداند.
    /// </summary>
    public static bool SendAll(RemoteClient client, IEnumerable<string> paths)
    {
        // Paths that no longer exist are skipped, including ones deleted after they were picked.
        var existing = paths.Where(File.Exists).ToList();
        if (existing.Count == 0) return false;

        // Not awaited. True means sending was started, not that it finished.
        client.SendFilesAsync(existing);
        return true;
    }
}
