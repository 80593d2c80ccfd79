using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class CurvedCrossSection
{
    internal static double? MaximumWidth(Geometry outline,
        IReadOnlyList<(double Start, double End)> excluded)
    {
        var bounds = outline.Bounds;
        // Rejects empty outlines, ones under 20 long, and ones whose long side is less than twice
        // the short side.
        if (bounds.IsEmpty || Math.Max(bounds.Width, bounds.Height) < 20 ||
            Math.Max(bounds.Width, bounds.Height) < 2 * Math.Min(bounds.Width, bounds.Height)) return null;
        var outlineEdges = PlanarLineCut.Edges(outline, 0.025).ToArray();
        var midpoints = new List<double>();
        bool horizontal = bounds.Width >= bounds.Height;
        for (int step = 1; step < 20; step++)
        {
            // Sample lines sit at 1/20 … 19/20 of the longer side, so the outline's own ends are
            // never probed.
            double coordinate = (horizontal ? bounds.Left : bounds.Top) + (horizontal ? bounds.Width : bounds.Height) * step / 20;
            var intersections = new List<double>();
            foreach (var edge in outlineEdges)
            {
                double before = horizontal ? edge.Start.X : edge.Start.Y;
                double after = horizontal ? edge.End.X : edge.End.Y;
                // Half-open test counts an edge only when its endpoints straddle the sample line,
                // so a vertex lying on the line is not counted twice.
                if ((before <= coordinate) == (after <= coordinate)) continue;
                double fraction = (coordinate - before) / (after - before);
                intersections.Add(horizontal
                    ? edge.Start.Y + (edge.End.Y - edge.Start.Y) * fraction
                    : edge.Start.X + (edge.End.X - edge.Start.X) * fraction);
            }
            // Only samples that cross the outline exactly twice give a midpoint; other crossing
            // counts are ignored.
            if (intersections.Count == 2)
                midpoints.Add((intersections[0] + intersections[1]) / 2);
        }
        // Midpoints varying less than 0.35 across at least five samples mean the profile runs
        // straight, so no curved width is reported.
        if (midpoints.Count >= 5 && midpoints.Max() - midpoints.Min() < 0.35) return null;
        var centers = ContourCenterline.Extract(outline, 1);
        if (centers.Length < 5) return null;
        var chord = centers[^1] - centers[0];
        if (chord.Length < 1) return null;
        // Largest distance of any centre point from the end-to-end chord; a bow under 0.35 counts
        // as straight.
        if (centers.Max(point => Math.Abs(Vector.CrossProduct(chord, point - centers[0])) / chord.Length) < 0.35) return null;
        double width = 0;
        int supported = 0;
        for (int index = 1; index < centers.Length - 1; index++)
        {
            var position = centers[index];
            if (excluded.Any(range => position.X > range.Start && position.X < range.End)) continue;
            // Tangent spans up to two points either side, clamped at the ends, to smooth the
            // centreline direction.
            var tangent = centers[Math.Min(centers.Length - 1, index + 2)] - centers[Math.Max(0, index - 2)];
            if (tangent.LengthSquared < 1e-10) continue;
            var normal = new Vector(-tangent.Y, tangent.X) / tangent.Length;
            double negative = double.NegativeInfinity;
            double positive = double.PositiveInfinity;
            foreach (var segment in outlineEdges)
            {
                var edgeDirection = segment.End - segment.Start;
                double denominator = Vector.CrossProduct(normal, edgeDirection);
                if (Math.Abs(denominator) < 1e-12) continue;
                var delta = segment.Start - position;
                // Solves position + t·normal = start + s·edge; s must lie in [0, 1] for the edge
                // to be hit.
                double edgeFraction = Vector.CrossProduct(delta, normal) / denominator;
                if (edgeFraction < 0 || edgeFraction > 1) continue;
                double intersection = Vector.CrossProduct(delta, edgeDirection) / denominator;
                // Nearest hit on each side of the centre point; their distance is the local
                // cross-section.
                if (intersection < 0) negative = Math.Max(negative, intersection);
                else positive = Math.Min(positive, intersection);
            }
            double candidate = positive - negative;
            // Rays that miss one side stay infinite and are skipped, as are widths of 0.025 or
            // less.
            if (!double.IsFinite(candidate) || candidate <= 0.025) continue;
            width = Math.Max(width, candidate);
            supported++;
        }
        // At least three usable centre points are needed before the widest one is trusted.
        return supported >= 3 ? width : null;
    }
}
