namespace ShadowBoardDesigner.Services;

using System.Windows;
using System.Windows.Media;

// Replaces the outline between two edges by a straight chord. When that
// replacement does not validate, the valley around the chord is handed to
// ContourValleyFill instead.
static class ContourStrokeStraightening
{
    internal static System.ValueTuple<Point, Point> OuterLine(IReadOnlyList<Point> points) =>
        (points[0], points[^1]);

    internal static PathGeometry Apply(Geometry outline, int first, int last,
        int direction, double tolerance, int side, double maximumSpan)
    {
        var source = PathGeometry.CreateFromGeometry(outline);
        if (source.Figures.Count != 1 || !source.Figures[0].IsClosed) return null;
        var edges = PhotoContourNodes.ReadEdges(source.Figures[0]);
        // Equal ends would give an empty span, so they are refused.
        if (first < 0 || last < 0 || first >= edges.Count || last >= edges.Count || first == last) return null;
        // A reversed stroke is handled by swapping its ends.
        if (direction < 0) (last, first) = (first, last);
        var span = (last - first + edges.Count) % edges.Count;
        // A span covering all edges but one would leave nothing of the outline to keep.
        if (span >= edges.Count - 1) return null;
        var pose = source.Transform?.Value ?? Matrix.Identity;
        var firstPoint = pose.Transform(edges[first].Start);
        var lastPoint = pose.Transform(edges[last].Start);
        var delta = lastPoint - firstPoint;
        // Chords longer than the allowed span, plus tolerance slack, are refused before any
        // geometry is built.
        if (delta.Length > maximumSpan + tolerance) return null;
        // Every source segment outside the span is kept as it is.
        var path = new List<PathSegment> { new LineSegment(edges[last].Start, true) };
        // Offset starts at the span so the chord replaces exactly the edges from first up to last.
        for (var offset = span; offset < edges.Count; offset++)
            path.Add(edges[(first + offset) % edges.Count].Segment);
        var straightened = new PathGeometry([
            new PathFigure(edges[first].Start, path, true)], source.FillRule, source.Transform);
        var split = PhotoLayoutContours.Read(straightened, tolerance, true);
        // Accepted only as one valid part that loses at most a sliver of area and gains more than
        // one squared tolerance.
        if (split.Count == 1 && split[0].Validate(out _)
            && Geometry.Combine(outline, straightened, GeometryCombineMode.Exclude, null,
                    tolerance, ToleranceType.Absolute)
                .GetArea(tolerance, ToleranceType.Absolute) <= 4 * tolerance * tolerance
            && Geometry.Combine(straightened, outline, GeometryCombineMode.Exclude, null,
                    tolerance, ToleranceType.Absolute)
                .GetArea(tolerance, ToleranceType.Absolute) > tolerance * tolerance)
        {
            straightened.Freeze();
            return straightened;
        }
        // The edges of the span, including the closing one, are passed on as the valley's edges.
        var around = new HashSet<int>(Enumerable.Range(0, span + 1)
            .Select(offset => (first + offset) % edges.Count));
        var midpoint = firstPoint + (lastPoint - firstPoint) / 2;
        // The reach is half the chord, capped by half the maximum span.
        var reach = Math.Min(maximumSpan, delta.Length) / 2;
        return ContourValleyFill.Apply(outline, midpoint, reach, tolerance, around, side);
    }
}
