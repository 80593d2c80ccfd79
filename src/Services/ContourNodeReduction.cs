using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Reduces mathematically redundant node-boundary samples inside contour curve runs.
/// </summary>
internal static class ContourNodeReduction
{
    internal const double MaximumDeviationMm = 0.25;

    internal static Geometry Reduce(Geometry outline, double mmPerPixel)
        => ReduceCore(outline, mmPerPixel, MaximumDeviationMm, true);

    internal static Geometry ReduceLines(Geometry outline, double mmPerPixel, double maximumDeviationMm)
        => ReduceCore(outline, mmPerPixel, maximumDeviationMm, false);

    private static Geometry ReduceCore(Geometry outline, double mmPerPixel, double maximumDeviationMm,
        bool combineCurves)
    {
        PathGeometry geometry = PathGeometry.CreateFromGeometry(outline);
        if (geometry.Figures.Count != 1 || !geometry.Figures[0].IsClosed)
            return outline;

        PathFigure original = geometry.Figures[0];
        Matrix matrix = geometry.Transform?.Value ?? Matrix.Identity;
        double tolerance = maximumDeviationMm / mmPerPixel;
        // Only a figure made entirely of straight segments with uniform stroking can be simplified
        // as one closed ring.
        bool polylineOnly = original.Segments.Count > 0 && original.Segments.All(segment =>
            (segment is LineSegment or PolyLineSegment) && segment.IsStroked == original.Segments[0].IsStroked);

        var reduced = new PathFigure
        {
            StartPoint = original.StartPoint,
            IsClosed = true,
            IsFilled = original.IsFilled,
        };
        var run = new List<Point> { original.StartPoint };
        bool changed = false;
        bool stroked = false;

        void FlushRun(bool closeRing = false)
        {
            // A run holding just the boundary point has nothing to simplify.
            if (run.Count < 2)
                return;
            if (closeRing && run[^1] != run[0])
                run.Add(run[0]);

            List<int> displayKept = Simplify([.. run.Select(matrix.Transform)], tolerance);
            // A closed ring keeping fewer than four indices, the repeated start included, would
            // collapse to at most a line, so nothing is added.
            if (closeRing && displayKept.Count < 4)
                return;
            // Simplification runs on transformed points so the tolerance is in display pixels,
            // while the kept indices select untransformed points.
            changed |= displayKept.Count < run.Count;
            var points = closeRing
                ? displayKept.Skip(1).SkipLast(1).Select(index => run[index])
                : displayKept.Skip(1).Select(index => run[index]);
            reduced.Segments.Add(new PolyLineSegment(points, stroked));
            // The end point carries over to start the next run, so consecutive runs share their
            // boundary.
            Point boundary = run[^1];
            run.Clear();
            run.Add(boundary);
        }

        void AppendRun(IEnumerable<Point> points, bool isStroked)
        {
            // A change in stroking ends the current run, because one polyline segment has a single
            // stroke flag.
            if (stroked != isStroked)
                FlushRun();
            stroked = isStroked;
            run.AddRange(points);
        }

        foreach (PathSegment segment in original.Segments)
        {
            if (segment is LineSegment line)
            {
                AppendRun([line.Point], line.IsStroked);
                continue;
            }
            if (segment is PolyLineSegment polyline)
            {
                AppendRun(polyline.Points, polyline.IsStroked);
                continue;
            }

            FlushRun();
            reduced.Segments.Add(segment.Clone());
            // A curve segment is copied unchanged and its end point becomes the start of the next
            // straight run.
            run[0] = segment switch
            {
                ArcSegment arc => arc.Point,
                BezierSegment bezier => bezier.Point3,
                QuadraticBezierSegment quadratic => quadratic.Point2,
                PolyBezierSegment poly when poly.Points.Count > 0 => poly.Points[^1],
                PolyQuadraticBezierSegment poly when poly.Points.Count > 0 => poly.Points[^1],
                _ => run[0],
            };
        }
        // A figure made only of straight runs is closed as one ring.
        FlushRun(polylineOnly);

        if (!changed)
        {
            // Dense and analytic contours share this final pass when no node could be removed.
            return combineCurves
                ? DenseContourNodeReduction.Create(outline, mmPerPixel) ?? outline
                : outline;
        }

        var result = new PathGeometry([reduced], geometry.FillRule, geometry.Transform);
        // Reject a simplification that does not read back as a single contour.
        var validated = PhotoLayoutContours.Read(
            result, Math.Min(0.05, tolerance / 4), false);
        // Any result that fails to read back as one contour is discarded in favour of the input.
        if (validated.Count != 1)
            return outline;
        result.Freeze();
        if (!combineCurves)
            return result;

        // Coalesce long exact Bezier approximations after simplification keeps their mm deviation bounded.
        Geometry? compacted = DenseContourNodeReduction.Create(result, mmPerPixel);
        return compacted != null && DenseContourNodeReduction.WithinTolerance(
            outline, compacted, mmPerPixel, maximumDeviationMm)
            ? compacted : result;
    }

    internal static List<int> Simplify(Point[] points, double tolerance)
    {
        var kept = new bool[points.Length];
        // Both end points are always kept, so each range has fixed ends.
        kept[0] = kept[^1] = true;
        double toleranceSquared = tolerance * tolerance;

        // Corner anchors are always kept.
        HashSet<int> corners = ContourCornerAnchors.Find(points, tolerance);
        foreach (int corner in corners)
        {
            kept[corner] = true;
        }

        var stack = new Stack<(int Start, int End)>();
        // Corners split the polyline into ranges that are simplified independently, so no range
        // spans a corner.
        int[] anchors = [..corners.Append(0).Append(points.Length - 1)
            .Distinct().Order()];
        for (int i = 1; i < anchors.Length; i++)
            stack.Push((anchors[i - 1], anchors[i]));
        while (stack.TryPop(out var range))
        {
            int index = FarthestIndex(range.Start, range.End);
            if (index < 0)
                continue;
            kept[index] = true;
            stack.Push((range.Start, index));
            stack.Push((index, range.End));
        }

        // A second pass drops kept nodes that their neighbours already cover; corners always survive.
        List<int> compacted = Enumerable.Range(0, points.Length).Where(index => kept[index]).ToList();
        // After a removal the index steps back one, because the earlier node now has a new
        // neighbour and may have become redundant.
        for (int i = 1; i < compacted.Count - 1;)
        {
            if (corners.Contains(compacted[i]) || FarthestIndex(compacted[i - 1], compacted[i + 1]) >= 0)
            {
                i++;
            }
            else
            {
                compacted.RemoveAt(i);
                i = Math.Max(1, i - 1);
            }
        }

        return compacted;

        // Returns the interior point farthest from the start-to-end segment, or -1 when none lies
        // beyond the tolerance.
        int FarthestIndex(int start, int end)
        {
            Vector span = points[end] - points[start];
            double spanSquared = span.LengthSquared;
            double maximum = toleranceSquared;
            int result = -1;
            for (int i = start + 1; i < end; i++)
            {
                Vector offset = points[i] - points[start];
                // The projection is clamped to the segment, so distance is measured to the nearer
                // end point beyond it; a zero-length span measures from the start.
                double projection = spanSquared > 0 ? Math.Clamp(Vector.Multiply(offset, span) / spanSquared, 0, 1) : 0;
                double deviation = (offset - projection * span).LengthSquared;
                if (deviation > maximum)
                {
                    maximum = deviation;
                    result = i;
                }
            }
            return result;
        }
    }
}
