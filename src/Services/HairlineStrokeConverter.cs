using System.Globalization;
using System.Windows.Data;

namespace ShadowBoardDesigner.Services;

public sealed class HairlineStrokeConverter : IValueConverter
{
    /// <summary>
    /// Returns a thickness that stays 0.5 screen units at any zoom, e.g. zoom 2 gives 0.25 and zoom
    /// 0.5 gives 1; a missing, zero or negative zoom counts as 1.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => 0.5 / (value is double zoom && double.IsFinite(zoom) && zoom > 0 ? zoom : 1);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
