using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using DorvaVia.Core.Protocol;
using Microsoft.Win32.SafeHandles;

namespace DorvaVia.Client.Services;

/// <summary>A folder the person in front of the computer chose for the guest to browse.</summary>
/// <remarks><para>The host's own service is the one opening the files, because the guest may have
/// picked somewhere the service cannot see on its own. So <em>every</em> access here is performed
/// while impersonating that user.</para>
/// <para>That is not enough by itself. The guest supplies every name after the first, so a link
/// dressed as a file or a folder could lead somewhere else. So each component is opened without
/// following links, and checked again once it is open.</para></remarks>
internal sealed record BrowserFolder(string Path, string Sid)
{
    private const uint ReadRights = 0x80000000, FolderReadRights = 0x80;
    private const uint OpenReparsePoint = 0x00200000, BackupSemantics = 0x02000000, Overlapped = 0x40000000;
    private const int AttributeTagInfo = 9;

    /// <summary>What the user chose. A network share is refused up front.</summary>
    /// <exception cref="IOException" />
    /// <exception cref="UnauthorizedAccessException" />
    public static BrowserFolder Select(string folder, bool create = false)
    {
        string sid = FileDropHostLauncher.GetTargetUserSid()
            ?? throw new UnauthorizedAccessException(Loc.T("Browser_NoDesktop"));
        string full = System.IO.Path.GetFullPath(folder);
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
            throw new IOException(Loc.T("Browser_LocalOnly"));

        var chosen = new BrowserFolder(full, sid);
        chosen.Access(() => true, create); // proof now, not the first time the guest opens something
        return chosen;
    }

    /// <summary>Runs as the signed-in user, with every component already known to be safe.</summary>
    /// <remarks>Every name from the root down to the folder is opened again here rather than trusted
    /// from the dialog, and held open while the action runs.</remarks>
    /// <exception cref="IOException" />
    /// <exception cref="UnauthorizedAccessException" />
    /// <exception cref="System.Security.SecurityException" />
    public T Access<T>(Func<T> action, bool create = false) =>
        FileDropHostLauncher.AsDesktopUser(Sid, () =>
        {
            var parts = new Stack<string>();
            for (var directory = new DirectoryInfo(Path); directory is not null; directory = directory.Parent)
                parts.Push(directory.FullName);

            var held = new Stack<SafeFileHandle>();
            try
            {
                foreach (string part in parts)
                {
                    if (create && !Directory.Exists(part))
                        Directory.CreateDirectory(part);
                    held.Push(OpenPlain(part, directory: true));
                }
                return action();
            }
            finally
            {
                while (held.Count > 0)
                    held.Pop().Dispose();
            }
        });

    /// <summary>The folders first, then the files, each alphabetically. One past the page is fetched
    /// just to know whether there is another page.</summary>
    /// <exception cref="IOException" />
    /// <exception cref="UnauthorizedAccessException" />
    public (BrowserEntry[] Entries, bool More) List(int page) => Access(() =>
    {
        var entries = new DirectoryInfo(Path).EnumerateFileSystemInfos()
            .Where(i => (i.Attributes & (FileAttributes.System | FileAttributes.ReparsePoint)) == 0)
            .OrderByDescending(i => i is DirectoryInfo)
            .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
            .Skip(page * FileBrowserMessage.PageSize)
            .Take(FileBrowserMessage.PageSize + 1) // One more, so that the client knows whether to offer a next page.
            .Select(i => new BrowserEntry(i.Name, i is DirectoryInfo, (i as FileInfo)?.Length ?? 0))
            .ToArray();
        return (entries.Take(FileBrowserMessage.PageSize).ToArray(), entries.Length > FileBrowserMessage.PageSize);
    }, create: false);

    /// <summary>Reads one file chosen from the current listing.</summary>
    /// <remarks>The path has to be a direct child of the folder and not a folder or a link, and it
    /// is opened without following links and checked again once open.</remarks>
    /// <exception cref="IOException" />
    /// <exception cref="UnauthorizedAccessException" />
    /// <exception cref="System.Security.SecurityException" />
    /// <exception cref="ArgumentException" />
    /// <exception cref="NotSupportedException" />
    public FileStream Open(string path) => Access<FileStream>(() =>
    {
        if (!string.Equals(System.IO.Path.GetDirectoryName(path)?.TrimEnd('\\'),
                Path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
            || (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new UnauthorizedAccessException();

        SafeFileHandle handle = OpenPlain(path, directory: false);
        try { return new FileStream(handle, FileAccess.Read, 65536, isAsync: true); }
        catch { handle.Dispose(); throw; }
    });

    /// <param name="directory">Must match the sort of thing really found, which is checked from the
    /// attributes of the opened handle along with whether it is a link.</param>
    private static SafeFileHandle OpenPlain(string path, bool directory)
    {
        SafeFileHandle handle = CreateFile(
            path, access: directory ? FolderReadRights : ReadRights, share: FileShare.Read,
            security: 0, mode: FileMode.Open,
            flags: OpenReparsePoint | (directory ? BackupSemantics : Overlapped), template: 0);
        try
        {
            if (handle.IsInvalid || !GetFileInformationByHandleEx(handle, AttributeTagInfo, out AttributeTag info, 8))
                throw new IOException(new Win32Exception(Marshal.GetLastWin32Error()).Message);

            if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Attributes.HasFlag(FileAttributes.Directory) != directory)
                throw new IOException(Loc.T("Browser_NoLinks"));
            return handle;
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>Whether a failure is one the machine said, rather than one in the code.</summary>
    public static bool Expected(Exception e) => e is IOException or UnauthorizedAccessException
        or ArgumentException or NotSupportedException or SecurityException;

    private struct AttributeTag
    {
        public FileAttributes Attributes;
        public uint Tag;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string path, uint access, FileShare share,
        nint security, FileMode mode, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle handle, int type, out AttributeTag info, uint size);
}
