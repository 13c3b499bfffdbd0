/*
 * Loads the outcome groups and their subgroups from the API into a local working copy, lets the
 * user add, rename, delete and reorder them in that copy, and sends the whole edited list back on
 * Save. Every handler changes the shared _groups list or the _selected group and then calls
 * Redraw, which rebuilds both on-screen lists from that state. The row objects sit in each
 * element's Tag, so handlers reach and change the edited objects directly. Save is enabled only
 * after a successful load, and a successful save closes the window with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DorvaVia.Client.Dialogs;
using DorvaVia.Client.Services;
using DorvaVia.Core.Api;

namespace DorvaVia.Client.Dialogs;

/// <summary>
/// Uređivanje grupa i podgrupa ishoda. Sve se izmjene drže lokalno i šalju
/// se serveru tek gumbom Spremi.
/// </summary>
public partial class OutcomeCategoriesWindow : Window
{
    private readonly ApiClient _api;
    /// <summary>
    /// The working copy; its order is the order in which groups are sent on Save.
    /// </summary>
    private List<GroupEdit> _groups = new();
    /// <summary>
    /// The group whose subgroups are shown on the right; rows compare against it by reference, so
    /// it must be an element of _groups or null.
    /// </summary>
    private GroupEdit? _selected;

    public OutcomeCategoriesWindow(ApiClient api)
    {
        InitializeComponent();
        _api = api;
        // Loading starts once the window is shown; any ApiException appears in the error bar
        // instead of the lists.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Groups and subgroups marked Removed are dropped here, so they never reach the editor and are
    /// absent from the saved list; the kept entries carry their Code so the server can match them.
    /// </summary>
    private static List<GroupEdit> From(IEnumerable<OutcomeGroupDto> groups) =>
        groups.Where(g => !g.Removed).Select(g => new GroupEdit
        {
            Code = g.Code,
            Name = g.Name,
            Subs = g.Subs.Where(s => !s.Removed)
                .Select(s => new SubEdit { Code = s.Code, Name = s.Name }).ToList(),
        }).ToList();

    private async Task LoadAsync()
    {
        try
        {
            var dto = await _api.GetOutcomeCategoriesAsync();
            _groups = From(dto.Groups);
            // With an empty catalogue this is null, which leaves the subgroup pane empty and the
            // new-subgroup button disabled.
            _selected = _groups.FirstOrDefault();
            SaveButton.IsEnabled = true;
        }
        catch (ApiException ex)
        {
            ShowError(Loc.Api(ex));
        }
        // Runs after a failure too, so the window shows whatever state _groups holds.
        Redraw();
    }

    private void ShowError(string? text)
    {
        ErrorText.Text = text ?? "";
        // Passing null hides the bar; any string, even an empty one, shows it.
        ErrorBar.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
    }

    // ----------------------------------------------------------- crta

    private void Redraw()
    {
        // Fresh row lists are built on every call, so reassigning ItemsSource makes the lists show
        // the current order and names.
        GroupList.ItemsSource = _groups
            .Select(g => new GroupRow(g, g.Title,
                Loc.T("OutcomeEdit_SubCount", g.Subs.Count), ReferenceEquals(g, _selected)))
            .ToList();

        SubTitle.Text = _selected == null ? ""
            : Loc.T("OutcomeEdit_SubsOf", _selected.Title);
        // With no selected group this yields null and the subgroup list is cleared.
        SubList.ItemsSource = _selected?.Subs
            .Select(s => new SubRow(_selected, s, _selected.SubTitle(s))).ToList();
        NewSubButton.IsEnabled = _selected != null;
    }

    // ----------------------------------------------------------- dijalozi

    private string? AskName(string title, string current, IEnumerable<string> taken)
    {
        // Set by the validation callback only when the name passes, and returned only if the
        // dialog closes with true.
        string? result = null;
        var dlg = new FormDialog(title, null, Loc.T("Btn_Save"),
            [
                new FormField
                {
                    Key = "name",
                    Label = Loc.T("OutcomeEdit_Name"),
                    Value = current,
                    MaxLength = 60,
                },
            ],
            values =>
            {
                var name = values["name"].Trim();
                if (name.Length == 0) return Task.FromResult<string?>(Loc.T("OutcomeEdit_NameNeeded"));
                // The match ignores case under the current culture, so "Ostalo" and "ostalo" count
                // as the same name; taken is enumerated again on each validation.
                if (taken.Any(t => string.Equals(t, name, StringComparison.CurrentCultureIgnoreCase)))
                    return Task.FromResult<string?>(Loc.T("OutcomeEdit_NameTaken"));
                result = name;
                return Task.FromResult<string?>(null);
            });
        dlg.Owner = this;
        return dlg.ShowDialog() == true ? result : null;
    }

    /// <summary>
    /// Brisanje traži makar taj jedan Da/Ne — nitko ništa ne briše jednim
    /// grubim klikom.
    /// </summary>
    private bool Confirm(string title, string hint)
    {
        // There are no fields and the callback always accepts, so a true result means the user
        // pressed Delete.
        var dlg = new FormDialog(title, hint, Loc.T("Btn_Delete"), Array.Empty<FormField>(), _ => Task.FromResult<string?>(null))
        {
            Owner = this,
        };
        return dlg.ShowDialog() == true;
    }

    // ----------------------------------------------------------- gumbadija

    private static void Move<T>(List<T> list, T item, int by)
    {
        // Swaps the item with its neighbour, or does nothing when the item is missing or already
        // at that end. For [A, B, C], moving B by -1 gives i=1, j=0 and [B, A, C]; moving C by +1
        // gives j=3, which equals Count, so nothing changes.
        var i = list.IndexOf(item);
        var j = i + by;
        if (i < 0 || j < 0 || j >= list.Count) return;
        (list[i], list[j]) = (list[j], list[i]);
    }

    private void GroupRow_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not GroupRow row) return;
        _selected = row.Item;
        Redraw();
    }

    private void NewGroup_Click(object sender, RoutedEventArgs e)
    {
        ShowError(null);
        string? name = null, first = null;
        var dlg = new FormDialog(Loc.T("OutcomeEdit_NewGroup"), Loc.T("OutcomeEdit_NewGroupHint"),
            Loc.T("Btn_Save"),
            [
                new FormField { Key = "group", Label = Loc.T("OutcomeEdit_Name"), MaxLength = 60 },
                new FormField
                {
                    Key = "sub",
                    Label = Loc.T("OutcomeEdit_FirstSub"),
                    Value = Loc.T("OutcomeSub_other_other"),
                    MaxLength = 60,
                },
            ],
            values =>
            {
                name = values["group"].Trim();
                first = values["sub"].Trim();
                if (name.Length == 0 || first.Length == 0)
                    return Task.FromResult<string?>(Loc.T("OutcomeEdit_NameNeeded"));
                if (_groups.Any(g => string.Equals(g.Title, name, StringComparison.CurrentCultureIgnoreCase)))
                    return Task.FromResult<string?>(Loc.T("OutcomeEdit_NameTaken"));
                return Task.FromResult<string?>(null);
            })
        { Owner = this };
        // The null checks cover a dialog that closes with true before the callback has stored both
        // names.
        if (dlg.ShowDialog() != true || name == null || first == null) return;
        // The cap of 40 groups is checked only after the names are entered, so the 41st group is
        // refused at this point.
        if (_groups.Count >= 40)
        {
            ShowError(Loc.T("OutcomeEdit_TooMany"));
            return;
        }
        // The new group and its first subgroup have no Code, which marks them as new when saved,
        // and the new group becomes the selected one.
        _selected = new GroupEdit { Name = name, Subs = new List<SubEdit> { new SubEdit { Name = first } } };
        _groups.Add(_selected);
        Redraw();
    }

    private void RenameGroup_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not GroupRow row) return;
        ShowError(null);
        // The group's own title is left out of the taken names, so keeping its name or changing
        // only its case is allowed.
        var name = AskName(Loc.T("OutcomeEdit_RenameGroup"), row.Item.Title,
            _groups.Where(g => !ReferenceEquals(g, row.Item)).Select(g => g.Title));
        if (name == null) return;
        row.Item.Name = name;
        Redraw();
    }

    private void DeleteGroup_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not GroupRow row) return;
        ShowError(null);
        // At least one group must remain.
        if (_groups.Count <= 1)
        {
            ShowError(Loc.T("OutcomeEdit_NeedGroup"));
            return;
        }
        if (!Confirm(Loc.T("OutcomeEdit_DeleteGroup", row.Item.Title), Loc.T("OutcomeEdit_DeleteHint")))
            return;
        _groups.Remove(row.Item);
        // When the selected group is deleted, the first remaining group becomes selected.
        if (ReferenceEquals(_selected, row.Item)) _selected = _groups.FirstOrDefault();
        Redraw();
    }

    private void GroupUp_Click(object sender, RoutedEventArgs e)
    {
        // Redraw runs even when the Tag is not a group row, which only redraws the same state.
        if ((sender as FrameworkElement)?.Tag is GroupRow row) Move(_groups, row.Item, -1);
        Redraw();
    }

    private void GroupDown_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is GroupRow row) Move(_groups, row.Item, 1);
        Redraw();
    }

    private void NewSub_Click(object sender, RoutedEventArgs e)
    {
        var group = _selected;
        if (group == null) return;
        ShowError(null);
        // Each group holds at most 40 subgroups; the cap is checked before asking for a name.
        if (group.Subs.Count >= 40)
        {
            ShowError(Loc.T("OutcomeEdit_TooMany"));
            return;
        }
        // The names already taken are the values the group's SubTitle gives for its existing
        // subgroups.
        var name = AskName(Loc.T("OutcomeEdit_NewSub"), "", group.Subs.Select(group.SubTitle));
        if (name == null) return;
        group.Subs.Add(new SubEdit { Name = name });
        Redraw();
    }

    private void RenameSub_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not SubRow row) return;
        ShowError(null);
        var name = AskName(Loc.T("OutcomeEdit_RenameSub"), row.Title,
            row.Group.Subs.Where(s => !ReferenceEquals(s, row.Item)).Select(row.Group.SubTitle));
        if (name == null) return;
        row.Item.Name = name;
        Redraw();
    }

    private void DeleteSub_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not SubRow row) return;
        ShowError(null);
        // Every group keeps at least one subgroup.
        if (row.Group.Subs.Count <= 1)
        {
            ShowError(Loc.T("OutcomeEdit_NeedSub"));
            return;
        }
        if (!Confirm(Loc.T("OutcomeEdit_DeleteSub", row.Title), Loc.T("OutcomeEdit_DeleteHint")))
            return;
        row.Group.Subs.Remove(row.Item);
        Redraw();
    }

    private void SubUp_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is SubRow row) Move(row.Group.Subs, row.Item, -1);
        Redraw();
    }

    private void SubDown_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is SubRow row) Move(row.Group.Subs, row.Item, 1);
        Redraw();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        ShowError(null);
        // Save needs at least one group, and each group must have at least one subgroup.
        if (_groups.Count == 0 || _groups.Any(g => g.Subs.Count == 0))
        {
            ShowError(Loc.T("OutcomeEdit_NeedSub"));
            return;
        }

        // The button stays disabled while the request runs, so a second click cannot send it
        // twice; it is enabled again only after an ApiException.
        SaveButton.IsEnabled = false;
        try
        {
            // Šaljemo uređene grupe i podgrupe: postojeće nose svoju šifru,
            // nove su bez nje.
            var dto = await _api.SaveOutcomeCategoriesAsync(new SaveOutcomeCategoriesRequest(
                _groups.Select(g => new OutcomeGroupDto(g.Code, g.Name,
                    g.Subs.Select(s => new OutcomeSubDto(s.Code, s.Name, false)).ToList(),
                    Removed: false)).ToList()));
            // If Apply returns false, the window stays open with Save still disabled.
            if (!OutcomeCatalog.Apply(_api, dto)) return;
            // Setting DialogResult closes the modal window and returns true to the caller.
            DialogResult = true;
        }
        catch (ApiException ex)
        {
            ShowError(Loc.Api(ex));
            SaveButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// The title bar can be changed only once the window has its native handle, which
    /// SourceInitialized provides.
    /// </summary>
    private void Window_SourceInitialized(object sender, EventArgs e) => DarkTitleBar.Apply(this);
}

/// <summary>Red popisa podgrupa; grupa se nosi zbog ▲▼ i preimenovanja.</summary>
internal sealed record SubRow(GroupEdit Group, SubEdit Item, string Title);
