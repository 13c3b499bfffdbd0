using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorvaVia.Core.Api;
using SysWinBrush = System.Windows.Media.Brush;

namespace DorvaVia.Client.Views;

public sealed record OfflineLine(OfflineWorkItemDto Dto, string Date, string Support, string Guest, string Minutes, string Note, Visibility EditVisibility, Visibility DeleteVisibility);
public sealed record OfflineSupportLine(string Name, string Offline, string Live, string Entries, string Guests);
