using System;
using System.Windows.Media;

namespace DorvaVia.Client
{
    /// <summary>Converts a caption-button glyph name into the Geometry the shared toolstrip style renders.</summary>
    public sealed class WindowGlyphConverter : System.Windows.Data.IValueConverter
    {
        static readonly Geometry Minimize = Geometry.Parse("M0,5.5 L10,5.5");
        static readonly Geometry Maximize = Geometry.Parse("M0.5,0.5 L9.5,0.5 L9.5,9.5 L0.5,9.5 Z");
        static readonly Geometry Restore = Geometry.Parse("M2.5,2.5 L2.5,0.5 L9.5,0.5 L9.5,7.5 L7.5,7.5 M0.5,2.5 L7.5,2.5 L7.5,9.5 L0.5,9.5 Z");
        static readonly Geometry Close = Geometry.Parse("M0.5,0.5 L9.5,9.5 M9.5,0.5 L0.5,9.5");

        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
            => (value as string) switch
            {
                "\uE921" => Minimize,
                "\uE922" => Maximize,
                "\uE923" => Restore,
                "\uE8BB" => Close,
                _ => Geometry.Empty
            };

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
