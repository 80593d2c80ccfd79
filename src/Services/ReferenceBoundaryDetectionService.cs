using System.Windows;
using System.Runtime.CompilerServices;

namespace ShadowBoardDesigner.Services;

internal static class ReferenceBoundaryDetectionService
{
    internal static IReadOnlyList<Point> FitPaper(Rect box, int width, int height,
        Func<int, int, int> brightness, Action<string>? log)
    {
        List<Line> lines = [];
        for (int side = 0; side < 4; side++)
        {
            // Sides run top, right, bottom, left; even sides are horizontal edges, so the sample
            // runs along X and the edge position varies in Y.
            bool horizontal = side % 2 == 0; double start = horizontal ? box.Left : box.Top;
            double length = horizontal ? box.Width : box.Height;
            double fixedCoordinate = side switch { 0 => box.Top, 1 => box.Right, 2 => box.Bottom, _ => box.Left };
            int center = (int)fixedCoordinate;
            // The search band is 9 percent of the perpendicular box size, clamped to 8..64 pixels;
            // a 400-pixel-high box gives 36 pixels each way.
            int search = (int)Math.Clamp((horizontal ? box.Height : box.Width) * 0.09, 8, 64);
            List<Point> samples = [];
            for (int index = 0; index < 48; index++)
            {
                // Samples cover the middle 88 percent of the side, from 6 to 94 percent, leaving
                // the corners out; index 47 lands exactly at 94 percent.
                int along = (int)(start + length * (0.06 + 0.88 * index / 47));
                int best = 5, coordinate = 0;
                // The detected transition may lie just outside the layout
                // box. Search inward and outward with the same
                // photometric edge detector instead of assuming a fixed 5 mm
                // manufacturing tolerance.
                for (int p = Math.Max(2, center - search); p <= Math.Min((horizontal ? height : width) - 3, center + search); p++)
                {
                    // The brightness difference over four pixels is positive where the image gets
                    // brighter with increasing coordinate.
                    int score = horizontal ? brightness(along, p + 2) - brightness(along, p - 2) : brightness(p + 2, along) - brightness(p - 2, along);
                    // Right and bottom edges have the bright sheet before the transition, so the
                    // sign flips to keep one rule: bright inside.
                    if (side == 1 || side == 2) score = -score;
                    if (score > best) { best = score; coordinate = p; }
                }
                // A sample with no gradient above 5 is dropped rather than recorded at coordinate
                // 0.
                if (best > 5) samples.Add(horizontal ? new Point(along, coordinate) : new Point(coordinate, along));
            }
            // A captured photo often contains a hand, shelf or note exactly
            // along the rough board box. Such a line is coherent, but it has
            // no support at the physical sheet boundary. Keep the largest set
            // of edge samples that agree about one straight paper boundary,
            // then recompute its true end points with an orthogonal fit.
            Point[] inliers = [];
            for (int first = 0; first < samples.Count; first++)
                for (int second = first + 1; second < samples.Count; second++)
                {
                    Vector delta = samples[second] - samples[first];
                    // Only pairs at least 45 percent of the side length apart define a candidate
                    // line, so short local runs cannot win.
                    if (delta.Length < length * 0.45) continue;
                    delta.Normalize();
                    // Inliers lie within 2 pixels of the line through both samples; the cross
                    // product with the unit direction is the perpendicular distance.
                    Point[] current = samples.Where(p => Math.Abs(Vector.CrossProduct(p - samples[first], delta)) <= 2).ToArray();
                    if (current.Length > inliers.Length) inliers = current;
                }
            log?.Invoke($"Papierkante {side + 1}: {inliers.Length}/48 übereinstimmende Stützpunkte.");
            // At least half of the 48 samples must agree, and the first and last inliers must span
            // 65 percent of the side; the inliers keep the sampling order along the side.
            if (inliers.Length < 24 || (inliers[^1] - inliers[0]).Length < length * 0.65) return [];
            lines.Add(FitLine(inliers));
        }

        Point[] corners = new Point[4];
        for (int i = 0; i < 4; i++)
        {
            // Corner i joins the previous side with side i, so corner 0 is top-left, then
            // top-right, bottom-right and bottom-left.
            Line previous = lines[(i + 3) % 4], next = lines[i];
            if (!TryIntersection(previous.Origin, previous.Origin + previous.Direction, next.Origin, next.Origin + next.Direction, out Point corner) ||
                corner.X < 0 || corner.Y < 0 || corner.X >= width || corner.Y >= height)
                return [];
            corners[i] = corner;
        }

        // A genuine rectangle is clearly convex. This catches a wrong side
        // match without adding a manufacturing-tolerance parameter.
        for (int i = 0; i < 4; i++) if (Vector.CrossProduct(corners[(i + 1) % 4] - corners[i], corners[(i + 2) % 4] - corners[(i + 1) % 4]) <= 1) return [];
        return corners;
    }

