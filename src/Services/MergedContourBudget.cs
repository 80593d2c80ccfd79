using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Keeps a merged contour within a node budget, or reports that it cannot so the source objects
/// stay as they are.
/// </summary>
internal static class MergedContourBudget
{
    internal const string LimitMessage = "Die Verschmelzung würde zusätzliche Stützpunkte erfordern. Die Ausgangsobjekte bleiben erhalten.";

    internal static int Count(Geometry shape)
        => PhotoContourNodes.Knots(shape).Count();

    internal static PathGeometry? Reduce(
        Geometry shape,
        int maximum,
        double mmPerUnit,
        double? boundaryTolerance = null)
    {
        // A closed contour needs at least three nodes, so any smaller budget is refused at once.
        if (maximum < 3)
            return null;

        // The area tolerance is 0.005 mm expressed in geometry units; at 0.1 mm per unit that is
        // 0.05 units.
        var tolerance = 0.005 / mmPerUnit;

        // A candidate passes only if it fits the budget, reads back as exactly one valid contour,
        // and either stays within the allowed boundary distance or differs from the shape by at
        // most the area of a 2x2 tolerance square.
        bool Accept(Geometry candidate)
        {
            if (Count(candidate) > maximum)
                return false;

            var contours = PhotoLayoutContours.Read(candidate, tolerance);
            if (contours.Count != 1 || !contours[0].Validate(out _))
                return false;

            return boundaryTolerance is { } allowedBoundaryDistance
                ? ContourAreaContainment.Contains(candidate, shape, allowedBoundaryDistance)
                : Geometry.Combine(
                              shape,
                              candidate,
                              GeometryCombineMode.Xor,
                              transform: null,
                              tolerance,
                              ToleranceType.Absolute)
                          .GetArea(tolerance, ToleranceType.Absolute) <= 4d * tolerance * tolerance;
        }

        // The reduced shape is tried first so that the smaller contour wins; the unreduced shape
        // is kept only if it already meets the budget.
        var reduced = ContourNodeReduction.Reduce(shape, mmPerUnit);
        if (Accept(reduced))
            return PathGeometry.CreateFromGeometry(reduced).CloneCurrentValue();

        return Accept(shape)
            ? PathGeometry.CreateFromGeometry(shape).CloneCurrentValue()
            : null;
    }

