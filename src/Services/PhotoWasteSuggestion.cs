using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Decides whether a traced outline looks like scrap or noise rather than a tool; every early exit
/// on bad input answers "not a candidate".
/// </summary>
internal static class PhotoWasteSuggestion
{
    internal static bool IsCandidate(Geometry outline, double mmPerPixel, bool relativeFragment = false)
    {
        if (!double.IsFinite(mmPerPixel) || mmPerPixel <= 0 || outline.IsEmpty()) return false;
        // Flattening tolerance is 0.15 mm expressed in pixels, e.g. 0.3 at 0.5 mm per pixel, so
        // curve accuracy stays constant in millimetres.
        var flattened = outline.GetFlattenedPathGeometry(0.15 / mmPerPixel, ToleranceType.Absolute);
        var matrix = flattened.Transform?.Value ?? Matrix.Identity;
        var points = new List<Point>(); var starts = new List<int>(); double inkPixels = 0;
        foreach (var figure in flattened.Figures)
        {
            var start = matrix.Transform(figure.StartPoint); var previous = start; starts.Add(points.Count); points.Add(start);
            foreach (var segment in figure.Segments)
            {
                IEnumerable<Point> candidates = segment is PolyLineSegment polyline ? polyline.Points :
                    segment is LineSegment line ? new[] { line.Point } : Array.Empty<Point>();
                // Only line and polyline segments survive flattening; the summed edge lengths give
                // the outline's perimeter in pixels.
                foreach (var source in candidates) { var transformed = matrix.Transform(source); inkPixels += (transformed - previous).Length; points.Add(transformed); previous = transformed; }
            }
            // Each figure is closed back to its start, so the closing edge counts toward the
            // perimeter.
            inkPixels += (previous - start).Length;
        }
        if (points.Count < 3 || inkPixels <= 0) return false;

        // Monotone-chain convex hull: points sorted by X then Y, lower chain first, then upper
        // chain walking back.
        var unique = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToArray();
        var hull = new List<Point>();
        static void AddHull(Point p, List<Point> hull)
        {
            while (hull.Count >= 2 && Cross(hull[^2], hull[^1], p) <= 0) hull.RemoveAt(hull.Count - 1);
            hull.Add(p);
        }
        foreach (var point in unique) AddHull(point, hull);
        int lower = hull.Count;
        for (int i = unique.Length - 2; i >= 0; i--)
        {
            while (hull.Count > lower && Cross(hull[^2], hull[^1], unique[i]) <= 0) hull.RemoveAt(hull.Count - 1);
            hull.Add(unique[i]);
        }
        // A closed hull repeats its first point, so fewer than four entries means a degenerate or
        // collinear hull.
        if (hull.Count < 4) return false;

        double outlineLength = 0, outlineWidth = 0, bestArea = double.PositiveInfinity;
        var outlineAxis = new Vector(1, 0);
        // Minimum-area bounding rectangle: one edge of it lies along a hull edge, so each edge
        // direction is tried.
        for (int i = 1; i < hull.Count; i++)
        {
            var edge = hull[i] - hull[i - 1]; if (edge.LengthSquared <= 1e-12) continue;
            edge.Normalize(); var side = new Vector(-edge.Y, edge.X);
            double minU = double.PositiveInfinity, maxU = double.NegativeInfinity;
            double minV = double.PositiveInfinity, maxV = double.NegativeInfinity;
            foreach (var point in hull)
            {
                double u = Vector.Multiply((Vector)point, edge), v = Vector.Multiply((Vector)point, side);
                minU = Math.Min(minU, u); maxU = Math.Max(maxU, u); minV = Math.Min(minV, v); maxV = Math.Max(maxV, v);
            }
            double area = (maxU - minU) * (maxV - minV);
            if (area >= bestArea) continue;
            bestArea = area;
            // Length and width are the rectangle's long and short sides in millimetres; the axis
            // follows the long side.
            outlineLength = Math.Max(maxU - minU, maxV - minV) * mmPerPixel;
            outlineWidth = Math.Min(maxU - minU, maxV - minV) * mmPerPixel;
            outlineAxis = maxU - minU >= maxV - minV ? edge : side;
        }
        double hullArea = 0;
        for (int i = 1; i < hull.Count; i++)
            hullArea += hull[i - 1].X * hull[i].Y - hull[i].X * hull[i - 1].Y;
        hullArea = Math.Abs(hullArea) / 2;
        double shapeArea = Math.Abs(outline.GetArea());
        if (shapeArea <= 0 || hullArea <= 0) return false;
        // Fill compares true area to hull area, e.g. 80 px² inside a 100 px² hull gives 0.8; 1
        // means convex.
        double fill = Math.Clamp(shapeArea / hullArea, 0, 1);
        // Needle: under 15 mm long and under 3 mm wide.
        bool needle = outlineLength < 15 && outlineWidth < 3;
        double hullInk = 0;
        for (int i = 1; i < hull.Count; i++) hullInk += (hull[i] - hull[i - 1]).Length;
        double inkRatio = hullInk > 0 ? inkPixels / hullInk : 1;
        // Circularity is 1 for a circle and falls toward 0 for thin or jagged shapes.
        double circularity = 4 * Math.PI * shapeArea / (inkPixels * inkPixels);
        // A perimeter close to the hull's with a regular width profile reads as a real tool.
        if (inkRatio <= 1.35 && HasRegularToolProfile(points, starts, outlineAxis, mmPerPixel, needle || relativeFragment)) return false;
        // Compact, nearly convex, smooth shapes are kept as tools unless they are needles or
        // relative fragments.
        if (!needle && !relativeFragment && fill >= 0.85 && circularity >= 0.5 && inkRatio <= 1.2) return false;
        if (needle) return true;
        // Long outlines with at most one node per millimetre are kept, e.g. 30 mm with 25 nodes.
        if (outlineLength > 20 && CountNodes(outline) <= outlineLength + 1e-8) return false;
        if (relativeFragment) return true;
        bool sparse = points.Count >= 16 && fill < 0.62 && circularity < 0.18;
        bool notched = points.Count >= 20 && inkRatio > 1.35 && fill < 0.92;
        return sparse || notched;
    }

