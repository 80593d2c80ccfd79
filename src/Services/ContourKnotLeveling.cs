using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Corrects strictly convex cutter-convenience knots without changing the
/// outward-hook brush, then performs an independent tool-coverage gate.
/// </summary>
internal static class ContourKnotLeveling
{
    internal static PathGeometry? Apply(
        Geometry outline,
        Geometry brush,
        double radius,
        double tolerance,
        Rect image)
    {
        // Only one closed figure with an invertible transform is handled; everything else yields
        // null.
        var source = PathGeometry.CreateFromGeometry(outline);
        if (source.Figures.Count != 1 || !source.Figures[0].IsClosed)
            return null;
        var pose = source.Transform?.Value ?? Matrix.Identity;
        if (!pose.HasInverse)
            return null;
        var inverse = pose;
        inverse.Invert();
        var edges = PhotoContourNodes.ReadEdges(source.Figures[0]);
        if (edges.Count < 4)
            return null;
        var points = edges.Select(edge => pose.Transform(edge.Start)).ToArray();
        // A vertex is a convex knot when it lies inside the image and the filled brush.
        var convex = points.Select(point =>
            image.Contains(point)
                && brush.Bounds.Contains(point)
                && brush.FillContains(point, tolerance, ToleranceType.Absolute)).ToArray();
        var orientation = ClosedPolyline.Winding(
            points.Select(point => new ContourVertex(point, 0)).ToArray());
        // Scanning starts after a non-knot vertex, so runs that wrap around the index end stay
        // whole.
        var first = Array.IndexOf(convex, false);
        if (orientation == 0 || first < 0)
            return null;

        var shifts = new Vector[edges.Count];
        var moved = false;
        var repaired = 0;
        // At most 32 knot runs are attempted.
        for (var offset = 1; offset < edges.Count && repaired < 32; )
        {
            var knot = (first + offset) % edges.Count;
            if (!convex[knot])
            {
                offset++;
                continue;
            }
            var nodes = new List<int>();
            while (offset < edges.Count && convex[(first + offset) % edges.Count])
                nodes.Add((first + offset++) % edges.Count);
            repaired++;
            var before = (knot + edges.Count - 1) % edges.Count;
            var after = (nodes[^1] + 1) % edges.Count;
            var anchor = points[before];
            var axis = points[after] - anchor;
            // Neighbours closer than tolerance give no usable chord normal, so the run stays
            // unchanged.
            if (axis.Length <= tolerance)
                continue;
            // Orientation turns the chord normal outward whichever way the contour winds.
            var normal = orientation * new Vector(-axis.Y, axis.X) / axis.Length;
            var original = nodes.Select(index => shifts[index]).ToArray();
            var changed = false;
            foreach (var node in nodes)
            {
                var excess = Vector.Multiply(points[node] - anchor, normal);
                // Only vertices beyond the chord by more than tolerance move, each pulled back at
                // most radius.
                if (excess <= tolerance)
                    continue;
                var shift = -normal * Math.Min(excess, radius);
                if (!image.Contains(points[node] + shift))
                    continue;
                shifts[node] = shift;
                changed = true;
            }
            if (!changed)
                continue;
            var candidate = Shifted();
            var candidatePath = PhotoLayoutContours.Read(candidate, tolerance);
            var outside = Geometry.Combine(
                candidate,
                outline,
                GeometryCombineMode.Exclude,
                null,
                tolerance,
                ToleranceType.Absolute);
            // The shifted outline must stay a single valid contour and add no more than four
            // tolerance squared of area outside the original; otherwise this run's shifts are
            // undone.
            if (candidatePath.Count != 1
                || !candidatePath[0].Validate(out _)
                || outside.GetArea() > 4 * tolerance * tolerance)
            {
                for (var index = 0; index < nodes.Count; index++)
                    shifts[nodes[index]] = original[index];
                continue;
            }
            moved = true;
        }
        if (!moved) return null;

        var result = Shifted();
        result.Freeze();
        return result;

        PathGeometry Shifted()
        {
            // Shifts are made in transformed space, then mapped back so the original transform
            // still applies.
            var shifted = points.Select((point, index) =>
                inverse.Transform(point + shifts[index])).ToArray();
            var deltas = shifted.Select(
                (point, index) => point - edges[index].Start).ToArray();
            var segments = new List<PathSegment>();
            for (var index = 0; index < edges.Count; index++)
            {
                var next = (index + 1) % edges.Count;
                var segment = edges[index].Segment.CloneCurrentValue();
                // Only segments touching a moved vertex change; Bezier handles move with their
                // endpoints to keep their shape.
                if (shifts[index].LengthSquared > 0 || shifts[next].LengthSquared > 0)
                    switch (segment)
                    {
                        case LineSegment line: line.Point = shifted[next]; break;
                        case QuadraticBezierSegment quad:
                            quad.Point1 += (deltas[index] + deltas[next]) / 2;
                            quad.Point2 = shifted[next];
                            break;
                        case BezierSegment bezier:
                            bezier.Point1 += deltas[index];
                            bezier.Point2 += deltas[next];
                            bezier.Point3 = shifted[next];
                            break;
                        case ArcSegment arc: arc.Point = shifted[next]; break;
                    }
                segments.Add(segment);
            }
            return new PathGeometry(
                new[] {
                    new PathFigure(shifted[0], segments, true)
                },
                source.FillRule,
                source.Transform);
        }
    }
}
