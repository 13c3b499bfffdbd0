using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Runtime.InteropServices;

namespace DorvaVia.Client.Services;

/// <summary>
/// Burns who and when into a recording's own pixels: the participants and the time (Iranian calendar) on a
/// dark plate in the bottom corner. GDI+ only, so it runs on any thread and needs no WPF visual.
/// One instance is used from one thread.
/// </summary>
public sealed class RecordingWatermark
{
    private static readonly PersianCalendar Jalali = new();
    private readonly StringFormat _format = new() { FormatFlags = StringFormatFlags.DirectionRightToLeft };
    private readonly SolidBrush _plate = new(Color.FromArgb(130, 0, 0, 0));
    private readonly SolidBrush _ink = new(Color.FromArgb(235, 255, 255, 255));
    private Font? _font;

    /// <summary>Draws into BGRA pixels, top-down.</summary>
    public void Draw(byte[] pixels, int width, int height, int stride, DateTime now, string participants)
    {
        if (width <= 0 || height <= 0) return;
        var text = FormattableString.Invariant(
            $"{Jalali.GetYear(now):0000}/{Jalali.GetMonth(now):00}/{Jalali.GetDayOfMonth(now):00} {now:HH:mm:ss}");
        if (!string.IsNullOrWhiteSpace(participants)) text = participants.Trim() + "\n" + text;

        var size = Math.Max(10, Math.Min(28, height / 36));
        if (_font == null || (int)_font.Size != size)
        {
            _font?.Dispose();
            _font = new Font("Tahoma", size, GraphicsUnit.Pixel);
        }
        var margin = size / 2;
        var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            using var bitmap = new Bitmap(width, height, stride, PixelFormat.Format32bppRgb, pin.AddrOfPinnedObject());
            using var graphics = Graphics.FromImage(bitmap);
            graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            var measured = graphics.MeasureString(text, _font, Math.Max(1, width - 4 * margin), _format);
            var plate = new RectangleF(width - measured.Width - 3 * margin, height - measured.Height - 3 * margin,
                measured.Width + 2 * margin, measured.Height + 2 * margin);
            graphics.FillRectangle(_plate, plate);
            graphics.DrawString(text, _font, _ink,
                new RectangleF(plate.X + margin, plate.Y + margin, measured.Width + 1, measured.Height + 1), _format);
        }
        finally { pin.Free(); }
    }
}
