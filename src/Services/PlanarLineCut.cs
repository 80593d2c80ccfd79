using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>Splits a target along a fixed planar working line.</summary>
internal static class PlanarLineCut
{
    internal const double OverlapMm = 2.3;

    /// <summary>Splits along a straight line or expands a polyline cutter consistently on both sides.</summary>
    internal static Part[]? Split(Geometry source, IReadOnlyList<Point> points, double overlap, double tolerance)
    {
        // Two points go to the straight-line overload, which builds half-planes directly.
        if (points.Count == 2) return Split(source, points[0], points[1], overlap, tolerance);
        // At most 256 points are accepted, and negative overlap is refused.
        if (points.Count < 2 || points.Count > 256 || overlap < 0 || source.Bounds.IsEmpty) return null;
        if (points.Any(point => !double.IsFinite(point.X) || !double.IsFinite(point.Y))) return null;
        var startDirection = points[1] - points[0];
        var endDirection = points[^1] - points[^2];
        // Both end segments must be at least 0.01 long so that their directions can be normalized
        // for the extensions.
        if (startDirection.Length < 0.01 || endDirection.Length < 0.01) return null;
        startDirection.Normalize();
        endDirection.Normalize();

        // The extension exceeds any distance from the points to the bounds, so both extended ends
        // lie clearly outside the source and the cutter divides it fully.
        var extension = source.Bounds.Width + source.Bounds.Height +
            points.Max(point => (point - source.Bounds.TopLeft).Length) + 2 * overlap + 1;
        var path = new[] { points[0] - startDirection * extension }.Concat(points)
            .Append(points[^1] + endDirection * extension).ToArray();
        var figure = new PathGeometry([new PathFigure(path[0], [new PolyLineSegment(path.Skip(1), true)], false)]);
        // The cutter stays between 1e-5 and 1e-4 wide, and at most one eighth of the tolerance, so
        // the gap it leaves is negligible.
        var cutterThickness = Math.Max(1e-5, Math.Min(tolerance / 8, 1e-4));
        var cutter = figure.GetWidenedPathGeometry(new Pen(Brushes.Black, cutterThickness)
        {
            StartLineCap = PenLineCap.Flat,
            EndLineCap = PenLineCap.Flat,
            LineJoin = PenLineJoin.Round
        }, cutterThickness / 8, ToleranceType.Absolute);
        var cutResult = PathGeometry.Combine(source, cutter, GeometryCombineMode.Exclude, null,
            cutterThickness / 8, ToleranceType.Absolute);
        var sideFigures = cutResult.Figures.Where(figure => figure.IsClosed && figure.IsFilled).ToArray();
        // Exactly two filled pieces must remain; a polyline that misses the shape or crosses it
        // more than once is rejected.
        if (sideFigures.Length != 2) return null;
        var parts = new List<Part>();
        var sourceArea = source.GetArea();
        foreach (var sideFigure in sideFigures)
        {
            // Each side is widened by half the overlap plus half the cutter, closing the cutter
            // gap and adding the overlap back.
            var protector = BoardClearanceCheck.Expand(new PathGeometry(new[] { sideFigure.CloneCurrentValue() },
                cutResult.FillRule, cutResult.Transform), (overlap + cutterThickness) / 2, 1);
            var part = PathGeometry.Combine(source, protector, GeometryCombineMode.Intersect, null,
                cutterThickness / 8, ToleranceType.Absolute);
            var area = part.GetArea();
            // A part must be one closed figure and neither empty nor the whole source, measured
            // against a squared cutter width.
            if (part.Figures.Count != 1 || !part.Figures[0].IsClosed || area <= cutterThickness * cutterThickness ||
                area >= sourceArea - cutterThickness * cutterThickness) return null;
            parts.Add(new Part(part, figure));
        }
        return parts.ToArray();
    }

