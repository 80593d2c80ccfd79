using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class ToothContour
{
    internal readonly record struct Result(ClosedPolyline Outline, bool Circular);

    internal static Result? Fit(Geometry source, double mmPerPixel)
    {
        // Tolerances are set in millimetres and divided by the scale, so at 0.1 mm per pixel this
        // is 0.5 pixels.
        var tolerance = 0.05 / mmPerPixel;
        var readings = PhotoLayoutContours.Read(source, tolerance);
        // Only a single closed reading can be fitted; none or several readings give no result.
        if (readings.Count != 1)
        {
            return null;
        }

        var points = readings[0].Vertices.Select(vertex => vertex.Position).ToArray();
        if (points.Length < 5)
        {
            return null;
        }

        var winding = ClosedPolyline.Winding(readings[0].Vertices);
        var peakDepth = 0.15 / mmPerPixel;
        // Starting the walk at the leftmost vertex gives a fixed origin, so a run of merged
        // vertices can begin there and never need to wrap before index zero.
        var seed = Enumerable.Range(0, points.Length).MinBy(index => points[index].X);
        Point At(int index) => points[(seed + index) % points.Length];
        bool Chordal(int from, int to, double maximumDepth)
        {
            var start = At(from);
            var chord = At(to) - start;
            var chordLength = chord.Length;
            // A chord shorter than two peak depths cannot contain a bump that reaches the peak
            // depth, so it is rejected without scanning.
            if (chordLength < 2 * peakDepth)
            {
                return false;
            }

            var depth = 0.0;
            for (var index = from + 1; index < to; index++)
            {
                var offset = At(index) - start;
                var projection = offset * chord / chordLength;
                var height = winding * Vector.CrossProduct(chord, offset) / chordLength;
                // Every vertex between the ends must project onto the chord and lie on the outward
                // side, using the winding sign, and no deeper than the limit. One stray point
                // rejects the whole run.
                if (projection < -tolerance || projection > chordLength + tolerance || height < -tolerance || height > maximumDepth)
                {
                    return false;
                }

                depth = Math.Max(depth, height);
            }

            return depth >= peakDepth;
        }
        bool Circle()
        {
            var bounds = source.Bounds;
            // The bounding box must be close to square, with the short side at least 0.86 of the
            // long side, before any roundness test is tried.
            if (Math.Min(bounds.Width, bounds.Height) < 0.86 * Math.Max(bounds.Width, bounds.Height))
            {
                return false;
            }

            var hull = ToolJawClosure.ConvexHull(points).Select(index => (index - seed + points.Length) % points.Length).Distinct().Order().ToArray();
            if (hull.Length < 6)
            {
                return false;
            }

            var center = bounds.TopLeft + new Vector(bounds.Width / 2, bounds.Height / 2);
            var hullOffsets = hull.Select(index => At(index) - center).ToArray();
            var radius = hullOffsets.Max(offset => offset.Length);
            if (radius <= 0)
            {
                return false;
            }

            for (var axis = 0; axis < 36; axis++)
            {
                var angle = axis * 2 * Math.PI / 36;
                var direction = new Vector(Math.Cos(angle), Math.Sin(angle));
                // In each of 36 directions, 10 degrees apart, the hull has to reach 91% of the
                // largest radius; a flat side or a cut-off corner fails here.
                if (hullOffsets.Max(offset => offset * direction) < 0.91 * radius)
                {
                    return false;
                }
            }

            var outside = 0;
            for (var index = 0; index < hull.Length; index++)
            {
                // The last hull vertex pairs with the first shifted by one lap, so the closing arc
                // is still walked forwards through At.
                var next = index + 1 < hull.Length ? hull[index + 1] : hull[0] + points.Length;
                if (Chordal(hull[index], next, 0.4 * radius))
                {
                    outside++;
                }
            }

            // At least six hull gaps must bulge outward, which tells a round notch apart from a
            // polygon that only happens to have round proportions.
            return outside >= 6;
        }
        if (Circle())
        {
            return new Result(null, true);
        }

        var mergeDistance = 10 / mmPerPixel;
        var vertices = new List<ContourVertex>();
        var filleted = false;
        for (var index = 0; index < points.Length;)
        {
            var anchor = At(index);
            var next = index + 1;
            var reach = (At(next) - anchor).Length;
            // A probe may run until the end of the loop but never back to the anchor itself, so a
            // merge cannot swallow the entire outline.
            for (var probe = next + 1; probe <= points.Length && probe < index + points.Length; probe++)
            {
                var beforeStep = reach;
                reach = beforeStep + (At(probe) - At(probe - 1)).Length;
                if (reach > 2 * mergeDistance)
                {
                    break;
                }

                var chord = (At(probe) - anchor).Length;
                // A run is merged only when it is short, has a path length of no more than 2.2
                // times its chord, and bulges outward by no more than 2 mm.
                if (chord <= mergeDistance && reach <= 2.2 * chord && Chordal(index, probe, 2 / mmPerPixel))
                {
                    next = probe;
                }
            }

            var bulge = 0.0;
            if (next > index + 1)
            {
                var chord = (At(next) - anchor).Length;
                // The sagitta is capped at 0.2 mm or 3.5% of the chord. For a 5 mm chord that is
                // 0.175 mm, so bulge = 2 × 0.175 / 5 = 0.07, signed by winding.
                bulge = winding * 2 * Math.Min(0.2 / mmPerPixel, 0.035 * chord) / chord;
                filleted = true;
            }

            vertices.Add(new ContourVertex(anchor, bulge));
            index = next;
        }

        // An outline with no merged run is only the plain trace, so it gives no result.
        if (!filleted)
        {
            return null;
        }

        var outline = new ClosedPolyline(vertices);
        return outline.Validate(out _) ? new Result(outline, false) : null;
    }
}
