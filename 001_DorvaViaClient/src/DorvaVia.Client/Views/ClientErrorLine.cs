/*
 * Holds one client error for display: the source record, preformatted text columns, a brush for
 * its kind, and a selection flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Views;

public sealed record ClientErrorLine(
    ClientErrorDto Source,
    string Time,
    string Windows,
    string Version,
    string Kind,
    Brush KindBrush,
    string Type,
    string Message,
    string User,
    string Device,
    string Count)
{
    /// <summary>
    /// The only settable member, and it counts in record equality, so changing it changes Equals
    /// and GetHashCode.
    /// </summary>
    public bool Selected { get; set; }
}
