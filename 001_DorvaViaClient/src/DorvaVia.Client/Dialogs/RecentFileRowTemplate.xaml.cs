using System.Windows;

namespace DorvaVia.Client;

/// <summary>The look of a <see cref="RecentFileList"/> row, wherever the list is used.</summary>
public partial class RecentFileRowTemplate : ResourceDictionary
{
    public RecentFileRowTemplate() => InitializeComponent();
}
