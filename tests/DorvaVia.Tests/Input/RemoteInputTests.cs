using System.Windows.Input;
using DorvaVia.Client.Capture;
using DorvaVia.Client.Input;
using DorvaVia.Core.Protocol;
using Xunit;

namespace DorvaVia.Tests.Input;

public class RemoteInputTests
{
    [Fact]
    public void KeysThatTypeGoAsTextAndTheRestAsVirtualKeys()
    {
        Assert.Null(KeyTranslator.ForKey(Key.A, ModifierKeys.Shift, true));
        Assert.Null(KeyTranslator.ForKey(Key.Q, ModifierKeys.Control | ModifierKeys.Alt, true));
        Assert.Null(KeyTranslator.ForKey(Key.OemComma, ModifierKeys.None, true));
        Assert.Equal(new InputEvent(InputKind.Key, 0, 0, 0x43), KeyTranslator.ForKey(Key.C, ModifierKeys.Control, true));
        Assert.Equal(new InputEvent(InputKind.KeyUp, 0, 0, 0x25), KeyTranslator.ForKey(Key.Left, ModifierKeys.None, false));

        // One key from each run of the table, against the Windows virtual keys.
        var keys = new[]
        {
            Key.Back, Key.Return, Key.Escape, Key.Space, Key.Delete, Key.D7, Key.LWin, Key.NumPad3, Key.F12, Key.NumLock,
            Key.RightCtrl, Key.VolumeUp, Key.OemPeriod, Key.OemQuotes, Key.Oem102
        };
        Assert.Equal(new[] { 0x08, 0x0D, 0x1B, 0x20, 0x2E, 0x37, 0x5B, 0x63, 0x7B, 0x90, 0xA3, 0xAF, 0xBE, 0xDE, 0xE2 },
            keys.Select(KeyTranslator.VirtualKey));
    }

    [Fact]
    public void TextGoesOneUtf16UnitAtATime()
    {
        var typed = KeyTranslator.ForText("a\bب😀\r").ToList();
        Assert.All(typed, e => Assert.Equal(InputKind.Text, e.Kind));
        Assert.Equal(new[] { 'a', 'ب', '\uD83D', '\uDE00' }, typed.Select(e => (char)e.Data));
    }

    // How Windows turns SendInput's absolute 0..65535 into a pixel of the virtual desktop.
    private static (int, int) Pixel((int X, int Y) absolute, ScreenArea desk) =>
        (desk.Left + (int)((long)absolute.X * desk.Width / 65536), desk.Top + (int)((long)absolute.Y * desk.Height / 65536));

    [Fact]
    public void PicturePointsLandOnTheCapturedArea()
    {
        // A monitor right of the primary and one left of it, so the desktop starts at -1280.
        var desk = new ScreenArea(-1280, 0, 4480, 1080);
        var right = new ScreenArea(1920, 0, 1280, 1024);

        Assert.Equal((1920, 0), Pixel(InputInjector.ToDesktop(0, 0, right, desk), desk));
        Assert.Equal((2560, 512), Pixel(InputInjector.ToDesktop(32768, 32768, right, desk), desk));
        Assert.Equal((3199, 1023), Pixel(InputInjector.ToDesktop(65535, 65535, right, desk), desk));
        Assert.Equal((-1280, 1079), Pixel(InputInjector.ToDesktop(0, 65535, desk, desk), desk));
    }
}
