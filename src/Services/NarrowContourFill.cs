using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class NarrowContourFill
{
    private const double WidthMm = 2.7;
    internal const double ToleranceMm = 0.025;
    private const double SampleStepMm = .4, NormalWindowMm = .6, TransitionRadiusMm = .4, AddedContourToleranceMm = .06;

    internal static PathGeometry? CreateInPhoto(Geometry source, double mmPerPixel)
    {
        // The ScaleTransform multiplies by mmPerPixel, mapping photo pixels to millimetres, so
        // Create works in millimetres; the result is scaled back with the tolerance in pixels.
        Matrix physicalToPixels = new ScaleTransform(mmPerPixel, mmPerPixel).Value;
        PathGeometry? inkPixels = Create(BoardRecessProfile.Transform(source, physicalToPixels));
        return inkPixels is null ? null : Geometry.Combine(inkPixels, Geometry.Empty,
            GeometryCombineMode.Union, new ScaleTransform(1 / mmPerPixel, 1 / mmPerPixel),
            ToleranceMm / mmPerPixel, ToleranceType.Absolute);
    }

    internal static PathGeometry? Create(Geometry source)
    {
        PathGeometry flattened = source.GetFlattenedPathGeometry(ToleranceMm, ToleranceType.Absolute);
        if (flattened.Figures.Count != 1 || !flattened.Figures[0].IsClosed)
            throw new ArgumentException("Wähle ein Objekt mit einem geschlossenen Außenumriss.");
        PathFigure ring = flattened.Figures[0];
        Matrix toMillimetres = flattened.Transform?.Value ?? Matrix.Identity;
        List<Point> points = [toMillimetres.Transform(ring.StartPoint)];
        foreach (PathSegment segment in ring.Segments)
        {
            if (segment is LineSegment line) points.Add(toMillimetres.Transform(line.Point));
            if (segment is PolyLineSegment polyline) points.AddRange(polyline.Points.Select(toMillimetres.Transform));
        }
        List<Edge> edges = new();
        // Winding is the sign of the shoelace sum; multiplying normals by it makes every
        // Edge.Inward point into the shape whichever way the ring runs. A zero sum means no area,
        // hence null.
        int winding = Math.Sign(Enumerable.Sum(Enumerable.Range(0, points.Count), i => Vector.CrossProduct((Vector)points[i], (Vector)points[(i + 1) % points.Count])));
        if (winding == 0) return null;
        for (int i = 0; i < points.Count; i++)
        {
            Point start = points[i], end = points[(i + 1) % points.Count];
            Vector direction = end - start;
            // Skips near-zero edges so the normal division never divides by a tiny length.
            if (direction.LengthSquared < 1E-10) continue;
            edges.Add(new(start, end, new Vector(-direction.Y, direction.X) * (winding / direction.Length)));
        }
        // Edges are bucketed into a grid of tool-width cells; a ray of tool-width length then only
        // checks edges in the cells its bounding box covers.
        Dictionary<(int X, int Y), List<Edge>> cells = new();
        foreach (Edge edge in edges)
            foreach ((int x, int y) in Cells(edge.Start, edge.End))
            {
                if (!cells.TryGetValue((x, y), out List<Edge>? bucket)) cells.Add((x, y), bucket = new());
                bucket.Add(edge);
            }
        double[] stations = new double[edges.Count + 1];
        for (int i = 0; i < edges.Count; i++) stations[i + 1] = stations[i] + (edges[i].End - edges[i].Start).Length;
        double perimeter = stations[^1];
        if (perimeter <= 1.2) return null;
        // The sample count is rounded up so the real step is at most 0.4 mm; e.g. a 10.1 mm
        // perimeter gives 26 samples of about 0.388 mm.
        int samples = (int)Math.Ceiling(perimeter / SampleStepMm);
        double step = perimeter / samples;
        List<List<Point>> runs = new();
        List<Point>? current = null; double reference = double.NaN, previousStation = double.NegativeInfinity;
        for (int sample = 0; sample < samples; sample++)
        {
            // Samples sit at the middle of each step, so station zero, which is a vertex, is never
            // sampled.
            double station = (sample + .5) * step;
            Point point = At(station, out Edge edge);
            // The normal comes from the chord across ±0.6 mm of outline, which smooths out the
            // tolerance-sized kinks left by flattening.
            Vector inward = At(station + NormalWindowMm, out _) - At(station - NormalWindowMm, out _);
            if (inward.LengthSquared < 1E-8) continue;
            inward = new(-inward.Y, inward.X); inward *= winding / inward.Length;
            Point? hit = Nearest(point, edge, inward);
            if (hit is not { } nearest) continue;
            if (double.IsNaN(reference)) reference = station;
            // A run breaks when more than 2.5 sample steps passed without a hit; with a 0.4 mm
            // step that is about a 1 mm stretch of wide outline.
            bool gap = station - previousStation > 2.5 * step;
            // A new run also starts when two centre points are more than 1.1 mm apart or their
            // midpoint lies outside the source, so one stroke never bridges two separate narrow
            // parts.
            if (current == null || gap || !Expand(current[^1], nearest)) runs.Add(current = new());
            if (current.Count == 0 || (nearest - current[^1]).Length > ToleranceMm) current.Add(nearest);
            previousStation = station;
        }
        // Joins the last run onto the first when sampling wraps past the start station, so a
        // narrow part straddling station zero stays one run.
        if (runs.Count > 1 && perimeter - previousStation + reference <= 2.5 * step && Expand(runs[^1][^1], runs[0][0]))
        { runs[^1].AddRange(runs[0]); runs.RemoveAt(0); }
        // Drops runs with fewer than four points or shorter than the tool width; a cut that short
        // adds nothing the round caps would not already cover.
        runs.RemoveAll(run => run.Count < 4 || Enumerable.Sum(Enumerable.Range(1, run.Count - 1), i => (run[i] - run[i - 1]).Length) < WidthMm);
        if (runs.Count == 0) return null;
        GeometryGroup hull = new() { FillRule = FillRule.Nonzero };
        var tool = new Pen(Brushes.Black, WidthMm) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        Point[] tips = FindTips(points, winding, source).ToArray();
        foreach (List<Point> run in runs)
        {
            ExtendToTip(run, tips, source);
            hull.Children.Add(((Geometry)SplineRuns(run)).GetWidenedPathGeometry(tool, ToleranceMm, ToleranceType.Absolute));
        }
        PathGeometry hullOnly = Combine(source, hull, GeometryCombineMode.Union);
        PathGeometry lowerMargin = Combine(hullOnly, source, GeometryCombineMode.Exclude);
        // Returns null when filling adds less than 0.025 × 0.025 mm², i.e. nothing the tool could
        // notice.
        if (lowerMargin.GetArea(ToleranceMm, ToleranceType.Absolute) <= .025 * .025) return null;
        // Rims are 0.8 mm bands around an outline. Coverage adds to the hull the area where the
        // lower rim meets the rim of the added margin, closing slivers between the hull and the
        // source.
        PathGeometry upperRim = Combine(lowerMargin, Rim(lowerMargin), GeometryCombineMode.Union),
            fullRim = Combine(hullOnly, Rim(hullOnly), GeometryCombineMode.Union),
            lowerRim = Combine(fullRim, Rim(fullRim), GeometryCombineMode.Exclude);
        PathGeometry coverage = Combine(hullOnly, Combine(lowerRim, upperRim, GeometryCombineMode.Intersect), GeometryCombineMode.Union);
        // Falls back to the bare hull when the coverage step splits or opens the outline.
        if (HasSingleOutline(coverage)) return ReduceAddedNodes(coverage, source, upperRim.Bounds);
        if (HasSingleOutline(hullOnly)) return ReduceAddedNodes(hullOnly, source, lowerMargin.Bounds);
        throw new ArgumentException("Die Auffüllung ergibt keinen einzelnen geschlossenen Außenumriss.");

        Point At(double station, out Edge edge)
        {
            // Wraps stations into [0, perimeter), so the window around a sample near either end
            // reads across the closing edge.
            station = (station + perimeter) % perimeter;
            // A miss from BinarySearch returns the complement of the next larger index; one less
            // is the edge that holds the station.
            int index = Array.BinarySearch(stations, station); index = index < 0 ? ~index - 1 : index;
            edge = edges[index];
            double t = (station - stations[index]) / (stations[index + 1] - stations[index]);
            return edge.Start + (edge.End - edge.Start) * t;
        }

        bool Expand(Point a, Point b) => (a - b).Length <= 1.1 && source.FillContains(a + (b - a) / 2, ToleranceMm, ToleranceType.Absolute);

        Point? Nearest(Point point, Edge start, Vector inward)
        {
            // Samples whose inward vector has a negative dominant component are skipped, so only
            // one of the two facing walls of a narrow part seeds points and the same gap is not
            // traced twice.
            if ((Math.Abs(inward.X) >= Math.Abs(inward.Y) ? inward.X : inward.Y) < 0) return null;
            foreach (double degrees in CrossSectionAngles)
            {
                Vector across = new(-inward.Y, inward.X), ray = inward * Math.Cos(degrees) + across * Math.Sin(degrees);
                Point? candidate = Hit(point, ray, start, inward);
                if (candidate != null) return candidate;
            }
            return null;
        }

        Point? Hit(Point point, Vector ray, Edge start, Vector inward)
        {
            double at = WidthMm; Edge? hit = null;
            foreach ((int x, int y) in Cells(point, point + ray * WidthMm))
            {
                if (!cells.TryGetValue((x, y), out List<Edge>? bucket)) continue;
                foreach (Edge potential in bucket)
                {
                    if (potential == start) continue;
                    Vector path = potential.End - potential.Start;
                    double determinant = Vector.CrossProduct(ray, path);
                    if (Math.Abs(determinant) < 1E-10) continue;
                    Vector delta = potential.Start - point;
                    double distance = Vector.CrossProduct(delta, path) / determinant;
                    if (distance <= ToleranceMm || distance >= at) continue;
                    double progress = Vector.CrossProduct(delta, ray) / determinant;
                    if (progress < 0 || progress > 1) continue;
                    at = distance; hit = potential;
                }
            }
            // Rejects hits whose far edge faces away from the ray or from the sample's own inward
            // normal; the -.36 and -.5 dot limits keep only walls that face back across the gap.
            // Returns the midpoint of the crossing, so a run traces the centre line of the narrow
            // part.
            if (hit == null || Vector.Multiply(hit.Inward, ray) > -.36 || Vector.Multiply(hit.Inward, inward) > -.5) return null;
            return point + ray * (at / 2);
        }
    }

    private static IEnumerable<Point> FindTips(IReadOnlyList<Point> contour, int winding, Geometry source)
    {
        for (int index = 0; index < contour.Count; index++)
        {
            Point tip = contour[index];
            Point Walk(int direction, double remaining)
            {
                Point previous = tip; int position = index;
                for (int step = 0; step < contour.Count - 1; step++)
                {
                    position = (position + contour.Count + direction) % contour.Count;
                    Vector delta = contour[position] - previous;
                    if (delta.Length >= remaining) return previous + delta * (remaining / delta.Length);
                    remaining -= delta.Length; previous = contour[position];
                }
                return previous;
            }
            Point left = Walk(-1, .7), right = Walk(1, .7);
            Vector first = left - tip, second = right - tip;
            if (first.LengthSquared <= 1E-8 || second.LengthSquared <= 1E-8) continue;
            first.Normalize(); second.Normalize();
            // A tip is a convex corner in the ring's own turning sense whose two 0.7 mm arms meet
            // at more than about 78°, cos 0.2.
            if (Vector.CrossProduct(-first, second) * winding <= 0 || Vector.Multiply(first, second) < .2) continue;
            Point inner = Walk(-1, 1.4), outer = Walk(1, 1.4);
            Point midpoint = left + (right - left) / 2, deepMidpoint = inner + (outer - inner) / 2;
            // The mouth 1.4 mm back must be narrower than the tool, and both midpoints must lie
            // inside the shape at least 0.12 mm apart, so flat bumps are not counted as tips.
            if ((outer - inner).Length < WidthMm && (deepMidpoint - midpoint).Length >= .12 &&
                (midpoint - tip).Length >= .12 &&
                source.FillContains(deepMidpoint, ToleranceMm, ToleranceType.Absolute) && source.FillContains(midpoint, ToleranceMm, ToleranceType.Absolute))
                yield return tip;
        }
    }

    private static void ExtendToTip(List<Point> run, Point[] tips, Geometry source)
    {
        Point? MatchTip(Point endpoint, Point interior)
        {
            Vector outward = endpoint - interior; outward.Normalize();
            Point? best = null; double bestScore = 0;
            foreach (Point tip in tips)
            {
                Vector delta = tip - endpoint;
                double along = Vector.Multiply(delta, outward), across = Math.Abs(Vector.CrossProduct(delta, outward)),
                    score = along - across;
                // A tip must lie at least 0.12 mm beyond the run end, within tool width, and
                // inside a cone widening by 0.35 per mm; the best along-minus-across score wins.
                if (score <= bestScore || along < .12 || delta.Length > WidthMm || across > .45 + .35 * along) continue;
                if (source.FillContains(endpoint + delta / 3, ToleranceMm, ToleranceType.Absolute) && source.FillContains(endpoint + delta * (2d / 3), ToleranceMm, ToleranceType.Absolute)) { best = tip; bestScore = score; }
            }
            return best;
        }
        if (run.Count < 2 || tips.Length == 0) return;
        Point? startTip = MatchTip(run[0], run[1]), endTip = MatchTip(run[^1], run[^2]);
        if (startTip is { } startPoint) run.Insert(0, startPoint);
        // The end tip is not added again when both ends matched the same tip.
        if (endTip is { } endPoint && endPoint != startTip) run.Add(endPoint);
    }

    private static PathGeometry ReduceAddedNodes(PathGeometry outline, Geometry source, Rect affected)
    {
        bool hasCurves = outline.Figures.SelectMany(figure => figure.Segments).Any(segment =>
            segment is BezierSegment or PolyBezierSegment or QuadraticBezierSegment or PolyQuadraticBezierSegment or ArcSegment);
        if (hasCurves)
        {
            Geometry smoothed = ContourNodeReduction.Reduce(outline, 1.0);
            if (Combine(source, smoothed, GeometryCombineMode.Exclude).GetArea(ToleranceMm, ToleranceType.Absolute) <= .025 * .025)
            {
                PathGeometry simplified = PathGeometry.CreateFromGeometry(smoothed);
                simplified.Freeze();
                return simplified;
            }
            outline.Freeze();
            return outline;
        }

        PathGeometry flattened = outline.GetFlattenedPathGeometry(ToleranceMm, ToleranceType.Absolute);
        ClosedPolyline? line = PhotoLayoutContours.ReadLineArc(flattened,
            flattened.Transform?.Value ?? Matrix.Identity);
        if (line == null || line.Vertices.Count < 4) return outline;
        List<ContourVertex> vertices = line.Vertices; int count = vertices.Count;
        // Only vertices inside the affected area and outside the source can be dropped; all others
        // are kept as they stand.
        bool[] keep = vertices.Select(vertex => !affected.Contains(vertex.Position) || source.FillContains(vertex.Position, ToleranceMm, ToleranceType.Absolute)).ToArray();
        IEnumerable<int> positions = Enumerable.Range(0, count);
        // The four extreme vertices are always kept, so every span has a fixed start and the
        // bounds do not shrink.
        foreach (int extreme in new[] { positions.MinBy(i => vertices[i].Position.X), positions.MaxBy(i => vertices[i].Position.X),
            positions.MinBy(i => vertices[i].Position.Y), positions.MaxBy(i => vertices[i].Position.Y) }) keep[extreme] = true;
        int[] kept = Enumerable.Where(positions, index => keep[index]).ToArray();
        Stack<(int From, int To)> stack = new();
        // The last span is shifted by count so it wraps past the first kept vertex; indices are
        // reduced modulo count when read.
        for (int i = 0; i < kept.Length; i++) stack.Push((kept[i], i + 1 == kept.Length ? kept[0] + count : kept[i + 1]));
        while (stack.TryPop(out var span))
        {
            if (span.To - span.From < 2) continue;
            Point start = vertices[span.From % count].Position;
            Vector chord = vertices[span.To % count].Position - start;
            // A vertex is kept only if it lies more than 0.06 mm from its span's chord, the
            // AddedContourToleranceMm distance.
            double farthest = .06 * .06; int candidate = -1;
            for (int i = span.From + 1; i < span.To; i++)
            {
                Vector offset = vertices[i % count].Position - start;
                double progress = chord.LengthSquared > 0 ? Math.Clamp(Vector.Multiply(offset, chord) / chord.LengthSquared, 0, 1) : 0;
                Vector axial = offset - progress * chord;
                double distance = axial.LengthSquared;
                if (distance <= farthest) continue;
                farthest = distance; candidate = i;
            }
            if (candidate < 0) continue;
            keep[candidate % count] = true;
            stack.Push((span.From, candidate)); stack.Push((candidate, span.To));
        }
        ContourVertex[] reduced = vertices.Where((_, index) => keep[index]).ToArray();
        if (reduced.Length >= count) return outline;
        List<ContourVertex> cleaned = new();
        foreach (ContourVertex vertex in reduced)
        {
            // Drops vertices closer than 0.01 mm to the previous one, including the closing pair,
            // so ClosedPolyline gets no zero-length edges.
            if (cleaned.Count > 0 && (vertex.Position - cleaned[^1].Position).Length < .01) continue;
            cleaned.Add(vertex);
        }
        if (cleaned.Count > 1 && (cleaned[^1].Position - cleaned[0].Position).Length < .01) cleaned.RemoveAt(cleaned.Count - 1);
        ClosedPolyline contour = new(cleaned);
        if (!contour.Validate(out _)) return outline;
        PathGeometry contourGeometry = contour.Geometry();
        // The reduced outline is used as is when it leaves no more than 0.025 × 0.025 mm² of the
        // source uncovered; otherwise it is unioned with the source and kept only if that stays
        // one outline with fewer vertices.
        if (Combine(source, contourGeometry, GeometryCombineMode.Exclude).GetArea() <= .025 * .025) return contourGeometry;
        PathGeometry fill = Combine(source, contourGeometry, GeometryCombineMode.Union);
        if (!HasSingleOutline(fill)) return outline;
        PathGeometry inkFlattened = fill.GetFlattenedPathGeometry(ToleranceMm, ToleranceType.Absolute);
        ClosedPolyline? inkLine = PhotoLayoutContours.ReadLineArc(inkFlattened,
            inkFlattened.Transform?.Value ?? Matrix.Identity);
        return inkLine == null || inkLine.Vertices.Count >= count || !inkLine.Validate(out _) ? outline : fill;
    }

    private static bool HasSingleOutline(PathGeometry outline) => outline.Figures.Count == 1 && outline.Figures[0].IsClosed;

    private static PathGeometry Combine(Geometry first, Geometry second, GeometryCombineMode mode) =>
        Geometry.Combine(first, second, mode, null, ToleranceMm, ToleranceType.Absolute);

    private static IEnumerable<(int X, int Y)> Cells(Point a, Point b)
    {
        int minX = (int)Math.Floor(Math.Min(a.X, b.X) / WidthMm), maxX = (int)Math.Floor(Math.Max(a.X, b.X) / WidthMm),
            minY = (int)Math.Floor(Math.Min(a.Y, b.Y) / WidthMm), maxY = (int)Math.Floor(Math.Max(a.Y, b.Y) / WidthMm);
        for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++) yield return (x, y);
    }

    private static readonly double[] CrossSectionAngles = [0, -.26, .26, -.52, .52];

    private static PathGeometry Rim(Geometry outline) => outline.GetWidenedPathGeometry(
        new Pen(Brushes.Black, .8) { LineJoin = PenLineJoin.Round }, ToleranceMm, ToleranceType.Absolute);

    private static PathGeometry SplineRuns(List<Point> points)
    {
        PathGeometry geometry = PathGeometry.CreateFromGeometry(BoardDrawingSpline.Create(
            ContourNodeReduction.Simplify(points.ToArray(), .15).Select(index => points[index]).ToArray()));
        // Figures are left unfilled so widening strokes only the spline line and no area between
        // its ends.
        foreach (PathFigure figure in geometry.Figures) figure.IsFilled = false;
        return geometry;
    }

    private sealed record Edge(Point Start, Point End, Vector Inward);
}
