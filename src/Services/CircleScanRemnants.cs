using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class CircleScanRemnants
{
    /// <summary>
    /// Returns null rather than an empty array when the item isn't a circle or no remnant test
    /// applies.
    /// </summary>
    internal static Geometry[] Extract(BinaryPolygonRecognition.RecognizedObject item, double mmPerPixel)
    {
        if (item.Label.CircleRadius <= 0 || item.OriginalOutline is not { } original)
            return null;
        // Keeps the geometric tolerance at 0.025 mm, whatever the pixel scale.
        double tolerance = 0.025 / mmPerPixel;
        double boundedArea = item.Outline.GetArea(tolerance, ToleranceType.Absolute);
        double originalArea = original.GetArea(tolerance, ToleranceType.Absolute);
        double intersectionArea = Geometry.Combine(original, item.Outline, GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Absolute).GetArea(tolerance, ToleranceType.Absolute);
        // Only accepts a fitted circle that overlaps at least 90% of its own area and 80% of the
        // original outline; otherwise the shapes differ too much to treat the leftovers as
        // remnants.
        if (boundedArea <= 0 || originalArea <= 0 || intersectionArea < 0.9 * boundedArea || intersectionArea < 0.8 * originalArea)
            return null;
        PathGeometry combined = Geometry.Combine(original, item.Outline, GeometryCombineMode.Exclude, null, tolerance, ToleranceType.Absolute);
        PathGeometry remnants = PathGeometry.CreateFromGeometry(combined);
        return [.. remnants.Figures.Where(figure => figure.IsClosed && figure.IsFilled)
            .Select(figure => new PathGeometry([figure.CloneCurrentValue()], remnants.FillRule, remnants.Transform))
            .Where(outline => outline.GetArea(tolerance, ToleranceType.Absolute) * mmPerPixel * mmPerPixel >= 0.005)
            .Select(outline => { outline.Freeze(); return (Geometry)outline; })];
    }
}
