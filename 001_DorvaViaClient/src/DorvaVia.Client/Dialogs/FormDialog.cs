using System.Windows;
using Microsoft.Win32;

namespace DorvaVia.Client.Dialogs;

public sealed record Choice(string Key, string Label)
{
    /// <summary>
    /// List controls that show items by ToString display the label, while Key stays the value.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// تعریف یک فیلد در <see cref="FormDialog"/>.
/// </summary>
public sealed class FormField
{
    /// <summary>
    /// The entered value comes back to the save callback under this key, as in values["title"].
    /// </summary>
    public required string Key { get; init; }
    public required string Label { get; init; }
    public FieldKind Kind { get; init; }
    /// <summary>
    /// Always text. Switches use "true" and "false".
    /// </summary>
    public string Value { get; init; } = "";
    /// <summary>
    /// Fields are required unless this is turned off.
    /// </summary>
    public bool Required { get; init; } = true;
    public bool Ltr { get; init; }
    public bool AllowZero { get; init; }
    public string? Hint { get; init; }
    public int MaxLength { get; init; }

    /// <summary>
    /// نشانگری که ورود چند خطی را فعال می‌کند.
    /// </summary>
    public bool Multiline { get; init; }

    public bool CanGeneratePassword { get; init; }

    public Func<Window, string?>? Pick { get; init; }

    public bool Searchable { get; init; }

    public IReadOnlyList<Choice>? Choices { get; init; }

    /// <summary>
    /// کلید فیلدی که با توجه به آن تعیین می‌شود که این فیلد نمایش داده شود یا خیر.
    /// </summary>
    public string? ShowWhenKey { get; init; }

    public Func<string, bool>? ShowWhen { get; init; }

    public string? FillFromKey { get; init; }

    public Func<string, string>? FillFrom { get; init; }
}
