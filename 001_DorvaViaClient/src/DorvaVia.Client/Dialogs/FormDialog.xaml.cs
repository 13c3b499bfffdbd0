using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using DorvaVia.Client.Compat;
using System.Windows.Media;
using DorvaVia.Client.Services;

namespace DorvaVia.Client.Dialogs;

/// <summary>
/// A modal window that gathers a set of fields and submits them as one
/// request. Editing a record, adding a calendar day and making a payment
/// all need the same: a title, labelled fields, a primary button and a
/// place for the server's error or confirmation message.
/// </summary>
public partial class FormDialog : Window
{
    private readonly IReadOnlyList<FormField> _fields;
    private readonly Func<IReadOnlyDictionary<string, string>, Task<string?>> _submit;
    private readonly Dictionary<string, Control> _controls = new();
    private readonly Dictionary<string, UIElement> _panels = new();

    public FormDialog(string title, string hint, string submitText,
        IEnumerable<FormField> fields,
        Func<IReadOnlyDictionary<string, string>, Task<string?>> submit)
    {
        InitializeComponent();

        Title = title;
        TitleText.Text = title;
        HintText.Text = hint ?? "";
        HintText.Visibility = string.IsNullOrEmpty(hint) ? Visibility.Collapsed : Visibility.Visible;
        SubmitButton.Content = submitText;

        _fields = fields.ToList();
        _submit = submit;

        // The window is as tall as its form asks for, but never taller
        // than the screen: an oversized card pushes the window past the
        // taskbar and leaves the footer out of reach. The field list
        // scrolls instead when there are more fields than fit.
        const double windowMargin = 32;
        MaxHeight = Math.Max(320, WorkArea.Primary.Height - windowMargin);

        foreach (var field in _fields)
        {
            var panel = BuildField(field);
            _panels[field.Key] = panel;
            FieldsHost.Children.Add(panel);
        }

        // Several fields can depend on one selection; each of them listens.
        foreach (var key in _fields.Where(f => f.ShowWhenKey != null).Select(f => f.ShowWhenKey).Distinct())
            if (_controls.GetValueOrDefault(key!) is ComboBox source)
                source.SelectionChanged += (_, _) => UpdateVisibility();

        // A date suggests itself from another: a farewell is a day after
        // the leave. The suggestion fills the field until the user edits
        // it themselves, at which point that edit wins.
        foreach (var field in _fields.Where(f => f.FillFrom != null && f.FillFromKey != null))
        {
            if (_controls.GetValueOrDefault(field.FillFromKey!) is not ComboBox source) continue;
            if (_controls.GetValueOrDefault(field.Key) is not TextBox target) continue;

            var filled = "";
            source.SelectionChanged += (_, _) =>
            {
                var suggestion = field.FillFrom!(source.SelectedValue?.ToString() ?? "");
                if (suggestion == null) return;
                if (_dates.TryGetValue(field.Key, out var date))
                {
                    var current = DateValue(date);
                    if (current.Length == 0 || current == filled)
                    {
                        var p = DateParts(suggestion);
                        date.y.Text = p.Length > 0 ? p[0] : "";
                        date.m.Text = p.Length > 1 ? p[1] : "";
                        date.d.Text = p.Length > 2 ? p[2] : "";
                        filled = DateValue(date);
                    }
                    return;
                }
                if (target.Text.Trim().Length == 0 || target.Text == filled)
                    target.Text = filled = suggestion;
            };
        }

        UpdateVisibility();

        Loaded += (_, _) =>
        {
            KeepOnScreen();
            // Most dialogs have one field: put the cursor there.
            FieldsHost.Children.OfType<FrameworkElement>()
                .SelectMany(Descendants)
                .OfType<TextBox>()
                .FirstOrDefault()?.Focus();
        };
    }

