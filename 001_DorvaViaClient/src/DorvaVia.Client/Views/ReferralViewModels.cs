/*
 * Immutable display rows for referral screens. Each record carries text already formatted as
 * strings. The referral line also keeps its source DTO, status brushes and one visibility value
 * per action button.
 */
using System.Windows;
using System.Windows.Media;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Views;

public sealed record ReferralLine(
    ReferralDto Dto,
    string Title,
    string Guest,
    string Person,
    string OtherPerson,
    string StatusText,
    Brush StatusBrush,
    Brush StatusSoftBrush,
    string Created,
    string Result,
    string Details,
    Visibility StartVisibility,
    Visibility FinishVisibility,
    Visibility ManageVisibility,
    Visibility CancelVisibility,
    Visibility ReopenVisibility);

/// <summary>
/// Counts and the average are strings, so any number formatting must happen before this record is
/// built.
/// </summary>
public sealed record ReferralAssigneeLine(
    string Name,
    string Total,
    string Open,
    string InProgress,
    string Done,
    string Cancelled,
    string Average);

public sealed record ReferralGuestLine(
    string Name,
    string Total,
    string Done);

public sealed record ReferralDayLine(
    string Day,
    string Created,
    string Completed);
