/*
 * Collects an outcome, a note and one or more group/sub category pairs for a session, then sends
 * them in one SetSessionOutcomeAsync call. The group and sub combo boxes and the search box all
 * feed the same selection, which becomes a pending pair; Add moves it into the confirmed list, and
 * Save also sends a pair that is still pending. The lists come from the static OutcomeCatalog,
 * which is refreshed once on Loaded; while the window is open, its Changed event rebuilds the
 * lists and keeps the current group and sub selected. UpdateSave recomputes the button states
 * after every edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DorvaVia.Client.Compat;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client;

/// <summary>
/// Shown right after a session closes: the kiosk user reports back-office's
/// outcome — one or more WHAT+WHY category pairs against the instance catalog,
/// an outcome (resolved / referred / incomplete) and an optional free note.
/// Never blocking; "Later" leaves the session without an outcome.
/// </summary>
public partial class OutcomeWindow : Window
{
    private readonly ApiClient _api;
    private readonly long _sessionId;
    /// <summary>
    /// Confirmed pairs, in order. Pairs added through Pending never duplicate one already here,
    /// because Pending returns null for an existing pair.
    /// </summary>
    private readonly List<PairChip> _pairs = new();

    /// <summary>
    /// A flat list of every offered group/sub combination. FillGroups rebuilds it and the search
    /// box filters it.
    /// </summary>
    private List<ActionOption> _actions = new();

    /// <summary>Set only after a successful save.</summary>
    public bool Saved { get; private set; }
    public string? SavedOutcome { get; private set; }

    public OutcomeWindow(ApiClient api, long sessionId, string question,
        string? outcome = null, string? note = null,
        IReadOnlyList<SessionCategoryDto>? categories = null)
    {
        InitializeComponent();
        // Caps the height at the primary work area minus 32, but never below 320. For example, a
        // work area 1040 high gives 1008.
        MaxHeight = Math.Max(320, WorkArea.Primary.Height - 32);
        _api = api;
        _sessionId = sessionId;
        QuestionText.Text = question;
        NoteBox.Text = note ?? "";
        ShowEditButton();
        // SelectedValue then yields Choice.Key, so ChosenGroup and ChosenSub read codes, not
        // display names.
        GroupBox.SelectedValuePath = nameof(Choice.Key);
        SubBox.SelectedValuePath = nameof(Choice.Key);
        FillGroups();
        if (categories != null)
        {
            // Prefilled categories become chips directly. PairChip.Label falls back to the raw
            // codes when the catalog doesn't know them.
            _pairs.AddRange(categories.Select(c => new PairChip(c.Group, c.Sub)));
        }
        RenderPairs();
        // Any other outcome string leaves all three unchecked, so Save stays disabled until one is
        // picked.
        if (outcome == "resolved") ResolvedButton.IsChecked = true;
        else if (outcome == "referred") ReferredButton.IsChecked = true;
        else if (outcome == "incomplete") IncompleteButton.IsChecked = true;
        UpdateSave();

        OutcomeCatalog.Changed += OnCatalogChanged;
        // The event is static, so this unsubscribe stops a closed window from being kept alive and
        // redrawn.
        Closed += (_, _) => OutcomeCatalog.Changed -= OnCatalogChanged;

        Loaded += async (_, _) =>
        {
            await OutcomeCatalog.RefreshAsync(_api);
        };
    }

    /// <summary>
    /// Maps the three toggle buttons to the outcome strings the API takes; null while none is
    /// checked.
    /// </summary>
    private string? Chosen =>
        ResolvedButton.IsChecked == true ? "resolved"
            : ReferredButton.IsChecked == true ? "referred"
            : IncompleteButton.IsChecked == true ? "incomplete"
            : null;

    private string? ChosenGroup => GroupBox.SelectedValue as string;
    private string? ChosenSub => SubBox.SelectedValue as string;

    private void ShowEditButton() =>
        EditCategoriesButton.Visibility = OutcomeCatalog.CanEdit
            ? Visibility.Visible
            : Visibility.Collapsed;

    private void FillGroups()
    {
        var offered = OutcomeCatalog.Offered();
        GroupBox.ItemsSource = offered.Select(g => new Choice(g.Code, OutcomeCatalog.GroupName(g))).ToList();
        _actions = offered
            .SelectMany(g => g.Subs.Select(s =>
                new ActionOption(g.Code, s.Code, OutcomeCatalog.GroupName(g), OutcomeCatalog.SubName(g, s))))
            .ToList();
        // Record equality would fail if a display name changed, so the open popup is rebuilt and
        // the previous match is found again by its group and sub codes.
        if (ActionPopup.IsOpen)
        {
            var selected = ActionMatches.SelectedItem as ActionOption;
            RefreshActionMatches();
            if (selected != null)
            {
                ActionMatches.SelectedItem = ActionMatches.Items.Cast<ActionOption>()
                    .FirstOrDefault(a => a.Group == selected.Group && a.Sub == selected.Sub);
            }
        }
    }

    private void RefreshActionMatches()
    {
        // Each folded word must occur somewhere in SearchText. For example, "refund bill" matches
        // an option whose text contains both, in any order.
        var words = FormDialog.Fold(ActionSearchBox.Text)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Empty or all-space text closes the popup and drops the list.
        if (words.Length == 0)
        {
            ActionPopup.IsOpen = false;
            ActionMatches.ItemsSource = null;
            return;
        }
        var matches = _actions.Where(a => words.All(a.SearchText.Contains)).ToList();
        ActionMatches.ItemsSource = matches;
        NoActionMatches.Visibility = matches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ActionPopup.IsOpen = true;
    }

    private void ActionSearch_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) =>
        RefreshActionMatches();

    private void ActionSearch_Focused(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e) =>
        RefreshActionMatches();

    private void ActionSearch_LostFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        // Keeps the popup open only when focus moves to the match list or something inside it, so
        // a click on a match survives long enough to be chosen. A null NewFocus closes it.
        if (e.NewFocus is not DependencyObject focus || (!ReferenceEquals(focus, ActionMatches)
            && !ActionMatches.IsAncestorOf(focus)))
        {
            ActionPopup.IsOpen = false;
        }
    }

    private void ActionSearch_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // With an empty box no key is handled here, so every key keeps its default behaviour.
        if (ActionSearchBox.Text.Length == 0)
        {
            return;
        }
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            e.Handled = true;
            // Clearing raises TextChanged, whose refresh closes the popup.
            ActionSearchBox.Clear();
            ActionSearchBox.Focus();
            return;
        }
        if (e.Key is not (System.Windows.Input.Key.Return or System.Windows.Input.Key.Up
            or System.Windows.Input.Key.Down))
        {
            return;
        }
        e.Handled = true;
        // Reopens the popup for the current text so the match count below is up to date.
        if (!ActionPopup.IsOpen)
        {
            RefreshActionMatches();
        }
        var count = ActionMatches.Items.Count;
        if (count == 0)
        {
            return;
        }
        var selected = ActionMatches.SelectedIndex;
        if (e.Key == System.Windows.Input.Key.Return)
        {
            // With nothing selected (index -1), Return picks the first match.
            ChooseAction((ActionOption)ActionMatches.Items[Math.Max(0, selected)]);
        }
        else
        {
            if (e.Key == System.Windows.Input.Key.Down)
            {
                ActionMatches.SelectedIndex = Math.Min(count - 1, selected + 1);
            }
            else
            {
                // Down stops at the last item and Up stops at 0, but Up with no selection jumps to
                // the end. With 5 matches, Up from -1 selects 4 and Down from -1 selects 0.
                ActionMatches.SelectedIndex = selected < 0 ? count - 1 : Math.Max(0, selected - 1);
            }
            ActionMatches.ScrollIntoView(ActionMatches.SelectedItem);
        }
    }

    private void ActionMatches_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Maps the clicked element to its ListBoxItem. Clicks outside any item are left unhandled.
        if (e.OriginalSource is DependencyObject source
            && System.Windows.Controls.ItemsControl.ContainerFromElement(ActionMatches, source)
                is System.Windows.Controls.ListBoxItem { DataContext: ActionOption action })
        {
            e.Handled = true;
            ChooseAction(action);
        }
    }

    private void ChooseAction(ActionOption action)
    {
        // Order matters: setting the group runs FillSubgroups, which fills SubBox before the sub
        // value is applied. Clearing the text then closes the popup.
        GroupBox.SelectedValue = action.Group;
        SubBox.SelectedValue = action.Sub;
        ActionSearchBox.Clear();
        ActionSearchBox.Focus();
    }

    /// <summary>A teammate changed (or the refresh succeeded): redraw the lists,
    /// keep the category the kiosk user is mid-way through picking.</summary>
    private void OnCatalogChanged() => Dispatcher.Invoke(() =>
    {
        ShowEditButton();
        // Captured before FillGroups replaces the ItemsSource, which loses the current selection.
        var group = ChosenGroup;
        var sub = ChosenSub;
        FillGroups();
        RenderPairs();
        // Reselects the group by code. If that group is gone, the result is null and FillSubgroups
        // disables SubBox.
        GroupBox.SelectedItem = GroupBox.Items.Cast<Choice>().FirstOrDefault(c => c.Key == group);
        FillSubgroups(sub);
    });

    /// <summary>The half-picked pair, even without "Add another".</summary>
    private PairChip? Pending
    {
        get
        {
            var group = ChosenGroup;
            var sub = ChosenSub;
            // Null when either side is missing or the pair is already confirmed.
            return group is null || sub is null || _pairs.Any(p => p.Group == group && p.Sub == sub)
                ? null : new PairChip(group, sub);
        }
    }

    private void RenderPairs()
    {
        // _pairs is a plain List, so the source is reset and replaced with a fresh copy to force a
        // redraw.
        Chips.ItemsSource = null;
        Chips.ItemsSource = _pairs.ToList();
        Chips.Visibility = _pairs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateSave()
    {
        // Selection and check handlers can fire during InitializeComponent, before these buttons
        // exist.
        if (SaveButton is null) return;
        // Add is enabled only for a new pair while the count is below MaxCategories.
        AddPairButton.IsEnabled = Pending is not null && _pairs.Count < SessionOutcomes.MaxCategories;
        // Save needs an outcome and at least one confirmed or pending pair.
        SaveButton.IsEnabled = Chosen != null && (_pairs.Count > 0 || Pending is not null);
        ErrorBar.Visibility = Visibility.Collapsed;
    }

    private void AddPair_Click(object sender, RoutedEventArgs e)
    {
        if (Pending is not { } pair || _pairs.Count >= SessionOutcomes.MaxCategories)
        {
            return;
        }
        _pairs.Add(pair);
        RenderPairs();
        // Clearing the group also empties and disables SubBox through FillSubgroups.
        GroupBox.SelectedIndex = -1;
        UpdateSave();
    }

    private void RemovePair_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: PairChip pair })
        {
            return;
        }
        // Record equality removes the first chip with the same group and sub.
        _pairs.Remove(pair);
        RenderPairs();
        UpdateSave();
    }

    private void Outcome_Checked(object sender, RoutedEventArgs e) => UpdateSave();

    private void Group_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) =>
        FillSubgroups();

    private void FillSubgroups(string? selected = null)
    {
        // With no group chosen, SubBox gets a null source and is disabled.
        var group = OutcomeCatalog.Offered().FirstOrDefault(g => g.Code == ChosenGroup);
        var subs = group?.Subs.Select(s => new Choice(s.Code, OutcomeCatalog.SubName(group, s))).ToList();
        SubBox.ItemsSource = subs;
        // Re-picks the sub by code after a rebuild. The default null leaves it unselected.
        SubBox.SelectedItem = subs?.FirstOrDefault(c => c.Key == selected);
        SubBox.IsEnabled = group != null;
        UpdateSave();
    }

    private void Sub_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateSave();

    private void EditCategories_Click(object sender, RoutedEventArgs e)
    {
        new OutcomeCategoriesWindow(_api) { Owner = this }.ShowDialog();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (Chosen is not { } outcome)
        {
            return;
        }
        // Works on a copy, so a pending pair is sent without becoming a chip, and a failed save
        // leaves the chips as they were.
        var pairs = _pairs.ToList();
        // If the limit has been reached, the pending pair is not sent.
        if (Pending is { } pending && pairs.Count < SessionOutcomes.MaxCategories)
        {
            pairs.Add(pending);
        }
        if (pairs.Count == 0)
        {
            return;
        }
        // Stays disabled during the await so a second click can't resend. Only an ApiException
        // enables it again.
        SaveButton.IsEnabled = false;
        try
        {
            // The first pair also goes as the single group/sub fields, next to the full list.
            await _api.SetSessionOutcomeAsync(_sessionId, new SetOutcomeRequest(
                outcome, NoteBox.Text, pairs[0].Group, pairs[0].Sub,
                pairs.Select(p => new SessionCategoryDto(p.Group, p.Sub)).ToList()));
            Saved = true;
            SavedOutcome = outcome;
            // Setting DialogResult closes the modal window.
            DialogResult = true;
        }
        catch (ApiException exception)
        {
            ErrorText.Text = Loc.Api(exception);
            ErrorBar.Visibility = Visibility.Visible;
            SaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Closes without saving; Saved stays false.
    /// </summary>
    private void Later_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Window_SourceInitialized(object sender, EventArgs e) => DarkTitleBar.Apply(this);

    /// <summary>One confirmed row in the process map (WHY+WHAT; labels are what
    /// back-office's dropdowns show).</summary>
    public sealed record PairChip(string Group, string Sub)
    {
        /// <summary>
        /// Falls back to the raw codes when the catalog has no label for the pair.
        /// </summary>
        public string Label => OutcomeCatalog.Label(Group, Sub) ?? $"{Group} › {Sub}";
    }

    /// <summary>One searchable row: the action plus its group, both shown and
    /// matched so a two-word search can combine them in either order.</summary>
    private sealed record ActionOption(string Group, string Sub, string GroupName, string ActionName)
    {
        /// <summary>
        /// Computed once when the record is created; folding it the same way as the query keeps the
        /// Contains matching consistent.
        /// </summary>
        public string SearchText { get; } =
            FormDialog.Fold($"{ActionName} {GroupName}");
    }
}
