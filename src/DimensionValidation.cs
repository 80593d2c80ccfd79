using System.Globalization;

namespace ShadowBoardDesigner;

/// <summary>
/// Checks the numbers typed into the arrangement dialogs before they are parsed. Millimetres
/// accept a comma or a point as the decimal separator, as the dialogs parse them.
/// </summary>
internal static class DimensionValidation
{
    internal static bool IsWholeNumber(string? text, int minimum, int maximum = int.MaxValue) =>
        int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
        && value >= minimum && value <= maximum;

    internal static bool IsMillimeters(string? text, double minimum, double maximum) =>
        double.TryParse(text?.Trim().Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
        && double.IsFinite(value) && value >= minimum && value <= maximum;
}
