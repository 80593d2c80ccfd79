using System.Windows.Controls;

namespace ShadowBoardDesigner.Services;

/// <summary>Reads a stamp size field of the photo window.</summary>
internal static class StampInputParser
{
    /// <summary>
    /// Parsed with the current culture; NaN and infinity are rejected explicitly because TryParse
    /// accepts them. A size must be positive and at most 2000 mm.
    /// </summary>
    internal static bool TryParse(TextBox box, out double value) =>
        double.TryParse(box.Text, out value) && double.IsFinite(value) && value > 0 && value <= 2000;
}
