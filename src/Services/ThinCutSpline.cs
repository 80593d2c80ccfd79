using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

// Produces a straight, narrow cutout placed along the contour's centerline,
// only when the original contour is thin enough that the cutout is fully
// contained inside it.
internal static class ThinCutSpline
{
    private const double WidthMm = 2.7;
    private const double MaximumSectionMm = 4.6;
    private const double MinimumLengthMm = 40.0;
    private const double ToleranceMm = 0.025;

    internal static ClosedPolyline? Create(Geometry outline, double? measuredWidth)
    {
        if (measuredWidth is >= MaximumSectionMm || outline.Bounds.IsEmpty) return null;
        var spine = ContourCenterline.Extract(outline, 1.0);
        if (spine.Length < 2) return null;
        var length = ParametricFigureService.SpineLength(spine);
        if (length <= 40.0001) return null;

        var edges = PlanarLineCut.Edges(outline, ToleranceMm).ToArray();
        var points = new List<Point>();
        // Samples are about 1.5 mm apart over the spine minus a 1.425 mm margin at each end; a 41
        // mm spine gives ceil(38.15 / 1.5) = 26 segments.
        int segments = Math.Max(2, (int)Math.Ceiling((length - 2.85) / 1.5));
        int segment = 0;
        double walked = 0;
        for (int sample = 0; sample <= segments; sample++)
        {
            double target = 1.425 + (length - 2.85) * sample / segments;
            // Stops one segment short of the end so a target past the last vertex extrapolates
            // along the final segment.
            while (segment + 2 < spine.Length)
            {
                var delta = spine[segment + 1] - spine[segment];
                if (walked + delta.Length >= target) break;
                walked += delta.Length;
                segment++;
            }
            var unit = spine[segment + 1] - spine[segment];
            if (unit.LengthSquared < 1e-10) continue;
            var location = spine[segment] + unit * ((target - walked) / unit.Length);

            // Use the centerline's local tangent for every normal.
            var tangent = spine[Math.Min(spine.Length - 1, segment + 2)] - spine[Math.Max(0, segment - 1)];
            if (tangent.LengthSquared < 1e-10) tangent = unit;
            tangent.Normalize();
            var normal = new Vector(-tangent.Y, tangent.X);

            double positive = double.NegativeInfinity, negative = double.PositiveInfinity;
            foreach (var edge in edges)
            {
                var ray = edge.End - edge.Start;
                var denominator = Vector.CrossProduct(normal, ray);
                if (Math.Abs(denominator) < 1e-9) continue;
                var offset = edge.Start - location;
                double along = Vector.CrossProduct(offset, normal) / denominator;
                if (along is < 0 or > 1) continue;
                double hit = Vector.CrossProduct(offset, ray) / denominator;
                // Negative hits lie on one side of the sample and positive on the other; the
                // nearest edge on each side bounds the local width.
                if (hit < 0) positive = Math.Max(positive, hit);
                else negative = Math.Min(negative, hit);
            }
            double width = negative - positive;
            // Any sample with no edge on a side, a section of 4.6 mm or more, or room narrower
            // than the cut rejects the whole outline.
            if (!double.IsFinite(width) || width >= 4.5999 || width < WidthMm - ToleranceMm) return null;
            points.Add(location + normal * ((positive + negative) / 2));
        }
        if (points.Count < 2) return null;
        var first = points[0]; var last = points[^1];
        var axis = last - first;
        if (axis.Length <= ToleranceMm) return null;
        // Half the cut width along the perpendicular of the end-to-end axis, giving a 2.7 mm wide
        // rectangle.
        var sectionAxis = new Vector(-axis.Y, axis.X) * (WidthMm / (2 * axis.Length));
        var shape = new ClosedPolyline([
            new(first - sectionAxis, 0), new(last - sectionAxis, 1),
            new(last + sectionAxis, 0), new(first + sectionAxis, 1)]);
        // The final containment test keeps the cut only when the straight rectangle lies fully
        // inside the outline.
        return outline.FillContains(shape.Geometry(), ToleranceMm, ToleranceType.Absolute) ? shape : null;
    }
}