    /// <summary>Builds a two-ended wave assembly from the profile before any cutting.</summary>
    internal static WaveReplacement ReplaceWithWave(Geometry source, Geometry wave,
        ParametricFigureDefinition definition, double angle, double tolerance)
    {
        // Rotating by the negative angle puts the wave's length along the x axis, so crossings can
        // be ordered by x.
        var worldToWave = new RotateTransform(-angle).Value;
        var target = BoardRecessProfile.Transform(source, worldToWave);
        var tool = BoardRecessProfile.Transform(wave, worldToWave);
        var waveBounds = tool.Bounds;
        var (startFraction, endFraction) = WaveProfile.FlankRange(definition);
        // Converts flank fractions of the definition's length into wave-space coordinates via the
        // tool bounds' width.
        var scale = waveBounds.Width / definition.LengthMm;
        var flankStart = waveBounds.Left + startFraction * scale;
        var flankEnd = waveBounds.Left + endFraction * scale;
        var targetOutline = target.GetFlattenedPathGeometry(tolerance, ToleranceType.Absolute);
        var targetEdges = Edges(targetOutline, tolerance).ToArray();
        var toolEdges = Edges(tool, tolerance).ToArray();

        // Find both uniform traversals before modifying the board. Between adjacent shared
        // crossings, the target-outline orientation is local and independent of the arbitrary
        // winding used by the editable wave template.
        var waveCrossings = WaveCrossings(toolEdges.Where(edge => edge.End.X > edge.Start.X).ToArray(), 1)
            .Concat(WaveCrossings(toolEdges.Where(edge => edge.End.X < edge.Start.X).ToArray(), -1))
            .Distinct().OrderBy(crossing => crossing.Point.X).ToArray();
        var cuts = new List<(Point Start, Point End)>();
        for (var first = 0; first < waveCrossings.Length; first++)
        {
            for (var second = first + 1; second < waveCrossings.Length; second++)
            {
                var earlier = waveCrossings[first];
                var later = waveCrossings[second];
                // Skip pairs that lie on the same wave flank unless the target outline runs in
                // opposite directions at the two crossings; the result must not depend on the
                // template's winding.
                if (earlier.WaveSide == later.WaveSide &&
                    (earlier.TargetSide == 0 || earlier.TargetSide != -later.TargetSide))
                    continue;
                var verticalSeparation = Math.Abs(earlier.Point.Y - later.Point.Y);
                var coordinateSeparation = later.Point.X - earlier.Point.X;
                // A cut must rise by at least the tolerance and lean no more than three units
                // across per unit of height, so nearly horizontal pairs are rejected.
                if (verticalSeparation >= tolerance && coordinateSeparation <= 3 * verticalSeparation)
                    cuts.Add((earlier.Point, later.Point));
            }
        }

        var bounds = target.Bounds;
        // The top and bottom lines lie one unit outside the target, so cut lines extended to them
        // span the whole board.
        var top = bounds.Top - 1;
        var bottom = bounds.Bottom + 1;
        var areaTolerance = tolerance * tolerance;
        // Start cuts are the eight ending furthest left and end cuts the eight starting furthest
        // right, narrowest first, which bounds the pairing loop to at most 64 attempts.
        var startCuts = cuts.OrderBy(cut => cut.End.X).ThenBy(cut => cut.End.X - cut.Start.X).Take(8);
        var endCuts = cuts.OrderByDescending(cut => cut.Start.X).ThenBy(cut => cut.End.X - cut.Start.X)
            .Take(8).ToArray();

        foreach (var first in startCuts)
            foreach (var second in endCuts)
            {
                // The two cuts must leave a gap wider than the tolerance, otherwise no wave
                // section lies between them.
                if (second.Start.X - first.End.X <= tolerance) continue;
                var replacement = Replacement(Cross(first, top), Cross(first, bottom),
                    Cross(second, top), Cross(second, bottom));
                if (replacement is not null) return replacement;
            }

        // Reached only when every start and end cut pairing failed; the message reports how many
        // crossings and candidate cuts were found.
        throw new ArgumentException(
            $"Kein durchgehender Wellenschnitt möglich. {waveCrossings.Length} Konturkreuzungen und {cuts.Count} mögliche Querschnitte gefunden.");

        List<WaveCrossing> WaveCrossings(Edge[] flank, int waveSide)
        {
            var result = new List<WaveCrossing>();
            foreach (var toolEdge in flank)
            {
                if (toolEdge.Bounds.Right <= flankStart || toolEdge.Bounds.Left >= flankEnd) continue;
                foreach (var targetEdge in targetEdges)
                {
                    if (!toolEdge.Bounds.IntersectsWith(targetEdge.Bounds)) continue;
                    if (Cross(toolEdge, targetEdge) is not { } point || point.X <= flankStart + tolerance ||
                        point.X >= flankEnd - tolerance) continue;
                    // The probe step is at most four tolerances and at most half the distance to
                    // the nearer flank limit, so both probes stay within the flank.
                    var step = Math.Min(4 * tolerance, Math.Min(point.X - flankStart, flankEnd - point.X) / 2);
                    // Only crossings where the flank passes from inside to outside the target
                    // count; tangent touches give equal probe results.
                    if (Inside(point.X - step) != Inside(point.X + step))
                        result.Add(new WaveCrossing(point, waveSide, Math.Sign(targetEdge.End.X - targetEdge.Start.X)));
                }
            }
            return result;

            bool Inside(double xx)
            {
                foreach (var toolEdge in flank)
                {
                    if (xx >= toolEdge.Bounds.Left && xx <= toolEdge.Bounds.Right)
                    {
                        // Interpolates along the edge at the probe coordinate; the bounds check
                        // guarantees the edge is not vertical here, because a vertical edge has
                        // zero width and only matches the probe exactly at its own coordinate.
                        var amount = (xx - toolEdge.Start.X) / (toolEdge.End.X - toolEdge.Start.X);
                        var point = toolEdge.Start + (toolEdge.End - toolEdge.Start) * amount;
                        return targetOutline.FillContains(point, tolerance / 4, ToleranceType.Absolute);
                    }
                }
                // A probe outside every flank edge is treated as outside the target.
                return false;
            }
        }

        PathGeometry Combined(Geometry a, Geometry b, GeometryCombineMode mode)
            => PathGeometry.Combine(a, b, mode, null, tolerance, ToleranceType.Absolute);

        WaveReplacement? Replacement(double startTop, double startBottom, double endTop, double endBottom)
        {
            // Each cut's end must lie right of the start cut at both the top and bottom lines, or
            // the middle section would be empty or inverted.
            if (startTop >= endTop - tolerance || startBottom >= endBottom - tolerance) return null;
            // Keep the original outer boundary on both generated ends. Without this padding the
            // end patch and display tool can be coincident, leaving a zero-thickness union seed
            // that cannot distinguish a morphological wall removal from a derived-surface
            // arrangement and enters unsafe material mode.
            var outerX = Math.Min(bounds.Left, Math.Min(startTop, startBottom)) - 1;
            // Mirrors the start side: the end wedge reaches one unit past the board's right edge
            // and past both cut ends.
            var endX = Math.Max(bounds.Right, Math.Max(endTop, endBottom)) + 1;
            var startArea = Combined(target, Wedge(new(outerX, top), new(startTop, top),
                new(startBottom, bottom), new(outerX, bottom)), GeometryCombineMode.Intersect);
            var endArea = Combined(target, Wedge(new(endTop, top), new(endX, top),
                new(endX, bottom), new(endBottom, bottom)), GeometryCombineMode.Intersect);
            if (startArea.GetArea(tolerance, ToleranceType.Absolute) <= areaTolerance ||
                endArea.GetArea(tolerance, ToleranceType.Absolute) <= areaTolerance) return null;
            var retained = Combined(startArea, endArea, GeometryCombineMode.Union);
            var joined = Combined(retained, tool, GeometryCombineMode.Union);
            var components = joined.Figures.Where(figure => figure.IsClosed)
                .Select(figure => new PathGeometry(new[] { figure.Clone() }) { Transform = joined.Transform })
                .Select(outline => new { outline, area = outline.GetArea(tolerance, ToleranceType.Absolute) })
                .Where(candidate => candidate.area > areaTolerance).ToArray();
            // Exactly one sizeable closed component is required; two would mean the wave does not
            // connect both retained ends.
            if (components.Length != 1) return null;
            var outline = components[0].outline;
            var toWorld = new RotateTransform(angle).Value;
            var outlinePoints = Edges(outline, tolerance).Select(edge => toWorld.Transform(edge.Start)).ToArray();
            if (outlinePoints.Length < 3) return null;
            return new WaveReplacement(new PathGeometry(new[] { new PathFigure(outlinePoints[0],
                new[] { new PolyLineSegment(outlinePoints.Skip(1), true) }, true) }),
                BoardRecessProfile.Transform(retained, toWorld));
        }
    }

