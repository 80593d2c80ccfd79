using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class PhotoContourNodes
{
    /// <summary>
    /// Per-geometry cache of the widened outline band and the knots inside it; entries exist only
    /// for frozen geometries, so the cached values cannot go stale through mutation.
    /// </summary>
    private static readonly ConditionalWeakTable<Geometry, BoundaryCache> BoundaryBands = new();

    /// <summary>One movable contour segment running from <see cref="Start"/> to <see cref="End"/>.</summary>
    internal sealed record Edge(Point Start, Point End, PathSegment Segment);

    /// <summary>
    /// Returns a frozen copy with one knot inserted (remove false) or deleted (remove true), or
    /// null with a reason in message; the input geometry is never modified.
    /// </summary>
    internal static PathGeometry? Edit(Geometry geometry, Matrix pose, Point click, double reach, double tolerance, bool remove, out string message)
    {
        PathGeometry result = geometry.CloneCurrentValue() as PathGeometry ?? PathGeometry.CreateFromGeometry(geometry);
        // Click distances are measured in pose space: the geometry's own transform followed by the
        // pose.
        Matrix transform = result.Transform?.Value ?? Matrix.Identity;
        transform.Append(pose);
        PathGeometry boundary = BoundaryBand(result, tolerance);
        // Boundary tests run in display space (geometry transform only), the same space the band
        // was built in.
        Matrix display = result.Transform?.Value ?? Matrix.Identity;
        // Squared reach, so a hit must lie within reach pose units; each accepted hit lowers the
        // limit, keeping the nearest candidate.
        double limit = reach * reach;
        double fraction = 0;
        int edgeIndex = -1;
        int figureIndex = -1;
        List<Edge>? edges = null;
        foreach ((int index, PathFigure figure) in result.Figures.Index())
        {
            // Open or unfilled figures have no interior, so the boundary test cannot hold for
            // them.
            if (!figure.IsClosed || !figure.IsFilled)
                continue;
            List<Edge> candidates = ReadEdges(figure);
            for (int n = 0; n < candidates.Count; n++)
            {
                Edge edge = candidates[n];
                // Deleting targets the knot at the start of an edge, so the fraction stays 0;
                // inserting uses the closest point along the edge.
                double candidate = remove ? 0 : ClosestFraction(edge, transform, click);
                Point source = display.Transform(At(edge, candidate));
                // Only points on the outer boundary count: inside the band and with at least one
                // nearby sample outside the fill.
                if (!boundary.FillContains(source) || !HasOutsideNeighbor(result, source, tolerance))
                    continue;
                double distance = (transform.Transform(At(edge, candidate)) - click).LengthSquared;
                if (distance > limit)
                    continue;
                limit = distance;
                fraction = candidate;
                edgeIndex = n;
                figureIndex = index;
                edges = candidates;
            }
        }
        message = remove ? "Einen vorhandenen Stützpunkt anklicken." : "Eine Konturlinie anklicken.";
        if (edges is null)
            return null;
        // Edges holds the winning figure's edges, so edgeIndex and figureIndex are valid here.
        Edge changed = edges[edgeIndex];
        if (remove)
        {
            // Fewer than three knots cannot enclose an area.
            if (edges.Count <= 3)
            {
                message = "Die Kontur braucht mindestens drei Stützpunkte.";
                return null;
            }
            // Wraps around so that deleting knot 0 merges into the last edge; with 5 edges, index
            // 0 gives predecessor 4.
            int predecessor = (edgeIndex + edges.Count - 1) % edges.Count;
            Point start = edges[predecessor].Start;
            // The two edges meeting at the removed knot become one straight line, so curvature on
            // both sides is lost.
            edges[predecessor] = new Edge(start, changed.End, new LineSegment(changed.End, true));
            edges.RemoveAt(edgeIndex);
        }
        else
        {
            Point point = At(changed, fraction);
            // Refuses a split closer than tolerance to either end, measured in pose space, which
            // would create a near-duplicate knot.
            if ((transform.Transform(point) - transform.Transform(changed.Start)).Length < tolerance ||
                (transform.Transform(point) - transform.Transform(changed.End)).Length < tolerance)
            {
                message = "An dieser Stelle liegt bereits ein Stützpunkt.";
                return null;
            }
            (PathSegment first, PathSegment second) = Split(changed, fraction, point);
            edges[edgeIndex] = new Edge(changed.Start, point, first);
            edges.Insert(edgeIndex + 1, new Edge(point, changed.End, second));
        }
        // Every edge ends where the next starts, so closing the figure joins the last end back to
        // edges[0].Start.
        PathFigure replacement = new(edges[0].Start, edges.Select(edge => edge.Segment), closed: true);
        if (remove)
        {
            PathGeometry candidate = new([replacement]);
            // The merged line can cross other parts of the outline; the deletion is rejected
            // unless exactly one closed contour results.
            if (PhotoLayoutContours.Read(candidate, tolerance, false).Count != 1)
            {
                message = "Das Löschen würde die geschlossene Kontur ungültig machen.";
                return null;
            }
        }
        result.Figures[figureIndex] = replacement;
        result.Freeze();
        message = remove ? "Knoten gelöscht." : "Knoten eingefügt.";
        return result;
    }

    internal static IEnumerable<Point> Knots(Geometry geometry)
    {
        PathGeometry path = geometry as PathGeometry ?? PathGeometry.CreateFromGeometry(geometry);
        Matrix display = path.Transform?.Value ?? Matrix.Identity;
        foreach (PathFigure figure in path.Figures)
            foreach (Edge edge in ReadEdges(figure))
                yield return display.Transform(edge.Start);
    }

    internal static IEnumerable<Point> BoundaryKnots(Geometry geometry, double tolerance)
    {
        PathGeometry boundary = BoundaryBand(geometry, tolerance);
        Point[] Compute() => Knots(geometry)
            .Where(point => boundary.FillContains(point) && HasOutsideNeighbor(geometry, point, tolerance))
            .ToArray();
        // Unfrozen geometry may change, so its result is never cached.
        if (!geometry.IsFrozen)
            return Compute();
        BoundaryCache cache = BoundaryBands.GetValue(geometry, _ => new BoundaryCache());
        lock (cache)
            return cache.Knots ??= Compute();
    }

    internal static bool HasOutsideNeighbor(Geometry geometry, Point point, double tolerance)
    {
        // Samples at twice the tolerance, which is past the half-width of the band, with a floor
        // so a zero tolerance still probes off the point.
        double distance = Math.Max(1e-6, 2 * tolerance);
        for (int n = 0; n < 8; n++)
        {
            // Eight directions, 45° apart.
            double angle = n * Math.PI / 4;
            Point sample = point + new Vector(Math.Cos(angle), Math.Sin(angle)) * distance;
            if (!geometry.FillContains(sample, Math.Max(1e-7, tolerance / 16), ToleranceType.Absolute))
                return true;
        }
        return false;
    }

    internal static List<Edge> ReadEdges(PathFigure figure)
    {
        List<Edge> edges = [];
        Point start = figure.StartPoint;
        void Add(Point end, PathSegment segment)
        {
            // Zero-length segments are dropped, but start still advances so the following edge
            // stays connected.
            if (start != end)
                edges.Add(new Edge(start, end, segment));
            start = end;
        }
        foreach (PathSegment segment in figure.Segments)
        {
            switch (segment)
            {
                case LineSegment line:
                    Add(line.Point, line);
                    break;
                case ArcSegment arc:
                    Add(arc.Point, arc);
                    break;
                case QuadraticBezierSegment quadratic:
                    Add(quadratic.Point2, quadratic);
                    break;
                case BezierSegment bezier:
                    Add(bezier.Point3, bezier);
                    break;
                case PolyLineSegment poly:
                    foreach (Point point in poly.Points)
                        Add(point, new LineSegment(point, poly.IsStroked));
                    break;
                case PolyQuadraticBezierSegment poly:
                    // Points come in (control, end) pairs; a trailing unpaired point is ignored.
                    for (int n = 1; n < poly.Points.Count; n += 2)
                        Add(poly.Points[n], new QuadraticBezierSegment(poly.Points[n - 1], poly.Points[n], poly.IsStroked));
                    break;
                case PolyBezierSegment poly:
                    // Points come in triples (control1, control2, end); leftover points are
                    // ignored.
                    for (int n = 2; n < poly.Points.Count; n += 3)
                        Add(poly.Points[n], new BezierSegment(poly.Points[n - 2], poly.Points[n - 1], poly.Points[n], poly.IsStroked));
                    break;
            }
        }
        // An implicit closing side becomes an explicit line edge, so every closed figure is a full
        // ring of edges.
        if (start != figure.StartPoint)
            Add(figure.StartPoint, new LineSegment(figure.StartPoint, true));
        return edges;
    }

    internal static double ClosestFraction(Edge edge, Matrix display, Point click)
    {
        double Distance(double fraction) => (display.Transform(At(edge, fraction)) - click).LengthSquared;
        Point startControl = display.Transform(edge.Start);
        Vector chord = display.Transform(edge.End) - startControl;
        if (edge.Segment is LineSegment)
            return chord.LengthSquared <= 0 ? 0 : Math.Clamp((click - startControl) * chord / chord.LengthSquared, 0, 1);
        int sampleStep = 0;
        double sampleDistance = Distance(0);
        // A 25-sample coarse scan finds the neighbourhood of the minimum before refining, so the
        // ternary search starts near the global minimum.
        for (int n = 1; n <= 24; n++)
        {
            double next = Distance(n / 24.0);
            if (next < sampleDistance)
            {
                sampleStep = n;
                sampleDistance = next;
            }
        }
        double lower = Math.Max(0, sampleStep - 1) / 24.0;
        double upper = Math.Min(24, sampleStep + 1) / 24.0;
        // Each ternary step keeps 2/3 of the bracket; 18 steps shrink 2/24 to about 1.1e-4.
        for (int n = 0; n < 18; n++)
        {
            double middle = (2 * lower + upper) / 3;
            double farther = (lower + 2 * upper) / 3;
            if (Distance(middle) < Distance(farther))
                upper = farther;
            else
                lower = middle;
        }
        double refined = (lower + upper) / 2;
        // Falls back to the coarse sample if refinement did not improve on it.
        return Distance(refined) < sampleDistance ? refined : sampleStep / 24.0;
    }

    internal static Point At(Edge edge, double fraction)
    {
        if (fraction <= 0)
            return edge.Start;
        if (fraction >= 1)
            return edge.End;
        Point start = edge.Start;
        Point end = edge.End;
        return edge.Segment switch
        {
            QuadraticBezierSegment curve => Mix(Mix(start, curve.Point1, fraction), Mix(curve.Point1, end, fraction), fraction),
            BezierSegment curve => Mix(
                Mix(Mix(start, curve.Point1, fraction), Mix(curve.Point1, curve.Point2, fraction), fraction),
                Mix(Mix(curve.Point1, curve.Point2, fraction), Mix(curve.Point2, end, fraction), fraction), fraction),
            ArcSegment arc when arc.Size is { Width: > 0, Height: > 0 }
                => ArcPoint(edge, arc, fraction, out _, out _),
            _ => Mix(start, end, fraction)
        };
    }

    /// <summary>
    /// De Casteljau split at t; point must equal At(edge, t), so both halves meet there.
    /// </summary>
    internal static (PathSegment First, PathSegment Second) Split(Edge edge, double t, Point point)
    {
        bool stroke = edge.Segment.IsStroked;
        switch (edge.Segment)
        {
            case QuadraticBezierSegment curve:
                return (new QuadraticBezierSegment(Mix(edge.Start, curve.Point1, t), point, stroke),
                    new QuadraticBezierSegment(Mix(curve.Point1, edge.End, t), edge.End, stroke));
            case BezierSegment curve:
            {
                Point a = Mix(edge.Start, curve.Point1, t);
                Point b = Mix(curve.Point1, curve.Point2, t);
                Point c = Mix(curve.Point2, edge.End, t);
                return (new BezierSegment(a, Mix(a, b, t), point, stroke),
                    new BezierSegment(Mix(b, c, t), c, edge.End, stroke));
            }
            case ArcSegment arc when arc.Size is { Width: > 0, Height: > 0 }:
                ArcPoint(edge, arc, t, out Size size, out double sweep);
                static ArcSegment Part(Point end, double fraction, bool stroke, Size size, ArcSegment arc, double sweep)
                    => new(end, size, arc.RotationAngle, Math.Abs(sweep) * fraction > Math.PI,
                        arc.SweepDirection, stroke);
                return (Part(point, t, stroke, size, arc, sweep),
                    Part(edge.End, 1 - t, stroke, size, arc, sweep));
            default:
                return (new LineSegment(point, stroke), new LineSegment(edge.End, stroke));
        }
    }

    private static Point ArcPoint(Edge edge, ArcSegment arc, double fraction, out Size size, out double sweep)
    {
        double angle = arc.RotationAngle * Math.PI / 180;
        Vector axisX = new(Math.Cos(angle), Math.Sin(angle));
        Vector axisY = new(-axisX.Y, axisX.X);
        Vector source = edge.End - edge.Start;
        Vector endpoint = new(source * axisX / arc.Size.Width, source * axisY / arc.Size.Height);
        // If the chord is longer than the diameter, the radii are scaled up just enough to fit, as
        // WPF does; size reports the scaled radii.
        double scale = Math.Max(1, endpoint.Length / 2);
        endpoint /= scale;
        size = new Size(arc.Size.Width * scale, arc.Size.Height * scale);
        int direction = arc.SweepDirection == SweepDirection.Clockwise ? 1 : -1;
        double halfAngle = 2 * Math.Asin(Math.Min(1, endpoint.Length / 2));
        sweep = direction * (arc.IsLargeArc ? 2 * Math.PI - halfAngle : halfAngle);
        Vector normal = new(-endpoint.Y, endpoint.X);
        normal.Normalize();
        // The centre side follows the sweep direction and the large-arc flag, and this choice
        // decides which of the two fitting circles is used.
        Vector center = endpoint * .5 + normal * (direction * (arc.IsLargeArc ? -1 : 1) * Math.Sqrt(Math.Max(0, 1 - endpoint.LengthSquared / 4)));
        double turn = sweep * fraction;
        double cos = Math.Cos(turn);
        double sin = Math.Sin(turn);
        // Rotates the start about the centre by the swept angle, relative to the start point.
        Vector local = center - new Vector(center.X * cos - center.Y * sin, center.X * sin + center.Y * cos);
        return edge.Start + axisX * (local.X * size.Width) + axisY * (local.Y * size.Height);
    }

    private static Point Mix(Point start, Point end, double fraction) => start + (end - start) * fraction;

    private static PathGeometry BoundaryBand(Geometry geometry, double tolerance)
    {
        if (!geometry.IsFrozen)
            return CreateBand();
        BoundaryCache cache = BoundaryBands.GetValue(geometry, _ => new BoundaryCache());
        lock (cache)
        {
            if (cache.Band is { } cached && cache.Tolerance == tolerance)
                return cached;
            PathGeometry created = CreateBand();
            created.Freeze();
            cache.Tolerance = tolerance;
            cache.Knots = null;
            return cache.Band = created;
        }

        PathGeometry CreateBand()
        {
            // Flattening at a quarter of the tolerance keeps curve error small next to the band
            // width.
            double interval = Math.Max(1e-6, tolerance / 4);
            var outlined = geometry.GetOutlinedPathGeometry(interval, ToleranceType.Absolute);
            // Pen width 2·tolerance gives a band reaching tolerance on each side of the outline.
            return outlined.GetWidenedPathGeometry(new Pen(Brushes.Black, 2 * Math.Max(1e-6, tolerance)), interval, ToleranceType.Absolute);
        }
    }

    private sealed class BoundaryCache
    {
        internal double Tolerance;
        internal PathGeometry? Band;
        internal Point[]? Knots;
    }
}
