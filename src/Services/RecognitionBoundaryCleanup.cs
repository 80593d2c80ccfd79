using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Entfernt nur schmale Restmaterialfiguren außerhalb der bereits bestätigten Fotoumrisse.
/// Vollständige getrennte Figuren und die Hauptkontur bleiben unverändert.
/// </summary>
internal static class RecognitionBoundaryCleanup
{
    /// <summary>
    /// Drops tiny closed figures and open or unfilled ones only when the whole outline changes by
    /// no more than 4·tolerance² in area.
    /// </summary>
    internal static Geometry Apply(Geometry outline, double mmPerPixel)
    {
        if (!double.IsFinite(mmPerPixel) || mmPerPixel <= 0) return outline;
        // 0.002 mm in pixels; at 0.1 mm per pixel this is 0.02 px.
        double tolerance = 0.002 / mmPerPixel;
        var flattened = outline.GetOutlinedPathGeometry(tolerance / 4, ToleranceType.Absolute);
        var boundaryZone = flattened.GetWidenedPathGeometry(new Pen(Brushes.Black, 2 * tolerance), tolerance / 4, ToleranceType.Absolute);
        // When every knot already lies on the flattened boundary there is nothing to remove.
        if (PhotoContourNodes.Knots(outline).All(point => boundaryZone.FillContains(point, tolerance / 8, ToleranceType.Absolute)))
            return outline;
        var keptFigures = flattened.Figures
            .Where(figure => figure.IsClosed && figure.IsFilled &&
                new PathGeometry([figure.CloneCurrentValue()]).GetArea(tolerance / 4, ToleranceType.Absolute) > tolerance * tolerance)
            .Select(figure => figure.CloneCurrentValue()).ToArray();
        // Removing every figure would lose the shape, so the input is kept.
        if (keptFigures.Length == 0) return outline;
        var cleaned = new PathGeometry(keptFigures, flattened.FillRule, flattened.Transform);
        if (Geometry.Combine(cleaned, outline, GeometryCombineMode.Xor, null, tolerance / 4,
            ToleranceType.Absolute).GetArea(tolerance / 4, ToleranceType.Absolute) > 4 * tolerance * tolerance)
            return outline;
        cleaned.Freeze();
        return cleaned;
    }
}