    internal sealed record Part(PathGeometry Outline, Geometry CutEdge);
    internal sealed record WaveReplacement(PathGeometry Outline, Geometry RetainedSource);
    private readonly record struct WaveCrossing(Point Point, int WaveSide, int TargetSide);

    internal readonly record struct Edge(Point Start, Point End, Rect Bounds)
    {
        internal Edge(Point start, Point end) : this(start, end, new Rect(start, end))
        {
        }
    }

    internal static IEnumerable<Edge> Edges(Geometry geometry, double tolerance)
    {
        var path = geometry.GetFlattenedPathGeometry(tolerance, ToleranceType.Absolute);
        var transform = path.Transform?.Value ?? Matrix.Identity;
        foreach (var figure in path.Figures)
        {
            var first = transform.Transform(figure.StartPoint);
            var current = first;
            foreach (var segment in figure.Segments)
            {
                IEnumerable<Point> points = segment is PolyLineSegment line ? line.Points
                    : segment is LineSegment single ? new[] { single.Point } : Array.Empty<Point>();
                foreach (var local in points)
                {
                    var next = transform.Transform(local);
                    // Repeated points are skipped so that no zero-length edge reaches the
                    // intersection test.
                    if (next != current) yield return new Edge(current, next);
                    current = next;
                }
            }
            // Closed figures get an explicit closing edge unless the last point already coincides
            // with the start.
            if (figure.IsClosed && current != first) yield return new Edge(current, first);
        }
    }

