using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Views;

/// <summary>
/// Single row rendered in the companies view, carrying the formatted values,
/// brush and visibilities its template binds to.
/// </summary>
public sealed record CompanyRow(
    CompanyDto Dto,
    string Name,
    string Note,
    Visibility NoteVisibility,
    string DefinedBy,
    Visibility DefinedByVisibility,
    string Quota,
    string Used,
    string Remaining,
    Brush RemainingBrush,
    double PercentUsed,
    Visibility BarVisibility,
    string Status,
    string Guests,
    string Period,
    string Details,
    Visibility DetailsVisibility);
