using System.Windows;
using System.Windows.Media;
using DorvaVia.Client.Compat;

namespace DorvaVia.Client;

/// <summary>
/// Four rising bars, the way Windows shows wireless reception; the colour follows the level as well.
/// </summary>
public sealed class SignalBars : FrameworkElement
{
    public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(
        nameof(Level), typeof(int), typeof(SignalBars),
        // A binding that carries an out-of-range number must not be able to draw five or minus two.
        new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender,
            null, (_, v) => MathCompat.Clamp((int)v, 0, 4)));

    public int Level { get => (int)GetValue(LevelProperty); set => SetValue(LevelProperty, value); }

    public SignalBars()
    {
        Width = 22;
        Height = 16;
        VerticalAlignment = VerticalAlignment.Center;
        // Reception is a fact about the link, not about how this window is written: mirroring it
        // would make the bars fall instead of rise in right-to-left languages.
        FlowDirection = FlowDirection.LeftToRight;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var lit = Level;
        // Levels 3–4 use the success colour, 2 the warning colour, and 0–1 the danger colour. At 0
        // no bar is lit.
        var color = lit >= 3 ? Brush("SuccessBrush") : lit == 2 ? Brush("WarningBrush") : Brush("DangerBrush");
        var dim = TryFindResource("StrokeBrush") as Brush ?? System.Windows.Media.Brushes.DimGray;
        for (var i = 0; i < 4; i++)
        {
            // Heights 4, 8, 12, 16 at x 0, 6, 12, 18, each bar 4 wide with a 2 px gap. That fills
            // 22×16 exactly, and the bars are aligned on the bottom edge.
            var height = 4 + i * 4;
            var bar = new Rect(i * 6, ActualHeight - height, 4, height);
            dc.DrawRoundedRectangle(i < lit ? color : dim, null, bar, 1, 1);
        }
    }

    private Brush Brush(string key) => TryFindResource(key) as Brush ?? System.Windows.Media.Brushes.Gray;
}
