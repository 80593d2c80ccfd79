namespace ShadowBoardDesigner.Services;

using System.Windows;
using System.Windows.Media;

internal static class OrientedBounds
{
    internal static double FindAngle(Geometry outline, double tolerance, bool preferLongitudinalAxis = false)
    {
        PathGeometry flat = outline.GetFlattenedPathGeometry(
            tolerance, ToleranceType.Absolute);
        var points = new List<Point>();
        var polygonEdges = new List<(Point Start, Point End)>();

        foreach (PathFigure figure in flat.Figures)
        {
            var figurePoints = new List<Point> { figure.StartPoint };
            foreach (PathSegment segment in figure.Segments)
            {
                if (segment is PolyLineSegment line) {
                    figurePoints.AddRange(line.Points);
                }
                else if (segment is LineSegment one) {
                    figurePoints.Add(one.Point);
                }
            }

            points.AddRange(figurePoints);

            if (preferLongitudinalAxis && figure.IsClosed && figurePoints.Count >= 3)
            {
                for (int index = 0; index < figurePoints.Count; index++)
                {
                    Point next = figurePoints[(index + 1) % figurePoints.Count];
                    // Zero-length edges, such as a closing point that repeats the start, are
                    // dropped because they have no direction.
                    if ((next - figurePoints[index]).LengthSquared > 1e-12)
                    {
                        polygonEdges.Add((figurePoints[index], next));
                    }
                }
            }
        }

        Point[] distinct = points
            .Distinct().OrderBy(point => point.X).ThenBy(point => point.Y).ToArray();

        // Monotone-chain convex hull; the rotating-calipers tests below run on the hull only.
        List<Point> Hull(IEnumerable<Point> ordered)
        {
            List<Point> hull = [];
            foreach (Point point in ordered)
            {
                // A cross product of 0 or less removes collinear points as well, so the hull keeps
                // only true corners.
                while (hull.Count >= 2
                    && Vector.CrossProduct(hull[^1] - hull[^2], point - hull[^1]) <= 0) {
                    hull.RemoveAt(hull.Count - 1);
                }

                hull.Add(point);
            }

            return hull;
        }

        // Fewer than three distinct points have no area, so the angle defaults to 0.
        if (distinct.Length < 3) {
            return 0;
        }

        List<Point> lowerHull = Hull(distinct);
        List<Point> upperHull = Hull(Enumerable.Reverse(distinct));
        // The last point of each chain is the first point of the other chain, so it is skipped to
        // avoid duplicates.
        Point[] hull = lowerHull.SkipLast(1).Concat(upperHull.SkipLast(1)).ToArray();
        if (hull.Length < 3) {
            return 0;
        }

        // When the hull is a triangle and the outline has exactly three edges, the outline is a
        // triangle, so its base decides the angle.
        if (preferLongitudinalAxis && hull.Length == 3 && polygonEdges.Count == 3) {
            return FoldToBoardAngle(TriangleBaseAngle(polygonEdges, tolerance));
        }

        double bestArea = double.PositiveInfinity;
        double bestAngle = 0;
        Vector bestAxis = new(1, 0);
        double bestAspect = 0;
        for (int index = 0; index < hull.Length; index++)
        {
            Vector axis = hull[(index + 1) % hull.Length] - hull[index];
            axis.Normalize();
            Vector normal = new(-axis.Y, axis.X);

            double minLong = double.PositiveInfinity;
            double maxLong = double.NegativeInfinity;
            double minPerp = double.PositiveInfinity;
            double maxPerp = double.NegativeInfinity;
            foreach (Point point in hull)
            {
                double along = Vector.Multiply((Vector)point, axis);
                double across = Vector.Multiply((Vector)point, normal);
                minLong = Math.Min(minLong, along);
                maxLong = Math.Max(maxLong, along);
                minPerp = Math.Min(minPerp, across);
                maxPerp = Math.Max(maxPerp, across);
            }

            double sideLong = maxLong - minLong;
            double sidePerp = maxPerp - minPerp;
            double area = sideLong * sidePerp;
            // The 1e-8 margin keeps the first of several nearly equal areas, so rounding noise
            // cannot flip the chosen angle.
            if (area < bestArea - 1e-8)
            {
                bestArea = area;
                bestAngle = Math.Atan2(axis.Y, axis.X) * 180 / Math.PI;
                bestAxis = sideLong >= sidePerp ? axis : normal;
                bestAspect = Math.Max(sideLong, sidePerp) / Math.Min(sideLong, sidePerp);
            }
        }

        // Only slim boxes, with an aspect ratio of at least 1.8, are re-aligned to a long straight
        // edge or a shaft. For those, the minimal-area angle may not follow the tool's length.
        if (preferLongitudinalAxis && bestAspect >= 1.8 && polygonEdges.Count > 0)
        {
            double? shaftAngle = FindShaftAngle(hull, polygonEdges, bestAxis, tolerance);
            if (LongStraightEdgeAngle(
                hull, polygonEdges, bestAxis, shaftAngle) is double longAngle)
            {
                bestAngle = longAngle;
            }
            else if (shaftAngle is double angle)
            {
                bestAngle = angle;
            }
        }

        return FoldToBoardAngle(bestAngle);
    }