    /// <summary>
    /// Only a field that makes sense for the current selection takes part
    /// in the submission. Hiding a field and then sending its stale
    /// contents would defeat the point of hiding it.
    /// </summary>
    private bool IsShown(FormField field)
    {
        if (field.ShowWhen == null || field.ShowWhenKey == null) return true;
        var source = _controls.GetValueOrDefault(field.ShowWhenKey) as ComboBox;
        return field.ShowWhen(source?.SelectedValue?.ToString() ?? "");
    }

    private void UpdateVisibility()
    {
        foreach (var field in _fields.Where(f => f.ShowWhen != null))
            _panels[field.Key].Visibility = IsShown(field) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The dialog is placed next to its parent, and the parent can sit at
    /// the very bottom of the screen: a delete confirmation hangs off a
    /// row near the bottom of the app window. Without this the window
    /// opens half off the screen, which reads like a display of the wrong
    /// size. The horizontal position is left alone, and nothing moves if
    /// the dialog's centre is off the screen sideways, so a dialog that has
    /// not been dragged anywhere still opens over its parent.
    /// </summary>
    private void KeepOnScreen()
    {
        var area = WorkArea.Primary;

        var centreX = Left + ActualWidth / 2;
        if (centreX >= area.Left && centreX <= area.Right)
        {
            if (Top + ActualHeight > area.Bottom) Top = area.Bottom - ActualHeight;
            if (Top < area.Top) Top = area.Top;
        }
    }

    private static IEnumerable<FrameworkElement> Descendants(FrameworkElement root)
    {
        yield return root;
        if (root is not Panel panel) yield break;
        foreach (var child in panel.Children.OfType<FrameworkElement>())
            foreach (var d in Descendants(child)) yield return d;
    }

    private UIElement BuildField(FormField field)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };

        if (field.Kind == FieldKind.Switch)
        {
            var box = new CheckBox
            {
                Style = (Style)FindResource("SwitchBox"),
                Content = new TextBlock { Text = field.Label, TextWrapping = TextWrapping.Wrap },
                IsChecked = field.Value == "true",
            };
            _controls[field.Key] = box;
            panel.Children.Add(box);
            return panel;
        }

        panel.Children.Add(new TextBlock
        {
            Text = field.Label,
            Style = (Style)FindResource("LabelText"),
        });

        switch (field.Kind)
        {
            case FieldKind.Choice:
                // A long list is searchable so an entry can be found
                // without scrolling through all of it. A short list
                // keeps the plain combo box.
                var searchable = field.Searchable && field.Choices is { Count: >= SearchableFrom };
                var view = searchable ? new ListCollectionView(field.Choices!.ToList()) : null;

                var combo = new ComboBox
                {
                    Style = (Style)FindResource("AppComboBox"),
                    ItemsSource = view ?? (System.Collections.IEnumerable)field.Choices!,
                    SelectedValuePath = nameof(Choice.Key),
                    SelectedValue = field.Value,
                };
                _controls[field.Key] = combo;

                if (view != null)
                    panel.Children.Add(BuildSearch(combo, view));

                panel.Children.Add(combo);
                break;

            case FieldKind.Date:
                panel.Children.Add(BuildDate(field));
                break;

            case FieldKind.Password:
                var passwordBox = new PasswordBox
                {
                    Style = (Style)FindResource("InputPassword"),
                    Password = field.Value,
                    // A password is mostly letters and digits: reading it
                    // back from a box that starts at the right edge is the
                    // mistake this guards against.
                    FlowDirection = FlowDirection.LeftToRight,
                };
                if (field.MaxLength > 0) passwordBox.MaxLength = field.MaxLength;
                _controls[field.Key] = passwordBox;
                panel.Children.Add(passwordBox);
                break;

            default:
                var box = new TextBox
                {
                    Style = (Style)FindResource("InputBox"),
                    Text = field.Value,
                    FlowDirection = field.Ltr ? FlowDirection.LeftToRight : FlowDirection.RightToLeft,
                };
                if (field.Multiline)
                {
                    // A reason and an exchange reason are a sentence, not
                    // a word: as a single-line box the text scrolls away
                    // and the field reads as empty. The height is bounded,
                    // so the dialog still fits a small screen and the list
                    // behind it stays visible.
                    box.AcceptsReturn = true;
                    box.TextWrapping = TextWrapping.Wrap;
                    box.MinHeight = 96;
                    box.MaxHeight = 160;
                    box.VerticalContentAlignment = VerticalAlignment.Top;
                    box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                }

                if (field.MaxLength > 0) box.MaxLength = field.MaxLength;
                _controls[field.Key] = box;

                if (field.CanGeneratePassword || field.Pick != null)
                {
                    var row = new Grid();
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var action = new Button
                    {
                        Style = (Style)FindResource("ButtonBase"),
                        // The pick button replaces the generated password:
                        // a picked value is chosen from a list, not random.
                        Content = Loc.T(field.Pick != null ? "Btn_PickList" : "Btn_GeneratePassword"),
                        Margin = new Thickness(8, 0, 0, 0),
                        Padding = new Thickness(14, 0, 14, 0),
                    };

                    if (field.Pick != null)
                    {
                        action.ToolTip = Loc.T("Tip_PickGuest");
                        action.Click += (_, _) =>
                        {
                            var picked = field.Pick(this);
                            if (picked != null) box.Text = picked;
                            box.Focus();
                        };
                    }
                    else
                    {
                        action.Click += (_, _) => box.Text = PasswordGenerator.Generate();
                    }

                    Grid.SetColumn(action, 1);
                    row.Children.Add(box);
                    row.Children.Add(action);
                    panel.Children.Add(row);
                }
                else
                    panel.Children.Add(box);
                break;
        }

