namespace DorvaVia.Core.Protocol;

/// <summary>What an <see cref="InputEvent"/> carries in its Data: the button, the wheel delta, the virtual key or a character.</summary>
public enum InputKind : byte
{
    MouseMove = 1,
    MouseDown = 2,
    MouseUp = 3,
    MouseWheel = 4,
    /// <summary>A key went down; Data is the virtual key.</summary>
    Key = 5,
    KeyUp = 6,
    /// <summary>One UTF-16 character typed.</summary>
    Text = 7
}

public enum MouseButton
{
    Left,
    Right,
    Middle
}