    /// <summary>
    /// Maps any angle into [-45, 45); the modulo is applied twice because C# % keeps the sign of a
    /// negative dividend. For example, 100 becomes 10, and -50 becomes 40.
    /// </summary>
    private static double FoldToBoardAngle(double angle) =>
        ((angle + 45) % 90 + 90) % 90 - 45;

    private static double TriangleBaseAngle(
        List<(Point Start, Point End)> edges, double tolerance)
    {
        var sides = edges
            .Select(edge => edge.End - edge.Start)
            .Select(vector => (Length: vector.Length, Angle: Math.Atan2(
                vector.Y, vector.X) * 180 / Math.PI))
            .OrderBy(side => side.Length).ToArray();
        // Two sides count as equal within twice the flattening tolerance or 0.5% of the longest
        // side, whichever is larger. Flattening makes nominally equal sides differ slightly.
        double equalTolerance = Math.Max(tolerance * 2, sides[2].Length * 0.005);
        // For a near-equilateral triangle no side stands out, so the side already closest to the
        // board axes is picked, which means the smallest rotation.
        if (sides[2].Length - sides[0].Length <= equalTolerance) {
            return sides.MinBy(side => Math.Abs(FoldToBoardAngle(side.Angle))).Angle;
        }

        double shortDifference = sides[1].Length - sides[0].Length;
        double longDifference = sides[2].Length - sides[1].Length;
        // When the two long sides are close to equal (isosceles with a short base), the odd short
        // side is the base. Otherwise the longest side is used.
        return longDifference <= equalTolerance && longDifference < shortDifference
            ? sides[0].Angle : sides[2].Angle;
    }

    private static double? LongStraightEdgeAngle(
        Point[] hull, List<(Point Start, Point End)> edges, Vector axis, double? shaftAngle)
    {
        double reference = shaftAngle ?? Math.Atan2(axis.Y, axis.X) * 180 / Math.PI;
        double[] coordinates = hull.Select(point => Vector.Multiply((Vector)point, axis)).ToArray();
        // An edge must span at least 55% of the long extent to count as a long straight edge.
        double minimumLength = (coordinates.Max() - coordinates.Min()) * 0.55;

        return edges
            .Select(segment => segment.End - segment.Start)
            .Where(candidate => candidate.Length >= minimumLength)
            .Select(candidate => (
                Angle: Math.Atan2(candidate.Y, candidate.X) * 180 / Math.PI,
                candidate.Length))
            .Where(candidate => Math.Abs(
                ((candidate.Angle - reference + 270) % 180 + 180) % 180 - 90) <= 6)
            .OrderByDescending(candidate => candidate.Length)
            .Select(candidate => (double?)candidate.Angle)
            .FirstOrDefault();
    }