        if (!string.IsNullOrEmpty(field.Hint))
            panel.Children.Add(new TextBlock
            {
                Text = field.Hint,
                Style = (Style)FindResource("DimText"),
                Margin = new Thickness(0, 6, 0, 0),
            });

        return panel;
    }

    /// <summary>
    /// A choice field becomes searchable once its list is this long: below
    /// it the plain combo box is quicker, above it the box is where nobody
    /// should have to get lucky with the first letter.
    /// </summary>
    public const int SearchableFrom = 8;

    /// <summary>
    /// A search finds the same names in either digit set and either letter
    /// form, since both the query and the labels are folded first.
    /// </summary>
    private UIElement BuildSearch(ComboBox combo, ListCollectionView view)
    {
        var search = new TextBox { Style = (Style)FindResource("InputBox") };
        var hint = new TextBlock
        {
            Text = Loc.T("Search_InList"),
            Style = (Style)FindResource("DimText"),
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 14, 0),
        };

        var box = new Grid
        {
            Margin = new Thickness(0, 0, 0, 6),
            Children = { search, hint },
        };

        var words = Array.Empty<string>();

        bool Matches(Choice choice) =>
            words.Length == 0 || words.All(Fold(choice.Label).Contains);

        view.Filter = item =>
            item is Choice choice && (item == combo.SelectedItem || Matches(choice));

        // The matches are a flat list under the box, not the combo box's own
        // dropdown. The combo's shows its whole list no matter what is in the
        // search box, and while it is open the search box belongs to it:
        // typing stops narrowing and Enter picks whatever is highlighted.
        var results = new ListBox
        {
            ItemsSource = view,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            MaxHeight = 220,
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(results, ScrollBarVisibility.Disabled);

        // The list behind a modal dialog still renders above a popup, so the
        // matches get a backing of their own.
        var frame = new Border
        {
            Background = (Brush)FindResource("CardBrush"),
            BorderBrush = (Brush)FindResource("StrokeBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(4),
            Margin = new Thickness(0, 4, 0, 8),
            Child = results,
        };

        var popup = new System.Windows.Controls.Primitives.Popup
        {
            PlacementTarget = search,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = frame,
        };
        box.Children.Add(popup);

        void Pick(Choice choice)
        {
            combo.SelectedItem = choice;
            popup.IsOpen = false;
        }

        search.TextChanged += (_, _) =>
        {
            words = Fold(search.Text).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            hint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            view.Refresh();

            var matches = words.Length == 0
                ? new List<Choice>()
                : view.Cast<Choice>().Where(Matches).ToList();
            results.ItemsSource = matches;

            frame.Width = Math.Max(search.ActualWidth, 120);
            popup.IsOpen = matches.Count > 0;
        };

        search.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && popup.IsOpen)
            {
                e.Handled = true;
                popup.IsOpen = false;
                return;
            }
            if (e.Key != Key.Return || words.Length == 0) return;

            // The same answer the dialog itself would give on Enter: the
            // first row of the list.
            e.Handled = true;
            if (view.Cast<Choice>().FirstOrDefault(Matches) is { } first)
                Pick(first);
            popup.IsOpen = false;
        };

        search.LostKeyboardFocus += (_, e) =>
        {
            if (e.NewFocus is not DependencyObject focus || !results.IsAncestorOf(focus))
                popup.IsOpen = false;
        };

        results.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // Anywhere in a row picks it, not just on its text.
            for (var source = e.OriginalSource as DependencyObject;
                 source != null && !ReferenceEquals(source, results);
                 source = System.Windows.Media.VisualTreeHelper.GetParent(source))
            {
                if (source is ListBoxItem { DataContext: Choice choice })
                {
                    Pick(choice);
                    return;
                }
            }
        };

        return box;
    }

    internal static string Fold(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var c in text.ToLowerInvariant())
        {
            sb.Append(c switch
            {
                >= '۰' and <= '۹' => (char)('0' + c - '۰'),
                >= '٠' and <= '٩' => (char)('0' + c - '٠'),
                'ي' or 'ى' => 'ی',
                'ك' => 'ک',
                '\u200C' => ' ',
                _ => c,
            });
        }

        return sb.ToString();
    }

    /// <summary>A date's year, month and day, in that order, as a value or a suggestion writes them.</summary>
    private static string[] DateParts(string text) =>
        DorvaVia.Core.Api.IdText.Normalize(text).Split(new[] { '/', '-', '.' }, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// A jalali date as three boxes rather than one: nobody should have
    /// to type the separator or remember the order, and a single box
    /// silently accepts "5/3/1400" and "1400/03/05" as different days.
    ///
    /// It stores the same "YYYY/MM/DD" the service expects, normalized,
    /// so nothing downstream changes.
    /// </summary>
    private UIElement BuildDate(FormField field)
    {
        var parts = DateParts(field.Value);
        string Part(int i) => i < parts.Length ? parts[i] : "";

        var grid = new Grid();
        for (var c = 0; c < 3; c++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c == 0 ? 1.5 : 1, GridUnitType.Star) });
            if (c < 2) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        }

        TextBox PartBox(string label, string v, int length, int column)
        {
            var box = new TextBox
            {
                Style = (Style)FindResource("InputBox"),
                Text = v,
                MaxLength = length,
                FlowDirection = FlowDirection.LeftToRight,
                TextAlignment = TextAlignment.Center,
                ToolTip = label,
            };
            box.PreviewTextInput += (_, args) =>
                args.Handled = args.Text.Any(c => !char.IsDigit(c));

            // Pasting reaches the box without going through PreviewTextInput,
            // and a stray "/" would defeat the whole point of having
            // per-field boxes. Reject a paste that is not all digits rather
            // than trimming it: trimming would silently change a value the
            // sender thinks is exact.
            DataObject.AddPastingHandler(box, (_, args) =>
            {
                if (args.DataObject.GetData(DataFormats.UnicodeText) is not string text ||
                    text.Any(c => !char.IsDigit(c)))
                    args.CancelCommand();
            });

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = label,
                Style = (Style)FindResource("DimText"),
                Margin = new Thickness(0, 0, 0, 4),
                FontSize = 11.5,
            });
            panel.Children.Add(box);
            Grid.SetColumn(panel, column);
            grid.Children.Add(panel);
            return box;
        }

        var year = PartBox(Loc.T("Date_Year"), Part(0), 4, 0);
        var month = PartBox(Loc.T("Date_Month"), Part(1), 2, 2);
        var day = PartBox(Loc.T("Date_Day"), Part(2), 2, 4);

        year.TextChanged += (_, _) =>
        {
            if (year.IsKeyboardFocused && year.Text.Length == 4) month.Focus();
        };
        month.TextChanged += (_, _) =>
        {
            if (month.IsKeyboardFocused && month.Text.Length == 2) day.Focus();
        };

        _controls[field.Key] = year;
        _dates[field.Key] = (year, month, day);
        return grid;
    }

    private readonly Dictionary<string, (TextBox y, TextBox m, TextBox d)> _dates = new();

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        var values = new Dictionary<string,string>();

        foreach (var field in _fields)
        {
            if (!IsShown(field))
            {
                // A field that is not shown is sent empty rather than
                // with its stale contents.
                values[field.Key] = field.Kind == FieldKind.Switch ? "false" : "";
                continue;
            }

            var control = _controls[field.Key];

            var raw = field.Kind switch
            {
                FieldKind.Date => DateValue(_dates[field.Key]),
                FieldKind.Switch => ((CheckBox)control).IsChecked == true ? "true" : "false",
                FieldKind.Choice => ((ComboBox)control).SelectedValue?.ToString() ?? "",
                FieldKind.Password => ((PasswordBox)control).Password,
                // A number field is an identity or a score: normalize
                // digits so a Persian keyboard that produced ۱۳۲ does not
                // reject a perfectly valid number on the client.
                FieldKind.Number => DorvaVia.Core.Api.IdText.Normalize(((TextBox)control).Text),
                _ => ((TextBox)control).Text.Trim(),
            };

            if (field.Kind != FieldKind.Switch && raw.Length == 0)
            {
                if (field.Required)
                {
                    ShowError(field.Label + ": " + Loc.T("Err_Required"));
                    return;
                }
            }

            // Validate numeric fields locally so a bad number gets caught
            // immediately rather than coming back as a server error.
            if (field.Kind == FieldKind.Number && raw.Length > 0)
            {
                if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n <= 0 && !(field.AllowZero && n == 0))
                {
                    ShowError(field.Label + ": " + Loc.T("Err_Number"));
                    return;
                }
            }

            values[field.Key] = raw;
        }

        SetBusy(true);
        string? error;
        try { error = await _submit(values); }
        finally { SetBusy(false); }

        if (error == null) DialogResult = true;
        else ShowError(error);
    }

    private static string DateValue((TextBox y, TextBox m, TextBox d) boxes)
    {
        // Each part goes through the same normalization as every other
        // number, so two callers cannot disagree about the same value.
        var y = DorvaVia.Core.Api.IdText.Normalize(boxes.y.Text.Trim());
        var m = DorvaVia.Core.Api.IdText.Normalize(boxes.m.Text.Trim());
        var d = DorvaVia.Core.Api.IdText.Normalize(boxes.d.Text.Trim());

        // A date with nothing in it is empty, and an *incomplete* one is
        // still passed through so the service can say which part is missing
        // instead of the client pretending it never existed.
        return y.Length + m.Length + d.Length == 0 ? "" : $"{y}/{m}/{d}";
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        ErrorBar.Visibility = Visibility.Visible;
    }

    private void SetBusy(bool busy)
    {
        SubmitButton.IsEnabled = !busy;
        FieldsHost.IsEnabled = !busy;
        if (busy) ErrorBar.Visibility = Visibility.Collapsed;
    }

    private void Window_SourceInitialized(object sender, EventArgs e) => DarkTitleBar.Apply(this);
}
