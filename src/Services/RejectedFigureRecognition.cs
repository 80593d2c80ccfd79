using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class RejectedFigureRecognition
{
    internal static BinaryPolygonRecognition.RecognizedObject Apply(
        BinaryPolygonRecognition.RecognizedObject item,
        IReadOnlyList<Geometry> rejected, double mmPerPixel, Matrix translation)
    {
        // With no rejected figures nothing can match, so the item comes back unchanged.
        if (rejected.Count == 0) return item;
        // Matching uses the measured outline when one was kept, not an edited one.
        Geometry original = item.OriginalOutline ?? item.Outline;
        // The rejected figures sit in translated coordinates, so the outline is moved before
        // comparing.
        if (!Matches(translation.IsIdentity ? original : BoardRecessProfile.Transform(original, translation), rejected, mmPerPixel)) return item;

        // The figure matches a rejected one. Restore the measured silhouette
        // exactly and drop the shape data derived from it.
        Point center = original.Bounds.TopLeft + new Vector(original.Bounds.Width / 2, original.Bounds.Height / 2);
        return item with
        {
            Outline = original, Label = new(center, 0), Rectangle = null, ScaleCenter = center,
            DetectedDiameterMm = null, DiameterAxis = null, PartialCoreAnchor = null, RectangleMergePending = false
        };
    }

    internal static bool Matches(Geometry outline, IReadOnlyList<Geometry> rejected, double mmPerPixel)
    {
        const double toleranceMm = .025; // Silhouettes are identical; allow floating-point rasterisation noise only.
        // The tolerance is converted to pixels; at 0.1 mm per pixel it becomes 0.25 pixels.
        double tolerance = toleranceMm / mmPerPixel;
        foreach (Geometry source in rejected)
        {
            if (!outline.Bounds.IntersectsWith(source.Bounds)) continue;
            double areaA = outline.GetArea(tolerance, ToleranceType.Absolute), areaB = source.GetArea(tolerance, ToleranceType.Absolute);
            double overlap = Geometry.Combine(outline, source, GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Absolute).GetArea(tolerance, ToleranceType.Absolute);
            // Slivers connected only by a point also intersect, but contribute
            // no measurable overlap area. Such shared foamcore is normal.
            if (areaA > 0 && areaB > 0 && overlap >= .70 * Math.Max(areaA, areaB)) return true;
        }
        return false;
    }
}
