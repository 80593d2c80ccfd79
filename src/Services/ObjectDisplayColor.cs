using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

// Display shades for objects drawn on a board, derived from the board's color.
internal static class ObjectDisplayColor
{
    // Replacement shades for the board colors (146,155,154) and (48,54,59).
    private static readonly Brush MediumGray = CreateMediumGray();
    private static readonly Brush BlackObjectGray = CreateBlackObjectGray();

    /// <summary>
    /// True for the dark board color and for its replacement gray, which both take a single uniform
    /// shade.
    /// </summary>
    internal static bool UsesUniformShade(Brush? brush) =>
        brush is SolidColorBrush solid &&
        (solid.Color == Color.FromRgb(48, 54, 59) || solid.Color == Color.FromRgb(124, 124, 124));

    // Memoized per board brush.
    private static readonly ConditionalWeakTable<Brush, Brush> BoardShades = new();

    /// <summary>
    /// Keyed by brush reference. An entry lives only as long as its board brush, and each brush
    /// gets one shade object.
    /// </summary>
    internal static Brush ForBoard(Brush boardBrush) =>
        BoardShades.GetValue(boardBrush, CreateBoardShade);

    private static Brush CreateBoardShade(Brush boardBrush)
    {
        // Only solid brushes are shaded. Any other brush is returned unchanged.
        if (boardBrush is not SolidColorBrush board)
            return boardBrush;
        var color = board.Color;
        // The two known board colors are swapped for grays before darkening by 0.9. For example,
        // (48,54,59) becomes 124, and 124×0.9 = 111.6 rounds to (112,112,112). Other solid colors
        // are darkened by 10%.
        return Darken(color == Color.FromRgb(48, 54, 59) ? BlackObjectGray
            : color == Color.FromRgb(146, 155, 154) ? MediumGray
            : boardBrush, 0.9);
    }

    /// <summary>
    /// The cut-depth alpha becomes a darkening factor, 1 − alpha/255. An alpha of 51 gives 0.8.
    /// </summary>
    internal static Brush ForCutPart(Brush basis, int depth) =>
        Darken(basis, 1 - ViewModels.BoardPolygonViewModel.CutShadeAlpha(depth) / 255.0);

    private static Brush Darken(Brush basis, double factor)
    {
        if (basis is not SolidColorBrush solid)
            return basis;
        // Alpha is kept, and each channel is scaled and rounded.
        var brush = new SolidColorBrush(Color.FromArgb(solid.Color.A,
            (byte)Math.Round(solid.Color.R * factor),
            (byte)Math.Round(solid.Color.G * factor),
            (byte)Math.Round(solid.Color.B * factor)));
        // Frozen so that cached brushes can be shared and are never changed.
        brush.Freeze();
        return brush;
    }

    private static Brush CreateMediumGray()
    {
        var brush = new SolidColorBrush(Color.FromRgb(144, 144, 144));
        brush.Freeze();
        return brush;
    }

    private static Brush CreateBlackObjectGray()
    {
        var brush = new SolidColorBrush(Color.FromRgb(124, 124, 124));
        brush.Freeze();
        return brush;
    }
}
