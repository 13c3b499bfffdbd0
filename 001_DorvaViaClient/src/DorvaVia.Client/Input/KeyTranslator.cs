using System.Windows.Input;
using DorvaVia.Core.Protocol;

namespace DorvaVia.Client.Input;

/// <summary>
/// The viewer's keys as remote input. A key that types a character goes as that character (PreviewTextInput), so the
/// host types what the viewer's layout typed whatever layout the host has; every other key, and any key held with
/// Ctrl, Alt or Windows, goes as its virtual key.
/// </summary>
public static class KeyTranslator
{
    // Virtual keys of Key.Cancel .. Key.HanjaMode, which follow no run.
    private static readonly byte[] LowKeys = { 0x03, 0x08, 0x09, 0x00, 0x0C, 0x0D, 0x13, 0x14, 0x15, 0x17, 0x18, 0x19 };

    /// <summary>The key behind a System (Alt held), IME or dead-key event.</summary>
    public static Key Effective(KeyEventArgs e) => e.Key switch
    {
        Key.System => e.SystemKey,
        Key.ImeProcessed => e.ImeProcessedKey,
        Key.DeadCharProcessed => e.DeadCharProcessedKey,
        _ => e.Key
    };

    /// <summary>The event for a key, or null when it arrives as text instead.</summary>
    public static InputEvent? ForKey(Key key, ModifierKeys modifiers, bool down)
    {
        var shortcut = (modifiers & ModifierKeys.Windows) != 0
                       || (modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) is ModifierKeys.Control or ModifierKeys.Alt;
        if (Types(key) && !shortcut)
        {
            return null;
        }

        var vk = VirtualKey(key);
        return vk == 0 ? null : new InputEvent(down ? InputKind.Key : InputKind.KeyUp, 0, 0, vk);
    }

    /// <summary>Typed text, one event per UTF-16 unit. Control characters come as keys, not here.</summary>
    public static IEnumerable<InputEvent> ForText(string text) =>
        text.Where(c => !char.IsControl(c)).Select(c => new InputEvent(InputKind.Text, 0, 0, c));

    // Keys whose press types a character; AltGr (Ctrl and Alt together) types one too. Space is a key: buttons and
    // check boxes act on it, not on the character.
    private static bool Types(Key key) =>
        key is >= Key.D0 and <= Key.Z
            or >= Key.NumPad0 and <= Key.Divide and not Key.Separator
            or >= Key.Oem1 and <= Key.Oem102;

    /// <summary>The Windows virtual key of a WPF key, as KeyInterop.VirtualKeyFromKey gives it; 0 for none.</summary>
    internal static int VirtualKey(Key key)
    {
        var k = (int)key;
        return key switch
        {
            >= Key.Cancel and <= Key.HanjaMode => LowKeys[k - (int)Key.Cancel],
            >= Key.Escape and <= Key.D9 => k + 14,
            >= Key.A and <= Key.Apps => k + 21,
            >= Key.Sleep and <= Key.F24 => k + 22,
            >= Key.NumLock and <= Key.Scroll => k + 30,
            >= Key.LeftShift and <= Key.LaunchApplication2 => k + 44,
            >= Key.Oem1 and <= Key.AbntC2 => k + 46,
            >= Key.Oem4 and <= Key.Oem8 => k + 70,
            Key.Oem102 => 0xE2,
            _ => 0
        };
    }
}
