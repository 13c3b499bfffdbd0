using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace DorvaVia.Client.Services;

/// <summary>Saves a page's tables as an Excel workbook the user picks the place of.</summary>
public static class TableExport
{
    /// <summary>Asks where to save; null when the user cancels.</summary>
    public static string? AskPath(string baseName)
    {
        var dialog = new SaveFileDialog
        {
            Title = Loc.T("Export"),
            FileName = $"{baseName}-{DateTime.Now:yyyy-MM-dd}.xlsx",
            DefaultExt = ".xlsx",
            Filter = "Excel (*.xlsx)|*.xlsx",
            AddExtension = true,
            OverwritePrompt = true,
        };
        return dialog.ShowDialog(Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)) == true
            ? dialog.FileName : null;
    }

    /// <summary>Writes the workbook; throws IOException or UnauthorizedAccessException when the file cannot be written.</summary>
    public static Task SaveAsync(string path, params ExportTable[] sheets) => Task.Run(() =>
    {
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        XlsxWriter.Write(file, sheets);
    });
}
