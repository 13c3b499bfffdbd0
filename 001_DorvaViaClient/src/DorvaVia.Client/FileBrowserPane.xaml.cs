using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorvaVia.Client.Services;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Client;

/// <summary>
/// A remote file list: location bar, a page of entries at a time and paging
/// below. This control shows what it is given and reports what was asked
/// for, it never lists a path of its own.
/// </summary>
public partial class FileBrowserPane : UserControl
{
    /// <summary>
    /// The zero-based index of the page on screen; Refresh, Back and Next are computed from it.
    /// </summary>
    private int _page;

    /// <summary>
    /// What the buttons ask for: the mode ("choose", "up", "list", "child"),
    /// the page index and, for "child", the entry name.
    /// </summary>
    internal event Action<string, int, string?>? Navigate;

    internal event Action? SelectionChanged;

    /// <summary>
    /// Only files count, so a selected folder never shows up here.
    /// </summary>
    internal string[] SelectedFiles =>
        Items.SelectedItems.Cast<Row>().Where(r => !r.Entry.Directory)
            .Select(r => r.Name).ToArray();

    public FileBrowserPane()
    {
        InitializeComponent();
        Items.SelectionChanged += (_, _) => SelectionChanged?.Invoke();
    }

    internal void Display(string location, int page, BrowserEntry[] entries,
        bool more, bool up)
    {
        _page = page;
        Location.Text = location;
        // Shown one-based: page 0 appears as "1".
        PageNumber.Text = Format.Digits((page + 1).ToString());
        Items.ItemsSource = entries.Select(e => new Row(e)).ToArray();
        Up.IsEnabled = up;
        Next.IsEnabled = more;
        // Back is disabled on the first page, so the button never asks for page -1.
        Back.IsEnabled = page > 0;
    }

    private sealed record Row(BrowserEntry Entry)
    {
        public string Name => Entry.Name;
        public string Type => Entry.Directory ? Loc.T("Browser_Folder") : FileStatus.Size(Entry.Size);
    }

    /// <summary>
    /// Only a folder opens; Enter or a double click on a file does nothing.
    /// </summary>
    private void OpenSelected()
    {
        if (Items.SelectedItem is Row { Entry.Directory: true } row)
        {
            // Entering a folder always starts at its first page.
            Navigate?.Invoke("child", 0, row.Name);
        }
    }

    private void Open_Item(object sender, MouseButtonEventArgs e) => OpenSelected();

    private void Items_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            e.Handled = true;
            OpenSelected();
        }
    }

    private void Choose_Click(object sender, RoutedEventArgs e) => Navigate?.Invoke("choose", 0, null);

    private void Up_Click(object sender, RoutedEventArgs e) => Navigate?.Invoke("up", 0, null);

    private void Refresh_Click(object sender, RoutedEventArgs e) => Navigate?.Invoke("list", _page, null);

    private void Back_Click(object sender, RoutedEventArgs e) => Navigate?.Invoke("list", _page - 1, null);

    private void Next_Click(object sender, RoutedEventArgs e) => Navigate?.Invoke("list", _page + 1, null);
}