    private static Point? Cross(Edge first, Edge second)
    {
        var firstVector = first.End - first.Start;
        var secondVector = second.End - second.Start;
        var denominator = Vector.CrossProduct(firstVector, secondVector);
        // Near-parallel edges, judged relative to their lengths, give no intersection.
        if (Math.Abs(denominator) <= 1e-10 * firstVector.Length * secondVector.Length) return null;
        var delta = second.Start - first.Start;
        var firstAmount = Vector.CrossProduct(delta, secondVector) / denominator;
        var secondAmount = Vector.CrossProduct(delta, firstVector) / denominator;
        // Both parameters must lie within 0 to 1, so only points on both segments are returned,
        // endpoints included.
        return firstAmount is >= 0 and <= 1 && secondAmount is >= 0 and <= 1
            ? first.Start + firstVector * firstAmount : null;
    }

    internal static Part[]? Split(Geometry source, Point first, Point second, double overlap, double tolerance)
    {
        var axis = second - first;
        if (axis.Length < 0.01 || source.Bounds.IsEmpty) return null;
        axis.Normalize();
        var normal = new Vector(-axis.Y, axis.X);
        var bounds = source.Bounds;
        // The half-plane reaches past every bounds corner by one unit, measured from the first
        // point.
        var span = new[] { bounds.TopLeft, bounds.TopRight, bounds.BottomLeft, bounds.BottomRight }
            .Max(Depth) + 1;
        var sourceArea = source.GetArea();
        var parts = new List<Part>(2);
        foreach (var side in new[] { -1, 1 })
        {
            var protector = Half(side, overlap / 2, out var cutEdge);
            var part = Outline(protector);
            // The zero-offset half must also hold area, so a line that misses the shape yields
            // null even when the overlap alone would reach it.
            if (part.Figures.Count != 1 || !part.Figures[0].IsClosed || Outline(Half(side, 0, out _)).GetArea() <= 0 ||
                part.GetArea() >= sourceArea - 1e-6) return null;
            parts.Add(new Part(part, cutEdge));
        }
        return parts.ToArray();

        double Depth(Point corner) => (corner - first).Length;

        Geometry Half(int side, double offset, out LineGeometry cutEdge)
        {
            // Moving the origin against the side by the offset shifts each half past the line, so
            // the two parts overlap by the full overlap.
            var origin = first - normal * (offset * side);
            var width = origin + normal * (side * (span + 2 * offset));
            var start = origin - axis * span;
            var end = origin + axis * span;
            cutEdge = new LineGeometry(start, end);
            return new PathGeometry(new[] { new PathFigure(start,
                    [new PolyLineSegment(new[] { end, width + axis * span, width - axis * span }, true)],
                    true) });
        }

        PathGeometry Outline(Geometry half)
            => PathGeometry.Combine(source, half, GeometryCombineMode.Intersect, null, tolerance,
                ToleranceType.Absolute);
    }

    internal static double Cross((Point Start, Point End) cut, double y)
        => cut.Start.X + (y - cut.Start.Y) * (cut.End.X - cut.Start.X) / (cut.End.Y - cut.Start.Y);

    internal static PathGeometry Wedge(Point first, Point second, Point third, Point fourth)
        => new(new[] { new PathFigure(first, new[] { new PolyLineSegment(new[]
        {
            second, third, fourth
        }, true) }, true) });
}