    private sealed record Line(Point Origin, Vector Direction);

    private static Line FitLine(IReadOnlyList<Point> points)
    {
        Point centroid = new(points.Average(p => p.X), points.Average(p => p.Y));
        double xx = 0, xy = 0, yy = 0;
        foreach (Point p in points) { Vector delta = p - centroid; xx += delta.X * delta.X; xy += delta.X * delta.Y; yy += delta.Y * delta.Y; }
        // The half angle of the second-moment tensor gives the principal axis, which is the
        // orthogonal least-squares line direction.
        double angle = 0.5 * Math.Atan2(2 * xy, xx - yy);
        return new(centroid, new Vector(Math.Cos(angle), Math.Sin(angle)));
    }

    internal static IReadOnlyList<Point> Fit(IReadOnlyList<Point> brightPixels, int width, int height, Action<string>? log)
    {
        bool[] mask = new bool[width * height];
        // Each bright pixel must lie inside width by height, or the index leaves the mask.
        foreach (Point p in brightPixels) mask[(int)p.Y * width + (int)p.X] = true;
        // For a convex polygon only points that touch the background can be
        // extreme. Interior paper pixels therefore do not change the
        // minimum-area rectangle; this avoids a long scan of a very bright
        // board while retaining every possible boundary point.
        List<Point> boundary = brightPixels.Where(p =>
        {
            int x = (int)p.X, y = (int)p.Y;
            // Image-border pixels count as boundary, so the neighbour lookups never leave the
            // mask.
            return x == 0 || y == 0 || x == width - 1 || y == height - 1 ||
                   !mask[y * width + x - 1] || !mask[y * width + x + 1] ||
                   !mask[(y - 1) * width + x] || !mask[(y + 1) * width + x];
        }).ToList();
        Point[] ordered = boundary.OrderBy(p => p.X).ThenBy(p => p.Y).ToArray();
        if (ordered.Length < 40) return [];

        // Convex hull (Andrew monotone chain). A board outline is convex; the
        // support line test below then rejects incomplete foreground.
        List<Point> hull = [];
        foreach (Point p in ordered)
        {
            while (hull.Count >= 2 && Cross(hull[^2], hull[^1], p) <= 0) hull.RemoveAt(hull.Count - 1);
            hull.Add(p);
        }
        int lower = hull.Count;
        for (int i = ordered.Length - 2; i >= 0; i--)
        {
            while (hull.Count > lower && Cross(hull[^2], hull[^1], ordered[i]) <= 0) hull.RemoveAt(hull.Count - 1);
            hull.Add(ordered[i]);
        }
        // The last point added repeats the first hull point.
        hull.RemoveAt(hull.Count - 1);
        // Near-collinear points do not change the convex solution, but they
        // can make an otherwise valid square photograph exceed the topology
        // limit. Drop only the smallest triangle while preserving a genuine
        // four-sided silhouette.
        while (hull.Count > 4)
        {
            int weakest = Enumerable.Range(0, hull.Count).MinBy(i =>
                Math.Abs(Cross(hull[(i + hull.Count - 1) % hull.Count], hull[i], hull[(i + 1) % hull.Count])));
            hull.RemoveAt(weakest);
        }
        if (hull.Count != 4) return [];

        // The corner with the smallest X+Y, nearest the top-left, comes first, so the sides keep a
        // fixed order.
        int first = Enumerable.Range(0, 4).MinBy(i => hull[i].X + hull[i].Y);
        Point[] source = Enumerable.Range(0, 4).Select(i => hull[(first + i) % 4]).ToArray();
        var lines = new List<Line>();
        for (int side = 0; side < 4; side++)
        {
            Point start = source[side]; Vector delta = source[(side + 1) % 4] - start; double length = delta.Length;
            if (length < 30) return [];
            Point[] supports = [.. boundary.Where(p =>
            {
                // along is the fraction of the hull side, so only the middle 88 percent supports
                // the fit, leaving rounded corners out.
                double along = Vector.Multiply(p - start, delta) / delta.LengthSquared;
                return along is >= .06 and <= .94 && Math.Abs(Vector.CrossProduct(p - start, delta)) / length <= 4;
            })];
            // Support needs at least 20 pixels and 30 percent of the side length in pixels; a
            // 200-pixel side needs 60.
            if (supports.Length < Math.Max(20, length * .30)) return [];
            // Refit twice to the support pixels close to the current line,
            // discarding pixels that do not belong to the straight edge.
            Line initial = FitLine(supports);
            for (int pass = 0; pass < 2; pass++)
            {
                Point[] near = [.. supports.Where(p => Math.Abs(Vector.CrossProduct(p - initial.Origin, initial.Direction)) <= 1.75)];
                if (near.Length < Math.Max(20, length * .30)) return [];
                supports = near;
                initial = FitLine(supports);
            }
            var tangent = supports.Select(p => Vector.Multiply(p - initial.Origin, initial.Direction)).ToArray();
            // A brightly reflected, narrow sheet edge can pass the neighbour
            // perpendicular-support test, yet only cover a short portion of the
            // expected board edge. Distinguish between a neatly rounded or
            // slightly incomplete long corner and such a short diagonal.
            if (tangent.Max() - tangent.Min() < length * .60) return [];
            // The RMS perpendicular residual must stay at or below 1.5 pixels for the edge to
            // count as straight.
            double rms = Math.Sqrt(supports.Average(p => Math.Pow(Vector.CrossProduct(p - initial.Origin, initial.Direction), 2)));
            if (rms > 1.5) return [];
            log?.Invoke(FormattableString.Invariant($"Innenbegrenzung {side + 1}: Aufpunkt=({initial.Origin.X:F3},{initial.Origin.Y:F3}), Richtung=({initial.Direction.X:F6},{initial.Direction.Y:F6}), Stützpixel={supports.Length}, RMS={rms:F3} Arbeitspixel."));
            lines.Add(initial);
        }

        var corners = new List<Point>();
        for (int i = 0; i < 4; i++)
        {
            Line previous = lines[(i + 3) % 4], next = lines[i];
            if (!TryIntersection(previous.Origin, previous.Origin + previous.Direction,
                next.Origin, next.Origin + next.Direction, out Point corner)) return [];
            if (corner.X < 0 || corner.Y < 0 || corner.X >= width || corner.Y >= height) return [];
            corners.Add(corner);
        }

        // Oriented-rectangle sanity check: the bright pixels must be convex
        // and fill 65-108 percent of the fitted quadrilateral.
        double shoelace = 0;
        // Each turn must be positive by more than 1, so the corners are strictly convex in this
        // orientation, which also keeps the shoelace area positive.
        for (int i = 0; i < 4; i++) { Point p = corners[i], q = corners[(i + 1) % 4]; if (Cross(corners[i], corners[(i+1)%4], corners[(i+2)%4]) <= 1) return []; shoelace += p.X * q.Y - q.X * p.Y; }
        // Half the shoelace sum is the quadrilateral area; 9000 bright pixels in a 10000
        // square-pixel quad give 0.9.
        double filled = brightPixels.Count / (shoelace / 2);
        if (filled is < .65 or > 1.08) return [];
        log?.Invoke("Rahmen aus vier Innenbegrenzungen erkannt. Gegenüberliegende Geraden werden bei der Entzerrung als parallele Seiten des bekannten Rechtecks verwendet.");
        return corners;
    }
    /// <summary>
    /// Intersects the infinite lines through a-b and c-d; parallel lines, with a cross product
    /// under 1e-9, report no point.
    /// </summary>
    internal static bool TryIntersection(Point a, Point b, Point c, Point d, out Point intersection)
    {
        Vector r = b - a, s = d - c; double denominator = Vector.CrossProduct(r, s);
        if (Math.Abs(denominator) < 1e-9) { intersection = default; return false; }
        intersection = a + r * (Vector.CrossProduct(c - a, s) / denominator);
        return double.IsFinite(intersection.X) && double.IsFinite(intersection.Y);
    }
    /// <summary>
    /// Positive when a, b, c turn one way, negative the other way, zero when collinear.
    /// </summary>
    internal static double Cross(Point a, Point b, Point c) => Vector.CrossProduct(b - a, c - a);
}
