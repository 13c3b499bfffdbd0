namespace DorvaVia.Client.Dialogs;

/// <summary>The control a <see cref="FormField"/> is edited with.</summary>
public enum FieldKind
{
    Text,
    Number,
    Password,
    Switch,
    Choice,
    Date
}
