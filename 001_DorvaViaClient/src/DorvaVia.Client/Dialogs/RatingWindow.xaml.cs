/*
 * Collects a post-session rating for the support agent as a whole-star row plus a slider, and asks
 * for a reason when the chosen value needs one. Star clicks and slider moves both end in Choose,
 * which records the value, lights the stars, updates the labels and calls UpdateSubmit.
 * UpdateSubmit shows the reason panel and gates the submit button. Submit_Click sends the value,
 * plus the merged reason only when one is needed, and closes with a true result on success. The
 * native window handle is passed to InputInjector.Protect once it exists and is unprotected on
 * close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using DorvaVia.Client.Input;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client;

/// <summary>
/// Asked after a finished session: rate the support agent out of five.
/// A low score needs a reason.
/// </summary>
public partial class RatingWindow : Window
{
    private static readonly Brush Gold = new SolidColorBrush(Color.FromRgb(255, 176, 32));
    private static readonly Brush Idle = new SolidColorBrush(Color.FromRgb(107, 114, 128));

    private readonly ApiClient _api;
    private readonly PendingRatingDto _pending;
    /// <summary>
    /// Null until the first choice; Submit_Click returns without sending while it is null.
    /// </summary>
    private decimal? _value;
    /// <summary>
    /// Set only at the end of the constructor, so change handlers raised while controls are being
    /// filled (for example by SelectedIndex = 0) do nothing.
    /// </summary>
    private bool _ready;
    public bool Submitted { get; private set; }
    private IntPtr _handle;
    private readonly List<Button> _buttons = new();

    public RatingWindow(ApiClient api, PendingRatingDto pending)
    {
        InitializeComponent();
        _api = api;
        _pending = pending;

        QuestionText.Text = Loc.T("Rating_Question", pending.SupportName);
        DurationText.Text = Loc.T("Rating_Duration", Format.Minutes(pending.Minutes));

        // One star button per whole point; the icon font comes from the application resources.
        for (var i = RatingLimits.Min; i <= RatingLimits.Max; i++)
        {
            var icon = new TextBlock { Text = "\uE735", FontSize = 34, Foreground = Idle, HorizontalAlignment = HorizontalAlignment.Center };
            icon.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
            // Tag carries the star's point value, which Star_Click reads back with the pattern
            // match.
            var tile = new Button { Content = icon, Tag = i, Width = 58, Height = 58, Padding = new Thickness(), Margin = new Thickness(3, 0, 3, 0), Cursor = Cursors.Hand, ToolTip = Loc.T("Rating_" + i) };
            tile.SetResourceReference(StyleProperty, "GhostButton");
            tile.Click += Star_Click;
            _buttons.Add(tile);
            Stars.Children.Add(tile);
        }

        // The first entry's empty key counts as no choice in CurrentReason, so the dropdown starts
        // out giving no reason.
        ReasonBox.ItemsSource = new List<Dialogs.Choice>
        {
            new("", Loc.T("Rating_Reason_Choose")),
            new(Loc.T("Rating_Reason_1"), Loc.T("Rating_Reason_1")),
            new(Loc.T("Rating_Reason_2"), Loc.T("Rating_Reason_2")),
            new(Loc.T("Rating_Reason_3"), Loc.T("Rating_Reason_3")),
            new(Loc.T("Rating_Reason_4"), Loc.T("Rating_Reason_4")),
            new(Loc.T("Rating_Reason_5"), Loc.T("Rating_Reason_5")),
        };
        ReasonBox.SelectedValuePath = "Key";
        ReasonBox.SelectedIndex = 0;
        _ready = true;
    }

    /// <summary>Dropdown and free text are merged — either alone is a reason.</summary>
    private string? CurrentReason()
    {
        var parts = new List<string>();
        if (ReasonBox.SelectedValue is string choice && choice.Length > 0) parts.Add(choice);
        var note = ReasonText.Text.Trim();
        if (note.Length > 0) parts.Add(note);
        // For example, choice "A" and note "slow" give "A — slow". A note made only of spaces is
        // trimmed to empty, and with no choice either the result is null.
        return parts.Count == 0 ? null : string.Join(" — ", parts);
    }

    private bool ReasonOk
    {
        get
        {
            var reason = CurrentReason();
            return reason != null && reason.Length >= RatingLimits.ReasonMinLength;
        }
    }

    private void UpdateSubmit()
    {
        var needs = _value is { } v && RatingLimits.NeedsReason(v);
        ReasonPanel.Visibility = needs ? Visibility.Visible : Visibility.Collapsed;
        // Submit stays disabled until a value exists. When that value needs a reason, ReasonOk
        // must also hold.
        SubmitButton.IsEnabled = _value != null && (!needs || ReasonOk);
    }

    private void Reason_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        ErrorBar.Visibility = Visibility.Collapsed;
        UpdateSubmit();
    }

    private void Star_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int star }) return;
        // The slider raises no change when it already sits on the clicked star, so the first
        // choice of that value is made here directly.
        if ((decimal)RatingSlider.Value == star && _value is null)
        {
            Choose(star);
            return;
        }
        RatingSlider.Value = star; // ValueChanged calls Choose(star)
    }

    private void Slider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready) return;
        // Slider values are rounded to one decimal before use, so 3.46 is recorded as 3.5.
        Choose(Math.Round((decimal)RatingSlider.Value, 1));
    }

    private void Choose(decimal value)
    {
        _value = value;
        // The stars light up to the rounded value; the number shown and submitted keeps the exact one.
        var lit = (int)Math.Round(value, MidpointRounding.AwayFromZero);
        // Button i stands for point Min + i, and it lights when i < lit.
        for (var i = 0; i < _buttons.Count; i++)
            ((TextBlock)_buttons[i].Content).Foreground = i < lit ? Gold : Idle;
        ValueText.Text = value.ToString("0.0", CultureInfo.InvariantCulture);
        ValueText.Foreground = (Brush)FindResource("TextBrush");
        LabelText.Text = Loc.T("Rating_" + lit);
        LabelText.Foreground = (Brush)FindResource("TextBrush");
        ErrorBar.Visibility = Visibility.Collapsed;
        UpdateSubmit();
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        if (_value is not { } value) return;
        SubmitButton.IsEnabled = false;
        try
        {
            // A reason typed for a low score is dropped if the value was later raised out of the
            // reason range.
            var reason = RatingLimits.NeedsReason(value) ? CurrentReason() : null;
            await _api.SubmitRatingAsync(_pending.SessionId, value, reason, CancellationToken.None);
            Submitted = true;
            DialogResult = true;
        }
        catch (ApiException ex) when (ex.Code is "already_rated" or "ratings_disabled" or "not_ratable" or "rating_expired" or "rating_session_active" or "rating_device_required")
        {
            // Gone or impossible for good — there is nothing to retry.
            ErrorText.Text = Loc.Api(ex);
            ErrorBar.Visibility = Visibility.Visible;
            // Submit stays disabled after these codes, so the only way out is Skip.
            SubmitButton.IsEnabled = false;
        }
        catch (ApiException ex)
        {
            ErrorText.Text = Loc.Api(ex);
            ErrorBar.Visibility = Visibility.Visible;
            // UpdateSubmit re-enables the button from the current state, so the user can retry or
            // change the input.
            UpdateSubmit();
        }
    }

    private void Skip_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    public string SupportUsername => _pending.SupportUsername;

    private void Window_SourceInitialized(object sender, EventArgs e)
    {
        DarkTitleBar.Apply(this);
        // The handle is kept so that OnClosed unprotects the same window it protected.
        _handle = new WindowInteropHelper(this).Handle;
        InputInjector.Protect(_handle);
    }

    protected override void OnClosed(EventArgs e)
    {
        InputInjector.Unprotect(_handle);
        base.OnClosed(e);
    }
}