    /// <summary>
    /// Samples 23 cross-sections along the axis and measures width and centre from the edge
    /// crossings of each.
    /// </summary>
    private static bool HasRegularToolProfile(IReadOnlyList<Point> points, IReadOnlyList<int> starts, Vector axis, double mmPerPixel,
        bool requireShaft)
    {
        var normal = new Vector(-axis.Y, axis.X);
        var local = points.Select(point => new Point(Vector.Multiply((Vector)point, axis), Vector.Multiply((Vector)point, normal))).ToArray();
        double minU = local.Min(point => point.X), length = local.Max(point => point.X) - minU;
        if (length <= 0) return false;
        const int sampleCount = 23;
        List<double> widths = [], centers = [];
        int twoEdgeSections = 0;
        // Each point links to the next point of its own figure; the last one closes back to the
        // figure's start.
        var next = new int[local.Length];
        for (int f = 0; f < starts.Count; f++)
        {
            int first = starts[f], end = f + 1 < starts.Count ? starts[f + 1] : local.Length;
            for (int j = first; j < end; j++) next[j] = j + 1 < end ? j + 1 : first;
        }
        for (int i = 1; i <= sampleCount; i++)
        {
            double u = minU + length * i / (sampleCount + 1);
            List<double> crossings = [];
            for (int j = 0; j < local.Length; j++)
            {
                var a = local[j]; var b = local[next[j]];
                // Only edges that straddle the section line count; this also rules out dividing by
                // zero.
                if (a.X <= u == b.X <= u) continue;
                crossings.Add(a.Y + (b.Y - a.Y) * (u - a.X) / (b.X - a.X));
            }
            crossings.Sort();
            // More than four crossings means a shape too complex to be a regular tool.
            if (crossings.Count < 2 || crossings.Count > 4) return false;
            if (crossings.Count == 2) twoEdgeSections++;
            widths.Add(crossings[^1] - crossings[0]);
            centers.Add((crossings[0] + crossings[^1]) / 2);
        }
        // At least 17 of the 23 sections must be simple two-edge cuts.
        if (twoEdgeSections < sampleCount - 6) return false;

        double maxWidth = widths.Max();
        if (requireShaft)
        {
            if (length < 2.5 * maxWidth) return false;
            double tolerance = Math.Max(0.05 / mmPerPixel, 0.05 * maxWidth);
            // A shaft is nine consecutive sections that keep both width and centre nearly
            // constant.
            bool steadyShaft = Enumerable.Range(0, widths.Count - 8).Any(start =>
            {
                var shaftWidths = widths.Skip(start).Take(9).ToArray();
                var shaftCenters = centers.Skip(start).Take(9).ToArray();
                return shaftWidths.Max() - shaftWidths.Min() <= tolerance &&
                    shaftCenters.Max() - shaftCenters.Min() <=
                        Math.Max(0.08 / mmPerPixel, 0.08 * maxWidth);
            });
            if (!steadyShaft) return false;
        }

        double variationThreshold = Math.Max(0.2 / mmPerPixel, 0.08 * maxWidth);
        int shoulders = 0, direction = 0;
        double anchor = widths[0];
        // Counts direction reversals in width, ignoring changes smaller than the threshold, to
        // find shoulders.
        for (int i = 1; i < widths.Count; i++)
        {
            double delta = widths[i] - anchor;
            if (Math.Abs(delta) < variationThreshold) continue;
            int change = Math.Sign(delta);
            if (direction != 0 && change != direction) shoulders++;
            direction = change;
            anchor = widths[i];
        }

        double centerTolerance = Math.Max(0.3 / mmPerPixel, 0.18 * maxWidth);
        // Second difference of the centres; large values mark sharp bends in the centre line.
        int curvedCenters = Enumerable.Range(1, centers.Count - 2).Count(i =>
            Math.Abs(centers[i - 1] - 2 * centers[i] + centers[i + 1]) <= centerTolerance);
        return shoulders <= 4 && curvedCenters >= centers.Count - 4;
    }