    internal static ClosedPolyline? ToContour(
        Geometry shape,
        int maximum,
        double mmPerUnit,
        double? boundaryTolerance = null)
    {
        // Maps an angle into [0, 2π); for example -π/2 becomes 3π/2.
        static double Positive(double angle) => (angle % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);

        var path = PathGeometry.CreateFromGeometry(shape);
        // Only a single closed figure can become one contour; anything else gets null.
        if (path.Figures.Count != 1 || !path.Figures[0].IsClosed)
            return null;
        var pose = path.Transform?.Value ?? Matrix.Identity;

        // An exact line-and-arc reading is used directly when it fits the budget, with no area
        // check.
        var exactArcs = PhotoLayoutContours.ReadLineArc(path, pose);
        if (exactArcs is not null && exactArcs.Vertices.Count <= maximum)
            return exactArcs;

        var arcTolerance = 0.15 / mmPerUnit;
        var areaTolerance = 0.005 / mmPerUnit;

        bool Accept(ClosedPolyline? candidate)
        {
            if (candidate is null
                || candidate.Vertices.Count > maximum
                || !candidate.Validate(out _))
            {
                return false;
            }

            var candidateGeometry = candidate.Geometry();
            return boundaryTolerance is { } allowedBoundaryDistance
                ? ContourAreaContainment.Contains(candidateGeometry, shape, allowedBoundaryDistance)
                : Geometry.Combine(shape, candidateGeometry, GeometryCombineMode.Xor, transform: null, areaTolerance, ToleranceType.Absolute)
                      .GetArea(areaTolerance, ToleranceType.Absolute) <= 4d * areaTolerance * areaTolerance;
        }

        var edges = PhotoContourNodes.ReadEdges(path.Figures[0]);
        // The winding sign sets which side each bulge offset pushes toward; a degenerate,
        // zero-area loop is rejected.
        var winding = ClosedPolyline.Winding(edges.Select(edge => new ContourVertex(pose.Transform(edge.Start), 0d)).ToArray());
        if (winding == 0)
            return null;

        // Each pass widens arcs by a larger share of the arc tolerance, starting with the exact
        // three-point circle, until one candidate is accepted.
        foreach (var factor in new[] { 0d, 0.1, 0.25, 0.5, 1d })
        {
            var vertices = new List<ContourVertex>();
            var ok = true;
            foreach (var edge in edges)
            {
                var start = pose.Transform(edge.Start);
                var end = pose.Transform(edge.End);
                if (edge.Segment is LineSegment)
                {
                    vertices.Add(new ContourVertex(start, 0d));
                    continue;
                }

                var middle = pose.Transform(PhotoContourNodes.At(edge, 0.5d));
                var a = middle - start;
                var b = end - start;
                // Twice the signed area of the start, middle and end triangle; near zero the three
                // points are collinear and no circle fits.
                var cross = 2d * Vector.CrossProduct(a, b);
                if (Math.Abs(cross) < 1e-12)
                {
                    ok = false;
                    break;
                }

                // Circumcentre of start, middle and end, taken relative to start.
                var center = start + new Vector(
                    (a.LengthSquared * b.Y - b.LengthSquared * a.Y) / cross,
                    (a.X * b.LengthSquared - b.X * a.LengthSquared) / cross);
                var radius = (start - center).Length;
                var startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
                var middleAngle = Positive(Math.Atan2(middle.Y - center.Y, middle.X - center.X) - startAngle);
                var endAngle = Positive(Math.Atan2(end.Y - center.Y, end.X - center.X) - startAngle);
                // When the midpoint lies past the end angle, the arc runs the other way, so the
                // sweep becomes negative.
                if (middleAngle > endAngle)
                    endAngle -= 2 * Math.PI;
                // The bulge is the tangent of a quarter of the sweep; a half circle gives tan(π/4)
                // = 1.
                var bulge = Math.Tan(endAngle / 4);

                // Fifteen interior samples must lie within half the arc tolerance of the fitted
                // circle, or the segment is not a circular arc.
                for (var sample = 1; sample < 16; sample++)
                {
                    if (Math.Abs((pose.Transform(PhotoContourNodes.At(edge, sample / 16d)) - center).Length - radius) > arcTolerance / 2)
                    {
                        ok = false;
                        break;
                    }
                }
                if (!ok)
                    break;
                // A chord no longer than the area tolerance leaves the vertex count short, so the
                // whole pass is dropped below.
                if (b.Length <= areaTolerance)
                    break;
                bulge += winding * arcTolerance / b.Length * factor;
                vertices.Add(new ContourVertex(start, bulge));
            }

            if (ok && vertices.Count == edges.Count)
            {
                var candidate = Compact(new ClosedPolyline(vertices));
                if (Accept(candidate))
                    return candidate;
            }
        }

        // Fallback: lines are kept, arc segments that read as a single arc are kept, and any other
        // curve is flattened to 0.025 mm chords.
        var arcVertices = new List<ContourVertex>();
        foreach (var edge in edges)
        {
            if (edge.Segment is LineSegment)
            {
                arcVertices.Add(new ContourVertex(pose.Transform(edge.Start), 0d));
                continue;
            }

            var edgeGeometry = new PathGeometry(
                [new PathFigure(edge.Start, [edge.Segment.CloneCurrentValue()], true)],
                path.FillRule,
                path.Transform);
            if (edge.Segment is ArcSegment
                && PhotoLayoutContours.ReadLineArc(edgeGeometry, pose) is { Vertices.Count: 2 } edgeArc)
            {
                arcVertices.Add(edgeArc.Vertices[0]);
                continue;
            }

            edgeGeometry.Figures[0].IsClosed = false;
            var edgeFlattened = edgeGeometry.GetFlattenedPathGeometry(0.025 / mmPerUnit, ToleranceType.Absolute);
            var flatPose = edgeFlattened.Transform?.Value ?? Matrix.Identity;
            var flatPoints = new List<Point> { edgeFlattened.Figures[0].StartPoint };
            foreach (var segment in edgeFlattened.Figures[0].Segments)
            {
                if (segment is PolyLineSegment line)
                    flatPoints.AddRange(line.Points);
                else if (segment is LineSegment single)
                    flatPoints.Add(single.Point);
            }
            // The last flattened point is the next edge's start and would otherwise appear twice.
            arcVertices.AddRange(flatPoints.SkipLast(1).Select(point => new ContourVertex(flatPose.Transform(point), 0d)));
        }

        if (arcVertices.Count >= 3)
        {
            var arcContour = new ClosedPolyline(arcVertices);
            var arcPath = PathGeometry.CreateFromGeometry(
                ContourNodeReduction.Reduce(arcContour.Geometry(), mmPerUnit));
            var exactArc = PhotoLayoutContours.ReadLineArc(arcPath, arcPath.Transform?.Value ?? Matrix.Identity);
            if (exactArc is not null && Accept(exactArc))
                return exactArc;
        }

        // Last resort: flatten the whole shape, reduce it, and accept only if that yields exactly
        // one contour.
        var flattened = PhotoLayoutContours.Read(
            ContourNodeReduction.Reduce(shape.GetFlattenedPathGeometry(0.025 / mmPerUnit, ToleranceType.Absolute), mmPerUnit),
            tolerance: 0.005 / mmPerUnit);
        return flattened.Count == 1 && Accept(flattened[0]) ? flattened[0] : null;
    }

    /// <summary>
    /// Repeatedly removes straight vertices whose neighbouring edges are collinear and point the
    /// same way, never dropping below three vertices.
    /// </summary>
    private static ClosedPolyline Compact(ClosedPolyline source)
    {
        var vertices = source.Vertices.ToList();
        var changed = true;
        while (changed && vertices.Count > 3)
        {
            changed = false;
            for (var i = 0; i < vertices.Count; i++)
            {
                var previous = (i + vertices.Count - 1) % vertices.Count;
                var next = (i + 1) % vertices.Count;
                if (vertices[previous].Bulge != 0d || vertices[i].Bulge != 0d)
                    continue;
                var incoming = vertices[i].Position - vertices[previous].Position;
                var outgoing = vertices[next].Position - vertices[i].Position;
                // A negative dot product marks a reversal, a spike rather than a straight run, so
                // that vertex stays.
                if (incoming * outgoing < 0
                    || Math.Abs(Vector.CrossProduct(incoming, outgoing))
                        > 1e-9 * Math.Max(1d, incoming.Length * outgoing.Length))
                {
                    continue;
                }
                vertices.RemoveAt(i);
                changed = true;
                break;
            }
        }
        return new ClosedPolyline(vertices);
    }
}
