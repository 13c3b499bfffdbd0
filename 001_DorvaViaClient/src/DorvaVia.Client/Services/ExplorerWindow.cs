using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace DorvaVia.Client.Services;

/// <summary>Shows a folder, or a file in its folder, in Windows Explorer.</summary>
public static class ExplorerWindow
{
    /// <summary>Opens the folder, making it first when it is not there yet. False when that fails.</summary>
    public static bool Open(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Shows the file selected in its folder, in a window that already shows the folder when there is one.</summary>
    public static void Select(string path)
    {
        try
        {
            var item = ILCreateFromPathW(path);
            if (item != IntPtr.Zero)
            {
                try
                {
                    if (SHOpenFolderAndSelectItems(item, 0, IntPtr.Zero, 0) == 0) return;
                }
                finally
                {
                    ILFree(item);
                }
            }
            Process.Start("explorer.exe", "/select,\"" + path + "\"")?.Dispose();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException
            or DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr ILCreateFromPathW(string path);

    [DllImport("shell32.dll")]
    private static extern void ILFree(IntPtr item);

    [DllImport("shell32.dll")]
    private static extern int SHOpenFolderAndSelectItems(IntPtr folder, uint count, IntPtr items, uint flags);
}