    internal static int CountNodes(Geometry outline)
    {
        int nodes = 0;
        foreach (var figure in PathGeometry.CreateFromGeometry(outline).Figures)
        {
            nodes++;
            var current = figure.StartPoint;
            foreach (var segment in figure.Segments)
            {
                switch (segment)
                {
                    case PolyLineSegment polyline:
                        nodes += polyline.Points.Count;
                        if (polyline.Points.Count > 0) current = polyline.Points[^1];
                        break;
                    case PolyBezierSegment polyBezier:
                        // A bezier node takes three points and a quadratic one takes two.
                        nodes += polyBezier.Points.Count / 3;
                        if (polyBezier.Points.Count > 0) current = polyBezier.Points[^1];
                        break;
                    case PolyQuadraticBezierSegment polyQuadratic:
                        nodes += polyQuadratic.Points.Count / 2;
                        if (polyQuadratic.Points.Count > 0) current = polyQuadratic.Points[^1];
                        break;
                    case LineSegment line:
                        nodes++; current = line.Point;
                        break;
                    case BezierSegment bezier:
                        nodes++; current = bezier.Point3;
                        break;
                    case QuadraticBezierSegment quadratic:
                        nodes++; current = quadratic.Point2;
                        break;
                    case ArcSegment arc:
                        nodes++; current = arc.Point;
                        break;
                }
            }
            // When a figure ends where it began, the end point is the start node again and is not
            // counted twice.
            if (figure.Segments.Count > 0 && (current - figure.StartPoint).LengthSquared < 1e-12) nodes--;
        }
        return nodes;
    }

    internal static double Cross(Point a, Point b, Point c) => Vector.CrossProduct(b - a, c - a);
}