    private static double? FindShaftAngle(
        Point[] hull, List<(Point Start, Point End)> edges, Vector axis, double tolerance)
    {
        Vector normal = new(-axis.Y, axis.X);
        double minLong = hull.Min(point => Vector.Multiply((Vector)point, axis));
        double lengthSpan = hull.Max(point => Vector.Multiply((Vector)point, axis)) - minLong;
        var sections = new List<(double Along, double Center, double Width)>();

        for (int sample = 0; sample < 15; sample++)
        {
            // The 15 cross-sections cover only the middle 60% of the length, from 20% to 80%, so
            // that heads and tips at the ends do not skew the result.
            double along = minLong + lengthSpan * (0.20 + 0.60 * sample / 14);
            double minPerp = double.PositiveInfinity;
            double maxPerp = double.NegativeInfinity;
            foreach ((Point Start, Point End) in edges)
            {
                double startAlong = Vector.Multiply((Vector)Start, axis);
                double endAlong = Vector.Multiply((Vector)End, axis);
                // Only edges that straddle this cross line are used. An edge lying entirely on one
                // side, or touching it at exactly one end, is skipped, so each crossing is counted
                // once.
                if ((startAlong > along) == (endAlong > along))
                {
                    continue;
                }

                double crossing = (along - startAlong) / (endAlong - startAlong);
                Point intersection = Start + (End - Start) * crossing;
                double coordinate = Vector.Multiply((Vector)intersection, normal);
                minPerp = Math.Min(minPerp, coordinate);
                maxPerp = Math.Max(maxPerp, coordinate);
            }

            if (maxPerp > minPerp) {
                sections.Add((along, (minPerp + maxPerp) / 2, maxPerp - minPerp));
            }
        }

        if (sections.Count < 6) {
            return null;
        }

        double typicalWidth = Median(sections.Select(section => section.Width));
        (double Along, double Center, double Width)[] uniform = sections
            .Where(section => section.Width >= typicalWidth * 0.6
                && section.Width <= typicalWidth * 1.3)
            .ToArray();
        if (uniform.Length < 6 || uniform[^1].Along - uniform[0].Along
            < lengthSpan * 0.3)
        {
            return null;
        }

        var slopes = new List<double>();
        for (int index = 0; index < uniform.Length; index++)
        {
            for (int other = index + 1; other < uniform.Length; other++)
            {
                double gap = uniform[other].Along - uniform[index].Along;
                // Pairs closer than 20% of the length are skipped, since a short baseline turns
                // small center jitter into large slope errors.
                if (gap >= lengthSpan * 0.2) {
                    slopes.Add((uniform[other].Center - uniform[index].Center) / gap);
                }
            }
        }

        if (slopes.Count == 0) {
            return null;
        }

        // Median slope over all pairs, which resists outlying sections.
        double slope = Median(slopes);
        double angle = Math.Atan(slope) * 180 / Math.PI;
        double offset = Median(uniform.Select(section => section.Center - slope * section.Along));
        double residual = Median(uniform.Select(
            section => Math.Abs(section.Center - slope * section.Along - offset)));
        static double Median(IEnumerable<double> values)
        {
            double[] sorted = values.Order().ToArray();
            return (sorted[(sorted.Length - 1) / 2] + sorted[sorted.Length / 2]) / 2;
        }

        // The shaft tilt is accepted only if it is within 15 degrees of the box axis and the
        // centers lie on the fitted line within 2×tolerance or 8% of the width.
        return Math.Abs(angle) <= 15
            && residual <= Math.Max(2 * tolerance, 0.08 * typicalWidth)
            ? Math.Atan2(axis.Y, axis.X) * 180 / Math.PI + angle
            : null;
    }

    internal static Point[] GetCorners(Geometry outline, double angle)
    {
        // Bounds are measured in the rotated frame, and the corners are then rotated back about
        // the origin. This is consistent because both transforms use the same center.
        RotateTransform inverse = new(-angle);
        Rect aligned = new GeometryGroup
        {
            Transform = inverse,
            Children = { outline }
        }.Bounds;

        RotateTransform forward = new(angle);
        return
        [
            forward.Transform(aligned.TopLeft),
            forward.Transform(aligned.TopRight),
            forward.Transform(aligned.BottomLeft),
            forward.Transform(aligned.BottomRight)
        ];
    }
}
